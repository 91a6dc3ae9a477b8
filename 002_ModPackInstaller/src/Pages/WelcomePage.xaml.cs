/*
 * Fills the wizard's first page from the main window's package and selection state, and keeps an
 * update banner in step with the window's update-check events. OnAttached does all setup each time
 * the page is attached: it moves the event subscription to the given window, sets header and
 * footer, loads artwork, and replays the latest update result if one exists. The quick-install
 * checkbox writes back to the window, and OnNext moves on to the EULA page.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModPackInstaller.Helpers;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

/// <summary>
/// Welcome page — hero artwork, branding, update status and package version information.
/// </summary>
public partial class WelcomePage : Page, IWizardPage
{
    /// <summary>
    /// Set by the constructor or OnAttached; it stays null until then, so the handlers check it
    /// before use.
    /// </summary>
    private MainWindow? _window;
    /// <summary>
    /// These brushes are shared by every instance; the default update state builds its own gray
    /// brush instead.
    /// </summary>
    private static readonly SolidColorBrush ProbeBrush = new SolidColorBrush(Color.FromRgb(226, 184, 78));
    private static readonly SolidColorBrush CurrentBrush = new SolidColorBrush(Color.FromRgb(126, 198, 153));
    private static readonly SolidColorBrush WarningBrush = new SolidColorBrush(Color.FromRgb(201, 188, 97));
    private static readonly SolidColorBrush InactiveBrush = new SolidColorBrush(Color.FromRgb(92, 106, 108));

    public WelcomePage(MainWindow? w = null)
    {
        InitializeComponent();
        _window = w;
        // Dropping the subscription on unload stops the window's event from updating a page that
        // is no longer shown.
        Unloaded += OnPageUnloaded;
    }

    public void OnAttached(MainWindow w)
    {
        // Unsubscribing from the previous window first means repeated attaches, even to the same
        // window, leave exactly one handler.
        if (_window != null)
            _window.UpdateStatusChanged -= OnUpdateStatusChanged;

        _window = w;
        _window.UpdateStatusChanged += OnUpdateStatusChanged;
        w.SetStep(1);
        w.SetHeader(
            "Welcome",
            "Choose your Marvel Ultimate Alliance path");
        w.SetFooterButtons(backVisible: false, nextText: "Continue");
        w.BtnNext.IsEnabled = true;
        w.SetFooterText("");
        // The checkbox starts from the window's stored quick-install choice.
        CbQuickInstall.IsChecked = w.QuickInstallRecommended;

        // Logo and background artwork
        var assets = w.AssetsRoot;
        // Candidates are tried in order; the first existing file goes into LogoImage and the loop
        // stops, and if none exist the logo is left unchanged.
        var heroCandidates = new[]
        {
            Path.Combine(assets, "backgrounds", "welcome_bg.png"),
            Path.Combine(AppContext.BaseDirectory, "assets", "backgrounds", "welcome_bg.png"),
            Path.Combine(assets, "images", "hero_mua3.png")
        };

        foreach (var candidate in heroCandidates)
        {
            if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
                continue;

            ImageHelper.TryLoadImage(LogoImage, candidate);
            break;
        }

        var heroVisualPath = ThemeArtwork.FindPreferredHero(assets, "welcome_bg.png");

        // With no hero artwork found, the background image is collapsed instead of left empty.
        if (string.IsNullOrWhiteSpace(heroVisualPath))
        {
            BgImage.Visibility = Visibility.Collapsed;
        }
        else
        {
            ImageHelper.TryLoadImage(BgImage, heroVisualPath);
        }

        // Fill package data
        TbClient.Text = "Game";
        // The supported-versions label is shown only when the package names a game version;
        // otherwise "Automatic".
        TbVersion.Text = !string.IsNullOrWhiteSpace(w.Package.GameVersion)
            ? w.SupportedVersionsLabel
            : "Automatic";

        var shortBuild = UpdateCheckService.ExtractShortBuildToken(w.Package.BuildId);
        // A build id that yields a token, say "a1b2", shows "Build a1b2" with the full id in the
        // tooltip; no token falls back to "Version control".
        TbPayload.Text = !string.IsNullOrWhiteSpace(shortBuild) ? "Build " + shortBuild : "Version control";
        TbPayload.ToolTip = w.Package.BuildId;
        TbPackageDescription.Text = w.HasMultipleClientPackages
            ? "Choose a client or character, then start with the installation path you need."
            : "This client is ready. Start the installation or launch a game command.";

        // A remembered selection replaces the description chosen just above.
        if (w.HasRememberedSelection)
        {
            TbPackageDescription.Text = "Remembered selection loaded. Change it here any time.";
            TbQuickInstallTitle.Text = "Recommended path ready";
            TbQuickInstallDetail.Text = "Last settings restored. Start area adapts to the remembered role.";
        }
        else
        {
            TbQuickInstallTitle.Text = "Use recommended path";
            TbQuickInstallDetail.Text = "Integration mod, 4K UHD, latest available release.";
        }

        // The memory message is appended after a space to whichever description was set.
        if (!string.IsNullOrEmpty(w.SelectionMemoryMessage))
            TbPackageDescription.Text = $"{TbPackageDescription.Text} {w.SelectionMemoryMessage}";

        // Replaying the stored result keeps the banner correct when the check finished before this
        // page was attached.
        if (w.LatestUpdateResult is not null)
            OnUpdateStatusChanged(w.LatestUpdateResult);
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        if (_window != null)
            _window.UpdateStatusChanged -= OnUpdateStatusChanged;
    }

    /// <summary>
    /// Maps the update state to banner colors: an update uses the warning color for accent, text
    /// and border; up to date and checking keep the inactive border, and checking also relabels the
    /// button.
    /// </summary>
    private void OnUpdateStatusChanged(UpdateCheckResult result)
    {
        TbWelcomeUpdateState.Text = result.StatusBadgeText;
        TbWelcomeUpdateDetail.Text = result.StatusDetailText;
        switch (result.State)
        {
            case UpdateCheckState.UpdateAvailable:
                UpdateBannerAccent.Background = WarningBrush;
                TbWelcomeUpdateState.Foreground = WarningBrush;
                UpdateBannerCard.BorderBrush = WarningBrush;
                BtnOpenUpdateInspector.Content = "Open Update Inspector";
                break;
            case UpdateCheckState.UpToDate:
                UpdateBannerAccent.Background = CurrentBrush;
                TbWelcomeUpdateState.Foreground = CurrentBrush;
                UpdateBannerCard.BorderBrush = InactiveBrush;
                BtnOpenUpdateInspector.Content = "Open Update Inspector";
                break;
            case UpdateCheckState.Checking:
                UpdateBannerAccent.Background = ProbeBrush;
                TbWelcomeUpdateState.Foreground = ProbeBrush;
                UpdateBannerCard.BorderBrush = InactiveBrush;
                BtnOpenUpdateInspector.Content = "Checking...";
                break;
            default:
                UpdateBannerAccent.Background = ProbeBrush;
                TbWelcomeUpdateState.Foreground = new SolidColorBrush(Color.FromRgb(215, 219, 220));
                UpdateBannerCard.BorderBrush = InactiveBrush;
                BtnOpenUpdateInspector.Content = "Open Update Inspector";
                break;
        }
    }

    /// <summary>
    /// Does nothing when no window has been attached.
    /// </summary>
    private void OnOpenUpdateInspectorClick(object sender, RoutedEventArgs e)
        => _window?.OpenUpdateInspectorModal();

    public void OnNext(MainWindow w) => w.NavigateTo(w.GetOrCreateEulaPage());

    private void OnQuickInstallChanged(object sender, RoutedEventArgs e)
    {
        if (_window == null)
            return;

        // An indeterminate (null) checkbox counts as not checked.
        _window.QuickInstallRecommended = CbQuickInstall.IsChecked == true;
    }
}
