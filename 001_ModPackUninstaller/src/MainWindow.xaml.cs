/*
 * Lists the mods installed in a chosen game folder and deletes the ones the user ticks. The game
 * path text box is the shared state: the constructor, the Browse button and the detected-games
 * list all write it, then call Reload, which rebuilds the mod list from a fresh
 * ModUninstallService. Uninstalling checks the selection, waits until the game is not running and
 * asks for confirmation. It then runs the service on a worker thread while the header shows a
 * pulsing busy state, reports the outcome, and finally calls Reload so the list matches what is
 * left on disk.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ModPackUninstaller.Services;
using Microsoft.Win32;

namespace ModPackUninstaller;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound to ListMods in the constructor; Reload clears and refills it, and the select-all and
    /// select-none buttons flip IsSelected on each entry.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<InstalledModViewModel> _mods = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<GameDetectionService.GameInstall> _detectedGames = new();

    public MainWindow()
    {
        InitializeComponent();
        ListMods.ItemsSource = _mods;
        ListDetected.ItemsSource = _detectedGames;
        // The resolved path is set before LoadDetectedGames runs, so a detected game only fills
        // the box when the resolver returns blank text.
        TbGamePath.Text = ResolveGameRoot();
        LoadDetectedGames();
        Reload();
        KeyDown += Window_KeyDown;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+A selects every mod and F5 rescans; the Ctrl test is a bit mask, so Ctrl+Shift+A
        // also counts, while a plain A is left unhandled for the focused control.
        if (e.Key == Key.A)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                btnSelectAll_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }
        else if (e.Key == Key.F5)
        {
            btnScan_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }
    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click toggles maximize; any other left press starts a window drag, which
        // DragMove allows only while the left button is down, as it is in this handler.
        if (e.ClickCount == 2)
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else
            DragMove();
    }

    private void btnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void btnMaximize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
    private void btnClose_Click(object sender, RoutedEventArgs e) => Close();

    private static string ResolveGameRoot()
    {
        return UninstallerPathResolver.ResolveGameRoot(AppContext.BaseDirectory);
    }

    private void btnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "게임 실행 파일(.exe)을 선택하세요",
            Filter = "게임 실행 파일|*.exe|모든 파일|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() == true)
        {
            // The game path is the folder holding the chosen executable, not the file itself;
            // GetDirectoryName gives null for a root path, so that pick changes nothing.
            var dir = System.IO.Path.GetDirectoryName(dialog.FileName);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                TbGamePath.Text = dir;
                Reload();
            }
        }
    }

    private void btnScan_Click(object sender, RoutedEventArgs e)
    {
        LoadDetectedGames();
        Reload();
    }

    private void LbDetectedGames_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ListDetected.SelectedItem is GameDetectionService.GameInstall game)
        {
            TbGamePath.Text = game.Path;
            Reload();
        }
    }

    /// <summary>
    /// Does the same as the selection handler, so double-clicking the already selected game
    /// re-applies its path after the user has edited the box.
    /// </summary>
    private void LbDetectedGames_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListDetected.SelectedItem is GameDetectionService.GameInstall game)
        {
            TbGamePath.Text = game.Path;
            Reload();
        }
    }

    private void btnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var m in _mods) m.IsSelected = true;
    }

    private void btnSelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var m in _mods) m.IsSelected = false;
    }

    /// <summary>
    /// Clearing first means an invalid path leaves the list empty rather than showing mods from the
    /// previous folder. With three mods found, the status and footer both report 3; with none, the
    /// footer is blanked.
    /// </summary>
    private void Reload()
    {
        _mods.Clear();
        var gamePath = TbGamePath.Text.Trim();
        var exeDir = AppContext.BaseDirectory;
        if (!GameDetectionService.ValidateGamePath(gamePath))
        {
            TbStatus.Text = "게임 경로가 올바르지 않습니다. .exe 파일을 선택하거나 폴더의 .exe를 선택하세요.";
            TbFooterInfo.Text = "";
            return;
        }
        var service = new ModUninstallService(gamePath, exeDir);
        foreach (var mod in service.LoadInstalledMods())
            _mods.Add(new InstalledModViewModel(mod));
        TbStatus.Text = _mods.Count > 0
            ? $"설치된 모드 검색 완료: {_mods.Count}."
            : "설치된 모드를 찾지 못했습니다. .exe가 게임 폴더/하위에 있는지 확인해주세요.";
        TbFooterInfo.Text = _mods.Count > 0
            ? $"총 {_mods.Count}개의 모드 발견 | ModList.txt 기반 선택 지원"
            : "";
    }

    private void LoadDetectedGames()
    {
        _detectedGames.Clear();
        foreach (var game in GameDetectionService.FindInstalledGames())
            _detectedGames.Add(game);
        // Fills the box only when it is empty, so a rescan never overwrites a path the user
        // already chose.
        if (_detectedGames.Count > 0 && string.IsNullOrWhiteSpace(TbGamePath.Text))
            TbGamePath.Text = _detectedGames[0].Path;
    }

    private async void btnUninstall_Click(object sender, RoutedEventArgs e)
    {
        // ToList takes a snapshot of the ticked mods, so later changes to _mods do not change what
        // gets deleted.
        var selected = _mods.Where(x => x.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("삭제할 모드를 하나 이상 선택하세요.", "안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var gamePath = TbGamePath.Text.Trim();
        // Loops until the game is no longer detected as running; choosing No, or closing the
        // dialog, abandons the uninstall before anything is deleted.
        while (GameDetectionService.IsGameRunning(gamePath))
        {
            var retry = MessageBox.Show(
                "게임이 실행 중입니다.\n액세스 거부 문제가 생길 수 있습니다.\n게임을 종료한 후 계속 진행해주세요.\n다시 확인하려면 [예], 취소하려면 [아니요]를 선택하세요.",
                "게임 실행 중 감지",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (retry != MessageBoxResult.Yes)
                return;
        }

        var confirm = MessageBox.Show(
            $"선택한 모드를 영구 삭제하시겠습니까 ({selected.Count})?",
            "모드 삭제 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        ProgressPanel.Visibility = Visibility.Visible;
        TbProgressStatus.Text = $"모드 삭제 중... ({selected.Count}개)";
        TbProgressDetail.Text = "";
        // The bar goes straight from 0 to 100 once the work ends, because Uninstall reports no
        // progress along the way.
        PbUninstall.Value = 0;
        TbHeaderStatus.Text = "작업 중...";
        TbHeaderStatus.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
        StatusDot.Fill = (System.Windows.Media.Brush)FindResource("WarningBrush");

        // Pulse animation while working
        var pulse = new DoubleAnimation(0.3, 1.0, TimeSpan.FromMilliseconds(600))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        StatusDot.BeginAnimation(OpacityProperty, pulse);

        try
        {
            // A new service is built for this run rather than reusing the one Reload created.
            var service = new ModUninstallService(gamePath, AppContext.BaseDirectory);
            // Loading records the list's source, so Uninstall rewrites the record the mods came from.
            service.LoadInstalledMods();
            // Task.Run keeps the file work off the UI thread. The await resumes on the UI thread,
            // so the control updates below run there, and an exception thrown by Uninstall is
            // rethrown here into the catch.
            var result = await System.Threading.Tasks.Task.Run(() =>
                service.Uninstall(selected.Select(s => s.Model).ToList()));

            // Passing null removes the pulse animation, and the explicit opacity makes the dot
            // fully visible again.
            StatusDot.BeginAnimation(OpacityProperty, null);
            StatusDot.Opacity = 1.0;
            PbUninstall.Value = 100;

            if (result.Errors.Count > 0)
            {
                TbProgressStatus.Text = $"완료: {result.FilesDeleted}개 삭제, {result.Errors.Count}개 실패";
                TbProgressDetail.Text = "상세 로그: " + result.LogPath;
                TbHeaderStatus.Text = "일부 실패";
                TbHeaderStatus.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
                StatusDot.Fill = (System.Windows.Media.Brush)FindResource("WarningBrush");
                TbStatus.Text = $"삭제 완료: {result.FilesDeleted}개 성공, {result.Errors.Count}개 실패.\n로그: {result.LogPath}";
                // Only the first ten errors go into the message box; the full list is in the log
                // at result.LogPath.
                var msg = string.Join("\n", result.Errors.Take(10));
                MessageBox.Show(msg,
                    "완료 (일부 실패)", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                TbProgressStatus.Text = $"완료: 삭제된 모드 파일 {result.FilesDeleted}";
                TbProgressDetail.Text = " 상세 로그: " + result.LogPath;
                TbHeaderStatus.Text = "대기 중";
                TbHeaderStatus.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
                StatusDot.Fill = (System.Windows.Media.Brush)FindResource("DarkMutedBrush");
                TbStatus.Text = $"모든 모드 삭제 성공! 파일 {result.FilesDeleted}개 제거됨.\n로그: {result.LogPath}";
            }
        }
        catch (System.Exception ex)
        {
            // The progress panel stays visible so the exception message remains readable in
            // TbProgressDetail.
            StatusDot.BeginAnimation(OpacityProperty, null);
            StatusDot.Opacity = 1.0;
            TbProgressStatus.Text = "모드 삭제 중 오류가 발생했습니다.";
            TbProgressDetail.Text = ex.Message;
            TbHeaderStatus.Text = "오류 발생";
            TbHeaderStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            StatusDot.Fill = (System.Windows.Media.Brush)FindResource("DangerBrush");
        }

        // Runs after both success and failure, because the catch does not return, so the list
        // always reflects the files now on disk.
        Reload();
    }
}
