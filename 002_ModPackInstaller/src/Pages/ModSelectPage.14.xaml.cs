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
            // Runs before the page's fields are set (e.g. when a control event fires during load),
            // so it bails out instead of dereferencing null.
            if (tc7cdXDIge == null || PMS2Ps0w4 == null) return;

            var selectedMods = tb_Qs7Ljj7h.Where(m => m.IsSelected).Select(m => m.Mod).ToList();
            tc7cdXDIge.RememberPackageSelection(selectedMods);
            int count = selectedMods.Count;
            TbSelectedCount.Text = $"{count} / {tb_Qs7Ljj7h.Count}";

            // With nothing selected or no game path the size is shown as "-" and the cached size
            // is left as it is.
            if (count > 0 && !string.IsNullOrEmpty(tc7cdXDIge.GamePath))
            {
                // The cache key joins the game path with the ordered item IDs, so a different
                // path, selection or order forces a fresh validation. An empty path never reaches
                // here.
                string sizeKey = tc7cdXDIge.GamePath + "|" + string.Join(";", selectedMods.Select(m => m.Id));
                // ValidateInstallPlan is only called when the key changes; otherwise the cached
                // ZVDqnjQqTt7 is shown again, so repeated refreshes stay cheap.
                if (!string.Equals(zFsxOV4Pqg, sizeKey, StringComparison.Ordinal))
                {
                    var precheck = PMS2Ps0w4.ValidateInstallPlan(
                        tc7cdXDIge.GamePath, selectedMods);
                    ZVDqnjQqTt7 = precheck.TotalBytes;
                    // The key is stored after the size so both always describe the same selection.
                    zFsxOV4Pqg = sizeKey;
                }

                string sizeText = FormatBytes(ZVDqnjQqTt7);
                TbSelectedSize.Text = $"~{sizeText}";
                tc7cdXDIge.SetFooterText($"{count}/{tb_Qs7Ljj7h.Count} выбрано ({sizeText})");
            }
            else
            {
                TbSelectedSize.Text = "-";
                tc7cdXDIge.SetFooterText($"{count}/{tb_Qs7Ljj7h.Count} выбрано");
            }

            RefreshCategoryCounts();
        }

        private void RefreshCategoryCounts()
        {
            if (bCk75yoNyE.Count == 0)
                return;

            ModPackInstaller.Services.ModItem? pkg = GetCurrentPackage();

            // Slot 0 is the "all" entry. When the current package has options and slot 0 is an
            // option category, the counts are per option; otherwise they are per mod in
            // tb_Qs7Ljj7h.
            if (pkg != null && pkg.Options.Count > 0 && bCk75yoNyE[0].IsOptionCategory)
            {
                bCk75yoNyE[0].Count = pkg.Options.Count;
                for (int i = 1; i < bCk75yoNyE.Count; i++)
                {
                    var cat = bCk75yoNyE[i];
                    cat.Count = pkg.Options.Count(o => o.Category == cat.Title);
                }
            }
            else
            {
                bCk75yoNyE[0].Count = tb_Qs7Ljj7h.Count;
                for (int i = 1; i < bCk75yoNyE.Count; i++)
                {
                    var cat = bCk75yoNyE[i];
                    cat.Count = tb_Qs7Ljj7h.Count(m => m.CategoryTitle == cat.Title);
                }
            }

            // The counts are changed in place on existing items, so the list is refreshed to
            // redraw them.
            ListCategories.Items.Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FormatBytes(long bytes)
        {
            string[] suffix = new[] { "Б", "КБ", "МБ", "ГБ" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 until below 1024 or the largest unit is reached, e.g. 1536 gives
            // "1,5 КБ" or "1.5 КБ" depending on culture. Values of gigabytes and above stay in ГБ.
            while (v >= 1024 && i < suffix.Length - 1)
            {
                v /= 1024;
                i++;
            }

            return $"{v:0.#} {suffix[i]}";
        }

        private void OnDeployUninstallerChanged(object sender, RoutedEventArgs e)
        {
            if (tc7cdXDIge == null) return;
            tc7cdXDIge.DeployUninstaller = CbDeployUninstaller.IsChecked == true;
        }

        private void OnSaveLogsChanged(object sender, RoutedEventArgs e)
        {
            if (tc7cdXDIge == null) return;
            tc7cdXDIge.SaveLogsToGameFolder = CbSaveLogsToGame.IsChecked == true;
        }

        private void OnBackupChanged(object sender, RoutedEventArgs e)
        {
            if (tc7cdXDIge == null) return;
            tc7cdXDIge.BackupConfigs = CbBackupConfigs.IsChecked == true;
        }

        private void OnClearGameCacheChanged(object sender, RoutedEventArgs e)
        {
            if (tc7cdXDIge == null) return;
            tc7cdXDIge.ClearGameCache = CbClearGameCache.IsChecked == true;
        }

        private void OnClearXvmCacheChanged(object sender, RoutedEventArgs e)
        {
            if (tc7cdXDIge == null) return;
            tc7cdXDIge.ClearXvmCache = CbClearXvmCache.IsChecked == true;
        }

        private void OnClearDownloadsChanged(object sender, RoutedEventArgs e)
        {
            if (tc7cdXDIge == null) return;
            tc7cdXDIge.ClearDownloads = CbClearDownloads.IsChecked == true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadMainWindowState(object sender, RoutedEventArgs e)
        {
            // The All button: switches on every install setting, then pushes them to the main window.
            CbDeployUninstaller.IsChecked = true;
            CbSaveLogsToGame.IsChecked = true;
            CbBackupConfigs.IsChecked = true;
            CbClearGameCache.IsChecked = true;
            CbClearXvmCache.IsChecked = true;
            CbClearDownloads.IsChecked = true;
            SaveInstallOptions();
        }
    }
}
