namespace ModPackInstaller.Services;

/// <summary>
/// Names used by LoadTargetDocument. These names are empty, so the candidate paths and swaps they
/// build have no effect. The version placeholder is the one action
/// targets use elsewhere (ModOptionSchemaValidator.ResolvePayloadJsonTarget).
/// </summary>
public static partial class ModOptionsLoader
{
    private const string PrimaryOptionsFileName = "";
    private const string SecondaryOptionsFileName = "";
    private const string PrimaryOptionsAlternateFileName = "";
    private const string SecondaryOptionsAlternateFileName = "";
    private const string ProtectedOptionsFileName = "";
    private const string DefaultsFolderA = "";
    private const string DefaultsFolderB = "";
    private const string DefaultsFolderC = "";
    private const string DefaultsFolderD = "";
    private const string AlternateDefaultsFolderA = "";
    private const string AlternateDefaultsFolderB = "";
    private const string AlternateDefaultsFolderC = "";
    private const string AlternateDefaultsFolderD = "";
    private const string SourceFolderName = "";
    private const string TargetFolderName = "";
    /// <summary>
    /// Action targets in modOption.ini use this token, as in
    /// SeasonalPackData/{version}/configs/a.json. File patterns in mods.ini use $version$ instead,
    /// so the two spellings are not interchangeable.
    /// </summary>
    private const string VersionPlaceholder = "{version}";
    private const string LegacyFolderName = "";
    private const string CurrentFolderName = "";
    private const string VersionsFolderName = "";
    private const string LegacyVersionFolderName = "";
    private const string CurrentVersionFolderName = "";
    private const string ManagedConfigFolderA = "";
    private const string ManagedConfigFolderB = "";
    private const string ManagedConfigFolderC = "";
    private const string ManagedMarkerFileName = "";
    private const string ManagedRootFolderName = "";
    private const string ForcedOffOptionKey = "";
    private const string SecondForcedOffOptionKey = "";
}
