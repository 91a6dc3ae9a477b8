using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Xml.Linq;
using WpfBorder = System.Windows.Controls.Border;
using System.Windows.Media.Animation;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages
{
    /// <summary>
    /// ModSelectPage.xaml 的交互逻辑
    /// </summary>
    public partial class ModSelectPage : Page, IWizardPage
    {
        /// <summary>
        /// Preview runs before the item's own child controls handle the click. The handler
        /// hit-tests the point and walks up the visual tree to the enclosing ListBoxItem, so a
        /// click on any element inside an item selects that item's mod. The event is not marked
        /// handled, so normal list selection still follows.
        /// </summary>
        private void ListMods_PreviewMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(ListMods);
            // The innermost element under the point. This is null over empty space, and then the
            // loop does nothing.
            var v = this.ListMods.InputHitTest(pos) as DependencyObject;
            while (v != null)
            {
                if (v is ListBoxItem item)
                {
                    if (item.Content is ModListItemViewModel vmOnClick)
                    {
                        // A reference comparison: clicking the mod already shown does not rebuild
                        // its preview.
                        if (vmOnClick != _selectedMod)
                        {
                            _selectedMod = vmOnClick;
                            ShowModPreview(vmOnClick);
                        }
                        return; // Found the item, stop searching.
                    }
                }
                v = System.Windows.Media.VisualTreeHelper.GetParent(v);
            }
        }

        /// <summary>
        /// An empty condition accepts every option. The three risk keywords are matched ignoring
        /// case and test RiskLevel. Any other condition is an exact, case-sensitive category name.
        /// A blank category counts as the fallback name, so filtering on that name picks the
        /// uncategorised options.
        /// </summary>
        private static bool IsConditionAvailable(ModOptionItem option, string condition)
        {
            if (string.IsNullOrEmpty(condition)) return true;
            if (string.Equals(condition, "Safe可用", StringComparison.OrdinalIgnoreCase))
                return option.RiskLevel == ModRiskLevel.Safe;
            if (string.Equals(condition, "Caution可用", StringComparison.OrdinalIgnoreCase))
                return option.RiskLevel == ModRiskLevel.Caution;
            if (string.Equals(condition, "Danger可用", StringComparison.OrdinalIgnoreCase))
                return option.RiskLevel == ModRiskLevel.Danger;
            string? cat = option.Category;
            if (string.IsNullOrWhiteSpace(cat))
                cat = "未分类";
            return string.Equals(cat, condition, StringComparison.Ordinal);
        }

        /// <summary>
        /// Flattens the option tree into rows of (option, depth, expanded). Depth 0 is a top-level
        /// option. Only top-level options face the category filter, and their children are not
        /// filtered by category. While a search is active, every row counts as expanded, so a
        /// collapsed group cannot hide a match.
        /// </summary>
        private List<(ModOptionItem Option, int Depth, bool IsGroupExpanded)> GetFilteredRows(ModItem mod)
        {
            var rows = new List<(ModOptionItem Option, int Depth, bool IsGroupExpanded)>();
            // A whitespace-only search box counts as no search.
            string q = (TbSearch.Text ?? "").Trim();

            // Built once per call from the full option list, not from the filtered rows.
            var lookup = ModOptionsLoader.BuildLookup(mod.Options);

            foreach (var option in mod.Options)
            {
                if (_isOptionCategoryFilter && !IsConditionAvailable(option, _categoryFilter)) continue;
                if (string.IsNullOrEmpty(q) || OptionOrDescendantMatches(option, q))
                {
                    if (ModOptionsLoader.IsVisible(option, lookup))
                    {
                        bool isExpanded = !string.IsNullOrEmpty(q) || !_collapsedGroupIds.Contains(option.Id);
                        rows.Add((option, 0, isExpanded));
                        if (isExpanded)
                        {
                            // Passes whether the parent itself matched. If it did, all its visible
                            // children are listed, not only the matching ones. Example: a search
                            // for "size" that matches a group's title lists every child of that
                            // group.
                            AddChildren(rows, option.Children, 1, lookup, q, OptionMatches(option, q));
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Recursive, one level deeper per call. A child that is not visible is skipped together
        /// with its whole subtree.
        /// </summary>
        private void AddChildren(List<(ModOptionItem Option, int Depth, bool IsGroupExpanded)> rows,
                                 IEnumerable<ModOptionItem> children, int depth, IDictionary<string, ModOptionItem> lookup,
                                 string q, bool ancestorMatched)
        {
            foreach (var child in children)
            {
                if (!ModOptionsLoader.IsVisible(child, lookup)) continue;
                if (string.IsNullOrEmpty(q) || ancestorMatched || OptionOrDescendantMatches(child, q))
                {
                    bool isExpanded = !string.IsNullOrEmpty(q) || !_collapsedGroupIds.Contains(child.Id);
                    rows.Add((child, depth, isExpanded));
                    if (isExpanded && (child.Children?.Count ?? 0) > 0)
                    {
                        // Once an ancestor matches, descendants no longer need their own match.
                        bool childAncestorMatched = ancestorMatched || OptionMatches(child, q);
                        AddChildren(rows, child.Children!, depth + 1, lookup, q, childAncestorMatched);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the option rows for mod. A null mod, or a mod without options, clears the rows
        /// and shows the empty card.
        /// </summary>
        private void LoadModOptions(ModItem? mod, bool preserveScrollPosition = true)
        {
            _configuredMod = mod;
            // This is false for a null mod, because a lifted comparison with null is false.
            bool hasOptions = mod?.Options.Count > 0;
            // Always collapsed here; no path in this method shows it.
            ToggleModOptions.Visibility = Visibility.Collapsed;
            NoModOptionsCard.Visibility = hasOptions ? Visibility.Collapsed : Visibility.Visible;

            // hasOptions is already false for a null mod. The extra check lets the compiler treat
            // mod as non-null below.
            if (!hasOptions || mod == null)
            {
                _modOptionRows.Clear();
                UpdateActiveModulesSummary();
                UpdateInspectorPanel();
                UpdateTabHeaders();
                return;
            }

            // The first top-level option becomes the inspected one when none is selected.
            if (_selectedOption == null && mod.Options.Count > 0)
                _selectedOption = mod.Options[0];

            var rows = GetFilteredRows(mod);

            // If the new rows equal the current ones by option reference, depth and expansion, the
            // existing row view models are kept and only their inspected flag is refreshed. The
            // list then keeps its item containers and scroll position.
            if (preserveScrollPosition && _modOptionRows.Count == rows.Count && rows.Count > 0)
            {
                bool rowsAreIdentical = true;
                for (int i = 0; i < rows.Count; i++)
                {
                    var current = _modOptionRows[i];
                    var target = rows[i];
                    if (current.Option != target.Option ||
                        current.Depth != target.Depth ||
                        current.IsGroupExpanded != target.IsGroupExpanded)
                    {
                        rowsAreIdentical = false;
                        break;
                    }
                }

                if (rowsAreIdentical)
                {
                    foreach (var row in _modOptionRows)
                    {
                        row.IsInspected = (_selectedOption == row.Option);
                        row.NotifyStateChanged();
                    }

                    NoModOptionsCard.Visibility = Visibility.Collapsed;
                    UpdateActiveModulesSummary();
                    UpdateInspectorPanel();
                    UpdateTabHeaders();
                    return;
                }
            }

            // Otherwise the whole collection is replaced, which resets scrolling.
            _modOptionRows.Clear();
            foreach (var row in rows)
            {
                bool isInspected = (_selectedOption == row.Option);
                _modOptionRows.Add(new ModOptionRowViewModel(row.Option, row.Depth, row.IsGroupExpanded, isInspected));
            }
            if (_selectedOption == null && _modOptionRows.Count > 0)
                _selectedOption = _modOptionRows[0].Option;

            // A filter or search can leave zero rows even though the mod has options, so the empty
            // card is decided again here.
            NoModOptionsCard.Visibility = _modOptionRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateActiveModulesSummary();
            UpdateInspectorPanel();
            UpdateTabHeaders();
        }

        /// <summary>
        /// A case-insensitive substring test over eight fields. A null field never matches.
        /// </summary>
        private static bool OptionMatches(ModOptionItem o, string q)
        {
            return (o.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.Category?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.Badge?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.RiskBadgeText?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.PrimaryTargetFile?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.PrimaryJsonKey?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.Id?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Depth-first and stops at the first hit. AddChildren calls it again for each child, so a
        /// deep subtree is walked more than once.
        /// </summary>
        private static bool OptionOrDescendantMatches(ModOptionItem option, string q)
		{
			return OptionMatches(option, q) || option.Children.Any((ModOptionItem c) => OptionOrDescendantMatches(c, q));
		}

        /// <summary>
        /// Toggles the group's Id in the collapsed set and makes the group the inspected option.
        /// The set is keyed by Id and is still toggled during a search, where it is ignored until
        /// the search is cleared.
        /// </summary>
        private void ToggleGroupExpansion_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.DataContext is ModOptionRowViewModel row)) return;
            if (_collapsedGroupIds.Contains(row.Option.Id))
                _collapsedGroupIds.Remove(row.Option.Id);
            else
                _collapsedGroupIds.Add(row.Option.Id);
            _selectedOption = row.Option;
            // false forces a full rebuild even when the row shapes match.
            LoadModOptions(_configuredMod, false);
            // Marked handled so the click does not also bubble to the enclosing list item.
            e.Handled = true;
        }

        /// <summary>
        /// Expands every group. The scroll position survives when the rows come out unchanged.
        /// </summary>
        private void ResetGroupExpansion_Click(object sender, RoutedEventArgs e)
        {
            _collapsedGroupIds.Clear();
            LoadModOptions(_configuredMod, true);
        }
    }
}
