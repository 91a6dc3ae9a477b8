/*
 * Builds before/after diff entries describing how a mod option's current state differs from its
 * initial state. AddOptionDiffEntries treats toggles and choice options separately: it filters the
 * option's actions through GetDiffActions, resolves each action's file and key path, and appends
 * the resulting entries to the caller's list. Toggle entries compare the initial and current
 * toggle values, while choice entries compare the selected choice's action values against a
 * matching action in the initially selected choice.
 */
using ModPackInstaller.Models;
using ModPackInstaller.Packaging;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModPackInstaller.Services;

public static partial class ModOptionsLoader
{
    private static List<ModOptionActionItem> GetDiffActions(List<ModOptionActionItem> actions)
    {
        // Zero or one action is returned unchanged, so a lone EnsureJsonKeyPresent action still
        // produces an entry.
        if (actions.Count <= 1) return actions;
        var withoutEnsureKey = actions.Where(a => a.Type != ModOptionActionType.EnsureJsonKeyPresent).ToList();
        // If every action was EnsureJsonKeyPresent, the full list is kept; for example, two such
        // actions both remain.
        return withoutEnsureKey.Count > 0 ? withoutEnsureKey : actions;
    }

    private static void AddOptionDiffEntries(ModOptionItem option, List<ModOptionDiffEntry> entries)
    {
        if (option.Type == ModOptionType.Toggle)
        {
            var diffActions = GetDiffActions(option.Actions);
            if (diffActions.Count == 0)
            {
                // With no actions, one summary entry is added using the primary file and JSON key,
                // labelled with the enabled or disabled state.
                entries.Add(new ModOptionDiffEntry(option.Id, option.Title, option.PrimaryTargetFile, GetShortFileName(option.PrimaryTargetFile), option.PrimaryJsonKey, option.InitialToggleValue ? LabelsHostService.EnabledLabel : LabelsHostService.DisabledLabel, option.ToggleValue ? LabelsHostService.EnabledLabel : LabelsHostService.DisabledLabel, option.RiskLevel));
                return;
            }
            foreach (var action in diffActions)
            {
                // Backslashes become forward slashes, and a blank target falls back to the
                // option's primary file.
                var file = !string.IsNullOrWhiteSpace(action.Target) ? action.Target.Replace('\\', '/') : option.PrimaryTargetFile;
                // Path precedence is an explicit Path, then the match line with its label prefix,
                // then the option id.
                var path = !string.IsNullOrWhiteSpace(action.Path) ? action.Path : string.IsNullOrWhiteSpace(action.MatchLine) ? option.Id : LabelsHostService.MatchLinePrefix + action.MatchLine;
                // Comment-line toggles carry only state labels; other actions pass their resolved
                // value to DescribeNode, with the state label as the second argument.
                var before = action.Type != ModOptionActionType.ToggleCommentLine
                    ? DescribeNode(action.ResolveBaselineValue(option), option.InitialToggleValue ? LabelsHostService.EnabledLabel : LabelsHostService.DisabledLabel)
                    : option.InitialToggleValue ? LabelsHostService.EnabledLabel : LabelsHostService.DisabledLabel;
                var after = action.Type != ModOptionActionType.ToggleCommentLine
                    ? DescribeNode(action.ResolveValue(option), option.ToggleValue ? LabelsHostService.EnabledLabel : LabelsHostService.DisabledLabel)
                    : option.ToggleValue ? LabelsHostService.EnabledLabel : LabelsHostService.DisabledLabel;
                entries.Add(new ModOptionDiffEntry(option.Id, option.Title, file, GetShortFileName(file), path, before, after, option.RiskLevel));
            }
            return;
        }
        var selectedChoice = option.SelectedChoice;
        // The initial choice is matched by id without regard to case and is null when none
        // matches.
        var initialChoice = option.Choices.FirstOrDefault(c => string.Equals(c.Id, option.InitialSelectedChoiceId, StringComparison.OrdinalIgnoreCase));
        // With no selected choice, the list is empty and the summary entry built from the choice
        // ids is used.
        var selectedActions = selectedChoice?.Actions ?? [];
        var choiceActions = GetDiffActions(selectedActions);
        if (choiceActions.Count == 0)
        {
            entries.Add(new ModOptionDiffEntry(option.Id, option.Title, option.PrimaryTargetFile, GetShortFileName(option.PrimaryTargetFile), option.PrimaryJsonKey, option.InitialSelectedChoiceId, option.SelectedChoiceId, option.RiskLevel));
            return;
        }
        var initialActions = initialChoice?.Actions ?? [];
        foreach (var action in choiceActions)
        {
            var file = !string.IsNullOrWhiteSpace(action.Target) ? action.Target.Replace('\\', '/') : option.PrimaryTargetFile;
            var path = !string.IsNullOrWhiteSpace(action.Path) ? action.Path : string.IsNullOrWhiteSpace(action.MatchLine) ? option.Id : LabelsHostService.MatchLinePrefix + action.MatchLine;
            // When no initial-choice action matches, the before value is just the initial choice
            // id.
            var baselineAction = initialActions.FirstOrDefault(a => MatchesAction(a, action));
            var before = baselineAction != null ? DescribeNode(baselineAction.Value, option.InitialSelectedChoiceId) : option.InitialSelectedChoiceId;
            var after = DescribeNode(action.Value, option.SelectedChoiceId);
            entries.Add(new ModOptionDiffEntry(option.Id, option.Title, file, GetShortFileName(file), path, before, after, option.RiskLevel));
        }
    }
}
