namespace ModPackInstaller.Services;

public enum InstallFlowState
{
    NotStarted,
    Running,
    Succeeded,
    Failed,
    Cancelled
}

/// <summary>
/// Values run from 0 in declaration order, so reordering changes any compared or stored number.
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

/// <summary>
/// OfflineOrUnreachable shares OfflineOrUnavailable's value, so both compare equal and ToString may
/// print either name.
/// </summary>
public enum UpdateCheckState
{
    Checking,
    UpToDate,
    UpdateAvailable,
    OfflineOrUnavailable,

    // legacy compatibility
    OfflineOrUnreachable = OfflineOrUnavailable
}

public enum ModOptionType
{
    Toggle,
    Select
}

public enum ModRiskLevel
{
    Safe,
    Caution,
    Forbidden
}

public enum ModOptionActionType
{
    SetJson,
    ToggleCommentLine
}
