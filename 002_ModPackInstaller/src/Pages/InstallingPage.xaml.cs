/*
 * Runs the mod installation as one step of a WPF wizard and shows its progress and outcome.
 * Attaching the page to the main window starts a spinner and launches RunInstallation without
 * awaiting it. RunInstallation checks the selection and the game path, waits while the game is
 * running, and validates the install plan. It then copies files, parsing progress strings into the
 * bar, and maps the result to an InstallFlowState. That state sets the Next button's label, and
 * OnNext later reads it to choose between the finish page and shutting down. The cancellation
 * source is shared by the Cancel button, the Unloaded handler and the copy call.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages
{
    public partial class InstallingPage : Page, IWizardPage
    {
        /// <summary>
        /// Host window. It is replaced by the instance passed to OnAttached, which is the one the
        /// installation uses.
        /// </summary>
        private MainWindow? w;
        /// <summary>
        /// Created only just before copying starts, so Cancel clicks or unloading before that point
        /// find it null and cancel nothing.
        /// </summary>
        private CancellationTokenSource? cts;
        /// <summary>
        /// Kept so StopSpinner can halt the endless rotation, which is stopped at several points on
        /// each outcome path.
        /// </summary>
        private Storyboard? spinnerStoryboard;

        public InstallingPage(MainWindow? w = null)
        {
            InitializeComponent();
            this.w = w;
            // Unloading the page cancels a copy still in progress, so the background work does not
            // outlive the page.
            Unloaded += (_, _) => { cts?.Cancel(); StopSpinner(); };
        }

        public void OnAttached(MainWindow w)
        {
            this.w = w;
            w.SetStep(4);
            w.SetHeader(VersionInfo.Codename, "Идёт установка...");
            w.SetFooterButtons(backVisible: false, nextText: "Далее →");
            // Next stays disabled until ApplyInstallState re-enables it with a final state.
            w.BtnNext.IsEnabled = false;
            w.InstallationState = InstallFlowState.NotStarted;
            w.SetFooterText("");
            StartSpinner();
            // The task is discarded, so OnAttached returns at once and RunInstallation reports
            // every result through the page's own controls.
            _ = RunInstallation(w);
        }

        public void OnNext(MainWindow w)
        {
            // Uses the same CanShowSuccess test as ApplyInstallState, so a button labelled "Далее
            // →" navigates and one labelled "Закрыть" quits the application.
            if (InstallFlowPolicy.CanShowSuccess(w.InstallationState))
                w.NavigateTo(new FinishPage(w), true);
            else
                Application.Current.Shutdown();
        }

        private void StartSpinner()
        {
            var storyboard = new Storyboard();
            
            var rotateAnim = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1.1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            
            Storyboard.SetTarget(rotateAnim, SpinnerArc);
            // The path only resolves if SpinnerArc's RenderTransform is a RotateTransform. The
            // animation turns it 0 to 360 degrees every 1.1 seconds.
            Storyboard.SetTargetProperty(rotateAnim, new System.Windows.PropertyPath("(Border.RenderTransform).(RotateTransform.Angle)"));
            
            storyboard.Children.Add(rotateAnim);
            spinnerStoryboard = storyboard;
            storyboard.Begin();
        }

        private void StopSpinner()
        {
            spinnerStoryboard?.Stop();
        }

        private static void ApplyInstallState(MainWindow w, InstallFlowState state)
        {
            w.InstallationState = state;
            // The button label follows from the state. Success-capable states keep "Далее →", and
            // all others switch to "Закрыть".
            w.SetFooterButtons(backVisible: false, nextText: InstallFlowPolicy.CanShowSuccess(state) ? "Далее →" : "Закрыть");
            w.BtnNext.IsEnabled = true;
        }

        private async Task RunInstallation(MainWindow w)
        {
            if (string.IsNullOrEmpty(w.GamePath) || w.SelectedMods.Count == 0)
            {
                TbStatus.Text = "Ошибка: не выбраны игра или сборки";
                StopSpinner();
                BtnCancel.Visibility = Visibility.Visible;
                ApplyInstallState(w, InstallFlowState.FailedBeforeFilesChanged);
                return;
            }

            // Both a failed validation and a vendor the window does not allow stop the install
            // before any file is touched.
            var (isValid, gameVendor, validationError) = GameDetectionService.ValidateGamePath(w.GamePath, w.Package.GameVersion);
            if (!isValid || !w.IsGameVendorAllowed(gameVendor))
            {
                TbStatus.Text = "Игра не прошла проверку безопасности";
                TbDetail.Text = validationError ?? "Игра не соответствует правилам установщика.";
                StopSpinner();
                TbPercentIcon.Text = "!";
                TbPercentIcon.Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush");
                BtnCancel.Visibility = Visibility.Visible;
                ApplyInstallState(w, InstallFlowState.FailedBeforeFilesChanged);
                return;
            }

            // Each OK on the dialog waits 2 seconds and then checks for the running game again.
            // Cancel leaves with FailedBeforeFilesChanged.
            while (GameDetectionService.IsGameRunning(w.GamePath))
            {
                var result = MessageBox.Show(
                    "Обнаружен запущенный процесс игры WoT.\n\n" +
                    "Закройте игру перед установкой, чтобы избежать повреждения файлов.\n\n" +
                    "Проверить снова?",
                    "Игра запущена",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Cancel)
                {
                    TbStatus.Text = "Установка отменена";
                    StopSpinner();
                    TbPercentIcon.Text = "!";
                    BtnCancel.Visibility = Visibility.Visible;
                    ApplyInstallState(w, InstallFlowState.FailedBeforeFilesChanged);
                    return;
                }

                await Task.Delay(2000);
            }

            cts = new CancellationTokenSource();
            var ct = cts.Token;
            var install = new InstallService(w.PayloadRoot, w.AssetsRoot, w.ToolsRoot, null);
            // The plan is validated before copying. Its errors abort the install, while its
            // warnings are only displayed.
            var precheck = install.ValidateInstallPlan(w.GamePath, w.SelectedMods);

            if (!precheck.IsValid)
            {
                TbStatus.Text = "Ошибка установки";
                // Only the first five errors are shown.
                TbDetail.Text = string.Join("\n", precheck.Errors.Take(5));
                StopSpinner();
                TbPercentIcon.Text = "!";
                TbPercentIcon.Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush");
                BtnCancel.Visibility = Visibility.Visible;
                ApplyInstallState(w, InstallFlowState.FailedBeforeFilesChanged);
                return;
            }

            if (precheck.Warnings.Count > 0)
                TbDetail.Text = string.Join("\n", precheck.Warnings.Take(4));

            // The Progress instance is built on the UI thread, so this callback updates controls
            // there. A message such as "[42%] copying" gives idx = 3 and s[1..3] = "42", which
            // sets the bar to 42. Messages without that prefix, or with a non-numeric one, only
            // replace the detail text.
            var progress = new Progress<string>(s =>
            {
                TbDetail.Text = s;
                if (s.StartsWith("[") && s.Contains("%]"))
                {
                    var idx = s.IndexOf("%]");
                    if (int.TryParse(s[1..idx], out var pct))
                    {
                        Progress.Value = pct;
                        TbPercent.Text = $"{pct}%";
                        TbPercentIcon.Text = $"{pct}%";
                        // At 100% the icon already shows ОК, before the final summary below
                        // replaces or keeps it.
                        if (pct >= 100)
                        {
                            StopSpinner();
                            TbPercentIcon.Text = "ОК";
                            TbPercentIcon.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                        }
                    }
                }
            });

            TbStatus.Text = $"Копирование: {precheck.FilesPlanned} файлов...";

            InstallResult installResult;
            try
            {
                installResult = await install.CopySelectedModsAsync(
                    w.GamePath,
                    w.SelectedMods,
                    progress,
                    ct,
                    w.DeployUninstaller,
                    w.SaveLogsToGameFolder,
                    w.BackupConfigs,
                    w.ClearGameCache,
                    w.ClearXvmCache,
                    w.ClearDownloads);

                // The summary runs on the page's dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    StopSpinner();
                    BtnCancel.Visibility = Visibility.Collapsed;
                    // The final state is derived from copied versus planned counts and the error
                    // list. Only states that pass CanShowSuccess record the install as successful.
                    var finalState = InstallFlowPolicy.FromResult(installResult.FilesCopied, installResult.FilesPlanned, installResult.Errors);
                    if (InstallFlowPolicy.CanShowSuccess(finalState))
                    {
                        w.RememberSuccessfulInstall();
                        TbStatus.Text = $"✅ Установка завершена!";
                        TbDetail.Text = $"Скопировано: {installResult.FilesCopied} файлов\nЛог: {installResult.LogPath}";
                        TbPercentIcon.Text = "ОК";
                        TbPercentIcon.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                    }
                    else
                    {
                        TbStatus.Text = $"⚠️ Установка: {installResult.FilesCopied}/{installResult.FilesPlanned}";
                        TbDetail.Text = installResult.Errors.Count > 0
                            ? string.Join("\n", installResult.Errors.Take(5))
                            : "Нет новых ошибок";
                        // An ellipsis signals that more than the five listed errors occurred.
                        if (installResult.Errors.Count > 5)
                            TbDetail.Text += "\n…";
                        TbDetail.Text += $"\n\nЛог: {installResult.LogPath}";
                        TbPercentIcon.Text = "!";
                        TbPercentIcon.Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush");
                    }

                    if (installResult.Warnings.Count > 0)
                        TbDetail.Text += $"\n\nПредупреждения:\n{string.Join("\n", installResult.Warnings.Take(3))}";

                    if (!string.IsNullOrEmpty(w.SelectionMemoryMessage))
                        TbDetail.Text += $"\n\n{w.SelectionMemoryMessage}";

                    // The bar is set to full on both success and partial outcomes, so it marks
                    // completion rather than success.
                    Progress.Value = 100;
                    ApplyInstallState(w, finalState);
                });
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    TbStatus.Text = "Установка отменена";
                    TbPercentIcon.Text = "!";
                    StopSpinner();
                    BtnCancel.Visibility = Visibility.Visible;
                    ApplyInstallState(w, InstallFlowState.NotStarted);
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    TbStatus.Text = "Ошибка установки";
                    // Any other exception from the copy is shown by its message and recorded as
                    // InstallFailedUnknown.
                    TbDetail.Text = ex.Message;
                    TbPercentIcon.Text = "!";
                    TbPercentIcon.Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush");
                    StopSpinner();
                    BtnCancel.Visibility = Visibility.Visible;
                    ApplyInstallState(w, InstallFlowState.InstallFailedUnknown);
                });
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancellation only signals the token. The outcome shows up when the copy ends with
            // OperationCanceledException and reaches the matching catch. The button is disabled so
            // that repeated clicks have no effect while waiting.
            cts?.Cancel();
            BtnCancel.IsEnabled = false;
            BtnCancel.Content = "Отмена...";
        }
    }
}
