/*
 * Keeps the installer's remembered package selection in step with the installed game and a
 * persisted store. PrepareRememberedSelection reads option values from the game folder and
 * restores SelectedMods from the saved draft, once per game path. Option changes and
 * RememberPackageSelection then mark the selection dirty and restart selectionPersistTimer, and
 * FlushSelectionMemory writes a snapshot through selectionMemoryStore. The
 * suppressSelectionPersistence flag stops changes made by these methods themselves from scheduling
 * a save. Nothing is written until rememberedSelectionPrepared is set.
 */
using ModPackInstaller.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
#nullable disable
namespace ModPackInstaller {
  public partial class MainWindow : Window, IComponentConnector {
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnOptionPropertyChanged(object sender, PropertyChangedEventArgs e) {
      // Only the two listed property names count as selection changes; any other property change
      // on an option is ignored and schedules no save.
      string propertyName = e.PropertyName;
      bool selectionChanged = propertyName == "UNREADABLE_PROPERTY_1" || propertyName == "UNREADABLE_PROPERTY_2";
      if (selectionChanged)
        this.MarkSelectionDirty();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InstalledSettingsSyncResult PrepareRememberedSelection() {
      // A repeat call for the same path returns the cached sync result without re-reading the game
      // or replacing SelectedMods. The paths are compared ignoring case, so "C:\Game" matches
      // "c:\game".
      if (this.rememberedSelectionPrepared && string.Equals(this.preparedGamePath, this.GamePath, StringComparison.OrdinalIgnoreCase)) {
        return ModOptionsLoader.LastSyncResult;
      }
      // Pending edits are flushed first, so the draft used by Restore below already holds them.
      this.FlushSelectionMemory();
      // Syncing and restoring change option values, which would otherwise mark the selection
      // dirty. The finally block clears the flag even if the sync throws.
      this.suppressSelectionPersistence = true;
      try {
        // This set is filled by SyncOptionsFromInstalledGame, may gain one more id below, and is
        // then handed to Restore with the draft.
        HashSet<string> readFromGame = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        InstalledSettingsSyncResult settingsSyncResult = ModOptionsLoader.SyncOptionsFromInstalledGame(this.Mods, this.GamePath, readFromGame);
        if (this.selectionMemory != null) {
          if (!string.IsNullOrWhiteSpace(this.GamePath)) {
            // When this file is missing under the game path, the option tied to it is dropped from
            // the draft's pending ids and added to readFromGame.
            if (!File.Exists(Path.Combine(this.GamePath, "UNREADABLE_PATH_SEGMENT_1", "UNREADABLE_PATH_SEGMENT_2", "UNREADABLE_PATH_SEGMENT_3", "UNREADABLE_PATH_SEGMENT_4"))) {
              this.selectionMemory.Draft.PendingOptionIds.RemoveAll(IsOptionTiedToMissingFile);
              readFromGame.Add("UNREADABLE_OPTION_ID");
            }
          }
          this.SelectedMods = InstallerSelectionStore.Restore(this.Mods, this.selectionMemory.Draft, readFromGame);
        }
        else {
          // With no stored memory, every available mod starts selected. ToList makes a copy, so
          // later changes to SelectedMods leave Mods untouched.
          this.SelectedMods = this.Mods.ToList();
        }
        this.preparedGamePath = this.GamePath;
        this.rememberedSelectionPrepared = true;
        return settingsSyncResult;
      }
      finally {
        this.suppressSelectionPersistence = false;
      }
    }

    /// <summary>
    /// Each call sets the dirty flag and restarts the timer from zero, so a quick burst of changes
    /// leaves a single pending countdown. Changes made while suppression is on are dropped
    /// entirely.
    /// </summary>
    private void MarkSelectionDirty() {
      if (this.suppressSelectionPersistence)
        return;
      this.selectionMemoryNeedsSave = true;
      this.selectionPersistTimer.Stop();
      this.selectionPersistTimer.Start();
    }

    private static bool IsOptionTiedToMissingFile(string optionId) {
      return string.Equals(optionId, "UNREADABLE_OPTION_ID", StringComparison.OrdinalIgnoreCase);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsRememberedModuleSelected(string id) {
      // Before preparation, every module reports as selected. After it, a module is selected only
      // if SelectedMods holds its id, compared ignoring case.
      if (this.rememberedSelectionPrepared) {
        return this.SelectedMods.Any(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
      }
      return true;
    }

    public void RememberPackageSelection(IEnumerable<ModItem> selected) {
      List<ModItem> list = selected.ToList();
      // This compares id sets, so order and duplicates do not count: going from [A, B] to [B, A,
      // A] is no change. The new list is stored either way, but only a real change schedules a
      // save.
      bool selectionChanged = !new HashSet<string>(this.SelectedMods.Select(m => m.Id), StringComparer.OrdinalIgnoreCase).SetEquals(list.Select(m => m.Id));
      this.SelectedMods = list;
      if (!selectionChanged)
        return;
      this.MarkSelectionDirty();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveSelectionBeforeInstall() {
      // Both flags are forced on, so the flush below writes even if preparation never ran or
      // nothing was marked dirty.
      this.rememberedSelectionPrepared = true;
      this.selectionMemoryNeedsSave = true;
      this.FlushSelectionMemory();
    }

    public void FlushSelectionMemory() {
      // The timer stops first, so a countdown still pending does not trigger a later save of the
      // same state.
      this.selectionPersistTimer.Stop();
      // No write happens while the selection is clean, before preparation, or without a store.
      if (!this.selectionMemoryNeedsSave || !this.rememberedSelectionPrepared || this.selectionMemoryStore == null)
        return;
      InstallerSelectionSnapshot selectionSnapshot = InstallerSelectionStore.Capture(this.Mods, this.SelectedMods, this.Package.GameVersion);
      if (this.selectionMemory == null) {
        this.selectionMemory = new InstallerSelectionMemory();
        this.selectionMemory.Client = this.selectionMemoryStore.Client;
      }
      // A null game path is stored as an empty string.
      this.selectionMemory.GamePath = this.GamePath ?? "";
      this.selectionMemory.Draft = selectionSnapshot;
      this.selectionMemory.UpdatedAtUtc = DateTime.UtcNow;
      string message;
      // The dirty flag clears only when the save succeeds, so a failed save is tried again by the
      // next flush. The store's message is shown either way.
      if (this.selectionMemoryStore.TrySave(this.selectionMemory, out message))
        this.selectionMemoryNeedsSave = false;
      this.SelectionMemoryMessage = message;
    }

    /// <summary>
    /// Records the selection that was just installed. Each option's current value is marked as
    /// installed under suppression, then LastInstalled is captured, and one forced save writes both
    /// the draft and LastInstalled.
    /// </summary>
    public void RememberSuccessfulInstall() {
      if (this.selectionMemoryStore == null)
        return;
      this.suppressSelectionPersistence = true;
      try {
        foreach (ModItem selectedMod in this.SelectedMods) {
          foreach (ModOptionItem modOptionItem in ModOptionsLoader.BuildLookup(selectedMod.Options).Values) {
            // Toggle options sync their boolean value; every other type syncs its selected choice
            // id.
            if (modOptionItem.Type == ModOptionType.Toggle)
              modOptionItem.SyncInstalledToggle(modOptionItem.ToggleValue);
            else
              modOptionItem.SyncInstalledChoice(modOptionItem.SelectedChoiceId);
          }
        }
      }
      finally {
        this.suppressSelectionPersistence = false;
      }
      if (this.selectionMemory == null) {
        this.selectionMemory = new InstallerSelectionMemory();
        this.selectionMemory.Client = this.selectionMemoryStore.Client;
      }
      this.selectionMemory.LastInstalled = InstallerSelectionStore.Capture(this.Mods, this.SelectedMods, this.Package.GameVersion);
      this.selectionMemory.LastInstalledGamePath = this.GamePath ?? "";
      this.SaveSelectionBeforeInstall();
    }

    /// <summary>
    /// These are plain field-backed properties. Their setters raise no change notification and do
    /// not mark the selection dirty.
    /// </summary>
    public string GamePath {
      get {
        return this.gamePath;
      }
      set {
        this.gamePath = value;
      }
    }

    public List<ModItem> Mods {
      get {
        return this.availableMods;
      }
      set {
        this.availableMods = value;
      }
    }

    public List<ModItem> SelectedMods {
      get {
        return this.selectedMods;
      }
      set {
        this.selectedMods = value;
      }
    }

    public bool QuickInstallRecommended {
      get {
        return this.quickInstallRecommended;
      }
      set {
        this.quickInstallRecommended = value;
      }
    }

    public bool DeployUninstaller {
      get {
        return this.deployUninstaller;
      }
      set {
        this.deployUninstaller = value;
      }
    }

    public bool SaveLogsToGameFolder {
      get {
        return this.saveLogsToGameFolder;
      }
      set {
        this.saveLogsToGameFolder = value;
      }
    }

    public bool BackupConfigs {
      get {
        return this.backupConfigs;
      }
      set {
        this.backupConfigs = value;
      }
    }

    public bool ClearGameCache {
      get {
        return this.clearGameCache;
      }
      set {
        this.clearGameCache = value;
      }
    }

    public bool ClearXvmCache {
      get {
        return this.clearXvmCache;
      }
      set {
        this.clearXvmCache = value;
      }
    }

    public bool ClearDownloads {
      get {
        return this.clearDownloads;
      }
      set {
        this.clearDownloads = value;
      }
    }

    public string PayloadRoot {
      get {
        return this.payloadRoot;
      }
      set {
        this.payloadRoot = value;
      }
    }

    public string AssetsRoot {
      get {
        return this.assetsRoot;
      }
      set {
        this.assetsRoot = value;
      }
    }

    public string ToolsRoot {
      get {
        return this.toolsRoot;
      }
      set {
        this.toolsRoot = value;
      }
    }

    public string ModsIniPath {
      get {
        return this.modsIniPath;
      }
      set {
        this.modsIniPath = value;
      }
    }

    public string ModOptionsPath {
      get {
        return this.modOptionsPath;
      }
      set {
        this.modOptionsPath = value;
      }
    }

    public string PackageMetadataPath {
      get {
        return this.packageMetadataPath;
      }
      set {
        this.packageMetadataPath = value;
      }
    }

    /// <summary>
    /// Package can only be set inside the class. FlushSelectionMemory and RememberSuccessfulInstall
    /// read Package.GameVersion, so it must be assigned before either of them runs.
    /// </summary>
    public PackageMetadata Package {
      get {
        return this.package;
      }
      private set {
        this.package = value;
      }
    }

    public InstallFlowState InstallationState {
      get {
        return this.installationState;
      }
      set {
        this.installationState = value;
      }
    }

    public SocialConfig Social {
      get {
        return this.social;
      }
      set {
        this.social = value;
      }
    }

    public UpdateCheckResult LatestUpdateResult {
      get {
        return this.latestUpdateResult;
      }
      private set {
        this.latestUpdateResult = value;
      }
    }

    public event Action<UpdateCheckResult> UpdateStatusChanged {
      add {
        // Combine is retried with CompareExchange until no other thread replaced the delegate in
        // between, so concurrent subscriptions are not lost.
        Action<UpdateCheckResult> action1 = this.updateStatusChanged;
        Action<UpdateCheckResult> action2;
        do {
          action2 = action1;
          Action<UpdateCheckResult> a = (Action<UpdateCheckResult>) Delegate.Combine(action2, value);
          action1 = Interlocked.CompareExchange<Action<UpdateCheckResult>>(ref this.updateStatusChanged, a, action2);
        }
        while (action1 != action2);
      }
      remove {
        // Unsubscribing uses the same compare-and-retry loop with Remove, so a concurrent add or
        // remove is never overwritten.
        Action<UpdateCheckResult> action1 = this.updateStatusChanged;
        Action<UpdateCheckResult> action2;
        do {
          action2 = action1;
          Action<UpdateCheckResult> a = (Action<UpdateCheckResult>) Delegate.Remove(action2, value);
          action1 = Interlocked.CompareExchange<Action<UpdateCheckResult>>(ref this.updateStatusChanged, a, action2);
        }
        while (action1 != action2);
      }
    }
  }
}
