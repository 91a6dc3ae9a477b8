/*
 * Lets the user choose the game folder in an installer wizard step, by background auto-detection,
 * an exe picker or typing. Every path change reruns a diagnostic check off the UI thread, and that
 * check drives the status panel and whether Next is enabled. Two counters mark results as stale so
 * that only the newest search or check updates the UI. OnNext validates the path again, switches
 * the client package to the detected vendor, and then either starts a quick install or goes to mod
 * selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ModPackInstaller.Services;
using static ModPackInstaller.Services.GameDetectionService;

namespace ModPackInstaller.Pages;

public partial class SelectPathPage : Page, IWizardPage
{
    /// <summary>
    /// Host window. It may be null until OnAttached supplies it, so most uses are null-conditional.
    /// </summary>
    private MainWindow? w;
    /// <summary>
    /// Game search function. The public constructor passes FindInstalledGames, and the internal one
    /// lets callers inject another.
    /// </summary>
    private readonly Func<string?, List<GameInstall>> _findGames;
    /// <summary>
    /// Cached search task shared across Loaded events, so the folder scan runs once per page
    /// instance unless it fails.
    /// </summary>
    private Task<List<GameInstall>>? _gameSearchTask;
    private bool _pageAttached;
    /// <summary>
    /// Incremented on each load and unload. A search result is applied only if the counter still
    /// equals the value captured before the await.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// Incremented by each diagnostics run and by unload. A run stops after any await once a newer
    /// run has started.
    /// </summary>
    private int _diagnosticsVersion;
    private List<GameInstall> _detectedGames = new();

    public SelectPathPage(MainWindow? w = null) : this(w, FindInstalledGames) { }

    internal SelectPathPage(MainWindow? w, Func<string?, List<GameInstall>> findGames)
    {
        InitializeComponent();
        this.w = w;
        _findGames = findGames;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _pageAttached = true;
        var generation = ++_searchVersion;
        // A path already held by the window is restored only when the box is empty, so text the
        // user typed is never overwritten.
        if (!string.IsNullOrWhiteSpace(w?.GamePath) && string.IsNullOrWhiteSpace(TbPath.Text))
            TbPath.Text = w!.GamePath;
        var version = this.w?.Package.GameVersion;
        TbSearchStatus.Text = "🔍 Ищу игру на вашем устройстве...";
        try
        {
            // The ??= reuses a search that is still pending or finished, and _findGames runs on
            // the thread pool to keep the UI responsive.
            _gameSearchTask ??= Task.Run(() => _findGames(version));
            var games = await _gameSearchTask;
            // The page was unloaded or reloaded while awaiting, so these results are dropped.
            if (!_pageAttached || generation != _searchVersion) return;
            // Ordering descending by a bool puts Recommended entries first.
            _detectedGames = games.OrderByDescending(x => x.Recommended).ToList();
            ListDetected.ItemsSource = _detectedGames;
            TbSearchStatus.Text = _detectedGames.Count > 0
                ? "✓ Найдены установки игры — выберите нужную или укажите путь вручную"
                : "❌ Игра не найдена автоматически — укажите путь вручную";
            // Selecting index 0 fires SelectionChanged, which copies that install's path into
            // TbPath.
            if (_detectedGames.Count > 0 && string.IsNullOrWhiteSpace(TbPath.Text))
                ListDetected.SelectedIndex = 0;
        }
        catch
        {
            // Clearing the cache makes the next Loaded retry the search instead of awaiting the
            // faulted task again.
            _gameSearchTask = null;
            if (_pageAttached && generation == _searchVersion)
                TbSearchStatus.Text = "❌ Не удалось выполнить поиск";
        }
        if (_pageAttached && generation == _searchVersion)
            UpdateDiagnosticsAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _pageAttached = false;
        // Bumping both counters discards any search or diagnostics result that completes after the
        // page leaves the tree.
        _searchVersion++;
        _diagnosticsVersion++;
    }

    public void OnAttached(MainWindow win)
    {
        w = win;
        win.SetStep(3);
        win.SetHeader("Выберите папку с установленной игрой", "Например: C:\\Games\\GTA San Andreas");
        win.SetFooterButtons(true, win.QuickInstallRecommended ? "Установить" : "Далее →");
        win.SetFooterText(win.QuickInstallRecommended
            ? win.HasRememberedSelection ? "Ваш предыдущий выбор будет восстановлен автоматически." : "Все компоненты будут восстановлены по умолчанию."
            : "");
        // Rerun now that w is known, so the Next button and the expected version reflect this
        // window's package.
        UpdateDiagnosticsAsync();
    }

    public void OnNext(MainWindow win)
    {
        var path = TbPath.Text?.Trim() ?? "";
        // The first validation passes no version, so only the vendor is needed to pick the client
        // package. Any exception here means the vendor has no package.
        try { win.SelectClientPackage(ValidateGamePath(path, null).Item2, path); }
        catch { MessageBox.Show("Неизвестный режим игры.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The second validation runs against the version of the package that may just have been
        // selected.
        var (isValid, vendor, reason) = ValidateGamePath(path, win.Package.GameVersion);
        if (!isValid) { MessageBox.Show("Игра не найдена по указанному пути.\n" + (reason ?? "Причина не определена."), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!win.IsGameVendorAllowed(vendor)) { MessageBox.Show($"Этот архив предназначен для игры «{VendorLabel(win.Package.ExpectedVendor)}».\n\nВыбранная установка: {reason}.", "Архив подключён к игре", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (win.Mods.Count == 0) { MessageBox.Show("Архив не содержит компонентов установки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        win.GamePath = path;
        if (win.QuickInstallRecommended)
        {
            while (IsGameRunning(path)) if (MessageBox.Show("Игра сейчас запущена. Закройте её перед обновлением файлов.\n\nПроверить ещё раз?", "Нельзя обновить запущенную игру", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            if (win.HasRememberedSelection) win.PrepareRememberedSelection();
            else { ModOptionsLoader.ResetAllToFactoryBaseline(win.Mods); win.SelectedMods = win.Mods.ToList(); }
            // When nothing ends up selected, the user goes to mod selection instead of an empty
            // install.
            if (win.SelectedMods.Count == 0) { win.NavigateTo(win.GetOrCreateModSelectPage(), true); return; }
            win.SaveSelectionBeforeInstall();
            win.NavigateTo(new InstallingPage(win), true);
        }
        else win.NavigateTo(win.GetOrCreateModSelectPage(), true);
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Выберите исполняемый файл игры ModPack", Filter = "Основной файл игры (*.exe)|*.exe|Все файлы (*.*)|*.*", CheckFileExists = true };
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.FileName)) return;
        var dir = Path.GetDirectoryName(dlg.FileName);
        // The folder of the chosen exe becomes the path, and setting Text also raises TextChanged.
        if (!string.IsNullOrEmpty(dir)) TbPath.Text = dir;
        UpdateDiagnosticsAsync();
    }

    private void ListDetected_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ListDetected.SelectedItem is not GameInstall item) return;
        TbPath.Text = item.Path;
        UpdateDiagnosticsAsync();
    }
    private void ListDetected_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a detected install acts like pressing the footer Next button.
        if (ListDetected.SelectedItem is GameInstall) w?.BtnNext.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }
    private void TbPath_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateDiagnosticsAsync();
    }

    private async void UpdateDiagnosticsAsync()
    {
        // Guards calls made before the named XAML elements are assigned.
        if (TbStatus is null) return;
        var version = ++_diagnosticsVersion;
        var path = TbPath.Text?.Trim() ?? "";
        var expectedVersion = w?.Package.GameVersion ?? "?";
        var expectedVendor = w?.Package.ExpectedVendor ?? default;
        TbDiagFolders.Text = $"Моды в папке mods: {expectedVersion}";
        // Next stays disabled until a check for this exact path finishes and allows it.
        if (w is not null) w.BtnNext.IsEnabled = false;
        TbStatus.Text = path.Length == 0 ? "Укажите папку с установленной игрой" : "⏳ Проверяю установку игры...";
        TbStatus.Foreground = AmbientBrush;
        StatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(205, 214, 224));
        StatusIndicatorBar.Background = AmbientBrush;
        // With an empty path, placeholders are shown and the method returns, leaving Next
        // disabled.
        if (path.Length == 0)
        {
            TbDiagExe.Text = "Не выбрана";
            TbDiagProcess.Text = TbDiagConfigs.Text = TbDiagDisk.Text = "-";
            return;
        }

        DiagnosticSnapshot snapshot;
        // Failure of the check becomes an invalid snapshot rather than an exception in this async
        // void method.
        try { snapshot = await Task.Run(() => Inspect(path, expectedVersion, expectedVendor)); }
        catch { snapshot = new DiagnosticSnapshot(false, default, "не удалось определить установку игры", null, false, 0, "-"); }
        if (_diagnosticsVersion != version) return;

        try
        {
            // When SelectClientPackage returns true, the package's expected version and vendor are
            // read again and the path is re-inspected against them.
            if (w?.SelectClientPackage(snapshot.Vendor, path) ?? false)
            {
                expectedVersion = w!.Package.GameVersion;
                expectedVendor = w!.Package.ExpectedVendor;
                snapshot = await Task.Run(() => Inspect(path, expectedVersion, expectedVendor));
            }
        }
        catch { snapshot = snapshot with { Valid = false, Reason = "не удалось подготовить пакет для этой установки" }; }
        if (_diagnosticsVersion != version) return;

        // Without a host window only validity matters. Otherwise the detected vendor must also be
        // allowed by the package.
        var vendorAllowed = snapshot.Valid && (w?.IsGameVendorAllowed(snapshot.Vendor) ?? true);
        if (w is not null) w.BtnNext.IsEnabled = vendorAllowed;
        // Three outcomes are possible: the validator's reason for an invalid path, a vendor
        // mismatch for a valid one, or success with optional config and running notes.
        TbStatus.Text = !vendorAllowed
            ? !snapshot.Valid
                ? snapshot.Reason ?? "Файлы игры не найдены. Укажите папку с установленной игрой."
                : "Выбранная установка не подходит: архив предназначен для «" + VendorLabel(expectedVendor) + "»."
            : "✓ Игра найдена и готова к установке" + (snapshot.Configs > 0 ? " • найдены конфиги" : "") + (snapshot.Running ? " • игра сейчас запущена" : "");
        // Error wins over warning: a running game only turns the status amber when the install is
        // otherwise acceptable.
        var statusBrush = !vendorAllowed ? ErrorBrush : snapshot.Running ? WarningBrush : SuccessBrush;
        TbStatus.Foreground = statusBrush;
        StatusBorder.BorderBrush = !vendorAllowed ? ErrorBorderBrush : snapshot.Running ? WarningBorderBrush : SuccessBorderBrush;
        StatusIndicatorBar.Background = statusBrush;

        TbDiagExe.Text = snapshot.Executable is null ? "Не найден" : VendorLabel(snapshot.Vendor) + (vendorAllowed ? " • подходит" : " • не подходит для архива");
        TbDiagExe.Foreground = vendorAllowed ? SuccessBrush : ErrorBrush;
        var installed = snapshot.InstalledVersion;
        // For example, installed "1.2" and expected "1.3" gives "v1.2 → будет v1.3". Equal
        // versions show the installed string alone.
        TbDiagFolders.Text = installed is null ? $"Маркер не найден (будет создан при установке), пакет обновляет моды до v{expectedVersion}" : installed == expectedVersion ? installed : $"v{installed} → будет v{expectedVersion}";
        TbDiagProcess.Text = snapshot.Running ? "Запущена" : "Не запущена";
        TbDiagProcess.Foreground = snapshot.Running ? WarningBrush : SuccessBrush;
        TbDiagConfigs.Text = snapshot.Configs > 0 ? "Найдены" : "Не найдены";
        TbDiagConfigs.Foreground = snapshot.Configs > 0 ? WarningBrush : AmbientBrush;
        TbDiagDisk.Text = snapshot.Disk;
    }

    private static readonly SolidColorBrush SuccessBrush = new(Color.FromRgb(45, 130, 80));
    private static readonly SolidColorBrush SuccessBorderBrush = new(Color.FromRgb(90, 170, 110));
    private static readonly SolidColorBrush WarningBrush = new(Color.FromRgb(154, 108, 22));
    private static readonly SolidColorBrush WarningBorderBrush = new(Color.FromRgb(230, 180, 90));
    private static readonly SolidColorBrush ErrorBrush = new(Color.FromRgb(200, 60, 70));
    private static readonly SolidColorBrush ErrorBorderBrush = new(Color.FromRgb(216, 155, 155));
    private static readonly SolidColorBrush AmbientBrush = new(Color.FromRgb(110, 120, 135));

    /// <summary>
    /// Immutable result of one inspection, built off the UI thread. The with-expression above
    /// relies on it being a record.
    /// </summary>
    private sealed record DiagnosticSnapshot(
        bool Valid,
        GameDetectionService.GameVendor Vendor,
        string? Reason,
        string? Executable,
        bool Running,
        int Configs,
        string Disk,
        string? InstalledVersion = null);

    private static DiagnosticSnapshot Inspect(string path, string? expectedVersion, GameDetectionService.GameVendor expectedVendor)
    {
        var (valid, vendor, reason) = ValidateGamePath(path, expectedVersion);
        var executable = ResolveGameExecutable(path, vendor);
        // Without a resolvable executable, the process, config and disk probes are skipped and the
        // snapshot is always invalid.
        if (executable is null)
            return new DiagnosticSnapshot(false, vendor, reason, null, false, 0, "-");

        var disk = "-";
        try
        {
            // The root of the full path names the drive. A drive that is not ready leaves the text
            // "-".
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
            // Free bytes are divided by 1024 three times, so 5368709120 bytes shows as 5.0 GB.
            // TrimEnd turns "C:\" into "C:".
            if (drive.IsReady) disk = $"Диск {drive.Name.TrimEnd('\\')}: свободно {drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0:0.0} ГБ";
        }
        catch { }

        // Even when valid is false, a found executable still yields the running, config, disk and
        // installed-version details.
        return new DiagnosticSnapshot(
            valid,
            vendor,
            reason,
            executable,
            IsGameRunning(path),
            CountConfigFiles(path),
            disk,
            DetectInstalledVersion(path));
    }

    /// <summary>
    /// Counts .ini files directly in the ModPacks config folder, not in subfolders. A missing
    /// folder or any IO error gives 0.
    /// </summary>
    private static int CountConfigFiles(string path)
    {
        try
        {
            var dir = Path.Combine(path, "data", "mp", "ModPacks", "config");
            if (Directory.Exists(dir))
            {
                var total = Directory.EnumerateFiles(dir, "*.ini").Count();
                if (total > 0) return total;
            }
        }
        catch { }
        return 0;
    }
}
