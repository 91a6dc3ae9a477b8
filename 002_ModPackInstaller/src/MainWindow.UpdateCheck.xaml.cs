/*
 * Runs the update check and the update install for the main window, both started from buttons.
 * RunUpdateCheckAsync first shows a Checking state, then replaces it with the service's result. It
 * drops the result of any check that a newer one cancelled. The install handler downloads the
 * manifest's package into a per-build temp folder, unpacks it, starts the installer found inside
 * and closes the window. Both paths share isWindowClosing, LatestUpdateResult and the cancellation
 * sources, and both redraw the UI through ApplyUpdateCheckResultUi.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.IO;
using ModPackInstaller.Helpers;
using ModPackInstaller.Models;
using ModPackInstaller.Services;

namespace ModPackInstaller;

public partial class MainWindow : Window
{
    /// <summary>
    /// Downloads the verified update into a temp folder, launches it and closes this window. Only
    /// one install runs at a time, guarded by isUpdateDownloadInProgress.
    /// </summary>
    private async void BtnDownloadAndRunUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Without a manifest from the last check there is nothing to download.
        var manifest = LatestUpdateResult?.Manifest;
        if (manifest is null || isUpdateDownloadInProgress)
            return;

        isUpdateDownloadInProgress = true;
        // Both buttons stay disabled until the finally block, so neither a new check nor a second
        // download can start mid-install.
        BtnDownloadAndRunUpdate.IsEnabled = false;
        BtnRetryUpdateCheck.IsEnabled = false;
        UpdateDownloadPanel.Visibility = Visibility.Visible;
        PbUpdateDownload.IsIndeterminate = false;
        PbUpdateDownload.Value = 0;
        TbUpdateDownloadProgress.Text = Strings.StatusUpdateDownload;

        // Any earlier source is cancelled and disposed, and the new source's token is the one this
        // download observes.
        updateDownloadCancellation?.Cancel();
        updateDownloadCancellation?.Dispose();
        updateDownloadCancellation = new CancellationTokenSource();

        try
        {
            // Each build gets its own folder under temp, named by its short build token.
            var downloadDirectory = Path.Combine(
                Path.GetTempPath(),
                UpdateDownloadFolderName,
                UpdateCheckService.ExtractShortBuildToken(manifest.LatestBuildId));

            var progress = new Progress<(long bytesReceived, long? totalBytes)>(p =>
            {
                // Progress updates are pushed onto the UI thread before they touch the bar and
                // text.
                Dispatcher.Invoke(() =>
                {
                    // With a known positive total the percent is capped at 100: 30 of 120 bytes
                    // gives 25, shown as "25%". An unknown or zero total switches the bar to
                    // indeterminate.
                    if (p.totalBytes is > 0)
                    {
                        PbUpdateDownload.IsIndeterminate = false;
                        var percent = Math.Min(100.0, p.bytesReceived * 100.0 / p.totalBytes.Value);
                        PbUpdateDownload.Value = percent;
                        TbUpdateDownloadProgress.Text = Strings.StatusUpdateDownload + $" — {percent:0}%";
                    }
                    else
                    {
                        PbUpdateDownload.IsIndeterminate = true;
                        TbUpdateDownloadProgress.Text = Strings.StatusUpdateDownload + "…";
                    }
                });
            });

            var resultPath = await UpdateCheckService.DownloadUpdatePackage(
                manifest,
                downloadDirectory,
                progress,
                updateDownloadCancellation.Token);

            // The verified package is a .zip: it is unpacked beside itself and the installer in it
            // is started.
            var extractDir = Path.Combine(Path.GetDirectoryName(resultPath)!, Path.GetFileNameWithoutExtension(resultPath));
            // Extraction runs off the UI thread, and overwrite is on so that downloading the same
            // build again replaces its earlier files.
            await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(resultPath, extractDir, true));
            // The first ModPackInstaller.exe found anywhere in the extracted tree becomes the file
            // to launch.
            resultPath = Directory.EnumerateFiles(extractDir, "ModPackInstaller.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new FileNotFoundException("The update package holds no installer executable.", resultPath);

            // If the window began closing during download or extraction, the UI is left alone and
            // nothing is launched.
            if (isWindowClosing)
                return;

            PbUpdateDownload.IsIndeterminate = false;
            PbUpdateDownload.Value = 100;
            TbUpdateDownloadProgress.Text = Strings.StatusUpdateLaunching + Path.GetFileName(resultPath) + "...";

            // The working directory is the executable's own folder, falling back to the download
            // folder.
            var launchInfo = new ProcessStartInfo
            {
                FileName = resultPath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(resultPath) ?? downloadDirectory
            };

            // The process handle is only disposed, not waited on, and the window closes right
            // after the start.
            using var proc = Process.Start(launchInfo);
            Close();
        }
        catch (OperationCanceledException)
        {
            // A cancelled download only changes the status text, and only while the window stays
            // open.
            if (!isWindowClosing)
                TbUpdateDownloadProgress.Text = Strings.StatusUpdateCancelled;
        }
        catch (Exception ex)
        {
            // Any other failure, including a missing executable, is shown both in the status line
            // and in a warning box owned by this window.
            if (isWindowClosing)
                return;
            TbUpdateDownloadProgress.Text = Strings.StatusUpdateDownloadFailed + ex.Message;
            MessageBox.Show(
                this,
                Strings.UpdateFailedBody + ex.Message,
                Strings.UpdateNeededTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // The flag is cleared on every exit, including the early returns. The controls are
            // restored and the last check result is redrawn only while the window is open.
            isUpdateDownloadInProgress = false;
            if (!isWindowClosing)
            {
                BtnRetryUpdateCheck.IsEnabled = true;
                if (LatestUpdateResult is not null)
                    ApplyUpdateCheckResultUi(LatestUpdateResult);
            }
        }
    }

    private void ApplyUpdateCheckResultUi(UpdateCheckResult result)
    {
        ApplyStatus(result);
        // The modal's data is refreshed only while it is showing.
        if (UpdateModalOverlay.Visibility == Visibility.Visible)
            MapUpdateModalData(result);
    }

    private async void BtnRetryUpdateCheck_Click(object sender, RoutedEventArgs e)
    {
        // A retry click during an install is ignored.
        if (isUpdateDownloadInProgress)
            return;

        await RunUpdateCheckAsync();
    }

    private async Task RunUpdateCheckAsync()
    {
        if (isWindowClosing)
            return;

        // A new check cancels and disposes any check still running, so only the newest check's
        // result is applied.
        updateCheckCancellation?.Cancel();
        updateCheckCancellation?.Dispose();
        var cts = new CancellationTokenSource();
        updateCheckCancellation = cts;

        var currentBuild = UpdateCheckService.FormatBuildLabel(Package.BuildId, Package.GameVersion);
        var endpoint = UpdateCheckService.ResolveManifestEndpoint(Package, ModsIniPath);

        // A placeholder Checking result is shown at once, with the current build label filling
        // both build fields.
        ApplyUpdateCheckResultUi(new UpdateCheckResult(
            UpdateCheckState.Checking,
            Strings.StatusUpdateChecking,
            currentBuild,
            currentBuild,
            null,
            Strings.UpdateCheckingDetails,
            endpoint));

        UpdateCheckResult result;
        try
        {
            result = await UpdateCheckService.CheckForUpdatesAsync(Package, ModsIniPath, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A check cancelled through its own source ends quietly. Other exceptions propagate to
            // the caller.
            return;
        }

        // The token is checked again because a newer check may cancel this one after the service
        // has already returned. Applying that stale result would overwrite the newer check's
        // state.
        if (isWindowClosing || cts.IsCancellationRequested)
            return;

        ApplyUpdateCheckResultUi(result);
    }
}
