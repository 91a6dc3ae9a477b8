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
    private static readonly SolidColorBrush HudGreenVis;
    private static readonly SolidColorBrush HudGreenVisDim;
    private static readonly SolidColorBrush HudAmberArtillery;
    private static readonly SolidColorBrush HudPinkVis;
    private static readonly SolidColorBrush HudPinkVisDim;
    private static readonly SolidColorBrush HudBlueCamo;
    private static readonly SolidColorBrush HudBlueCamoDim;
    private static readonly SolidColorBrush HudGreyBorder;
    private static readonly SolidColorBrush HudGreyDimmed;
    private static readonly SolidColorBrush HudRedVis;
    private static readonly SolidColorBrush HudRedVisDim;
    private static readonly SolidColorBrush HudWhiteMarker;
    private static readonly SolidColorBrush HudMutedText;

    private MainWindow? _mainWindow;
    private List<ModListItemViewModel> _allMods = [];
    private List<CategoryViewModel> _categories = [];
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
    private readonly ObservableCollection<ModOptionDiffEntry> _diffEntriesSession = [];
    private readonly ObservableCollection<string> _deployPackages = [];
    /// <summary>
    /// Group keys match case-insensitively, so keys differing only in case count as one group.
    /// </summary>
    private readonly HashSet<string> _expandedGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Neutral result used until the first attach fills it in.
    /// </summary>
    private InstalledSettingsSyncResult _remembered = new(false, 0, 0);

    internal TextBox TbSearch;
    internal ListBox ListCategories;
    internal ListBox ListMods;
    internal TextBlock TbSelectedCount;
    internal TextBlock TbSelectedSize;
    internal TextBlock TbConfiguratorTitle;
    internal TextBlock TbActiveModulesSummary;
    internal TextBlock TbDirtyBadge;
    internal Button BtnPresetFairPlay;
    internal Button BtnPresetLegit;
    internal Button BtnPresetFullHud;
    internal Button BtnPresetFps;
    internal Button BtnPresetReset;
    internal Button BtnExpandAllGroups;
    internal Button BtnCollapseAllGroups;
    internal Button BtnImportProfile;
    internal Button BtnExportProfile;
    internal TextBlock TbPresetDescription;
    internal ToggleButton ToggleModOptions;
    internal StackPanel ModOptionsPanel;
    internal Border NoModOptionsCard;
    internal TextBlock TbNoModOptions;
    internal Button BtnSwitchToConfigurableMod;
    internal ItemsControl ModOptionsList;
    internal Button BtnTabInspector;
    internal Button BtnTabDiff;
    internal ScrollViewer TabInspectorPanel;
    internal Button BtnInspResetOption;
    internal TextBlock TbInspTitle;
    internal TextBlock TbInspDescription;
    internal TextBlock TbInspValueCompare;
    internal TextBlock TbInspRiskReason;
    internal TextBlock TbInspId;
    internal TextBlock TbInspTargetFile;
    internal TextBlock TbInspJsonKey;
    internal TextBlock TbHudPresetTag;
    internal Image ImgPreview;
    internal StackPanel NoPreviewPanel;
    internal TextBlock TbNoPreview;
    internal Grid HudPreviewPanel;
    internal Border HudChipShaytan;
    internal TextBlock TbHudShaytanState;
    internal Border HudChipPreset;
    internal TextBlock TbHudPresetChip;
    internal Border HudChipTundra;
    internal TextBlock TbHudTundra;
    internal Border HudChipXray;
    internal TextBlock TbHudXray;
    internal System.Windows.Shapes.Path HudAnglesArcPath;
    internal System.Windows.Shapes.Path HudTankContourPath;
    internal System.Windows.Shapes.Path HudFoliageOverlay;
    internal Ellipse HudOuterRing;
    internal Ellipse HudInnerRing;
    internal Border HudAimPointMarker;
    internal Grid HudStrikePointMarker;
    internal System.Windows.Shapes.Path HudDiamondFrame;
    internal Ellipse HudStrikePointDot;
    internal Border HudReloadBox;
    internal TextBlock TbHudReloadTimer;
    internal TextBlock TbHudReloadCmp;
    internal Border HudArmorBox;
    internal Border HudTargetInfoBadge;
    internal TextBlock TbHudTargetInfo;
    internal Border HudFlyTimeBadge;
    internal Border HudAnglesBadge;
    internal Border HudMrlBadge;
    internal TextBlock TbModTitle;
    internal TextBlock TbModCategory;
    internal TextBlock TbDescription;
    internal ToggleButton ToggleSettings;
    internal Button BtnOptionsAll;
    internal Button BtnOptionsNone;
    internal Grid SettingsPanel;
    internal CheckBox CbDeployUninstaller;
    internal CheckBox CbSaveLogsToGame;
    internal CheckBox CbBackupConfigs;
    internal CheckBox CbClearGameCache;
    internal CheckBox CbClearXvmCache;
    internal CheckBox CbClearDownloads;
    internal ScrollViewer TabDiffPanel;
    internal TextBlock TbDiffCountSummary;
    internal Border NoDiffEntriesBanner;
    internal ItemsControl JsonDiffList;
    internal ItemsControl DeployPackagesList;

    public ModSelectPage(MainWindow? w = null)
    {
        InitializeComponent();
        _mainWindow = w;
        // Bound once here; the collections are readonly and only their contents change, so the
        // bindings stay valid for the page's lifetime.
        JsonDiffList.ItemsSource = _diffEntriesSession;
        DeployPackagesList.ItemsSource = _deployPackages;
    }

    public void FocusSearchBox()
    {
        TbSearch.Focus();
        // Selecting the existing text lets the next keystroke replace the old query.
        TbSearch.SelectAll();
    }

    public void OnAttached(MainWindow w)
    {
        _mainWindow = w;
        w.SetStep(2);
        // A blank or whitespace version shows as "unknown" in the header instead of empty
        // parentheses.
        var gameVersion = !string.IsNullOrWhiteSpace(w.Package.GameVersion) ? w.Package.GameVersion : "unknown";
        w.SetHeader("Select Mods", "Selection (" + gameVersion + ")");
        w.SetFooterButtons(true, "Install");
        // The checkboxes are refilled from the window on every attach, so the window's values win
        // over whatever the boxes showed before.
        CbDeployUninstaller.IsChecked = w.DeployUninstaller;
        CbSaveLogsToGame.IsChecked = w.SaveLogsToGameFolder;
        CbBackupConfigs.IsChecked = w.BackupConfigs;
        CbClearGameCache.IsChecked = w.ClearGameCache;
        CbClearXvmCache.IsChecked = w.ClearXvmCache;
        CbClearDownloads.IsChecked = w.ClearDownloads;

        // Game path changed → defaults must be re-read; otherwise sync
        var pathChanged = !string.Equals(ModOptionsLoader.LastSyncedGamePath, w.GamePath, StringComparison.OrdinalIgnoreCase);

        // Refresh when revisiting wizard from a different game folder.
        _remembered = w.PrepareRememberedSelection();
        if (pathChanged)
        {
            _remembered = w.PrepareRememberedSelection();
            // Cleared so the remembered install path is worked out again for the new folder rather
            // than carried over.
            _rememberedModTreeInstallPath = null;
        }
        else
        {
            // Same folder as the last sync, so the cached result is reused instead of syncing
            // again.
            _remembered = ModOptionsLoader.LastSyncResult;
        }

        // The list, collection view and install service are built only once, on the first attach
        // that has mods; later attaches reuse them, so selection and filter state survive
        // revisits. While Mods is empty the service stays null and this branch runs again next
        // time.
        if (_installService is null && w.Mods.Count > 0)
        {
            _installService = new InstallService(w.PayloadRoot, w.AssetsRoot, w.ToolsRoot, null);
            _allMods = w.Mods.Select(m => new ModListItemViewModel(m)).ToList();
            _collectionView = CollectionViewSource.GetDefaultView(_allMods);
            ListMods.ItemsSource = _collectionView;

            ModOptionsList.ItemsSource = _modOptionRows;
            WireAutoDependencies();
            // The first mod in the system group is preferred as the initial selection, otherwise
            // the first mod at all; with no mods nothing is selected.
            var first = _allMods.FirstOrDefault(mod => mod.CategoryGroupKind == ModCategory.SystemGroup) ?? _allMods.FirstOrDefault();
            if (first is not null)
            {
                ListMods.SelectedItem = first;
                RefreshSelectedMod(first);
            }
        }
        else if (_configuredMod is not null && pathChanged)
        {
            // The options were loaded against the old game folder, so they are forced to reload;
            // on the same folder the current rows are kept.
            LoadModOptions(_configuredMod, force: true);
        }
        // The summary and panel state are refreshed on every attach, including when no mods were
        // loaded.
        UpdateSummary();
        UpdateModConfiguratorPanelState();
        ResetConfiguratorView();
    }

    /// <summary>
    /// Returns the configured mod when it has options, otherwise the first mod in list order that
    /// has any.
    /// </summary>
    private ModItem? GetFeaturedModeModItem()
    {
        // With no configured mod the comparison is against null and is false, so the search falls
        // through to the list.
        if (_configuredMod?.Options.Count > 0)
            return _configuredMod;

        // Null when no mod has any options.
        return _allMods.Select(m => m.Mod).FirstOrDefault(m => m.Options.Count > 0);
    }
}
