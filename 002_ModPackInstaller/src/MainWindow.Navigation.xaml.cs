/*
 * Provides the main window's wizard navigation. Pages are shown in the frame with a short
 * slide-and-fade, and after each navigation the frame's journal is cleared. The newly shown page,
 * if it implements IWizardPage, receives the window through OnAttached, and Next calls that page's
 * OnNext. Header text, footer text and footer buttons are set through public methods that pages
 * can call. A helper builds candidate directories by walking up from given roots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Shell  = System.Windows.Shell;
using Wpf    = System.Windows.Media;

namespace ModPackInstaller
{
    public partial class MainWindow : Window
    {
        // ── Навигация ──
        private void NavigateWithSlide(Page page, bool forward)
        {
            // Passing null removes any running animation first, so a quick second navigation
            // restarts from the new offset and opacity instead of continuing the old one.
            FrameTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            Frame.BeginAnimation(UIElement.OpacityProperty, null);
            Frame.Navigate(page);
            var duration = TimeSpan.FromMilliseconds(200);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            // Forward navigation slides the page in from 16 px to the right, and backward
            // navigation slides it in from 16 px to the left.
            double fromX = forward ? 16 : -16;
            var slide = new DoubleAnimation(fromX, 0, duration) { EasingFunction = ease };
            var fade  = new DoubleAnimation(0, 1, duration)     { EasingFunction = ease };
            FrameTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slide);
            Frame.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Only the sub line is displayed, and it falls back to the title when sub is null.
        /// </summary>
        public void SetHeader(string title, string sub = null)
        {
            HeaderSub.Text = sub ?? title;
        }

        public void SetFooterText(string text)
        {
            FooterText.Text = text;
        }

        public void SetFooterButtons(bool backVisible, string nextText = "Далее")
        {
            BtnBack.Visibility = backVisible ? Visibility.Visible : Visibility.Collapsed;
            BtnNext.Content = nextText;
        }

        private void MainFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // The window keeps its own history (NavigateTo / GoBack), so the frame's journal is
            // emptied and the frame's own Back gesture finds nothing to return to.
            while (Frame.CanGoBack) Frame.RemoveBackEntry();
            AttachPageLogic();
        }

        private void AttachPageLogic()
        {
            // Content that is not an IWizardPage is shown without any wizard logic attached.
            if (Frame.Content is IWizardPage p) p.OnAttached(this);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e) => GoBack();

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.Content is IWizardPage p) p.OnNext(this);
        }

        /// <summary>
        /// Each non-blank root contributes itself and up to two ancestors, with duplicates ignored
        /// case-insensitively. For example, C:\A\B\C yields C:\A\B\C, C:\A\B and C:\A.
        /// </summary>
        private static List<string> BuildCandidateRoots(params string[] roots)
        {
            var result = new List<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string? raw in roots.Where(static s => !string.IsNullOrWhiteSpace(s)))
            {
                string current = System.IO.Path.GetFullPath(raw!);
                for (int depth = 0; depth < 3; depth++)
                {
                    // The walk stops at the first path already listed, so overlapping roots add
                    // nothing twice.
                    if (!visited.Add(current)) break;
                    result.Add(current);

                    var parent = Directory.GetParent(current);
                    if (parent == null) break;

                    current = parent.FullName;
                }
            }

            return result;
        }
    }
}
