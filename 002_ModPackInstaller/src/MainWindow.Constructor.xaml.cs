/*
 * Builds the main window's starting state, creates its named elements, wires its event handlers,
 * and maps keyboard shortcuts onto the wizard's controls. The constructor fills every field before
 * InitializeComponent, then subscribes to Frame, KeyDown, Loaded and Closed once the XAML elements
 * exist. MainWindow_KeyDown checks keys in a fixed order: Escape on the update modal, then Ctrl+F,
 * Enter and Backspace, with each branch able to mark the key handled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ModPackInstaller.Helpers;
using ModPackInstaller.Pages;
using ModPackInstaller.Services;

namespace ModPackInstaller
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            availablePackages = new();
            // The timer is only created here with its delay; it is neither started nor given a
            // Tick handler in this constructor.
            selectionPersistTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(SelectionSaveDelayMs)
            };

            availableMods = new List<ModItem>();
            selectedMods = new List<ModItem>();
            deployUninstaller = true;
            // Path fields start as empty strings rather than null.
            payloadRoot = "";
            assetsRoot = "";
            toolsRoot = "";
            modsIniPath = "";
            modOptionsPath = "";
            packageMetadataPath = "";
            package = new PackageMetadata();
            social = new SocialConfig();

            // Wizard Navigation Tracking
            navigationStack = new Stack<Page>();
            // Step numbering starts at 1, not 0.
            currentStep = 1;

            // Brushes for UI state
            currentStepFillBrush = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));
            currentStepBorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x88, 0x80));
            doneStepFillBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x66, 0xCC));
            doneStepBorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x88, 0x80));
            pendingStepFillBrush = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x3F));
            pendingStepBorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC));
            reachedStepTextBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x53, 0x33));
            pendingStepTextBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));

            // This must run before the event wiring below, because Frame is a named XAML element
            // and is only created here.
            InitializeComponent();

            WindowWorkArea.Attach(this);
            Frame.Navigated += MainFrame_Navigated;
            KeyDown += MainWindow_KeyDown;
            Loaded += Window_Loaded;
            Closed += OnWindowClosed;
        }

        private void BtnGlobalMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Toggles between Maximized and Normal; a minimized window becomes Maximized.
        /// </summary>
        private void BtnGlobalMaximize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void BtnGlobalClose_Click(object sender, RoutedEventArgs e) => Close();

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape is consumed while the modal is open; other keys fall through to the
            // checks below.
            if (UpdateModalOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    CloseUpdateInspectorModal();
                    e.Handled = true;
                    return;
                }
            }

            // The bitwise test only requires Control to be among the held modifiers, so
            // Ctrl+Shift+F also matches.
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (Frame.Content is ModSelectPage modPage)
                {
                    modPage.FocusSearchBox();
                    e.Handled = true;
                    return;
                }

                // Fallback for any page that has an element named TxtLog.
                if (Frame.Content is Page page && page.FindName("TxtLog") is TextBox logBox)
                {
                    logBox.Focus();
                    logBox.SelectAll();
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.Enter)
            {
                // Enter is skipped while a TextBox has focus, so that key stays with the box.
                if (BtnNext.IsEnabled && BtnNext.Visibility == Visibility.Visible
                    && UpdateModalOverlay.Visibility != Visibility.Visible
                    && !(Keyboard.FocusedElement is TextBox))
                {
                    if (Frame.Content is IWizardPage wizardPage)
                        wizardPage.OnNext(this);
                    // Marked handled even when the page is not an IWizardPage.
                    e.Handled = true;
                }
                // Enter returns whether or not it acted.
                return;
            }

            if (e.Key == Key.Back)
            {
                // Key.Back is Backspace; it only goes back when there is history to return to.
                if (navigationStack.Count > 0 && BtnBack.IsEnabled && BtnBack.Visibility == Visibility.Visible)
                {
                    GoBack();
                    e.Handled = true;
                }
            }
        }
    }
}
