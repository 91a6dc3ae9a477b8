/*
 * Handles the main window's link buttons, its five-circle step indicator and page history. Every
 * link handler resolves a URL and passes it to SafeUrl.Open, which does all validation and error
 * reporting. The website and bot buttons prefer the manifest from the latest update result, then
 * the Social settings, then a built-in default. SetStep writes currentStep and redraws the
 * indicator from it. NavigateTo and GoBack share navigationStack: NavigateTo pushes the page being
 * left, and GoBack pops and shows it without pushing anything.
 */
using ModPackInstaller.Helpers;
using ModPackInstaller.Models;
using ModPackInstaller.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;

namespace ModPackInstaller
{
    public partial class MainWindow : Window
    {
        private void Website_Click(object sender, RoutedEventArgs e)
        {
            // Either null link in the chain leaves url null, which falls through to Social and
            // then to the fixed default. Only a non-blank manifest URL wins.
            var url = LatestUpdateResult?.Manifest?.WebUrl;
            if (string.IsNullOrWhiteSpace(url))
                url = string.IsNullOrWhiteSpace(Social.WebsiteUrl)
                    ? "https://modpackinstaller.ru"
                    : Social.WebsiteUrl;
            SafeUrl.Open(url);
        }

        private void Bot_Click(object sender, RoutedEventArgs e)
        {
            var url = LatestUpdateResult?.Manifest?.BotUrl;
            if (string.IsNullOrWhiteSpace(url))
                url = string.IsNullOrWhiteSpace(Social.BotUrl)
                    ? "https://t.me/modpackinstaller_bot"
                    : Social.BotUrl;
            SafeUrl.Open(url);
        }

        /// <summary>Разрешена ли установка под данную платформу (Steam / Epic / GOG / Standalone).</summary>
        public bool IsGameVendorAllowed(GameDetectionService.GameVendor vendor) => Package.IsCompatibleWith(vendor);

        // ─── Групповая видимость кнопок социальных сетей ─────────
        private void UpdateSocialButtonsVisibility()
        {
            // A button is hidden only for a null or empty value. A whitespace-only URL keeps the
            // button visible, but SafeUrl.Open then returns without doing anything.
            BtnTelegram!.Visibility  = string.IsNullOrEmpty(Social.TelegramUrl)   ? Visibility.Collapsed : Visibility.Visible;
            BtnDonate!.Visibility    = string.IsNullOrEmpty(Social.DonateUrl)      ? Visibility.Collapsed : Visibility.Visible;
            BtnWebsite!.Visibility   = string.IsNullOrEmpty(Social.WebsiteUrl)     ? Visibility.Collapsed : Visibility.Visible;
            BtnBot!.Visibility       = string.IsNullOrEmpty(Social.BotUrl)         ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SocialButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds a key such as "telegram" rather than the URL itself. An unknown key
            // becomes null, which Open ignores silently.
            if (sender is not Button btn || btn.Tag is not string url)
                return;

            if (url == "telegram")
                url = Social.TelegramUrl;
            else if (url == "donate")
                url = Social.DonateUrl;
            else if (url == "website")
                url = Social.WebsiteUrl;
            else if (url == "bot")
                url = Social.BotUrl;
            else
                url = null;

            SafeUrl.Open(url);
        }

        public void SetStep(int step)
        {
            // Steps are 1-based. A value of 0 or below shows all five circles as pending, and a
            // value above 5 shows all of them as done.
            currentStep = step;
            UpdateStepIndicator();
        }

        private void UpdateStepIndicator()
        {
            var circles = new[] { Step1Circle, Step2Circle, Step3Circle, Step4Circle, Step5Circle };
            var texts   = new[] { Step1Text,   Step2Text,   Step3Text,   Step4Text,   Step5Text   };

            for (int i = 0; i < circles.Length; i++)
            {
                // For currentStep 3, circles 1 and 2 take the done style, circle 3 the current
                // style with a 2-pixel border, and circles 4 and 5 the pending style.
                if (i + 1 < currentStep)
                {
                    circles[i].Background     = doneStepFillBrush;
                    circles[i].BorderBrush    = doneStepBorderBrush;
                    circles[i].BorderThickness = new Thickness(1);
                    // Effect is cleared in every branch, so no earlier effect survives a redraw.
                    circles[i].Effect         = null;
                    ((TextBlock)circles[i].Child).Text = (i + 1).ToString();
                    ((TextBlock)circles[i].Child).Foreground = Brushes.White;
                    texts[i].Foreground = reachedStepTextBrush;
                }
                else if (i + 1 == currentStep)
                {
                    circles[i].Background      = currentStepFillBrush;
                    circles[i].BorderBrush     = currentStepBorderBrush;
                    circles[i].BorderThickness = new Thickness(2);
                    circles[i].Effect         = null;
                    ((TextBlock)circles[i].Child).Text = (i + 1).ToString();
                    ((TextBlock)circles[i].Child).Foreground = Brushes.White;
                    texts[i].Foreground = reachedStepTextBrush;
                }
                else
                {
                    circles[i].Background      = pendingStepFillBrush;
                    circles[i].BorderBrush     = pendingStepBorderBrush;
                    circles[i].BorderThickness = new Thickness(1);
                    circles[i].Effect         = null;
                    ((TextBlock)circles[i].Child).Text = (i + 1).ToString();
                    ((TextBlock)circles[i].Child).Foreground = pendingStepTextBrush;
                    texts[i].Foreground = pendingStepTextBrush;
                }
            }
        }

        public void NavigateTo(Page page, bool addToHistory = true)
        {
            // The current page is pushed only when history is wanted and the target differs from
            // it. This stops repeat navigation to the same page from stacking duplicate entries.
            if (addToHistory && Frame.Content is Page currentPage && currentPage != page)
            {
                navigationStack.Push(currentPage);
            }
            Frame.Navigate(page);
        }

        public void GoBack()
        {
            // With an empty stack GoBack does nothing.
            if (navigationStack.Count > 0)
            {
                var previousPage = navigationStack.Pop();
                // Calling Frame.Navigate directly instead of NavigateTo keeps the page being left
                // off the stack, so repeated GoBack calls keep moving further back.
                Frame.Navigate(previousPage);
            }
        }
    }
}
