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
            if (tc7cdXDIge != null)
            {
                // An unchecked or indeterminate box is sent as false.
                tc7cdXDIge.DeployUninstaller = CbDeployUninstaller.IsChecked ?? false;
                tc7cdXDIge.SaveLogsToGameFolder = CbSaveLogsToGame.IsChecked ?? false;
                tc7cdXDIge.BackupConfigs = CbBackupConfigs.IsChecked ?? false;
                tc7cdXDIge.ClearGameCache = CbClearGameCache.IsChecked ?? false;
                tc7cdXDIge.ClearXvmCache = CbClearXvmCache.IsChecked ?? false;
                tc7cdXDIge.ClearDownloads = CbClearDownloads.IsChecked ?? false;
            }
        }

        // Note: Correctly scoped normalized search pipeline
        private void TbSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            PerformNormalizedSearch();
        }

        private void PerformNormalizedSearch()
        {
            // There is nothing to filter until zjeHdPmk exists.
            if (zjeHdPmk == null) return;

            // A null box reads as empty. A query of only spaces counts as no search.
            var query = (TbSearch.Text ?? "").Trim();
            bool hasSearch = !string.IsNullOrEmpty(query);
            // The category filter applies only while B4mZeJF9u is false and KG8UkRkXO is set.
            bool hasModCategory = !B4mZeJF9u && KG8UkRkXO != null;

            // AUTO-SELECT FIRST MATCH
            if (hasSearch)
            {
                // Picks the first item in tb_Qs7Ljj7h's order that matches. Spaces are removed
                // from both sides first, so "x vm" still finds "XVM". Subcategory is only compared
                // with spaces kept.
                var firstMatch = tb_Qs7Ljj7h.FirstOrDefault(i => 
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

                // Reassigning only on a change keeps each keystroke from reselecting the same mod.
                if (firstMatch != null && BbNbbj != firstMatch.Mod)
                {
                    ListMods.SelectedItem = firstMatch;
                    BbNbbj = firstMatch.Mod;
                }
            }

            // With no search and no category, a null filter shows every item. Refresh redraws the
            // view after the change.
            if (!hasSearch && !hasModCategory)
            {
                zjeHdPmk.Filter = null;
                zjeHdPmk.Refresh();
            }
            else
            {
                // The lambda captures query, hasSearch and hasModCategory from this call. It keeps
                // filtering with them until the next text change.
                zjeHdPmk.Filter = (item) =>
                {
                    var mvm = (ModListItemViewModel)item;
                    // A search takes precedence: while text is entered, the category selection is
                    // ignored.
                    if (hasSearch)
                    {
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
                        bool match = 
                            (mvm.Mod.Category != null && mvm.Mod.Category.Equals(KG8UkRkXO, StringComparison.OrdinalIgnoreCase)) || 
                            (mvm.Mod.ComponentCategory != null && mvm.Mod.ComponentCategory.Equals(KG8UkRkXO, StringComparison.OrdinalIgnoreCase)) || 
                            (mvm.Mod.Unlockable == true && KG8UkRkXO.Equals("Unlockables", StringComparison.OrdinalIgnoreCase));
                        
                        return match;
                    }

                    return true; 
                };
                zjeHdPmk.Refresh();
            }

            // This runs even when nothing matched, so the panel keeps showing the previous BbNbbj.
            UpdateRightPanel(BbNbbj, true);
        }

        // Switches off all install settings and pushes them to the main window
        private void BtnOptionsNone_Click(object sender, RoutedEventArgs e)
        {
            CbDeployUninstaller.IsChecked = false;
            CbSaveLogsToGame.IsChecked = false;
            CbBackupConfigs.IsChecked = false;
            CbClearGameCache.IsChecked = false;
            CbClearXvmCache.IsChecked = false;
            CbClearDownloads.IsChecked = false;
            // Sync runs once all six boxes are cleared, so the main window gets the final state.
            SyncSettingsToMain();
        }
    }
}
