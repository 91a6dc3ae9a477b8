/*
 * Maps install counts and errors to a flow state that gates the success view.
 */
using System.Collections.Generic;

namespace ModPackInstaller.Services;

public static class InstallFlowPolicy
{
    /// <summary>
    /// E.g. 12 of 12 copied with no errors gives InstallResult; 10 of 12 copied, or any error,
    /// gives InstallConfirmation.
    /// </summary>
    public static InstallFlowState FromResult(int filesCopied, int filesPlanned, IReadOnlyCollection<string> errors)
        => errors.Count == 0 && filesCopied == filesPlanned ? InstallFlowState.InstallResult : InstallFlowState.InstallConfirmation;

    public static bool CanShowSuccess(InstallFlowState state)
        => state == InstallFlowState.InstallResult;
}
