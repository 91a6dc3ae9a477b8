/*
 * Keeps the mod selection page's summary in step with the user's choices. UpdateMainWindowState
 * collects the selected mods, hands them to the main window, shows the count and an estimated
 * install size, and then recounts the category list. The size comes from the install service's
 * plan check and is recomputed only when the game path or the selected ids change. Category counts
 * follow either the current package's options or the whole mod list. The checkbox handlers copy
 * each install setting to the main window, and the All button ticks every setting before saving
 * them.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages
{
    public partial class ModSelectPage : Page, IWizardPage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateMainWindowState()
        {
            // Until both the window and the service are set, nothing is updated, including the
            // category counts.
            if (_mainWindow == null || _installService == null) return;

            var selectedMods = _allMods.Where(m => m.IsSelected).Select(m => m.Mod).ToList();
            _mainWindow.RememberPackageSelection(selectedMods);
            int count = selectedMods.Count;
            TbSelectedCount.Text = $"{count} / {_allMods.Count}";

            if (count > 0 && !string.IsNullOrEmpty(_mainWindow.GamePath))
            {
                // Ids appear in _allMods order, so the same set of mods always yields the same
                // key, and a new game path also forces a recheck.
                string sizeKey = _mainWindow.GamePath + "|" + string.Join(";", selectedMods.Select(m => m.Id));
                // ValidateInstallPlan is only called when the key changes; otherwise the cached
                // _cachedTotalBytes is shown again, so repeated refreshes stay cheap.
                if (!string.Equals(_sizeCacheKey, sizeKey, StringComparison.Ordinal))
                {
                    var precheck = _installService.ValidateInstallPlan(
                        _mainWindow.GamePath, selectedMods);
                    _cachedTotalBytes = precheck.TotalBytes;
                    _sizeCacheKey = sizeKey;
                }

                string sizeText = FormatBytes(_cachedTotalBytes);
                TbSelectedSize.Text = $"~{sizeText}";
                _mainWindow.SetFooterText($"{count}/{_allMods.Count} выбрано ({sizeText})");
            }
            else
            {
                // With nothing selected or no game path, no plan check runs and the size shows as
                // a dash.
                TbSelectedSize.Text = "-";
                _mainWindow.SetFooterText($"{count}/{_allMods.Count} выбрано");
            }

            RefreshCategoryCounts();
        }

        private void RefreshCategoryCounts()
        {
            if (_categories.Count == 0)
                return;

            ModPackInstaller.Services.ModItem? pkg = GetCurrentPackage();

            // Slot 0 is the "all" entry. When the current package has options and slot 0 is an
            // option category, the counts are per option; otherwise they are per mod in
            // _allMods.
            if (pkg != null && pkg.Options.Count > 0 && _categories[0].IsOptionCategory)
            {
                _categories[0].Count = pkg.Options.Count;
                for (int i = 1; i < _categories.Count; i++)
                {
                    var cat = _categories[i];
                    // Options are matched to a category by exact, case-sensitive title; an option
                    // whose category matches no entry is counted only in slot 0.
                    cat.Count = pkg.Options.Count(o => o.Category == cat.Title);
                }
            }
            else
            {
                _categories[0].Count = _allMods.Count;
                for (int i = 1; i < _categories.Count; i++)
                {
                    var cat = _categories[i];
                    cat.Count = _allMods.Count(m => m.CategoryTitle == cat.Title);
                }
            }

            // Rebuilds the displayed items so the new counts appear.
            ListCategories.Items.Refresh();
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the largest unit is reached. For
        /// example, 1536 gives 1.5 КБ and 2048 gives 2 КБ, because the format drops a zero
        /// fraction. Values of 1024 ГБ and more stay in ГБ.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FormatBytes(long bytes)
        {
            string[] suffix = new[] { "Б", "КБ", "МБ", "ГБ" };
            double v = bytes;
            int i = 0;
            while (v >= 1024 && i < suffix.Length - 1)
            {
                v /= 1024;
                i++;
            }

            return $"{v:0.#} {suffix[i]}";
        }

        /// <summary>
        /// Each setting handler copies its checkbox to the main window and does nothing while
        /// _mainWindow is null; an indeterminate checkbox counts as unchecked.
        /// </summary>
        private void OnDeployUninstallerChanged(object sender, RoutedEventArgs e)
        {
            if (_mainWindow == null) return;
            _mainWindow.DeployUninstaller = CbDeployUninstaller.IsChecked == true;
        }

        private void OnSaveLogsChanged(object sender, RoutedEventArgs e)
        {
            if (_mainWindow == null) return;
            _mainWindow.SaveLogsToGameFolder = CbSaveLogsToGame.IsChecked == true;
        }

        private void OnBackupChanged(object sender, RoutedEventArgs e)
        {
            if (_mainWindow == null) return;
            _mainWindow.BackupConfigs = CbBackupConfigs.IsChecked == true;
        }

        private void OnClearGameCacheChanged(object sender, RoutedEventArgs e)
        {
            if (_mainWindow == null) return;
            _mainWindow.ClearGameCache = CbClearGameCache.IsChecked == true;
        }

        private void OnClearXvmCacheChanged(object sender, RoutedEventArgs e)
        {
            if (_mainWindow == null) return;
            _mainWindow.ClearXvmCache = CbClearXvmCache.IsChecked == true;
        }

        private void OnClearDownloadsChanged(object sender, RoutedEventArgs e)
        {
            if (_mainWindow == null) return;
            _mainWindow.ClearDownloads = CbClearDownloads.IsChecked == true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BtnOptionsAll_Click(object sender, RoutedEventArgs e)
        {
            // The All button: switches on every install setting, then pushes them to the main window.
            CbDeployUninstaller.IsChecked = true;
            CbSaveLogsToGame.IsChecked = true;
            CbBackupConfigs.IsChecked = true;
            CbClearGameCache.IsChecked = true;
            CbClearXvmCache.IsChecked = true;
            CbClearDownloads.IsChecked = true;
            // Runs only after all six boxes are ticked, so every setting is saved as on.
            SaveInstallOptions();
        }
    }
}
