/*
 * Turns parsed mod option definitions into a tree of option items and decides which items are
 * visible. BuildOptions walks the definitions recursively, passing each new item down as the
 * parent so that category, schema version, parent id and visibility defaults flow from parent to
 * child. Default values are picked per package client when one is known, and GuessPackageClient
 * can supply that client from a package.json beside the selected file. IndexOptions flattens the
 * finished tree into an id lookup, which IsVisible then uses to read the parent's current toggle
 * or choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services;

public static partial class ModOptionsLoader
{
    /// <summary>
    /// Returns true when there is no parent id, when the parent is not in the lookup, or when no
    /// parent values are listed. A toggle parent shows the child only while it is on, whatever the
    /// listed values say. Any other parent shows it when its selected choice id matches a listed
    /// value, ignoring case.
    /// </summary>
    public static bool IsVisible(ModOptionItem option, IDictionary<string, ModOptionItem> lookup)
    {
        if (string.IsNullOrWhiteSpace(option.ParentId))
            return true;

        if (!lookup.TryGetValue(option.ParentId, out var parent))
            return true;

        if (option.VisibleWhenParentValues.Count == 0)
            return true;

        return parent.Type switch
        {
            ModOptionType.Toggle => parent.ToggleValue,
            _ => option.VisibleWhenParentValues.Any(v => string.Equals(v, parent.SelectedChoiceId, StringComparison.OrdinalIgnoreCase))
        };
    }

    /// <summary>
    /// Later options with the same id overwrite earlier ones in the lookup. Options with a blank id
    /// are left out, but their children are still indexed.
    /// </summary>
    private static void IndexOptions(IEnumerable<ModOptionItem> options, IDictionary<string, ModOptionItem> lookup)
    {
        foreach (var option in options)
        {
            if (!string.IsNullOrWhiteSpace(option.Id))
                lookup[option.Id] = option;

            IndexOptions(option.Children, lookup);
        }
    }

    /// <summary>
    /// Each item's children are built only after the item itself is set up, so the recursive call
    /// sees its final category, schema version, id and type.
    /// </summary>
    private static List<ModOptionItem> BuildOptions(IEnumerable<ModOptionDefinition> definitions, ModOptionItem? parent, string? packageClient)
    {
        var items = new List<ModOptionItem>();

        foreach (var definition in definitions)
        {
            var type = ParseOptionType(definition.Type);
            // A blank category is inherited from the parent, or becomes empty at the top level.
            var category = string.IsNullOrWhiteSpace(definition.Category) ? parent?.Category ?? "" : definition.Category;
            // A child never needs a lower schema version than its parent. For example, a
            // definition with 0 under a parent with 3 gives Max(1, 3) = 3.
            var minSchemaVersion = Math.Max(
                definition.MinSchemaVersion <= 0 ? 1 : definition.MinSchemaVersion,
                parent?.MinSchemaVersion ?? 1);
            var item = new ModOptionItem
            {
                Id = definition.Id,
                PackageClient = packageClient,
                Title = string.IsNullOrWhiteSpace(definition.Title) ? definition.Id : definition.Title,
                Description = definition.Description ?? "",
                Category = category,
                Badge = definition.Badge ?? "",
                MinSchemaVersion = minSchemaVersion,
                ParentId = parent?.Id ?? definition.ParentId,
                Type = type,
                VisibleWhenParentValues = ParseVisibleWhenParentValues(definition.VisibleWhenParentValues, parent)
            };

            item.Actions = definition.Actions.Select(ParseAction).ToList();
            item.Choices = definition.Choices.Select(ToChoiceItem).ToList();

            var defaultValue = ResolveDefaultValue(definition, packageClient);
            if (type == ModOptionType.Toggle)
                item.InitializeToggle(AsBool(defaultValue, true));
            else
                item.InitializeChoice(AsString(defaultValue, item.Choices.FirstOrDefault()?.Id) ?? "");

            item.Children = BuildOptions(definition.Options, item, packageClient);
            items.Add(item);
        }

        return items;
    }

    private static JsonNode? ResolveDefaultValue(ModOptionDefinition definition, string? packageClient)
    {
        if (!string.IsNullOrWhiteSpace(packageClient))
        {
            // FirstOrDefault on key/value pairs yields a pair with a null key when nothing
            // matches, so the key check tells a real match from no match.
            var clientDefault = definition.DefaultValueByClient.FirstOrDefault(kvp => string.Equals(kvp.Key, packageClient, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(clientDefault.Key))
                return clientDefault.Value?.DeepClone();
        }

        return definition.DefaultValue?.DeepClone();
    }

    private static ModOptionChoiceItem ToChoiceItem(ModOptionChoiceDefinition definition)
    {
        return new ModOptionChoiceItem
        {
            Id = definition.Id,
            Label = string.IsNullOrWhiteSpace(definition.Label) ? definition.Id : definition.Label,
            Description = definition.Description ?? "",
            Actions = definition.Actions.Select(ParseAction).ToList()
        };
    }

    private static ModOptionActionItem ParseAction(ModOptionActionDefinition definition)
    {
        return new ModOptionActionItem
        {
            Type = ParseActionType(definition.Type),
            Target = definition.Target ?? "",
            Path = definition.Path ?? "",
            MatchLine = definition.MatchLine ?? "",
            CommentPrefix = string.IsNullOrWhiteSpace(definition.CommentPrefix) ? "//" : definition.CommentPrefix,
            AddIfMissing = definition.AddIfMissing,
            Value = definition.Value?.DeepClone(),
            ValueWhenTrue = definition.ValueWhenTrue?.DeepClone(),
            ValueWhenFalse = definition.ValueWhenFalse?.DeepClone()
        };
    }

    private static ModOptionType ParseOptionType(string? value)
    {
        // Any value other than "Toggle", null included, is treated as a choice option.
        return string.Equals(value, "Toggle", StringComparison.OrdinalIgnoreCase)
            ? ModOptionType.Toggle
            : ModOptionType.Choice;
    }

    private static ModOptionActionType ParseActionType(string? value)
    {
        // Any value other than "CreateFile" becomes a comment-line action.
        return string.Equals(value, "CreateFile", StringComparison.OrdinalIgnoreCase)
            ? ModOptionActionType.CreateFile
            : ModOptionActionType.CommentLine;
    }

    private static string? DescribeNode(JsonNode? node, string? fallback)
    {
        if (node is null)
            return fallback;
        return node.ToJsonString();
    }

    private static bool AsBool(JsonNode? node, bool fallback)
    {
        if (node is null)
            return fallback;
        try
        {
            // A JSON value that is not a boolean, such as the string "true", throws here and falls
            // back.
            return node.GetValue<bool>();
        }
        catch
        {
            return fallback;
        }
    }

    private static string? AsString(JsonNode? node, string? fallback)
    {
        if (node is null)
            return fallback;
        try
        {
            return node.GetValue<string>();
        }
        catch
        {
            // Non-string values are converted to their JSON text, so the number 5 becomes "5".
            return node.ToJsonString().Trim().Trim('"');
        }
    }

    /// <summary>
    /// Reads the "ksClient" property from a package.json in the selected file's folder; any missing
    /// file, bad JSON or wrong value type yields null.
    /// </summary>
    private static string? GuessPackageClient(string selectedFilePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(selectedFilePath));
            if (string.IsNullOrWhiteSpace(directory))
                return null;

            var packageJson = Path.Combine(directory, "package.json");
            if (!File.Exists(packageJson))
                return null;

            var root = JsonNode.Parse(File.ReadAllText(packageJson)) as JsonObject;
            return root?["ksClient"]?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }

    private static List<string> ParseVisibleWhenParentValues(List<string>? values, ModOptionItem? parent)
    {
        if (values is not null && values.Count > 0)
            return values;

        if (parent is not null && parent.Type == ModOptionType.Toggle)
            return new List<string> { "true" };

        return new List<string>();
    }
}
