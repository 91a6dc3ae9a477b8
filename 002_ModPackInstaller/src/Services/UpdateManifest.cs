using System.Collections.Generic;

namespace ModPackInstaller.Services;

/// <summary>
/// The update manifest as read by <see cref="UpdateCheckService.TryParseManifest"/>.
/// </summary>
public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; }
    public string? Product { get; set; }
    public string Client { get; set; } = "";
    public string LatestGameVersion { get; set; } = "";
    /// <summary>
    /// Together with LatestGameVersion, this forms the remote label and the value compared with the
    /// current build.
    /// </summary>
    public string LatestBuildId { get; set; } = "";
    public string MinCompatibleBuildId { get; set; } = "";
    public string PublishedAtUtc { get; set; } = "";
    public bool IsMandatory { get; set; }
    /// <summary>
    /// UpdateCheckService.MaxPackageArchiveBytes bounds a package at 2 GiB, which is 2,147,483,648
    /// bytes.
    /// </summary>
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string? WebUrl { get; set; }
    public string? PageUrl { get; set; }
    public string? BotUrl { get; set; }

    public List<string> Changelog { get; set; } = new();
}
