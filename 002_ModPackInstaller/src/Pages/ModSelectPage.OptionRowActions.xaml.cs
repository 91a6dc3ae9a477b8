/*
 * Handles the option rows of the mod selection page: collapsing groups, choosing which option to
 * inspect, checkbox edits, resets and switching between the inspector and diff tabs. Row handlers
 * find the clicked row through GetRowModel and store its option in _selectedOption. The edit and
 * reset handlers then call LoadModOptions(_configuredMod, true) and UpdateHudPreview so the rows
 * and preview show the change. Resets set _isProgrammaticOptionChange first and clear it in a
 * finally block, so the flag is cleared even if the reset throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : Page, IWizardPage
{
    private void OnCollapseAllClick(object sender, RoutedEventArgs e)
    {
        var mod = GetConfigurableMod();
        if (mod == null) return;

        // Adds the Id of each option with children, at any depth, to _collapsedGroupIds. Leaf
        // options are never added.
        CollapseOptionsWithChildren(mod.Options);
        LoadModOptions(_configuredMod, false);
    }

    /// <summary>
    /// For example, group A holding group B holding leaf C adds A and B, but not C.
    /// </summary>
    private void CollapseOptionsWithChildren(IEnumerable<ModOptionItem> options)
    {
        foreach (var option in options)
        {
            if (option.Children.Count > 0)
            {
                _collapsedGroupIds.Add(option.Id);
                CollapseOptionsWithChildren(option.Children);
            }
        }
    }

    private void OnOptionNameMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not ModOptionRowViewModel row) return;
        // IsInspected flags are recomputed only when the selection changes. The inspector panel is
        // refreshed on every click.
        if (_selectedOption != row.Option)
        {
            _selectedOption = row.Option;
            foreach (var item in _modOptionRows)
                item.IsInspected = item.Option == _selectedOption;
        }
        UpdateInspectorPanel();
    }

    private void InspectOption_Click(object sender, RoutedEventArgs e)
    {
        // Unlike a name click, this always recomputes the flags and also switches to the inspector
        // tab.
        if (GetRowModel(sender) is { } row)
        {
            _selectedOption = row.Option;
            ShowInspectorTab(false);
            foreach (var item in _modOptionRows)
                item.IsInspected = item.Option == _selectedOption;
            UpdateInspectorPanel();
        }
    }

    private void OnOptionCheckboxClick(object sender, RoutedEventArgs e)
    {
        if (GetRowModel(sender) is { } row)
        {
            // The binding has already written the new value; the rows, summary, tabs and HUD
            // preview are refreshed to show it.
            _selectedOption = row.Option;
            LoadModOptions(_configuredMod, true);
            UpdateHudPreview();
            e.Handled = true;
        }
    }

    private void OnOptionCheckboxChecked(object sender, RoutedEventArgs e)
    {
        // Checking the box resets the option through ResetOption, which also reloads the rows and
        // preview.
        if (GetRowModel(sender) is { } row)
            ResetOption(row.Option);
    }

    private void OnResetSingleOption(object sender, RoutedEventArgs e)
    {
        if (GetRowModel(sender) is { } row)
        {
            // The flag stays set only while the model call runs, and is cleared before the rows
            // reload.
            _isProgrammaticOptionChange = true;
            try
            {
                row.Option.ResetToDefault();
            }
            finally
            {
                _isProgrammaticOptionChange = false;
            }
            _selectedOption = row.Option;
            LoadModOptions(_configuredMod, true);
            UpdateHudPreview();
        }
    }

    private void OnResetSelectedOption(object sender, RoutedEventArgs e)
    {
        if (_selectedOption != null)
        {
            ResetOption(_selectedOption);
        }
    }

    private void ResetOption(ModOptionItem option)
    {
        _isProgrammaticOptionChange = true;
        try
        {
            option.ResetSingleOption();
        }
        finally
        {
            _isProgrammaticOptionChange = false;
        }
        _selectedOption = option;
        LoadModOptions(_configuredMod, true);
        UpdateHudPreview();
    }

    private void OnToggleInspector(object sender, RoutedEventArgs e)
    {
        ShowInspectorTab(false);
    }

    private void OnToggleDiff(object sender, RoutedEventArgs e)
    {
        ShowInspectorTab(true);
    }

    private void ShowInspectorTab(bool showDiff)
    {
        // true shows the diff panel and false shows the inspector; exactly one of the two is
        // visible.
        TabInspectorPanel.Visibility = showDiff ? Visibility.Collapsed : Visibility.Visible;
        TabDiffPanel.Visibility = showDiff ? Visibility.Visible : Visibility.Collapsed;

        var tabStyle = TryFindResource("ModDetailsTabButtonStyle") as Style;
        // Falls back to TabButtonSelectedStyle when the first key is not found. If neither key
        // exists, the style is null.
        var selectedTabStyle = TryFindResource("ModDetailsSelectedTabButtonStyle") as Style
            ?? TryFindResource("TabButtonSelectedStyle") as Style;

        BtnTabInspector.Style = showDiff ? tabStyle : selectedTabStyle;
        BtnTabDiff.Style = showDiff ? selectedTabStyle : tabStyle;
    }

    /// <summary>
    /// MenuItem is a FrameworkElement, so a menu item whose own DataContext is a row matches the
    /// first arm. Otherwise the row is read from the context menu's PlacementTarget.
    /// </summary>
    private static ModOptionRowViewModel? GetRowModel(object sender) =>
        sender switch
        {
            FrameworkElement fe when fe.DataContext is ModOptionRowViewModel row => row,
            MenuItem mi => (mi.Parent as ContextMenu)?.PlacementTarget is FrameworkElement fe
                           && fe.DataContext is ModOptionRowViewModel row3
                ? row3 : null,
            _ => null,
        };

    private static string DisplayName(string name)
    {
        // Returns "-" for null, blank or "-" input.
        if (string.IsNullOrWhiteSpace(name) || name == "-") return "-";
        // For example, "mods\foo.dll.disabled" becomes "-foo.dll.disabled", while "mods\foo.dll"
        // is returned whole and unchanged.
        var n = Path.GetFileName(name.Replace('\\', Path.DirectorySeparatorChar));
        return !string.IsNullOrWhiteSpace(n) && n.EndsWith(".disabled",
            System.StringComparison.OrdinalIgnoreCase)
            ? "-" + n : name;
    }
}
