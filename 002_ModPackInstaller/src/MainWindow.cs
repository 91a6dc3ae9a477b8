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
    private void OnModPropertyChanged(object sender, PropertyChangedEventArgs e) {
      string propertyName = e.PropertyName;
      // Only these two property names count as a change to the selection; any other property
      // change on a mod leaves the remembered selection untouched.
      bool selectionChanged = propertyName == "UNREADABLE_PROPERTY_1" || propertyName == "UNREADABLE_PROPERTY_2";
      if (selectionChanged)
        this.MarkSelectionDirty();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InstalledSettingsSyncResult PrepareRememberedSelection() {
      // A cached result is reused only when a sync has already run for this exact game path,
      // compared without regard to case, so repeated calls for the same folder skip re-reading the
      // install.
      if (this.cBsTLBd8 && string.Equals(this.P94i4PDTY, this.GamePath, StringComparison.OrdinalIgnoreCase)) {
        return ModOptionsLoader.LastSyncResult;
      }
      // Pending changes are written out before the install is read again, so that unsaved edits
      // are not overwritten by the restored state.
      this.FlushSelectionMemory();
      // This flag stays set while options are synced from the install, and the finally block
      // always clears it, even when the sync or the restore throws.
      this.Fcn4qBWbO = true;
      try {
        HashSet<string> stringSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        InstalledSettingsSyncResult settingsSyncResult = ModOptionsLoader.SyncOptionsFromInstalledGame(this.Mods, this.GamePath, stringSet);
        if (this.FgPkrWppa != null) {
          if (!string.IsNullOrWhiteSpace(this.GamePath)) {
            string[] path = new string[5];
            path[0] = this.GamePath;
            path[1] = "UNREADABLE_PATH_SEGMENT_1";
            path[2] = "UNREADABLE_PATH_SEGMENT_2";
            path[3] = "UNREADABLE_PATH_SEGMENT_3";
            path[4] = "UNREADABLE_PATH_SEGMENT_4";
            // When this file is missing from the game folder, pending options tied to it are
            // dropped and the option ID is added to the same set that is passed to the restore
            // step.
            if (!File.Exists(Path.Combine(path))) {
              this.FgPkrWppa.Draft.PendingOptionIds.RemoveAll(IsOptionTiedToMissingFile);
              stringSet.Add("UNREADABLE_OPTION_ID");
            }
          }
          this.SelectedMods = InstallerSelectionStore.Restore(this.Mods, this.FgPkrWppa.Draft, stringSet);
        }
        else {
          // With no stored memory, every available mod starts out selected.
          this.SelectedMods = this.Mods.ToList<ModItem>();
        }
        // The path is cached only after a successful restore; an exception leaves the cache
        // invalid, so the next call tries again.
        this.P94i4PDTY = this.GamePath;
        this.cBsTLBd8 = true;
        return settingsSyncResult;
      }
      finally {
        this.Fcn4qBWbO = false;
      }
    }

    private void MarkSelectionDirty() {
      if (this.Fcn4qBWbO)
        return;
      this.FKhZDYPK = true;
      this.k7JFzv.Stop();
      this.k7JFzv.Start();
    }

    private static bool IsOptionTiedToMissingFile(string optionId) {
      return string.Equals(optionId, "UNREADABLE_OPTION_ID", StringComparison.OrdinalIgnoreCase);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsRememberedModuleSelected(string id) {
      if (this.cBsTLBd8) {
        return this.SelectedMods.Any<ModItem>(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
      }
      // Until a remembered selection has been prepared, every module is treated as selected.
      return true;
    }

    public void RememberPackageSelection(IEnumerable<ModItem> selected) {
      List<ModItem> list = selected.ToList<ModItem>();
      // The comparison is by set of IDs, ignoring case and order, so reordering the same mods or
      // changing only the case of their IDs does not mark the selection dirty.
      bool flag = !new HashSet<string>(this.SelectedMods.Select<ModItem, string>(m => m.Id), StringComparer.OrdinalIgnoreCase).SetEquals(list.Select<ModItem, string>(m => m.Id));
      this.SelectedMods = list;
      if (!flag)
        return;
      this.MarkSelectionDirty();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveSelectionBeforeInstall() {
      // Setting both flags makes the flush below pass its guard, as long as a store is present.
      this.cBsTLBd8 = true;
      this.FKhZDYPK = true;
      this.FlushSelectionMemory();
    }

    public void FlushSelectionMemory() {
      // The pending save timer is stopped first, so a flush that ends early does not leave a
      // delayed save queued.
      this.k7JFzv.Stop();
      if (!this.FKhZDYPK || !this.cBsTLBd8 || this.fkEm7x == null)
        return;
      InstallerSelectionSnapshot selectionSnapshot = InstallerSelectionStore.Capture(this.Mods, this.SelectedMods, this.Package.GameVersion);
      if (this.FgPkrWppa == null) {
        this.FgPkrWppa = new InstallerSelectionMemory();
        this.FgPkrWppa.Client = this.fkEm7x.Client;
      }
      this.FgPkrWppa.GamePath = this.GamePath ?? "";
      this.FgPkrWppa.Draft = selectionSnapshot;
      this.FgPkrWppa.UpdatedAtUtc = DateTime.UtcNow;
      string message;
      // The dirty flag is cleared only on a successful save, so a failed save is tried again on
      // the next flush. The message from the store is shown whether or not the save worked.
      if (this.fkEm7x.TrySave(this.FgPkrWppa, out message))
        this.FKhZDYPK = false;
      this.SelectionMemoryMessage = message;
    }

    public void RememberSuccessfulInstall() {
      if (this.fkEm7x == null)
        return;
      // Marking each option as installed raises property changes; this flag is held for the whole
      // loop, and the finally block clears it even if one of the updates throws.
      this.Fcn4qBWbO = true;
      try {
        foreach (ModItem selectedMod in this.SelectedMods) {
          foreach (ModOptionItem modOptionItem in ModOptionsLoader.BuildLookup(selectedMod.Options).Values) {
            if (modOptionItem.Type == ModOptionType.Toggle)
              modOptionItem.SyncInstalledToggle(modOptionItem.ToggleValue);
            else
              modOptionItem.SyncInstalledChoice(modOptionItem.SelectedChoiceId);
          }
        }
      }
      finally {
        this.Fcn4qBWbO = false;
      }
      // The memory object is created lazily here, the same way as in the flush method, so a first
      // install with no earlier draft still gets recorded.
      if (this.FgPkrWppa == null) {
        this.FgPkrWppa = new InstallerSelectionMemory();
        this.FgPkrWppa.Client = this.fkEm7x.Client;
      }
      this.FgPkrWppa.LastInstalled = InstallerSelectionStore.Capture(this.Mods, this.SelectedMods, this.Package.GameVersion);
      this.FgPkrWppa.LastInstalledGamePath = this.GamePath ?? "";
      // This reuses the pre-install save path to persist the last-installed snapshot together with
      // the current draft.
      this.SaveSelectionBeforeInstall();
    }

    public string GamePath {
      get {
        return this.UyzMES;
      }
      set {
        this.UyzMES = value;
      }
    }

    public List<ModItem> Mods {
      get {
        return this.woERpiOzy;
      }
      set {
        this.woERpiOzy = value;
      }
    }

    public List<ModItem> SelectedMods {
      get {
        return this.ebILytH;
      }
      set {
        this.ebILytH = value;
      }
    }

    public bool QuickInstallRecommended {
      get {
        return this.pKsdCy2;
      }
      set {
        this.pKsdCy2 = value;
      }
    }

    public bool DeployUninstaller {
      get {
        return this.GwYQFd7WSZ;
      }
      set {
        this.GwYQFd7WSZ = value;
      }
    }

    public bool SaveLogsToGameFolder {
      get {
        return this.ZrBOJIi;
      }
      set {
        this.ZrBOJIi = value;
      }
    }

    public bool BackupConfigs {
      get {
        return this.NO1FUtxoqv;
      }
      set {
        this.NO1FUtxoqv = value;
      }
    }

    public bool ClearGameCache {
      get {
        return this.ceX3b9bjl;
      }
      set {
        this.ceX3b9bjl = value;
      }
    }

    public bool ClearXvmCache {
      get {
        return this.EYmnKUZ1;
      }
      set {
        this.EYmnKUZ1 = value;
      }
    }

    public bool ClearDownloads {
      get {
        return this.AcR4G2a1;
      }
      set {
        this.AcR4G2a1 = value;
      }
    }

    public string PayloadRoot {
      get {
        return this.rGAtLBU;
      }
      set {
        this.rGAtLBU = value;
      }
    }

    public string AssetsRoot {
      get {
        return this.lhIx41xD6tg;
      }
      set {
        this.lhIx41xD6tg = value;
      }
    }

    public string ToolsRoot {
      get {
        return this.Yj3P85Ec;
      }
      set {
        this.Yj3P85Ec = value;
      }
    }

    public string ModsIniPath {
      get {
        return this.rTs4qw1CHNJ;
      }
      set {
        this.rTs4qw1CHNJ = value;
      }
    }

    public string ModOptionsPath {
      get {
        return this.PSHsNe_y;
      }
      set {
        this.PSHsNe_y = value;
      }
    }

    public string PackageMetadataPath {
      get {
        return this.GpWCgCy6;
      }
      set {
        this.GpWCgCy6 = value;
      }
    }

    public PackageMetadata Package {
      get {
        return this.HJT0uJwZ;
      }
      private set {
        this.HJT0uJwZ = value;
      }
    }

    public InstallFlowState InstallationState {
      get {
        return this.LUAeRU1mD;
      }
      set {
        this.LUAeRU1mD = value;
      }
    }

    public SocialConfig Social {
      get {
        return this.bSD2Sh;
      }
      set {
        this.bSD2Sh = value;
      }
    }

    public UpdateCheckResult LatestUpdateResult {
      get {
        return this.mJoxJOjF;
      }
      private set {
        this.mJoxJOjF = value;
      }
    }

    /// <summary>
    /// Subscribing and unsubscribing use a compare-exchange retry loop, so handlers added from
    /// different threads at the same time are not lost.
    /// </summary>
    public event Action<UpdateCheckResult> UpdateStatusChanged {
      add {
        Action<UpdateCheckResult> action1 = this.WFPGvELo;
        Action<UpdateCheckResult> action2;
        do {
          action2 = action1;
          Action<UpdateCheckResult> a = (Action<UpdateCheckResult>) Delegate.Combine(action2, value);
          action1 = Interlocked.CompareExchange<Action<UpdateCheckResult>>(ref this.WFPGvELo, a, action2);
        }
        while (action1 != action2);
      }
      remove {
        Action<UpdateCheckResult> action1 = this.WFPGvELo;
        Action<UpdateCheckResult> action2;
        do {
          action2 = action1;
          Action<UpdateCheckResult> a = (Action<UpdateCheckResult>) Delegate.Remove(action2, value);
          action1 = Interlocked.CompareExchange<Action<UpdateCheckResult>>(ref this.WFPGvELo, a, action2);
        }
        while (action1 != action2);
      }
    }
  }
}
