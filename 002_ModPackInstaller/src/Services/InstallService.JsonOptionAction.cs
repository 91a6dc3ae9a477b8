/*
 * Applies one option action to a JSON file. It reads the option's source file, sets the resolved
 * value at the action's key path, and writes the whole object to the destination. The destination
 * is captured in the install transaction first, then registered under the mod and logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModPackInstaller.Services;

public partial class InstallService
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyJsonOptionAction(
        string gameRoot,
        string modId,
        string relativePath,
        ModOptionActionItem action,
        ModOptionItem option,
        IDictionary<string, HashSet<string>> touchedFiles,
        string logPath,
        InstallTransaction transaction)
    {
        // The source is read from gameRoot and written to destinationPath, so an existing target
        // file's contents are replaced, not merged.
        var (sourcePath, targetRelativePath, destinationPath, addFormatVersion) = ResolveOptionFilePaths(gameRoot, relativePath);
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Option source file was not found.", relativePath);

        var text = File.ReadAllText(sourcePath);
        // Comments and trailing commas are accepted on read, but skipped comments are not kept in
        // the node tree, so they are missing from the written file.
        var documentOptions = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        // A top-level array, scalar or literal null fails the cast and yields null.
        var root = JsonNode.Parse(text, null, documentOptions) as JsonObject;
        if (root == null)
            throw new InvalidDataException("Option file does not contain a JSON object: " + relativePath);

        if (string.IsNullOrWhiteSpace(action.Path))
            throw new InvalidDataException("Option action has no JSON path: " + relativePath);

        if (addFormatVersion)
            root["version"] = 1;

        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directory))
            transaction.EnsureDirectory(directory);

        // The transaction captures the destination before it is overwritten.
        transaction.CaptureFile(destinationPath);

        var value = action.ResolveValue(option);
        SetJsonValueAtKeyPath(root, action.Path, value);

        if (string.Equals(Path.GetFileName(destinationPath), "settings.json", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(action.Path, "preset", StringComparison.OrdinalIgnoreCase))
                root["activePreset"] = value?.DeepClone();
        }

        File.WriteAllText(destinationPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // This runs only after the write succeeds, so a failed write leaves nothing registered or
        // logged.
        RegisterInstalledFile(modId, targetRelativePath, touchedFiles);
        AppendLogLine(logPath, $"Option set in {targetRelativePath} at {action.Path}: " + option.CurrentValueAsString);
    }
}
