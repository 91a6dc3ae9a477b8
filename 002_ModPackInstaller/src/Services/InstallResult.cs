/*
 * Carries one install's copy counts, log path, errors and warnings.
 */
using System.Collections.Generic;

namespace ModPackInstaller.Services;

public record InstallResult(int FilesCopied, int FilesPlanned, string LogPath, List<string> Errors, List<string> Warnings);
