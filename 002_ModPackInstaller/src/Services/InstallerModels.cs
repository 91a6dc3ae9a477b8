/*
 * Enums and folder names shared by installer services; aliased members are the same underlying
 * value as their targets.
 */
namespace ModPackInstaller.Services;

public enum InstallFlowState
{
    NotStarted,
    Running,
    Succeeded,
    Failed,
    Cancelled,
    InstallResult = Succeeded,
    InstallFailedUnknown = Failed,
    FailedBeforeFilesChanged,
    InstallConfirmation
}

/// <summary>
/// Stages are listed in declared order and numbered 0 to 5, starting from PayloadCopied.
/// </summary>
public enum InstallTransactionStage
{
    PayloadCopied,
    OptionsApplied,
    LegacyMigrationCompleted,
    StaleCleanupCompleted,
    ManifestSaved,
    UninstallerDeployed
}

public enum UpdateCheckState
{
    Checking,
    UpToDate,
    UpdateAvailable,
    OfflineOrUnavailable,

    // legacy compatibility
    OfflineOrUnreachable = OfflineOrUnavailable,
    /// <summary>
    /// Unknown follows the alias, so it takes 4, one past OfflineOrUnavailable.
    /// </summary>
    Unknown
}

public enum ModOptionType
{
    Toggle,
    Select,
    Choice = Select,
    SelectSingle = Select,
    Factory = Toggle
}

public enum ModRiskLevel
{
    Safe,
    Caution,
    Forbidden,
    /// <summary>
    /// These aliases map other level names onto the three levels, so an alias compares equal to its
    /// target.
    /// </summary>
    Low = Safe,
    Moderate = Caution,
    Medium = Caution,
    High = Forbidden,
    Danger = Forbidden
}

public enum ModOptionActionType
{
    SetJson,
    ToggleCommentLine,
    ReplaceJsonValue = SetJson,
    CreateFile = SetJson,
    CommentLine = ToggleCommentLine,
    /// <summary>
    /// Takes 2, because implicit values continue from the alias before it, CommentLine (1).
    /// </summary>
    EnsureJsonKeyPresent
}

/// <summary>
/// Folder names under the game's res_mods: the configs that an install may back up, and the folder
/// that holds those backups.
/// </summary>
public static class AppStorage
{
    public const string ConfigRootName = "configs";
    public const string BackupRootName = "configs_backup";
}
