/*
 * Merges JSON configuration files and removes files a previous install placed but the current
 * install no longer keeps. MergeJsonFiles layers an overlay file onto a base file and returns
 * UTF-8 bytes of indented JSON. LoadModifypieManifest reads the manifest of previously managed
 * files and reports load failures as warnings instead of throwing. RemoveStaleManagedFiles
 * compares that manifest against the files installed now and deletes the leftovers, recording each
 * one in the transaction first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services;

public partial class InstallService
{
    private static byte[] MergeJsonFiles(string basePath, string overlayPath, out bool usedOverlayOnly)
    {
        usedOverlayOnly = false;
        JsonDocumentOptions documentOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        string baseText = File.ReadAllText(basePath);
        var baseObject = JsonNode.Parse(baseText, null, documentOptions) as JsonObject;
        
        string overlayText = File.ReadAllText(overlayPath);
        var overlayObject = JsonNode.Parse(overlayText, null, documentOptions) as JsonObject;

        // If either file's top level is not a JSON object (an array, or a null literal), no merge
        // is possible, so the overlay bytes are returned unchanged and the caller is told through
        // usedOverlayOnly.
        if (baseObject is null || overlayObject is null) { usedOverlayOnly = true; return File.ReadAllBytes(overlayPath); }

        MergeJsonObjects(baseObject, overlayObject);
        
        string merged = baseObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        
        return System.Text.Encoding.UTF8.GetBytes(merged);
    }

    private static void MergeJsonObjects(JsonObject target, JsonObject source)
    {
        foreach (var entry in source.ToList())
        {
            // Only nested objects merge recursively; arrays and scalars are replaced whole, so
            // base {"a":{"x":1},"b":[1]} with overlay {"a":{"y":2},"b":[2]} gives
            // {"a":{"x":1,"y":2},"b":[2]}. DeepClone is needed because a node already attached to
            // the source cannot also be given a parent in the target.
            if (entry.Value is JsonObject sourceChild && target[entry.Key] is JsonObject targetChild) { MergeJsonObjects(targetChild, sourceChild); }
            else { target[entry.Key] = entry.Value?.DeepClone(); }
        }
    }

    private InstallManifest? LoadModifypieManifest(string gameRoot, ICollection<string> warnings, string logPath)
    {
        var manifestPath = CombineUnderRoot(gameRoot, Path.Combine("Pie Manager", "ModifyPie.json"), "ModifyPie.json");
        if (!File.Exists(manifestPath)) return null;
        try { return JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(manifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (Exception ex)
        {
            var error = "Failed to load ModifyPie.json: " + ex.Message;
            warnings.Add(error);
            AppendLogLine(logPath, "Failed: " + error);
            return null;
        }
    }

    private void RemoveStaleManagedFiles(string gameRoot, InstallManifest? manifest, IDictionary<string, HashSet<string>> installedFiles, string logPath, InstallTransaction transaction)
    {
        if(manifest?.Mods is null) return;
        // Normalized, case-insensitive matching keeps "Mods/A.dll" when "mods/a.dll" is installed.
        var keptFiles = new HashSet<string>(installedFiles.Values.SelectMany(files => files).Select(NormalizePath), StringComparer.OrdinalIgnoreCase);
        foreach (var relativePath in manifest.Mods.SelectMany(mod => mod.Files).Select(NormalizePath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!keptFiles.Contains(relativePath) && !HasRequiredPrefix(relativePath) && IsSafeRelativePath(relativePath))
            {
                var fullPath = CombineUnderRoot(gameRoot, relativePath, "managed file");
                if (File.Exists(fullPath))
                {
                    // The file is captured before deletion so the transaction can restore it.
                    transaction.CaptureFile(fullPath);
                    File.Delete(fullPath);
                    AppendLogLine(logPath, "Removed managed file: " + relativePath);
                }
            }
        }
    }
}
