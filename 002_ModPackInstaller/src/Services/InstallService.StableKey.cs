/*
 * Searches for a short stable key and copies it into the plugin's StableKeyValues.json under
 * dcRoot. Candidate files come from versioned workshop folders and then from dcRoot itself. Each
 * file holds either a JSON object or plain text, and its key must come out as exactly four
 * uppercase letters or digits. The first valid key is written, recorded in the optional
 * transaction, and passed on to ExpandModRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ModPackInstaller.Services;

public partial class InstallService
{
    private void ApplyAdditionalMods(string dcRoot, string installPath, InstallTransaction? transaction)
    {
        string newTargetLocation = Path.Combine(dcRoot, "BepInEx/plugins/The Stable/StableKeyValues.json");
        // Nothing is written when any PrimaryNameList entry already exists as a file path taken as
        // given, not joined to dcRoot.
        if (PrimaryNameList.Any(File.Exists)) return;
        var currentStableFile = FindNewestVersionForMod(ModRepositoryPath);
        var candidates = new List<string>();
        string workshopDir = Path.Combine(dcRoot, "Steam/steamapps/workshop/content/1422450/2281381133");
        if (Directory.Exists(workshopDir))
        {
            // Only folders whose names parse as a Version are used. Folders that hold the Mods
            // json come first, then higher versions, so 1.10 with the file is searched before 1.2
            // without it.
            foreach (var modDir in Directory.EnumerateDirectories(workshopDir)
                .Where(d => Version.TryParse(Path.GetFileName(d), out _))
                .OrderByDescending(d => File.Exists(Path.Combine(d, "Mods/The Stable/StableKeyValues.json")))
                .ThenByDescending(d => Version.Parse(Path.GetFileName(d))))
            {
                candidates.Add($"{modDir}/Mods/The Stable/StableKeyValues.json");
                candidates.Add($"{modDir}/BepInEx/plugins/The Stable/StableKeyValues.json");
            }
        }
        // The empty candidate makes the last attempts look for each target directly under dcRoot.
        candidates.Add("");
        foreach (var candidate in candidates)
            foreach (var target in PrimaryNameList)
            {
                string sourcePath = Path.Combine(dcRoot, candidate, target);
                // Files over 1000 bytes are skipped without being read.
                if (File.Exists(sourcePath) && new FileInfo(sourcePath).Length <= 1000)
                    try
                    {
                        var fileContent = File.ReadAllText(sourcePath).Trim();
                        string? key = null;

                        if (fileContent.StartsWith('{'))
                        {
                            using var objectFile = JsonDocument.Parse(fileContent);
                            // "value" is checked before "key", and a string that fails the
                            // four-character pattern falls through to the next name.
                            string[] keys = ["value", "key"];
                            foreach (var k in keys)
                                if (objectFile.RootElement.TryGetProperty(k, out var prop)
                                    && prop.ValueKind == JsonValueKind.String)
                                {
                                    string? inner = prop.GetString()?.Trim().ToUpperInvariant().Replace(" ", "");
                                    if (inner is not null && Regex.IsMatch(inner, @"^[A-Z0-9]{4}$"))
                                    {
                                        key = inner;
                                        break;
                                    }
                                }
                        }
                        else
                        {
                            // Plain text uses the whole trimmed content, so " ab 1c " becomes
                            // "AB1C". Inner line breaks are kept and fail the check below.
                            key = fileContent.ToUpperInvariant().Replace(" ", "");
                        }

                        if (key is not null && Regex.IsMatch(key, @"^[A-Z0-9]{4}$"))
                        {
                            string targetFile = Path.Combine(dcRoot, "BepInEx/plugins/The Stable/StableKeyValues.json");
                            transaction?.EnsureDirectory(Path.GetDirectoryName(newTargetLocation)!);
                            // The existing file is captured before it is overwritten, but only
                            // when a transaction is given.
                            transaction?.CaptureFile(targetFile);
                            // Any existing content is replaced with {"value":"AB1C"} for the key
                            // above.
                            File.WriteAllText(targetFile,
                                JsonSerializer.Serialize<Dictionary<string, string>>(
                                    new Dictionary<string, string> { { "value", key } }));
                            ExpandModRoot("StableKeyValues.json", installPath);
                            // The first valid key ends the search, and any exception other than
                            // JsonException propagates.
                            return;
                        }
                    }
                    catch (JsonException)
                    {
                        // invalid json, skip this file.
                        continue;
                    }
            }
    }
}
