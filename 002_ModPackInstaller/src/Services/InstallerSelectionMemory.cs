using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModPackInstaller.Services;

/// <summary>
/// Snapshot of a user's installer selections + the modpack profile that produced
/// it, stored as the profile JSON alongside the known, selected and pending ids.
/// </summary>
public sealed class InstallerSelectionSnapshot
{
    [JsonPropertyName("knownModuleIds")] public List<string> KnownModuleIds { get; set; } = new();
    [JsonPropertyName("selectedModuleIds")] public List<string> SelectedModuleIds { get; set; } = new();
    /// <summary>
    /// Defaults to an empty JSON object rather than an empty string, so a fresh snapshot still
    /// holds a parseable profile.
    /// </summary>
    [JsonPropertyName("profileJson")] public string ProfileJson { get; set; } = "{}";

    /// <summary>
    /// Options explicitly toggled on by the user, but currently not applied
    /// because their prerequisites aren't met.
    /// </summary>
    [JsonPropertyName("pendingOptionIds")] public List<string> PendingOptionIds { get; set; } = new();
}

/// <summary>
/// Persistent "what was the user's last config" memory + the path of the
/// client whose files currently match it.
///
/// The model is:
///   - <see cref="Draft"/> — the user's current selections.
///   - <see cref="LastInstalled"/> + <see cref="LastInstalledGamePath"/> —
///     the selections of the last install and the game path they were
///     installed to.
/// </summary>
public sealed class InstallerSelectionMemory
{
    /// <summary>
    /// New instances start at version 1, the one the store accepts; a value read from JSON keeps
    /// whatever number that file stored.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("client")] public string Client { get; set; } = "";
    [JsonPropertyName("gamePath")] public string GamePath { get; set; } = "";
    /// <summary>
    /// Left at DateTime's default until set.
    /// </summary>
    [JsonPropertyName("updatedAtUtc")] public DateTime UpdatedAtUtc { get; set; }
    [JsonPropertyName("draft")] public InstallerSelectionSnapshot Draft { get; set; } = new();
    /// <summary>
    /// Null means no successful install has been recorded yet; Draft is never null by default, so
    /// only this member needs a null check.
    /// </summary>
    [JsonPropertyName("lastInstalled")] public InstallerSelectionSnapshot? LastInstalled { get; set; }
    [JsonPropertyName("lastInstalledGamePath")] public string LastInstalledGamePath { get; set; } = "";
}
