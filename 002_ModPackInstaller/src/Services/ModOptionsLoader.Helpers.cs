using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace ModPackInstaller.Services;

public static partial class ModOptionsLoader
{
    /// <summary>A toggle can be read back from a JSON action that names a file and a path.</summary>
    private static bool IsReadableToggleAction(ModOptionActionItem action)
        => action.Type == ModOptionActionType.SetJson && !string.IsNullOrWhiteSpace(action.Target) && !string.IsNullOrWhiteSpace(action.Path);

    /// <summary>A choice can be read back only when its JSON action also holds the value it writes.</summary>
    private static bool IsReadableChoiceAction(ModOptionActionItem action)
        => IsReadableToggleAction(action) && action.Value != null;

    /// <summary>The file name part of a target, shown as the short file in the diff list.</summary>
    private static string GetShortFileName(string? file)
    {
        if (string.IsNullOrWhiteSpace(file))
            return "";
        var normalized = file.Replace('\\', '/');
        return normalized[(normalized.LastIndexOf('/') + 1)..];
    }

    /// <summary>Two actions edit the same place when file, JSON path and match line agree.</summary>
    private static bool MatchesAction(ModOptionActionItem baseline, ModOptionActionItem current)
        => string.Equals(baseline.Target.Replace('\\', '/'), current.Target.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase)
            && string.Equals(baseline.Path, current.Path, StringComparison.Ordinal)
            && string.Equals(baseline.MatchLine, current.MatchLine, StringComparison.Ordinal);

    public static ModRiskLevel GetModuleRiskLevel(string id, string? packageClient, string? parentId)
        => !string.IsNullOrWhiteSpace(id) && HardcodedRiskLevels.TryGetValue(id, out var entry) ? entry.Item1 : ModRiskLevel.Safe;

    public static string GetModuleRiskBadgeText(ModRiskLevel level) => level switch
    {
        ModRiskLevel.Forbidden => "Forbidden",
        ModRiskLevel.Caution => "Caution",
        _ => "Safe"
    };

    /// <summary>Listed options point to the fair-play policy of the package's client; others have no reason.</summary>
    public static string GetModuleRiskReason(string id, string? packageClient, string? parentId)
    {
        var level = GetModuleRiskLevel(id, packageClient, parentId);
        if (level == ModRiskLevel.Safe)
            return "";
        var policyUrl = string.Equals(packageClient, "Lesta", StringComparison.OrdinalIgnoreCase) ? TankiPolicyUrl : WotPolicyUrl;
        return $"{GetModuleRiskBadgeText(level)}: {policyUrl}";
    }
}
