/*
 * Positional record bundling a validity flag, planned file count, total bytes, error messages and
 * warning messages.
 */
namespace ModPackInstaller.Services;

public record InstallPrecheckResult(
    bool IsValid,
    int FilesPlanned,
    long TotalBytes,
    System.Collections.Generic.List<string> Errors,
    System.Collections.Generic.List<string> Warnings
);
