using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services;

public partial class InstallService
{
    private static byte[] MergeConfigFiles(string baseConfig, string modConfig, out bool usedModAsBase, bool disableShortcuts = false)
    {
        usedModAsBase = false;

        var docOptions = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        var existingRoot = JsonNode.Parse(File.ReadAllText(baseConfig), documentOptions: docOptions) as JsonObject;
        var modRoot = JsonNode.Parse(File.ReadAllText(modConfig), documentOptions: docOptions) as JsonObject;

        // Either file may parse to an array or a scalar rather than an object. In that case the
        // mod file's bytes are returned as-is and usedModAsBase tells the caller.
        if (existingRoot is null || modRoot is null)
        {
            usedModAsBase = true;
            return File.ReadAllBytes(modConfig);
        }

        var preservedShortcutEntries = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var shortcutKey in new[] { "desktopShortcut", "startMenuShortcut", "allPlayersShortcut", "allPlayersDesktopShortcut" })
        {
            if (existingRoot.TryGetPropertyValue(shortcutKey, out var existingShortcutValue))
            {
                // Cloned because a node can't belong to two parents. The original stays under
                // existingRoot while MergeJson rewrites that tree.
                preservedShortcutEntries[shortcutKey] = existingShortcutValue?.DeepClone();
            }
        }

        MergeJsonObjects(existingRoot, modRoot);

        if (disableShortcuts)
        {
            if (existingRoot.ContainsKey("desktopShortcut"))
            {
                existingRoot["desktopShortcut"] = false;
            }
            if (existingRoot.ContainsKey("startMenuShortcut"))
            {
                existingRoot["startMenuShortcut"] = false;
            }
        }

        // This runs after the disableShortcuts block, so any key the user's file already had gets
        // its old value back. The false set above only sticks for keys that the mod file alone
        // added.
        foreach (var preservedEntry in preservedShortcutEntries)
        {
            existingRoot[preservedEntry.Key] = preservedEntry.Value;
        }

        existingRoot["isCustomProfile"] = true;

        var serializeOptions = new JsonSerializerOptions { WriteIndented = true };
        var mergedJson = existingRoot.ToJsonString(serializeOptions);
        return System.Text.Encoding.UTF8.GetBytes(mergedJson);
    }

    private static bool TryParsePackageFileName(string url, out string architecture, out string variant, out string fileName)
    {
        // Backslashes become forward slashes, so a local Windows path and a URL give the same
        // match.
        var noBackslashes = url.Replace('\\', '/');
        // Matches names ending, for example, in "-64-latency.zip" or "-32-bandwidth-unpurged.zip",
        // ignoring case. The match stays within the last segment, so it is the file name; group 1
        // is the architecture and group 2 the variant.
        var match = Regex.Match(noBackslashes, @"[^/]*-(64|32)-(latency|bandwidth)(?:-unpurged)?\.zip$", RegexOptions.IgnoreCase);

        architecture = match.Success ? match.Groups[1].Value : "";
        variant = match.Success ? match.Groups[2].Value : "";
        fileName = match.Success ? match.Groups[0].Value : "";

        return match.Success;
    }
}
