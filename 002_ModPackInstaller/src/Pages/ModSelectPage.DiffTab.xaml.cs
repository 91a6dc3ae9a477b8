/*
 * Rebuilds the mod page's diff tab and summary text from the current mod list and the selected
 * mod's options. UpdateTabHeaders turns the active mods into diff entries and deploy package
 * labels, then shows the diff count and the empty banner. UpdateActiveModulesSummary counts
 * enabled and changed options, using CountAllDirty to include nested children. The two option
 * handlers store the clicked row's option, redraw the selected mod's options and refresh the
 * details panel.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages
{
    public partial class ModSelectPage : Page, IWizardPage
    {
        private void UpdateTabHeaders()
        {
            // Both lists are cleared first, so with no window or no mods the count drops to zero
            // and the empty banner shows.
            _jsonDiffEntries.Clear();
            _deployPackages.Clear();

            if (_mainWindow != null && _allMods.Count > 0)
            {
                var activeMods = _allMods
                    .Where(v => v.IsActive)
                    .Select(v => v.Mod)
                    .ToList();

                foreach (var entry in ModPackInstaller.Services.ModOptionsLoader.BuildJsonDiffEntries(activeMods))
                    _jsonDiffEntries.Add(entry);

                foreach (var mod in activeMods)
                    _deployPackages.Add($"{mod.Title} — {mod.Category}");
            }

            // For example, three diff entries give "Diff list [3]" and collapse the banner.
            var diffN = _jsonDiffEntries.Count;
            BtnTabDiff.Content = $"Diff list [{diffN}]";
            TbDiffCountSummary.Text =
                $"(fields vs games/*.json — rows where you differ from the installed pack file: {diffN})";

            NoDiffEntriesBanner.Visibility = diffN == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Updates the summary line and difference badge for the selected mod.</summary>
        private void UpdateActiveModulesSummary()
        {
            var selectedMod = GetSelectedMod();
            // A selected mod with an empty option list also gets the prompt and a blank badge.
            if (selectedMod == null || selectedMod.Options.Count == 0)
            {
                TbActiveModulesSummary.Text = "Select a mod to view options";
                TbDirtyBadge.Text = "";
                return;
            }

            var total = selectedMod.Options.Count;
            var enabled = selectedMod.Options.Count(o => o.ToggleValue);
            // This counts only top-level options, while dirtyTotal also counts descendants: one
            // changed parent with two changed children gives dirty 1 and dirtyTotal 3.
            var dirty = selectedMod.Options.Count(o => o.IsDirty);
            var dirtyTotal = CountAllDirty(selectedMod.Options);

            var syncBit = _syncResult.FoundInstalledConfigs
                ? "configs: ✓ synced"
                : "no configs folder (add .json or choose game under \\Pandora\\)";

            TbActiveModulesSummary.Text =
                $"Showing {enabled} enabled of {total} items · {dirty} changed · {syncBit}";

            // The badge shows differences first, then a synced match, and otherwise a dash.
            if (dirtyTotal > 0)
            {
                TbDirtyBadge.Text =
                    $"● Differences (this module): {dirtyTotal}";
            }
            else if (_syncResult.FoundInstalledConfigs)
            {
                TbDirtyBadge.Text = "✓ Matches the installed pack json for this game";
            }
            else
            {
                TbDirtyBadge.Text = "—";
            }
        }

        /// <summary>
        /// Recurses depth-first, so each option adds itself if dirty plus every dirty descendant;
        /// an empty sequence yields 0.
        /// </summary>
        private static int CountAllDirty(IEnumerable<ModOptionItem> options)
        {
            var n = 0;
            foreach (var o in options)
            {
                if (o.IsDirty) n++;
                n += CountAllDirty(o.Children);
            }

            return n;
        }

        private void OptionRow_OnSelected(object sender, RoutedEventArgs e)
        {
            // Events raised during a refresh or before the row is loaded leave the selection alone
            // and trigger no redraw.
            if (_isRefreshing) return;
            if (sender is not FrameworkElement fe || !fe.IsLoaded) return;
            if (fe.DataContext is ModOptionRowViewModel vm)
                _selectedOption = vm.Option;
            if (_selectedMod != null)
                ShowModOptions(_selectedMod, true);
            UpdateOptionDetails();
        }

        private void Option_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshing) return;
            if (sender is not FrameworkElement fe || !fe.IsLoaded) return;
            if (fe.DataContext is ModOptionRowViewModel vm)
                _selectedOption = vm.Option;
            if (_selectedMod != null)
                ShowModOptions(_selectedMod, true);
            UpdateOptionDetails();
            // Unlike OptionRow_OnSelected, this handler also refreshes the HUD preview.
            UpdateHudPreview();
        }
    }
}
