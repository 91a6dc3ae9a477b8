/*
 * Filters the mod list as the search box text changes, and pushes the install-setting checkboxes
 * to the main window. Each text change rebuilds the filter on _collectionView from the trimmed
 * query and the current category state, then refreshes the view. When there is a query, the first
 * matching entry in _allMods becomes the selected item and _configuredMod, and the right panel is
 * redrawn from _configuredMod. The "none" button clears every setting checkbox and then syncs, so
 * the main window sees the same values.
 */
using ModPackInstaller.Services;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;

namespace ModPackInstaller.Pages
{
    public partial class ModSelectPage : Page, IWizardPage
    {
        // Pushes the install settings to the main window, if there is one
        private void SyncSettingsToMain()
        {
            // When there is no main window, the values stay only on the checkboxes until a later
            // call finds one.
            if (_mainWindow != null)
            {
                // A null IsChecked, which is the indeterminate state, counts as false.
                _mainWindow.DeployUninstaller = CbDeployUninstaller.IsChecked ?? false;
                _mainWindow.SaveLogsToGameFolder = CbSaveLogsToGame.IsChecked ?? false;
                _mainWindow.BackupConfigs = CbBackupConfigs.IsChecked ?? false;
                _mainWindow.ClearGameCache = CbClearGameCache.IsChecked ?? false;
                _mainWindow.ClearXvmCache = CbClearXvmCache.IsChecked ?? false;
                _mainWindow.ClearDownloads = CbClearDownloads.IsChecked ?? false;
            }
        }

        private void TbSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke rebuilds and reapplies the whole filter, so clearing the box
            // restores the category-only or unfiltered view at once.
            PerformNormalizedSearch();
        }

        private void PerformNormalizedSearch()
        {
            // There is nothing to filter until _collectionView exists.
            if (_collectionView == null) return;

            // A query of only whitespace trims to empty and counts as no search.
            var query = (TbSearch.Text ?? "").Trim();
            bool hasSearch = !string.IsNullOrEmpty(query);
            // The category filter applies only while _isOptionCategoryFilter is false and _categoryFilter is set.
            bool hasModCategory = !_isOptionCategoryFilter && _categoryFilter != null;

            // AUTO-SELECT FIRST MATCH
            if (hasSearch)
            {
                // Picks the first item in _allMods's order that matches. Spaces are removed
                // from both sides first, so "x vm" still finds "XVM". Subcategory is only compared
                // with spaces kept.
                var firstMatch = _allMods.FirstOrDefault(i => 
                    (i.Mod.Name != null && i.Mod.Name.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                    (i.Mod.DisplayName != null && i.Mod.DisplayName.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                    (i.Mod.Description != null && i.Mod.Description.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                    (i.Mod.Category != null && i.Mod.Category.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                    (i.Mod.ComponentCategory != null && i.Mod.ComponentCategory.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                    (i.Mod.Name != null && i.Mod.Name.ToLower().Contains(query.ToLower())) || 
                    (i.Mod.DisplayName != null && i.Mod.DisplayName.ToLower().Contains(query.ToLower())) || 
                    (i.Mod.Description != null && i.Mod.Description.ToLower().Contains(query.ToLower())) ||
                    (i.Mod.Category != null && i.Mod.Category.ToLower().Contains(query.ToLower())) || 
                    (i.Mod.ComponentCategory != null && i.Mod.ComponentCategory.ToLower().Contains(query.ToLower())) ||
                    (i.Mod.Subcategory != null && i.Mod.Subcategory.ToLower().Contains(query.ToLower())));

                // The selection is set only when the match is a different mod. Typing "xv" and
                // then "xvm" keeps the same first match, so the selection is not set again.
                if (firstMatch != null && _configuredMod != firstMatch.Mod)
                {
                    ListMods.SelectedItem = firstMatch;
                    _configuredMod = firstMatch.Mod;
                }
            }

            if (!hasSearch && !hasModCategory)
            {
                // A null Filter shows every item. Refresh is still needed so the view drops any
                // filter it applied before.
                _collectionView.Filter = null;
                _collectionView.Refresh();
            }
            else
            {
                // The lambda keeps the query and flags from this call. Later keystrokes replace
                // the whole filter rather than reading new text.
                _collectionView.Filter = (item) =>
                {
                    // The cast assumes every item in the view is a ModListItemViewModel.
                    var mvm = (ModListItemViewModel)item;
                    // A search takes priority over the category filter. With category "Sights" and
                    // query "xvm", matching mods from other categories are still shown.
                    if (hasSearch)
                    {
                        // This uses the same test as the auto-select above, so the selected first
                        // match always stays visible.
                        bool match = 
                            (mvm.Mod.Name != null && mvm.Mod.Name.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                            (mvm.Mod.DisplayName != null && mvm.Mod.DisplayName.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                            (mvm.Mod.Description != null && mvm.Mod.Description.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                            (mvm.Mod.Category != null && mvm.Mod.Category.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                            (mvm.Mod.ComponentCategory != null && mvm.Mod.ComponentCategory.ToLower().Replace(" ", "").Contains(query.ToLower().Replace(" ", ""))) || 
                            (mvm.Mod.Name != null && mvm.Mod.Name.ToLower().Contains(query.ToLower())) || 
                            (mvm.Mod.DisplayName != null && mvm.Mod.DisplayName.ToLower().Contains(query.ToLower())) || 
                            (mvm.Mod.Description != null && mvm.Mod.Description.ToLower().Contains(query.ToLower())) ||
                            (mvm.Mod.Category != null && mvm.Mod.Category.ToLower().Contains(query.ToLower())) || 
                            (mvm.Mod.ComponentCategory != null && mvm.Mod.ComponentCategory.ToLower().Contains(query.ToLower())) ||
                            (mvm.Mod.Subcategory != null && mvm.Mod.Subcategory.ToLower().Contains(query.ToLower()));
                        
                        return match;
                    }

                    if (hasModCategory)
                    {
                        // Category and ComponentCategory are compared whole and ignoring case,
                        // unlike the substring search.
                        bool match = 
                            (mvm.Mod.Category != null && mvm.Mod.Category.Equals(_categoryFilter, StringComparison.OrdinalIgnoreCase)) || 
                            (mvm.Mod.ComponentCategory != null && mvm.Mod.ComponentCategory.Equals(_categoryFilter, StringComparison.OrdinalIgnoreCase)) || 
                            (mvm.Mod.Unlockable == true && _categoryFilter.Equals("Unlockables", StringComparison.OrdinalIgnoreCase));
                        
                        return match;
                    }

                    return true; 
                };
                // Setting Filter alone does not re-filter a view whose filter is being replaced.
                // Refresh re-runs the predicate on every item.
                _collectionView.Refresh();
            }

            // This runs even when nothing matched, so the panel keeps showing the previous _configuredMod.
            UpdateRightPanel(_configuredMod, true);
        }

        // Switches off all install settings and pushes them to the main window
        private void BtnOptionsNone_Click(object sender, RoutedEventArgs e)
        {
            // Every setting is set to false, not null, so SyncSettingsToMain writes false for
            // each.
            CbDeployUninstaller.IsChecked = false;
            CbSaveLogsToGame.IsChecked = false;
            CbBackupConfigs.IsChecked = false;
            CbClearGameCache.IsChecked = false;
            CbClearXvmCache.IsChecked = false;
            CbClearDownloads.IsChecked = false;
            // The checkboxes were changed in code, so their values are pushed to the main window
            // here.
            SyncSettingsToMain();
        }
    }
}
