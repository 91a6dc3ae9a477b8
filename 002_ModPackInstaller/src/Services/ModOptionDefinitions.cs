using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace ModPackInstaller.Models;

/// <summary>Root of modOption.ini (JSON): one entry per mod with its option definitions.</summary>
public sealed class OptionsRootDto
{
    public List<ModOptionsDto> Mods { get; set; } = new();
}

/// <summary>
/// ModId pairs this entry with the ModItem of the same Id. In the tests, "modId": "A" attaches to
/// mod A.
/// </summary>
public sealed class ModOptionsDto
{
    public string? ModId { get; set; }
    public List<ModOptionDefinition> Options { get; set; } = new();
}

/// <summary>
/// One option. Options nests its child options. In modOption.ini the JSON names are camelCase, such
/// as "defaultValue" and "valueWhenTrue".
/// </summary>
public sealed class ModOptionDefinition
{
    public string Id { get; set; } = "";
    public string? Type { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Badge { get; set; }
    public int MinSchemaVersion { get; set; }
    public string? ParentId { get; set; }
    public List<string>? VisibleWhenParentValues { get; set; }
    public JsonNode? DefaultValue { get; set; }
    public Dictionary<string, JsonNode?> DefaultValueByClient { get; set; } = new();
    public List<ModOptionActionDefinition> Actions { get; set; } = new();
    public List<ModOptionChoiceDefinition> Choices { get; set; } = new();
    public List<ModOptionDefinition> Options { get; set; } = new();
}

public sealed class ModOptionChoiceDefinition
{
    public string Id { get; set; } = "";
    public string? Label { get; set; }
    public string? Description { get; set; }
    public List<ModOptionActionDefinition> Actions { get; set; } = new();
}

/// <summary>
/// One edit to a target file. In the tests, a Toggle uses CreateFile with Path "settings.enabled"
/// plus ValueWhenTrue/ValueWhenFalse, and CommentLine with MatchLine "enable_x=1". Target may
/// contain {version}.
/// </summary>
public sealed class ModOptionActionDefinition
{
    public string? Type { get; set; }
    public string? Target { get; set; }
    public string? Path { get; set; }
    public string? MatchLine { get; set; }
    public string? CommentPrefix { get; set; }
    public bool AddIfMissing { get; set; }
    public JsonNode? Value { get; set; }
    public JsonNode? ValueWhenTrue { get; set; }
    public JsonNode? ValueWhenFalse { get; set; }
}
