/*
 * Handles window shutdown and shows update download progress. On close it saves the remembered
 * selection, sets a flag that makes later progress reports do nothing, then cancels and disposes
 * the update check and download sources.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ModPackInstaller.Services;

namespace ModPackInstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ids match ignoring case, so "Abc" and "abc" count as the same module.
        /// </summary>
        private bool IsInRememberedSelection(ModItem m) => selectionMemory.Draft.SelectedModuleIds.Contains(m.Id, StringComparer.OrdinalIgnoreCase);

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            FlushSelectionMemory();
            // OnUpdateDownloadProgress checks this flag first, so reports arriving after the
            // downloads are cancelled leave the controls alone.
            isWindowClosing = true;
            updateCheckCancellation?.Cancel();
            updateCheckCancellation?.Dispose();
            updateDownloadCancellation?.Cancel();
            updateDownloadCancellation?.Dispose();
        }

        private void OnUpdateDownloadProgress((long BytesReceived, long? TotalBytes) report)
        {
            if (isWindowClosing)
            {
                return;
            }

            // A null or zero total fails this test, which avoids dividing by zero and falls
            // through to the indeterminate bar.
            if (report.TotalBytes is > 0)
            {
                // For example, 5 MB received of 20 MB gives 25; the clamp keeps the value within
                // 0–100 if more bytes arrive than the reported total.
                var percentage = Math.Clamp((double)report.BytesReceived / report.TotalBytes.Value * 100d, 0d, 100d);
                PbUpdateDownload.IsIndeterminate = false;
                PbUpdateDownload.Value = percentage;
                TbUpdateDownloadProgress.Text = $"图包检查更新中，请勿关闭窗口... {report.BytesReceived / 1024.0 / 1024.0:F1} / {report.TotalBytes.Value / 1024.0 / 1024.0:F1} MB ({percentage:F0}%)";
                return;
            }

            PbUpdateDownload.IsIndeterminate = true;
            TbUpdateDownloadProgress.Text = $"图包检查更新中，请勿关闭窗口... {report.BytesReceived / 1024.0 / 1024.0:F1} MB";
        }

        private sealed partial record PackageCandidate(PackageMetadata Metadata, string Root);
    }
}
