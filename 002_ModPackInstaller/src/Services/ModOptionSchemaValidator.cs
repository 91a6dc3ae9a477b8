/*
 * Checks mod option definitions against an unpacked game payload folder and reports problems as
 * plain messages instead of throwing. Validate keeps the options, including nested children, whose
 * minimum schema version the payload meets. It resolves each action's target file through
 * ResolvePayloadJsonTarget, parses each JSON file once into a shared cache and walks the dotted
 * path. Then it compares value kinds and, for active states, the exact current value.
 * ResolveUnderRoot confines every resolved path to the payload root.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModPackInstaller.Services;

public static class ModOptionSchemaValidator
{
    /// <summary>
    /// Returns early with a zero count in three cases: when the root is missing or the version is
    /// unknown (each adds one issue), and when there are no options at all (no issue). Otherwise
    /// the count grows by one for every action visited, whether or not it produces an issue.
    /// </summary>
    public static ModOptionSchemaValidationResult Validate(IEnumerable<ModItem> mods, string payloadRoot)
    {
        var issues = new List<string>();
        var validatedCount = 0;

        if (string.IsNullOrWhiteSpace(payloadRoot) || !Directory.Exists(payloadRoot))
        {
            issues.Add("Payload root not found.");
            return new ModOptionSchemaValidationResult(0, issues);
        }

        // With the default schema version of int.MaxValue nothing is filtered here, so this pass
        // only tells whether any option exists before the payload version is looked up.
        var options = mods.SelectMany(mod => WhereCompatibleWithPayload(mod.Options)).ToList();
        if (options.Count == 0)
        {
            return new ModOptionSchemaValidationResult(0, issues);
        }

        var version = ModConfigLoader.DetectGameVersion(payloadRoot);
        if (string.IsNullOrWhiteSpace(version))
        {
            issues.Add("Payload game version could not be detected.");
            return new ModOptionSchemaValidationResult(0, issues);
        }

        // The second pass drops options whose MinSchemaVersion exceeds the payload's 1 or 2,
        // together with all of their children.
        var payloadSchemaVersion = DetectPayloadSchemaVersion(payloadRoot, version);
        options = mods
            .SelectMany(mod => WhereCompatibleWithPayload(mod.Options, payloadSchemaVersion))
            .ToList();
        if (options.Count == 0)
        {
            return new ModOptionSchemaValidationResult(0, issues);
        }

        // Keyed by resolved full path, compared case-insensitively, so several actions aimed at
        // one file share a single parsed JsonObject.
        var parsedSources = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var option in options)
        {
            // For a factory option every action counts as active. When FactoryToggleValue is true
            // the active value is ValueWhenTrue, falling back to Value when that is null. When it
            // is false the active value is ValueWhenFalse, with the same fallback.
            if (option.Type == ModOptionType.Factory)
            {
                foreach (var factoryAction in option.Actions)
                {
                    validatedCount++;
                    ValidateTarget(
                        option,
                        factoryAction,
                        payloadRoot,
                        version,
                        option.FactoryToggleValue ? factoryAction.ValueWhenTrue ?? factoryAction.Value : factoryAction.ValueWhenFalse ?? factoryAction.Value,
                        isActiveState: true,
                        parsedSources,
                        issues);
                }

                continue;
            }

            // Choice ids match case-insensitively. If none matches, the issue is recorded but
            // checking goes on, and no choice is treated as selected.
            var selectedChoice = option.Choices.FirstOrDefault(choice =>
                string.Equals(choice.Id, option.FactorySelectedChoiceId, StringComparison.OrdinalIgnoreCase));
            if (selectedChoice == null)
            {
                issues.Add(string.Intern($"Option '{option.Id}' has missing selected choice '{option.FactorySelectedChoiceId}'."));
            }

            foreach (var baseAction in option.Actions)
            {
                validatedCount++;
                ValidateTarget(option, baseAction, payloadRoot, version, baseAction.Value, isActiveState: true, parsedSources, issues);
            }

            foreach (var choice in option.Choices)
            {
                // Reference equality means only the selected choice's actions must equal the
                // current payload value. The other choices are checked only for target, path and
                // value kind.
                var isSelected = object.ReferenceEquals(choice, selectedChoice);
                foreach (var choiceAction in choice.Actions)
                {
                    validatedCount++;
                    ValidateTarget(option, choiceAction, payloadRoot, version, choiceAction.Value, isSelected, parsedSources, issues, choice.Id);
                }
            }
        }

        return new ModOptionSchemaValidationResult(validatedCount, issues);
    }

    /// <summary>
    /// Any .json file in either candidate folder marks the payload as schema 2. An undetectable
    /// version or no such files gives 1. Passing version skips a second detection.
    /// </summary>
    public static int DetectPayloadSchemaVersion(string payloadRoot, string? version = null)
    {
        var detectedVersion = version ?? ModConfigLoader.DetectGameVersion(payloadRoot);
        if (string.IsNullOrWhiteSpace(detectedVersion))
        {
            return 1;
        }

        string[] configDirs =
        {
            "data",
            "config",
        };

        foreach (var configDir in configDirs)
        {
            var versionDir = Path.Combine(
                payloadRoot,
                configDir,
                detectedVersion,
                "enhanced",
                "config",
                "gui",
                "part6",
                "part7",
                "part8");
            if (Directory.Exists(versionDir) && Directory.EnumerateFiles(versionDir, "*.json").Any())
            {
                return 2;
            }
        }

        return 1;
    }

    /// <summary>
    /// With a target of mods/data/config/game-settings.json on Windows, the candidates are tried in
    /// this order: the path as given, then mods\data\gui\game-settings.json, then
    /// mods\data\config\gui-settings.json, then mods\data\gui\gui-settings.json. The folder swap
    /// needs a separator before "data", so a target that begins with data/config/ gets only the
    /// file-name alias.
    /// </summary>
    public static string ResolvePayloadJsonTarget(string payloadRoot, string version, string rawTarget)
    {
        var target = rawTarget
            .Replace("{version}", version, StringComparison.OrdinalIgnoreCase)
            .Replace('/', Path.DirectorySeparatorChar);
        // Throws for absolute or escaping paths; ValidateTarget catches this.
        var candidate = ResolveUnderRoot(payloadRoot, target);
        if (File.Exists(candidate))
        {
            return candidate;
        }

        var additionalTargets = new List<string>();
        var directoryPrefix = Path.DirectorySeparatorChar + "data" + Path.DirectorySeparatorChar + "config" + Path.DirectorySeparatorChar;
        var directoryPath = Path.DirectorySeparatorChar + "data" + Path.DirectorySeparatorChar + "gui" + Path.DirectorySeparatorChar;
        if (target.Contains(directoryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            additionalTargets.Add(target.Replace(directoryPrefix, directoryPath, StringComparison.OrdinalIgnoreCase));
        }
        else if (target.Contains(directoryPath, StringComparison.OrdinalIgnoreCase))
        {
            additionalTargets.Add(target.Replace(directoryPath, directoryPrefix, StringComparison.OrdinalIgnoreCase));
        }

        // ToList takes a snapshot, so adding file-name aliases to additionalTargets inside this
        // loop does not disturb the enumeration.
        foreach (var aliasCandidate in new[] { target }.Concat(additionalTargets.ToList()))
        {
            var fileName = Path.GetFileName(aliasCandidate);
            var directory = Path.GetDirectoryName(aliasCandidate) ?? string.Empty;
            if (string.Equals(fileName, "game-settings.json", StringComparison.OrdinalIgnoreCase))
            {
                additionalTargets.Add(Path.Combine(directory, "gui-settings.json"));
            }
            else if (string.Equals(fileName, "gui-settings.json", StringComparison.OrdinalIgnoreCase))
            {
                additionalTargets.Add(Path.Combine(directory, "game-settings.json"));
            }
        }

        foreach (var aliasCandidate in additionalTargets)
        {
            var resolvedAlias = ResolveUnderRoot(payloadRoot, aliasCandidate);
            if (File.Exists(resolvedAlias))
            {
                return resolvedAlias;
            }
        }

        // When no alias exists on disk, the primary path is returned anyway, so the caller reports
        // the missing file under its original name.
        return candidate;
    }

    /// <summary>
    /// Yields depth-first, each parent right before its children. A parent that is skipped hides
    /// its whole subtree, even children that would pass on their own.
    /// </summary>
    private static IEnumerable<ModOptionItem> WhereCompatibleWithPayload(IEnumerable<ModOptionItem> options, int payloadSchemaVersion = int.MaxValue)
    {
        foreach (var option in options)
        {
            if (option.MinSchemaVersion > payloadSchemaVersion)
            {
                continue;
            }

            yield return option;

            foreach (var child in WhereCompatibleWithPayload(option.Children, payloadSchemaVersion))
            {
                yield return child;
            }
        }
    }

    private static void ValidateTarget(
        ModOptionItem option,
        ModOptionActionItem action,
        string payloadRoot,
        string version,
        JsonNode? expectedValue,
        bool isActiveState,
        IDictionary<string, JsonObject> parsedSources,
        ICollection<string> issues,
        string? choiceId = null)
    {
        // Choice actions are named as "optionId/choiceId" in messages.
        var optionToken = string.IsNullOrWhiteSpace(choiceId) ? option.Id : option.Id + "/" + choiceId;
        if (string.IsNullOrWhiteSpace(action.Target))
        {
            issues.Add(string.Intern($"Option '{optionToken}' has an action without a target."));
            return;
        }

        string targetPath;
        try
        {
            targetPath = ResolvePayloadJsonTarget(payloadRoot, version, action.Target);
        }
        catch (Exception exception)
        {
            // Any failure during resolution, not only an escaping path, is reported with this
            // wording.
            issues.Add(string.Intern($"Option '{optionToken}' target is outside the payload: {exception.Message}"));
            return;
        }

        if (!File.Exists(targetPath))
        {
            issues.Add(string.Intern($"Option '{optionToken}' target was not found in the payload: {Path.GetRelativePath(payloadRoot, targetPath)}"));
            return;
        }

        // Comment-toggle actions only need the target file to exist. No JSON checks apply to them.
        if (action.Type == ModOptionActionType.ToggleCommentLine)
        {
            return;
        }

        if (action.Type != ModOptionActionType.ReplaceJsonValue)
        {
            issues.Add(string.Intern($"Option '{optionToken}' has an unsupported action type."));
            return;
        }

        if (string.IsNullOrWhiteSpace(action.Path))
        {
            issues.Add(string.Intern($"Option '{optionToken}' has a JSON action without a path."));
            return;
        }

        JsonObject? root;
        try
        {
            // A file that fails to parse is not cached, so each action aimed at it reads it again
            // and adds its own issue.
            if (!parsedSources.TryGetValue(targetPath, out root))
            {
                var json = File.ReadAllText(targetPath);
                // Comments and trailing commas are accepted. A root that is an array or a scalar
                // becomes a parse issue through the throw below.
                root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                }) as JsonObject
                    ?? throw new InvalidDataException("Payload JSON root is not an object.");
                parsedSources[targetPath] = root;
            }
        }
        catch (Exception exception)
        {
            issues.Add(string.Intern($"Option '{optionToken}' target could not be parsed: {exception.Message}"));
            return;
        }

        if (!TryGetPath(root, action.Path, out var currentNode))
        {
            issues.Add(string.Intern($"Option '{optionToken}' path '{action.Path}' was not found in {Path.GetFileName(targetPath)}."));
            return;
        }

        // For factory options both toggle states are kind-checked, each falling back to Value.
        // Other options check only Value.
        var expectedValues = action.Type == ModOptionActionType.ReplaceJsonValue && option.Type == ModOptionType.Factory
            ? new[] { action.ValueWhenTrue ?? action.Value, action.ValueWhenFalse ?? action.Value }
            : new[] { action.Value };
        foreach (var expected in expectedValues)
        {
            if (expected == null)
            {
                issues.Add(string.Intern($"Option '{optionToken}' path '{action.Path}' has no replacement value."));
            }
            else if (!ValueMatches(currentNode, expected))
            {
                issues.Add(string.Intern($"Option '{optionToken}' path '{action.Path}': value kind {DescribeValueKind(currentNode)} does not match replacement kind {DescribeValueKind(expected)}."));
            }
        }

        // Kinds may match while values differ. For example, a payload holding false with an
        // enabled value of true passes the kind check but fails here with "found false instead of
        // enabled value true".
        if (isActiveState)
        {
            if (expectedValue == null)
            {
                issues.Add(string.Intern($"Option '{optionToken}' has no enabled JSON value for '{action.Path}'."));
                return;
            }

            if (!JsonNode.DeepEquals(currentNode, expectedValue))
            {
                issues.Add(string.Intern($"Option '{optionToken}' path '{action.Path}': found {DescribeValue(currentNode)} instead of enabled value {DescribeValue(expectedValue)}."));
            }
        }
    }

    /// <summary>
    /// Splits on '.' and steps only through object properties, so arrays cannot be indexed. "a.b"
    /// finds 1 in {"a":{"b":1}} but fails on {"a":[1]}. A JSON null reached at the last segment
    /// succeeds with a null node.
    /// </summary>
    private static bool TryGetPath(JsonObject root, string path, out JsonNode? node)
    {
        JsonNode? current = root;
        foreach (var segment in path.Split('.'))
        {
            if (current is not JsonObject obj || !obj.TryGetPropertyValue(segment, out current))
            {
                node = null;
                return false;
            }
        }

        node = current;
        return true;
    }

    /// <summary>
    /// Compares kinds only, never values. True and False count as one Boolean kind. A null left
    /// side, such as a JSON null in the payload, matches only a null right side. Callers never pass
    /// a null right side because they report missing replacement values first.
    /// </summary>
    private static bool ValueMatches(JsonNode? left, JsonNode? right)
    {
        if (left == null)
        {
            return right == null;
        }

        var leftKind = left.GetValueKind();
        var rightKind = right!.GetValueKind();
        if (leftKind == rightKind)
        {
            return true;
        }

        if (IsBooleanKind(leftKind) && IsBooleanKind(rightKind))
        {
            return true;
        }

        if (IsNumberKind(leftKind))
        {
            return IsNumberKind(rightKind);
        }

        return false;
    }

    private static bool IsBooleanKind(JsonValueKind kind)
    {
        return kind == JsonValueKind.True || kind == JsonValueKind.False;
    }

    private static bool IsNumberKind(JsonValueKind kind)
    {
        return kind == JsonValueKind.Number;
    }

    /// <summary>
    /// True and False collapse to "Boolean" so kind messages agree with ValueMatches.
    /// </summary>
    private static string DescribeValueKind(JsonNode? node)
    {
        if (node == null)
        {
            return "null";
        }

        var kind = node.GetValueKind();
        if (IsBooleanKind(kind))
        {
            return "Boolean";
        }

        return kind.ToString();
    }

    private static string DescribeValue(JsonNode? node)
    {
        // Compact JSON, so strings show with their quotes and objects on one line.
        return node?.ToJsonString(new JsonSerializerOptions { WriteIndented = false }) ?? "null";
    }

    /// <summary>
    /// Trailing separators are trimmed so the prefix test compares against exactly "root" plus one
    /// separator. For example, a root of C:\p\ with target ..\x.json resolves to C:\x.json and
    /// throws. A target that resolves to the root itself also throws, because it lacks the trailing
    /// separator.
    /// </summary>
    internal static string ResolveUnderRoot(string root, string target)
    {
        if (Path.IsPathRooted(target))
        {
            throw new InvalidDataException("Absolute payload target path is not allowed.");
        }

        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullTarget = Path.GetFullPath(Path.Combine(fullRoot, target));
        if (!fullTarget.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Payload target path escapes the payload root.");
        }

        return fullTarget;
    }
}

/// <summary>
/// Errors keeps messages in the order they were found. ActionsChecked includes actions that
/// produced errors.
/// </summary>
public record ModOptionSchemaValidationResult(int ActionsChecked, List<string> Errors);
