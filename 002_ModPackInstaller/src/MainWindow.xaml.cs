/*
 * Tracks which client package the installer targets and the mod selection remembered for that
 * package. RegisterClientPackage records the current package and, if present, a second validated
 * one from a "WG" subfolder, and SelectClientPackage switches the window's paths, mod list and
 * social config to another registered vendor before installation starts. LoadSelectionMemory opens
 * one store per package client, restores the game path and selected mods, and hooks option changes
 * plus a timer whose tick flushes the memory. A switch must flush, then detach, then swap, then
 * reload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using ModPackInstaller.Pages;
using ModPackInstaller.Services;

namespace ModPackInstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Keyed by vendor, so each vendor maps to at most one package; RegisterClientPackage
        /// rebuilds it and SelectClientPackage looks vendors up in it. Each value pairs the
        /// metadata with the directory its paths are built from.
        /// </summary>
        private Dictionary<GameDetectionService.GameVendor, ClientPackageState> availablePackages = new();
        private InstallerSelectionStore? selectionMemoryStore;
        private InstallerSelectionMemory? selectionMemory;
        private DispatcherTimer selectionPersistTimer;
        private bool suppressSelectionPersistence;
        private bool selectionMemoryNeedsSave;
        private bool rememberedSelectionPrepared;
        private string? preparedGamePath;
        /// <summary>
        /// Directory given to the first LoadSelectionMemory call, kept across a package switch so
        /// the new package's store opens in the same place.
        /// </summary>
        private string? selectionMemoryDirectory;
        /// <summary>
        /// Set once the Tick handler is attached; DetachCurrentSelectionMemory leaves it set, so
        /// reloading after a switch never adds the handler a second time.
        /// </summary>
        private bool selectionTimerRegistered;
        private string? selectionMemoryMessage;
        private string? selectionMemoryStatus;
        private List<ModItem>? availableMods;
        private List<ModItem>? previousModsSnapshot;
        private bool isCheckingForUpdates;
        private bool updateCheckFinished;
        private bool updateNoticeShown;
        private bool updateModalShown;
        private bool updateModalDismissed;
        private bool isUpdateModalOpen;
        private bool isUpdateDownloadInProgress;
        private string? updateModalFocusSessionId;
        private string? latestUpdateFocusToken;
        private string? forcedUpdateLockReason;
        private string? forcedUpdatePublicCode;
        private string? pendingPayloadRoot;
        private string? pendingModsIniPath;
        private PackageMetadata? package;
        private InstallFlowState installationState = InstallFlowState.NotStarted;
        private SocialConfig social = new();
        private UpdateCheckResult? latestUpdateResult;
        private Action<UpdateCheckResult>? pendingFinishStepHandler;
        private Stack<Page> navigationStack = new();
        private int currentStep;
        private CancellationTokenSource? pageTransitionCancellation;
        private CancellationTokenSource? updateCheckCancellation;
        private bool isNavigatingFrame;
        private bool isWindowClosing;

        private SolidColorBrush currentStepFillBrush;
        private SolidColorBrush currentStepBorderBrush;
        private SolidColorBrush doneStepFillBrush;
        private SolidColorBrush doneStepBorderBrush;
        private SolidColorBrush pendingStepFillBrush;
        private SolidColorBrush pendingStepBorderBrush;
        private SolidColorBrush reachedStepTextBrush;
        private SolidColorBrush pendingStepTextBrush;
        private static readonly SolidColorBrush DangerBrush = CreateBrush(0xFF, 0x52, 0x52);
        private static readonly SolidColorBrush WarningBrush = CreateBrush(0xF0, 0xA8, 0x55);
        private static readonly SolidColorBrush TextPrimaryBrush = CreateBrush(0xE6, 0xE6, 0xE6);
        private static readonly SolidColorBrush InfoBrush;

        private Pages.WelcomePage welcomePage = null!;
        private EulaPage eulaPage = null!;
        private Pages.SelectPathPage selectPathPage = null!;
        private Pages.ModSelectPage modSelectPage = null!;

        private const int SelectionSaveDelayMs = 1500;
        private string? gamePath;
        private List<ModItem> selectedMods;
        private bool quickInstallRecommended;
        private bool deployUninstaller;
        private bool saveLogsToGameFolder;
        private bool backupConfigs;
        private bool clearGameCache;
        private bool clearXvmCache;
        private bool clearDownloads;
        private string payloadRoot;
        private string assetsRoot;
        private string toolsRoot;
        private string modsIniPath;
        private string modOptionsPath;
        private string packageMetadataPath;
        private Action<UpdateCheckResult>? updateStatusChanged;
        private CancellationTokenSource? updateDownloadCancellation;
        private readonly Brush checkingStatusBrush = CreateBrush(0x88, 0x88, 0x88);
        private readonly Brush upToDateStatusBrush = CreateBrush(0x22, 0xC5, 0x5E);
        private readonly Brush updateAvailableStatusBrush = CreateBrush(0xF5, 0x9E, 0x0B);

        /// <summary>
        /// A frozen brush is read-only, which lets the static brushes below be shared by every
        /// window and used from any thread; callers cannot change their color afterwards.
        /// </summary>
        private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The timer only triggers the save; FlushSelectionMemory decides what gets written.
        /// </summary>
        private void SelectionPersistTimerOnTick(object? sender, EventArgs e) => FlushSelectionMemory();

        public bool HasMultipleClientPackages
        {
            get
            {
                return availablePackages.Count > 1;
            }
        }

        /// <summary>
        /// With one package this is the current package's version; with more, every registered
        /// version joined by " / " in dictionary order, so versions A and B give "A / B".
        /// </summary>
        public string SupportedVersionsLabel
        {
            get
            {
                if (!HasMultipleClientPackages)
                {
                    return Package.GameVersion;
                }

                return string.Join(" / ", availablePackages.Values.Select(static state => state.Metadata.GameVersion));
            }
        }

        /// <summary>
        /// Registration starts over on each call: the dictionary is cleared and the current Package
        /// is added under its own vendor, so that entry stays even if later steps return early or
        /// throw.
        /// </summary>
        private void RegisterClientPackage(string directory)
        {
            availablePackages.Clear();
            availablePackages.Add(Package.ExpectedVendor, new ClientPackageState(Package, directory));

            string packageRoot = Path.Combine(
                directory,
                BuildReference.GetString(BuildReference.ClientPackagesDirDeclPart0),
                "WG");
            // No "WG" subfolder means a single-package install; returning here leaves
            // HasMultipleClientPackages false.
            if (!Directory.Exists(packageRoot))
            {
                return;
            }

            PackageMetadata metadata = PackageMetadata.Load(Path.Combine(packageRoot, BuildReference.GetString(
                BuildReference.PackageMetadataDeclPart0,
                BuildReference.PackageMetadataDeclPart1,
                BuildReference.PackageMetadataDeclPart2)));
            // The second package must declare the Wargaming vendor; any other vendor is rejected
            // with an exception rather than skipped.
            if (metadata.ExpectedVendor != GameDetectionService.GameVendor.Wargaming)
            {
                throw new InvalidDataException(BuildReference.GetString(
                    BuildReference.ClientPackageVendorUnknownDeclPart0,
                    BuildReference.ClientPackageVendorUnknownDeclPart1,
                    BuildReference.ClientPackageVendorUnknownDeclPart2,
                    BuildReference.ClientPackageVendorUnknownDeclPart3,
                    BuildReference.ClientPackageVendorUnknownDeclPart4,
                    BuildReference.ClientPackageVendorUnknownDeclPart5));
            }

            List<string> diagnostics = metadata.ValidatePayload(Path.Combine(
                packageRoot,
                BuildReference.GetString(
                    BuildReference.ClientPayloadRootDeclPart0,
                    BuildReference.ClientPayloadRootDeclPart1,
                    BuildReference.ClientPayloadRootDeclPart2,
                    BuildReference.ClientPayloadRootDeclPart3)));
            // All payload problems are reported at once, one per line, and the package is not
            // registered.
            if (diagnostics.Count > 0)
            {
                throw new InvalidDataException(string.Join(
                    "\n",
                    diagnostics));
            }

            // Dictionary.Add throws ArgumentException if the current Package already uses this
            // vendor key, so the two packages must differ in vendor.
            availablePackages.Add(metadata.ExpectedVendor, new ClientPackageState(
                metadata,
                packageRoot));
        }

        /// <summary>
        /// Returns false without changing anything when the vendor is already active or was never
        /// registered, and true after a switch. Switching throws once installation has left
        /// NotStarted.
        /// </summary>
        public bool SelectClientPackage(
            GameDetectionService.GameVendor vendor,
            string gamePath)
        {
            if (Package.ExpectedVendor == vendor)
            {
                return false;
            }

            if (!availablePackages.TryGetValue(vendor, out ClientPackageState? selectedPackage))
            {
                return false;
            }

            if (InstallationState != InstallFlowState.NotStarted)
            {
                throw new InvalidOperationException(BuildReference.GetString(
                    BuildReference.ClientVendorNotInstalledDeclPart0,
                    BuildReference.ClientVendorNotInstalledDeclPart1,
                    BuildReference.ClientVendorNotInstalledDeclPart2));
            }

            // These paths are built and the mod list loaded before any window state changes, so a
            // load failure or an empty list leaves the current package fully in place.
            string selectedModsIni = Path.Combine(
                selectedPackage.Root,
                BuildReference.GetString(BuildReference.ClientModsDirPart0),
                BuildReference.GetString(BuildReference.ClientModsDirPart1));
            string selectedPayloadRoot = Path.Combine(selectedPackage.Root, BuildReference.GetString(
                BuildReference.ClientPayloadRootDeclPart0,
                BuildReference.ClientPayloadRootDeclPart1,
                BuildReference.ClientPayloadRootDeclPart2,
                BuildReference.ClientPayloadRootDeclPart3));
            string selectedModOptionsPath = Path.Combine(
                selectedPackage.Root,
                BuildReference.GetString(BuildReference.ClientModsDirPart0),
                BuildReference.GetString(
                    BuildReference.ClientModOptionsDeclPart0,
                    BuildReference.ClientModOptionsDeclPart1,
                    BuildReference.ClientModOptionsDeclPart2));

            // Placeholders are resolved against the new payload root before options are attached,
            // so the list is complete before the emptiness check.
            List<ModItem> selectedMods = ModConfigLoader.LoadFromIni(selectedModsIni);
            ModConfigLoader.ResolveVersionPlaceholders(selectedMods, selectedPayloadRoot);
            ModOptionsLoader.AttachOptionsToMods(selectedMods, selectedModOptionsPath);
            if (selectedMods.Count == 0)
            {
                throw new InvalidDataException(BuildReference.GetString(
                    BuildReference.ClientModsIniEmptyDeclPart0,
                    BuildReference.ClientModsIniEmptyDeclPart1,
                    BuildReference.ClientModsIniEmptyDeclPart2));
            }

            // Pending changes are saved to the old package's store first; then Detach unhooks
            // option events from the old Mods list, which must still be assigned here, because
            // once Mods is replaced the old options can no longer be reached.
            FlushSelectionMemory();
            DetachCurrentSelectionMemory();

            Package = selectedPackage.Metadata;
            PackageMetadataPath = Path.Combine(selectedPackage.Root, BuildReference.GetString(
                BuildReference.PackageMetadataDeclPart0,
                BuildReference.PackageMetadataDeclPart1,
                BuildReference.PackageMetadataDeclPart2));
            ModsIniPath = selectedModsIni;
            PayloadRoot = selectedPayloadRoot;
            ModOptionsPath = selectedModOptionsPath;
            Mods = selectedMods;
            // The selection starts empty and quick install off; LoadSelectionMemory below may set
            // both again if the new package has remembered data.
            SelectedMods = new List<ModItem>();
            QuickInstallRecommended = false;
            // The page built for the old mod list is dropped.
            modSelectPage = null!;
            // Social links come from the same mods ini as the mod list.
            Social = SocialConfigLoader.LoadFromIni(selectedModsIni);
            UpdateSocialButtonsVisibility();

            // Detach cleared the store, so LoadSelectionMemory's guard does not skip this call; it
            // reuses the directory of the first load.
            LoadSelectionMemory(selectionMemoryDirectory);
            // Assigned after memory is loaded, so the caller's game path overrides any path the
            // remembered selection restored.
            GamePath = gamePath;
            LatestUpdateResult = null;

            // The check starts only once the window is loaded and is not awaited; until it
            // reports, the result stays null.
            if (IsLoaded)
            {
                _ = RunUpdateCheckAsync();
            }

            return true;
        }

        /// <summary>
        /// Teardown runs even for an Unknown vendor that never subscribed; removing a handler that
        /// was never added leaves the event unchanged. Mods must be non-null here.
        /// </summary>
        private void DetachCurrentSelectionMemory()
        {
            // Stopping the timer first keeps a pending tick from flushing after the store is
            // cleared.
            selectionPersistTimer.Stop();

            foreach (ModItem mod in Mods!)
            {
                // The same BuildLookup is used when subscribing in LoadSelectionMemory, so each
                // handler removed here matches one added there.
                Dictionary<string, ModOptionItem> optionLookup = ModOptionsLoader.BuildLookup(mod.Options);
                foreach (ModOptionItem option in optionLookup.Values)
                {
                    option.PropertyChanged -= OnOptionPropertyChanged;
                }
            }

            // The timer's Tick handler and selectionMemoryDirectory are left in place for the next
            // load.
            selectionMemoryStore = null;
            selectionMemory = null;
            suppressSelectionPersistence = false;
            selectionMemoryNeedsSave = false;
            rememberedSelectionPrepared = false;
            preparedGamePath = null;
            SelectionMemoryMessage = null;
        }

        /// <summary>
        /// True only while a remembered selection is loaded for the current package.
        /// </summary>
        public bool HasRememberedSelection => selectionMemory != null;

        public string? SelectionMemoryMessage
        {
            get => selectionMemoryMessage;
            private set => selectionMemoryMessage = value;
        }

        /// <summary>
        /// Runs once per attached store: while a store exists the call returns at once and its
        /// directory argument is ignored. A package with an Unknown vendor gets no store, no
        /// restored selection and no option change tracking.
        /// </summary>
        public void LoadSelectionMemory(string? directory = null)
        {
            if (selectionMemoryStore != null)
            {
                return;
            }

            if (Package.ExpectedVendor == GameDetectionService.GameVendor.Unknown)
            {
                return;
            }

            selectionMemoryDirectory = directory;
            selectionMemoryStore = new InstallerSelectionStore(
                Package.Client,
                directory);

            // The store is keyed by the package client; the load message is kept whether or not
            // memory was found.
            selectionMemory = selectionMemoryStore.Load(out string? message);
            SelectionMemoryMessage = message;

            // Restored memory pre-fills the game path and turns on the quick install
            // recommendation.
            if (selectionMemory != null)
            {
                GamePath = selectionMemory.GamePath;
                QuickInstallRecommended = true;
                // Mod ids match case-insensitively (IsInRememberedSelection). A remembered id with no mod in the current
                // list is dropped silently, and a mod not remembered starts unselected.
                SelectedMods = Mods!
                    .Where(IsInRememberedSelection)
                    .ToList();
            }

            // Every option of every mod is hooked so that its changes reach
            // OnOptionPropertyChanged.
            foreach (ModItem mod in Mods!)
            {
                Dictionary<string, ModOptionItem> optionLookup = ModOptionsLoader.BuildLookup(mod.Options);
                foreach (ModOptionItem option in optionLookup.Values)
                {
                    option.PropertyChanged += OnOptionPropertyChanged;
                }
            }

            // The flag keeps the Tick handler from being attached again on reloads after package
            // switches, so each tick flushes once.
            if (!selectionTimerRegistered)
            {
                selectionPersistTimer.Tick += SelectionPersistTimerOnTick;
                selectionTimerRegistered = true;
            }
        }
    }
}
