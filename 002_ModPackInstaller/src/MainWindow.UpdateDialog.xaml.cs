/*
 * Fills, shows and hides an overlay dialog that describes the latest update check. Opening copies
 * LatestUpdateResult into the dialog's text blocks and status colour, then makes the overlay
 * visible. Closing hides it and, if a download is running, cancels that download. The download
 * button's enabled state is computed each time the dialog is filled, from
 * isUpdateDownloadInProgress and the manifest's fields. The two click handlers only forward to the
 * open and close methods.
 */
using ModPackInstaller.Services;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ModPackInstaller;

public partial class MainWindow : Window
{
    #region Обновления: Модальное окно

    /// <summary>
    /// Maps one check result onto the dialog. Every text block is assigned on both the manifest and
    /// no-manifest paths, so nothing from a previous result stays on screen.
    /// </summary>
    private void MapUpdateModalData(Services.UpdateCheckResult result)
    {
        Services.UpdateManifest? manifest = result.Manifest;

        // Расшифровка статуса
        TbModalChannelState.Text = result.State switch
        {
            Services.UpdateCheckState.UpdateAvailable => "Доступно масштабное обновление",
            Services.UpdateCheckState.UpToDate => "Установлена последняя версия",
            Services.UpdateCheckState.Checking => "Синхронизация с серверами",
            _ => "Соединение разорвано"
        };

        // Any state outside the three listed ones gets a new red brush on each call, while the
        // listed states reuse stored brushes.
        TbModalChannelState.Foreground = result.State switch
        {
            Services.UpdateCheckState.UpdateAvailable => updateAvailableStatusBrush,
            Services.UpdateCheckState.UpToDate => upToDateStatusBrush,
            Services.UpdateCheckState.Checking => checkingStatusBrush,
            _ => new SolidColorBrush(Color.FromRgb(255, 77, 77))
        };

        // Версии и сборки
        TbModalLocalVersion.Text = "GTA V Enhanced 1.0.3788.22 b" + Package.GameVersion + "b" + Services.UpdateCheckService.ExtractShortBuildToken(Package.BuildId);

        if (manifest != null)
        {
            TbModalRemoteVersion.Text = "Сборка GTA V Enhanced 1.0.3788.22 b~a~" + manifest.LatestGameVersion + "b" + Services.UpdateCheckService.ExtractShortBuildToken(manifest.LatestBuildId);
            
            TbModalSha256.Text = string.IsNullOrWhiteSpace(manifest.Sha256) ? "-" : manifest.Sha256;
            // Size is shown in mebibytes with one decimal: 5,242,880 bytes / 1,048,576 = 5.0 МБ. A
            // zero or negative size shows the "not specified" text instead.
            string size = manifest.SizeBytes > 0 ? $"{manifest.SizeBytes / (1024.0 * 1024.0):F1} МБ" : "(не указан)";
            string date = string.IsNullOrWhiteSpace(manifest.PublishedAtUtc) ? "-" : manifest.PublishedAtUtc;
            TbModalSizeAndDate.Text = size + " • Выпуск: " + date;

            // Each changelog entry gets a bullet prefix, and entries are joined with newlines. An
            // empty list falls back to the result's status detail text.
            if (manifest.Changelog.Count > 0)
            {
                TbModalChangelog.Text = string.Join("\n", manifest.Changelog.Select(line => "❖ " + line));
            }
            else
            {
                TbModalChangelog.Text = result.StatusDetailText;
            }
        }
        else
        {
            TbModalRemoteVersion.Text = "Неизвестно";
            TbModalSha256.Text = "-";
            TbModalSizeAndDate.Text = "Недоступно";
            TbModalChangelog.Text = "История изменений отсутствует";
        }

        // A blank endpoint is shown as a fixed fallback host text.
        TbModalEndpoint.Text = !string.IsNullOrWhiteSpace(result.EndpointUrl) ? result.EndpointUrl : "api.updates-server.example";

        // The button stays disabled while isUpdateDownloadInProgress is set, and a manifest without both a download
        // link and a checksum never enables it.
        bool canUpgrade = !isUpdateDownloadInProgress &&
                          manifest != null &&
                          !string.IsNullOrWhiteSpace(manifest.DownloadUrl) &&
                          !string.IsNullOrWhiteSpace(manifest.Sha256);
        BtnDownloadAndRunUpdate.IsEnabled = canUpgrade;

        // Only the label depends on the state; whether the button is enabled comes from canUpgrade
        // above.
        BtnDownloadAndRunUpdate.Content = result.State switch
        {
            Services.UpdateCheckState.UpdateAvailable => "СКАЧАТЬ И ЗАПУСТИТЬ ОБНОВЛЕНИЕ",
            _ => "НАЧАТЬ ОБНОВЛЕНИЕ"
        };
    }

    public void OpenUpdateInspectorModal()
    {
        // With no check result yet, the overlay opens showing whatever the text blocks already
        // hold.
        if (LatestUpdateResult != null)
        {
            MapUpdateModalData(LatestUpdateResult);
        }

        UpdateModalOverlay.Visibility = Visibility.Visible;
    }

    public void CloseUpdateInspectorModal()
    {
        // Closing the dialog while isUpdateDownloadInProgress is set cancels updateDownloadCancellation and clears the flag, so
        // reopening can enable the button again.
        if (isUpdateDownloadInProgress)
        {
            // If updateDownloadCancellation is null, nothing is cancelled, but the flag is still
            // cleared.
            updateDownloadCancellation?.Cancel();
            isUpdateDownloadInProgress = false;
        }

        UpdateModalOverlay.Visibility = Visibility.Hidden;
    }

    private void BtnDetailsUpdateModal_Click(object sender, RoutedEventArgs e)
    {
        OpenUpdateInspectorModal();
    }

    private void BtnCloseUpdateModal_Click(object sender, RoutedEventArgs e)
    {
        CloseUpdateInspectorModal();
    }
    #endregion
}
