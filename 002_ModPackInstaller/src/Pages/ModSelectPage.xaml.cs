/*
 * Drives the wizard page where the user ticks mods and sets their options, using the main window's
 * package, mod list and remembered choices. The constructor binds the diff and deploy-package
 * lists once. Each later visit goes through OnAttached, which refreshes the header, footer and
 * install-flag checkboxes and picks a settings sync result depending on whether the game folder
 * changed. On the first visit that has mods, it also builds the mod view models, the collection
 * view, the change wiring and the initial selection. Most other members are thin wrappers that
 * funnel into a few core routines such as LoadModOptions, UpdateMainWindowState,
 * UpdateInspectorPanel and PerformNormalizedSearch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : Page, IWizardPage
{
    private static readonly SolidColorBrush Fp1Dbp_X;
    private static readonly SolidColorBrush GP4WFyIN;
    private static readonly SolidColorBrush SafeRiskBrush;
    private static readonly SolidColorBrush xzFKyvJcjQ4;
    private static readonly SolidColorBrush Ao8xtnQ7Za;
    private static readonly SolidColorBrush CautionRiskBrush;
    private static readonly SolidColorBrush hJi83K;
    private static readonly SolidColorBrush wXmgw0Z;
    private static readonly SolidColorBrush OYDJXKD;
    private static readonly SolidColorBrush DangerRiskBrush;
    private static readonly SolidColorBrush cEcvjRZ;
    private static readonly SolidColorBrush Yvpkcl;
    private static readonly SolidColorBrush Kj46Cj;

    private MainWindow? _mainWindow;
    /// <summary>
    /// One view model per mod in the main window's list, built once in OnAttached; the list view
    /// and the dependency wiring both use these same instances.
    /// </summary>
    private List<ModListItemViewModel> _allMods = [];
    private List<CategoryViewModel> _categories = [];
    /// <summary>
    /// Assigned only during the first OnAttached that finds mods; until then it is unset.
    /// </summary>
    private ICollectionView _collectionView;
    private InstallService? _installService;
    private ModListItemViewModel? _selectedMod;
    private bool _detailRefreshPending;

    private string? _currentPresetId;
    private bool _musicDisabledByPreset;
    private ModItem? _configuredMod;
    private ModOptionItem? _selectedOption;
    private string? _rememberedModTreeInstallPath;

    private long _suppressTooltipsUntil;

    private readonly ObservableCollection<ModOptionRowViewModel> _modOptionRows = [];
    private readonly ObservableCollection<ModOptionDiffEntry> _jsonDiffEntries = [];
    private readonly ObservableCollection<string> _deployPackages = [];
    /// <summary>
    /// Case-insensitive, so group ids that differ only in letter case count as the same collapsed
    /// group.
    /// </summary>
    private readonly HashSet<string> _collapsedGroupIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as an empty result (false, 0, 0) and is replaced on every OnAttached.
    /// </summary>
    private InstalledSettingsSyncResult _syncResult = new(false, 0, 0);

    private string? _categoryFilter;
    private bool _isOptionCategoryFilter;
    private string? _sizeCacheKey;
    private long _cachedTotalBytes;
    private bool _isProgrammaticOptionChange;
    private bool _isRefreshing;
    private bool _isApplyingPreset;
    private bool _suppressModOptionsEvents;
    private bool _settingPresetSelection;
    private bool _syncingSelection;
    private bool _suppressOptionValueChanged;
    private bool _loading;
    private Button? _presetFolderButton;


    public ModSelectPage(MainWindow? w = null)
    {
        InitializeComponent();
        _mainWindow = w;
        // Binding the observable collections here means later adds and removes show up in the
        // lists without rebinding.
        JsonDiffList.ItemsSource = _jsonDiffEntries;
        DeployPackagesList.ItemsSource = _deployPackages;
    }

    public void FocusSearchBox()
    {
        TbSearch.Focus();
        // Selecting the existing text lets the next keystroke replace the old query instead of
        // appending to it.
        TbSearch.SelectAll();
    }

    public void OnAttached(MainWindow w)
    {
        _mainWindow = w;
        w.SetStep(2);
        // A blank or whitespace game version shows as "unknown" in the header.
        var gameVersion = !string.IsNullOrWhiteSpace(w.Package.GameVersion) ? w.Package.GameVersion : "unknown";
        w.SetHeader("Select Mods", "Selection (" + gameVersion + ")");
        w.SetFooterButtons(true, "Install");
        // The checkboxes copy the window's current flags on every visit, so they reflect what was
        // chosen last time.
        CbDeployUninstaller.IsChecked = w.DeployUninstaller;
        CbSaveLogsToGame.IsChecked = w.SaveLogsToGameFolder;
        CbBackupConfigs.IsChecked = w.BackupConfigs;
        CbClearGameCache.IsChecked = w.ClearGameCache;
        CbClearXvmCache.IsChecked = w.ClearXvmCache;
        CbClearDownloads.IsChecked = w.ClearDownloads;

        // Game path changed → defaults must be re-read; otherwise sync
        var pathChanged = !string.Equals(ModOptionsLoader.LastSyncedGamePath, w.GamePath, StringComparison.OrdinalIgnoreCase);

        // Refresh when revisiting wizard from a different game folder.
        _syncResult = w.PrepareRememberedSelection();
        // A new folder clears the remembered mod-tree install path; the same folder reuses the
        // last sync result from ModOptionsLoader instead.
        if (pathChanged)
        {
            _syncResult = w.PrepareRememberedSelection();
            _rememberedModTreeInstallPath = null;
        }
        else
        {
            _syncResult = ModOptionsLoader.LastSyncResult;
        }

        // This setup runs only while no install service exists, so view models, tick states and
        // event handlers are built once. If the window has no mods, nothing is built and the next
        // visit tries again.
        if (_installService is null && w.Mods.Count > 0)
        {
            _installService = new InstallService(w.PayloadRoot, w.AssetsRoot, w.ToolsRoot, null);
            // Each view model starts ticked only when the window remembers that mod id as
            // selected.
            _allMods = w.Mods.Select(m => new ModListItemViewModel(m) { IsSelected = w.IsRememberedModuleSelected(m.Id) }).ToList();
            _collectionView = CollectionViewSource.GetDefaultView(_allMods);
            ListMods.ItemsSource = _collectionView;

            ModOptionsList.ItemsSource = _modOptionRows;
            // Done inside the one-time block so each view model gets exactly one change handler.
            WireAutoDependencies();
            // Prefers the first mod in the system group and falls back to the first mod of any
            // kind. Example: with mods [A (other), B (system)], B is selected.
            var first = _allMods.FirstOrDefault(mod => mod.CategoryGroupKind == ModCategory.SystemGroup) ?? _allMods.FirstOrDefault();
            if (first is not null)
            {
                ListMods.SelectedItem = first;
                RefreshSelectedMod(first);
            }
        }
        else if (_configuredMod is not null && pathChanged)
        {
            LoadModOptions(_configuredMod, preserveScrollPosition: false);
        }
        // These three run on every visit, whether or not the list was just built.
        UpdateSummary();
        UpdateModConfiguratorPanelState();
        ResetConfiguratorView();
    }

    private ModItem? GetConfigurableMod()
    {
        // A null configured mod makes the comparison false, so the search below runs instead.
        if (_configuredMod?.Options.Count > 0)
            return _configuredMod;

        // Returns the first mod that has any options, or null when none do.
        return _allMods.Select(m => m.Mod).FirstOrDefault(m => m.Options.Count > 0);
    }

    private static readonly SolidColorBrush AccentCyanBrush = new(Colors.DarkCyan);
    private static readonly SolidColorBrush BgDarkBrush = new(Color.FromRgb(0x20, 0x24, 0x2A));
    private static readonly SolidColorBrush DimBrush = new(Colors.Gray);
    private static readonly SolidColorBrush PresetAccentBrush = new(Colors.Orange);
    private static readonly SolidColorBrush PresetBgBrush = new(Color.FromRgb(0x2A, 0x22, 0x18));
    private static readonly SolidColorBrush PresetDimBrush = new(Colors.DimGray);
    private static readonly SolidColorBrush UsGreenBrush = new(Colors.LimeGreen);
    private static readonly SolidColorBrush UsGreenBgBrush = new(Color.FromRgb(0x18, 0x2A, 0x1C));
    private static readonly SolidColorBrush UsGreenDimBrush = new(Colors.DarkGray);

    /// <summary>
    /// The chip background is always the given background. Only the text and border switch between
    /// the accent and dim brushes with the active flag.
    /// </summary>
    private static void UpdateHudStatusBadge(Border chip, TextBlock label, bool active, string text, Brush accent, Brush bg, Brush dim)
    {
        label.Text = text;
        label.Foreground = active ? accent : dim;
        chip.Background = bg;
        chip.BorderBrush = active ? accent : dim;
    }

    private void WireAutoDependencies()
    {
        // Ticking or unticking a mod refreshes the count, size, footer and diff tab.
        foreach (var item in _allMods)
            item.PropertyChanged += (_, _) => { UpdateMainWindowState(); UpdateTabHeaders(); };
    }

    /// <summary>
    /// The members from here down are thin forwarders. Several ignore their arguments and act on
    /// _configuredMod. For example, RefreshModTree drops its list, ShowModHudStatNodes drops both
    /// arguments, and the List&lt;ModOptionItem&gt; overloads always reload with the scroll
    /// position kept.
    /// </summary>
    private void BtnSwitchToConfigurableMod_Click(object sender, RoutedEventArgs e) => SelectDefaultMod();
    private ModItem? GetSelectedMod() => _configuredMod ?? (ListMods.SelectedItem as ModListItemViewModel)?.Mod;
    private ModItem? GetCurrentPackage() => GetConfigurableMod();
    private void UpdateModConfiguratorPanelState() => BuildCategories();
    private void ResetConfiguratorView() => ShowInspectorTab(false);
    private void FilterMods() => PerformNormalizedSearch();
    private void ShowModHudStatNodes(ModItem? mod, bool addStatsTopDecoration) => UpdateHudPreview();
    private void LoadSkillList() => LoadModOptions(_configuredMod, true);
    private void RefreshSelectedMod(ModListItemViewModel vm) => ShowModPreview(vm);
    private void ShowOptionsForMod(ModItem? mod, bool preserveScrollPosition) => LoadModOptions(mod, preserveScrollPosition);
    private void UpdateRightPanel(ModItem? mod, bool preserveScrollPosition) => LoadModOptions(mod, preserveScrollPosition);
    private void ShowModOptions(ModListItemViewModel? item, bool preserveScrollPosition) => LoadModOptions(item?.Mod, preserveScrollPosition);
    private void UpdateOptionDetails() => UpdateInspectorPanel();
    private void UpdateSummary() => UpdateMainWindowState();
    private void RefreshModListHighlights() => UpdateMainWindowState();
    private void SaveInstallOptions() => SyncSettingsToMain();
    /// <summary>
    /// A null name is turned into an empty string before DisplayName sees it.
    /// </summary>
    private static string SimplifyFileName(string? name) => DisplayName(name ?? "");
    private static bool IsOptionEnabled(IDictionary<string, ModOptionItem> lookup, string optionId, bool fallback) => GetToggleValue(lookup, optionId, fallback);
    private static string GetOptionValue(IDictionary<string, ModOptionItem> lookup, string optionId, string fallback) => GetChoiceValue(lookup, optionId, fallback);
    private void UpdateSelectionSummary() => UpdateMainWindowState();
    private void UpdateCheckStates() => UpdateMainWindowState();
    private void PersistModSelectState() => UpdateMainWindowState();
    private void ApplyModListFilters() => PerformNormalizedSearch();
    private void UpdateModSelection(ModListItemViewModel? item, bool preserveScrollPosition) => LoadModOptions(item?.Mod, preserveScrollPosition);
    /// <summary>
    /// The ensureOptionsLookup flag is passed on as the preserveScrollPosition argument.
    /// </summary>
    private void RefreshDetailPanel(ModListItemViewModel? item, bool ensureOptionsLookup) => LoadModOptions(item?.Mod, ensureOptionsLookup);
    private void RefreshModTree(List<ModListItemViewModel> items, bool preserveScrollPosition) => LoadModOptions(_configuredMod, preserveScrollPosition);
    private void RefreshModOptionVisuals() => LoadModOptions(_configuredMod, true);
    private void LoadModOptionsPanel(List<ModOptionItem> options) => LoadModOptions(_configuredMod, true);
    private void PopulateOptionComboBoxesFromPreset(List<ModOptionItem> options) => LoadModOptions(_configuredMod, true);
    private void BuildDynamicOptions(List<ModOptionItem> options) => LoadModOptions(_configuredMod, true);
    private void PopulateOptions(List<ModOptionItem> options) => LoadModOptions(_configuredMod, true);
    private void RefreshOptionHintAfterSelection() => UpdateInspectorPanel();
    private void UpdateOptionsHint() => UpdateInspectorPanel();
    private ModItem? GetSelectedPreset() => GetSelectedMod();
    private static void ResetOptions(IEnumerable<ModOptionItem> options) => ResetOptionStates(options);
    /// <summary>
    /// With no selected mod this resets an empty sequence and changes nothing.
    /// </summary>
    private void ClearOptionsForSelectedMod() => ResetOptionStates(GetSelectedMod()?.Options ?? []);
    private void ClearAllOptionSelections() => ResetOptionStates(GetSelectedMod()?.Options ?? []);
    /// <summary>
    /// These four setters all route to ApplySelectOptionState with the same arguments; the next
    /// three do the same with ApplyChoiceOptionState.
    /// </summary>
    private static void SetOption(IDictionary<string, ModOptionItem> lookup, string id, bool value) => ApplySelectOptionState(lookup, id, value);
    private static void SetModOptionCheckbox(IDictionary<string, ModOptionItem> lookup, string id, bool value) => ApplySelectOptionState(lookup, id, value);
    private static void SetCheckBoxFromLookup(IDictionary<string, ModOptionItem> lookup, string id, bool value) => ApplySelectOptionState(lookup, id, value);
    private static void SetOptionByName(IDictionary<string, ModOptionItem> lookup, string id, bool value) => ApplySelectOptionState(lookup, id, value);
    private static void SetModOptionValue(IDictionary<string, ModOptionItem> lookup, string id, string choiceId) => ApplyChoiceOptionState(lookup, id, choiceId);
    private static void SetDirectComboSelection(IDictionary<string, ModOptionItem> lookup, string id, string choiceId) => ApplyChoiceOptionState(lookup, id, choiceId);
    private static void SelectChoiceByName(IDictionary<string, ModOptionItem> lookup, string id, string choiceId) => ApplyChoiceOptionState(lookup, id, choiceId);
    /// <summary>
    /// Collapsed rather than Hidden, so a hidden element gives up its layout space.
    /// </summary>
    private static void UpdateVisibility(UIElement element, bool visible) => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    // The option controls are bound two-way, so the model already holds what the controls show.
    private static void SyncOptionUiFromControls() { }
    /// <summary>
    /// These preset hooks have empty bodies, so calling them has no effect.
    /// </summary>
    private static void UpdatePresetDescription() { }
    private static void BeginPresetApply() { }
    private static void ClearPresetHighlights() { }
    private static void SetPresetHighlight(Button? button, bool highlighted) { }

    /// <summary>
    /// Returns an already-finished task without reading or changing the toggle.
    /// </summary>
    private static System.Threading.Tasks.Task EmitFomodCounterToggle(ToggleButton toggle, bool suppressEvents) => System.Threading.Tasks.Task.CompletedTask;
}
