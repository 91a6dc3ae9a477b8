using System.IO;
using System.Xml.Linq;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services;

public static partial class ModOptionsLoader
{
    public static (List<ModOptionItem> Tree, Dictionary<string, string> Values) Load(string xmlPath)
    {
        // XDocument.Load throws on a missing file or malformed XML; nothing here catches it.
        var document = XDocument.Load(xmlPath);
        // Top-level elements with an unknown tag are dropped, along with everything inside them.
        var tree = document.Root?.Elements()
            .Select(x => ParseElement(x, null))
            .Where(x => x is not null)
            .Cast<ModOptionItem>()
            .ToList()
            ?? [];

        // Ids compare ignoring case here and in the index, so "Foo" and "foo" share one entry.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var byId = BuildIndex(tree);
        foreach (var option in byId.Values)
        {
            // Empty items and items without an id get no stored value.
            if (option.ControlType == ModOptionDisplayType.Empty || string.IsNullOrWhiteSpace(option.Id))
            {
                continue;
            }

            // The switch is on DefaultValue, which ParseDisplayType builds from the "default"
            // attribute text, not on ControlType; only a "default" of "Check" or "Mod" picks the
            // boolean branches, every other item stores its raw Value.
            values[option.Id] = option.DefaultValue switch
            {
                ModOptionDisplayType.Checkbox => option.DefaultSelected ? "true" : "false",
                ModOptionDisplayType.Mod => option.EnabledByDefault ? "true" : "false",
                _ => option.Value
            };
        }

        return (tree, values);
    }

    public static (List<ModOptionItem> Tree, Dictionary<string, string> Values) LoadWithFallback(string folderPath, string fileName)
    {
        var filePath = Path.Combine(folderPath, fileName);
        // An exact name match is tried first, then a lone XML file in the folder, then a name
        // inferred from all XML files; if all fail, FileNotFoundException is thrown.
        if (File.Exists(filePath))
        {
            return Load(filePath);
        }

        var xmlFiles = Directory.GetFiles(folderPath, "*.xml", SearchOption.TopDirectoryOnly);
        if (xmlFiles.Length == 1)
        {
            return Load(xmlFiles[0]);
        }

        var inferredFiles = ModInstallationRules.InferXmlFiles(xmlFiles);
        if (inferredFiles.TryGetValue(fileName, out var inferredFile) && File.Exists(inferredFile))
        {
            return Load(inferredFile);
        }

        throw new FileNotFoundException($"Unable to locate XML file '{fileName}' under '{folderPath}'.");
    }

    public static bool IsVisibleOrDirty(ModOptionItem item, IDictionary<string, ModOptionItem> allById)
    {
        if (IsVisible(item, allById))
        {
            return true;
        }

        if (!item.IsDirty || item.ControlType == ModOptionDisplayType.Empty)
        {
            return false;
        }

        var current = item.Parent;
        while (current is not null)
        {
            if (current.ControlType == ModOptionDisplayType.Empty)
            {
                return false;
            }

            if (current.ControlType == ModOptionDisplayType.Switcher)
            {
                var value = Resolve(current.Id, allById);
                // An EnabledId of "0" keeps a dirty item listed under any switcher value, so a
                // changed option whose switcher is off is still offered.
                if (!string.Equals(value, item.EnabledId, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(item.EnabledId, "0", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            current = current.Parent;
        }

        return true;
    }

    public static IEnumerable<ModOptionItem> EnumerateVisible(IEnumerable<ModOptionItem> items, IDictionary<string, ModOptionItem> allById)
    {
        foreach (var item in items)
        {
            if (!IsVisible(item, allById))
            {
                continue;
            }

            yield return item;
            foreach (var child in EnumerateVisible(item.Children, allById))
            {
                yield return child;
            }
        }
    }

    public static IEnumerable<ModOptionItem> EnumerateVisibleOrDirty(IEnumerable<ModOptionItem> items, IDictionary<string, ModOptionItem> allById)
    {
        foreach (var item in items)
        {
            // Children are walked even when the parent is hidden, so a dirty option deep under a
            // hidden branch is still yielded; EnumerateVisible instead prunes the whole subtree.
            if (IsVisible(item, allById) || item.IsDirty)
            {
                yield return item;
            }

            foreach (var child in EnumerateVisibleOrDirty(item.Children, allById))
            {
                yield return child;
            }
        }
    }

    private static ModOptionItem? ParseElement(XElement element, ModOptionItem? parent)
    {
        var type = element.Name.LocalName switch
        {
            "Switcher" => ModOptionDisplayType.Switcher,
            "Check" => ModOptionDisplayType.Checkbox,
            "Choice" => ModOptionDisplayType.Choice,
            "Mod" => ModOptionDisplayType.Mod,
            "Label" => ModOptionDisplayType.Label,
            "Action" => ModOptionDisplayType.Action,
            "Empty" => ModOptionDisplayType.Empty,
            _ => (ModOptionDisplayType?)null
        };

        if (type is null)
        {
            return null;
        }

        var item = new ModOptionItem
        {
            Parent = parent,
            ControlType = type.Value,
            Name = (string?)element.Attribute("name") ?? string.Empty,
            Id = (string?)element.Attribute("id") ?? string.Empty,
            EnabledId = (string?)element.Attribute("enabled") ?? string.Empty,
            EnabledByDefault = bool.TryParse((string?)element.Attribute("enabled"), out var enabled) && enabled,
            DefaultValue = ParseDisplayType((string?)element.Attribute("default")),
            Tooltip = (string?)element.Attribute("tip") ?? string.Empty,
            Url = (string?)element.Attribute("url") ?? string.Empty,
            IsWarning = bool.TryParse((string?)element.Attribute("isWarning"), out var isWarning) && isWarning,
            DependenciesText = string.Join(' ', element.Descendants("dependencies").Descendants("file").Select(file => (string?)file.Attribute("file")).Where(x => !string.IsNullOrWhiteSpace(x))),
            Value = (string?)element.Attribute("default") ?? (type == ModOptionDisplayType.Switcher ? "0" : "false")
        };
        // Any dependency file path containing "restart", in any case, marks the item as needing a
        // restart.
        item.IsRestartRequired = item.DependenciesText.Contains("restart", StringComparison.OrdinalIgnoreCase);

        // Children are parsed with this item as parent before any choice or checkbox defaults are
        // set, so the choice check can inspect them.
        foreach (var child in element.Elements().Select(x => ParseElement(x, item)))
        {
            if (child is not null)
            {
                item.Children.Add(child);
            }
        }

        if (item.ControlType == ModOptionDisplayType.Choice && item.Children.Count > 0)
        {
            item.DefaultSelected = item.Children.Any(x => x is ModOptionChoiceItem { Selected: true });
        }

        if (item.ControlType == ModOptionDisplayType.Checkbox)
        {
            // For a checkbox, the presence of a direct "selected" child element alone means
            // selected by default; its content is ignored.
            item.DefaultSelected = element.Element("selected") is not null;
        }

        return item;
    }

    private static Dictionary<string, ModOptionItem> BuildIndex(IEnumerable<ModOptionItem> items)
    {
        var results = new Dictionary<string, ModOptionItem>(StringComparer.OrdinalIgnoreCase);
        void Walk(ModOptionItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.Id))
            {
                // When two items share an id, the one met later in the depth-first walk replaces
                // the earlier one.
                results[item.Id] = item;
            }

            foreach (var child in item.Children)
            {
                Walk(child);
            }
        }

        foreach (var item in items)
        {
            Walk(item);
        }

        return results;
    }

    private static string Resolve(string id, IDictionary<string, ModOptionItem> allById)
    {
        // Unknown ids resolve to "0", the same as an off switcher.
        return allById.TryGetValue(id, out var item)
            ? item.CurrentValue
            : "0";
    }

    private static ModOptionDisplayType ParseDisplayType(string? value)
    {
        return value switch
        {
            "Switcher" => ModOptionDisplayType.Switcher,
            "Check" => ModOptionDisplayType.Checkbox,
            "Choice" => ModOptionDisplayType.Choice,
            "Label" => ModOptionDisplayType.Label,
            "Mod" => ModOptionDisplayType.Mod,
            "Action" => ModOptionDisplayType.Action,
            _ => ModOptionDisplayType.Empty
        };
    }
}
