/*
 * Shows an update-check result on the main window's status badge. ApplyStatus stores the result,
 * sets the badge text and colours from its state, and makes the status button visible. It then
 * notifies any listeners through updateStatusChanged. The file also supplies the window's pages,
 * each created on first request and reused afterwards.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ModPackInstaller.Models;
using ModPackInstaller.Pages;
using ModPackInstaller.Services;

namespace ModPackInstaller
{
    public partial class MainWindow : Window
    {
        // ── Page singletons ──
        public WelcomePage GetOrCreateWelcomePage() => welcomePage ??= new WelcomePage(this);
        /// <summary>
        /// The ??= operator creates the page only while its field is null, so repeated navigation
        /// gets the same instance and keeps its state.
        /// </summary>
        public EulaPage GetOrCreateEulaPage() => eulaPage ??= new EulaPage(this);
        public SelectPathPage GetOrCreateSelectPathPage() => selectPathPage ??= new SelectPathPage(this);
        public ModSelectPage GetOrCreateModSelectPage() => modSelectPage ??= new ModSelectPage(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyStatus(UpdateCheckResult result)
        {
            // The result is stored before any UI change, so LatestUpdateResult already matches
            // when listeners run at the end.
            LatestUpdateResult = result;

            // Any state other than the three named ones falls to the check-failed text. The
            // up-to-date text ends in MT unless the package expects the Wargaming vendor, which
            // gives WoT.
            TbUpdateStatusBadge.Text = result.State switch
            {
                UpdateCheckState.Checking => "检查更新中",
                UpdateCheckState.UpToDate => "已为最新版 " + (Package.ExpectedVendor != GameDetectionService.GameVendor.Wargaming ? "MT" : "WoT"),
                UpdateCheckState.UpdateAvailable => $"有新版修复包可用 ({result.RemoteVersionLabel})",
                _ => "检查失败",
            };

            // The checking and default states share the same grey text and border and differ only
            // in the dot brush.
            switch (result.State)
            {
                case UpdateCheckState.Checking:
                    UpdateStatusDot.Background = checkingStatusBrush;
                    TbUpdateStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    BtnUpdateStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                    break;
                case UpdateCheckState.UpToDate:
                    UpdateStatusDot.Background = upToDateStatusBrush;
                    TbUpdateStatusBadge.Foreground = upToDateStatusBrush;
                    BtnUpdateStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    break;
                case UpdateCheckState.UpdateAvailable:
                    UpdateStatusDot.Background = updateAvailableStatusBrush;
                    TbUpdateStatusBadge.Foreground = updateAvailableStatusBrush;
                    BtnUpdateStatus.BorderBrush = updateAvailableStatusBrush;
                    break;
                default:
                    UpdateStatusDot.Background = upToDateStatusBrush;
                    TbUpdateStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    BtnUpdateStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                    break;
            }

            UpdateBottomBarVisibility(result);
            // Listeners run last, after the badge shows the new state; the ?. skips the call when
            // nobody has subscribed.
            updateStatusChanged?.Invoke(result);
        }

        private void UpdateBottomBarVisibility(UpdateCheckResult result)
        {
            BtnUpdateStatus.Visibility = result == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
