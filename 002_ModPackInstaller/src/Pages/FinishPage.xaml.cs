/*
 * Final wizard step, which shows either a success or an error layout depending on what
 * InstallFlowPolicy.CanShowSuccess says about the window's installation state, and then closes the
 * application. OnAttached builds the layout from the window's game path, package and social links.
 * OnNext runs the optional post-install actions and then shuts down. Social button clicks go
 * through the window reference stored by the constructor or by OnAttached.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ModPackInstaller.Helpers;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages
{
    public partial class FinishPage : Page, IWizardPage
    {
        /// <summary>
        /// Used only by BtnSocial_Click; while it is null, social clicks do nothing.
        /// </summary>
        private MainWindow? _window;

        public FinishPage(MainWindow? w = null) { InitializeComponent(); _window = w; }

        public void OnAttached(MainWindow w)
        {
            _window = w;
            // Marks this page as step 5 in the window's step indicator.
            w.SetStep(5);
            if (!InstallFlowPolicy.CanShowSuccess(w.InstallationState))
            {
                w.SetHeader("ERROR", ShellLocalization.T("text.b9081c2ec9ab"));
                w.SetFooterButtons(false, "Закрыть");
                w.SetFooterText("");
                SuccessIcon.Visibility = Visibility.Collapsed;
                FinishTitle.Text = ShellLocalization.T("text.9519a4c0db6a");
                FinishSubtitle.Text = ShellLocalization.T("text.e136b2dadb58");
                ActionsCard.Visibility = Visibility.Collapsed;
                SocialCard.Visibility = Visibility.Collapsed;
                return;
            }

            w.SetHeader("FINISH", ShellLocalization.T("text.0fbaf3742e70"));
            w.SetFooterButtons(false, "Закрыть");
            w.SetFooterText("");

            var heroPath = ThemeArtwork.FindPreferredHero(w.AssetsRoot, "page-finish-success");
            if (string.IsNullOrWhiteSpace(heroPath))
                BgImage.Visibility = Visibility.Collapsed;
            else
                ImageHelper.TryLoadImage(BgImage, heroPath);
            TbLaunchGameLabel.Text = ShellLocalization.T("finish.launchGame.prompt");
            // With no detected game path, the text is a localized prefix, then the package's game
            // version, then a closing parenthesis, e.g. version 1.20 gives prefix + "1.20)".
            TbFinishClientPath.Text = !string.IsNullOrWhiteSpace(w.GamePath)
                ? w.GamePath
                : ShellLocalization.T("finish.client.empty") + w.Package.GameVersion + ")";

            // Each social button is shown only when its URL is non-empty.
            BtnFinishTg.Visibility = string.IsNullOrEmpty(w.Social.TelegramUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;
            BtnFinishDonate.Visibility = string.IsNullOrEmpty(w.Social.DonateUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;
            BtnFinishSite.Visibility = string.IsNullOrEmpty(w.Social.WebsiteUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;
            BtnFinishBot.Visibility = string.IsNullOrEmpty(w.Social.BotUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // The donate checkbox and its divider are hidden together with the donate button.
            if (string.IsNullOrEmpty(w.Social.DonateUrl))
            {
                DonateDivider.Visibility = Visibility.Collapsed;
                CbDonate.Visibility = Visibility.Collapsed;
            }
        }

        public void OnNext(MainWindow w)
        {
            // The policy is checked again here, so a failed install never launches the game or
            // opens the donate link.
            if (!InstallFlowPolicy.CanShowSuccess(w.InstallationState))
            {
                Application.Current.Shutdown();
                return;
            }

            if (CbLaunchGame.IsChecked == true && !string.IsNullOrEmpty(w.GamePath))
            {
                var exe = GameDetectionService.ResolveGameExecutable(w.GamePath, w.Package.ExpectedVendor);
                // An empty resolved executable skips the launch.
                if (!string.IsNullOrEmpty(exe))
                    try
                    {
                        // The using only releases the process handle; any start failure is
                        // swallowed so shutdown still happens.
                        using var p = Process.Start(new ProcessStartInfo
                            { FileName = exe, UseShellExecute = true, WorkingDirectory = w.GamePath });
                    }
                    catch
                    {
                    }
            }

            if (CbDonate.IsChecked == true) SafeUrl.Open(w.Social.DonateUrl);

            Application.Current.Shutdown();
        }

        private void BtnSocial_Click(object sender, RoutedEventArgs e)
        {
            if (_window == null || sender is not Button btn) return;
            var tag = btn.Tag as string;
            // The button's Tag string selects the URL, and an unknown or missing tag yields null.
            var url = tag switch
            {
                "telegram" => _window.Social.TelegramUrl,
                "donate" => _window.Social.DonateUrl,
                "website" => _window.Social.WebsiteUrl,
                "bot" => _window.Social.BotUrl,
                _ => null
            };
            SafeUrl.Open(url);
        }
    }
}
