/*
 * Positional record holding one flag and two counts, compared by value.
 */
namespace ModPackInstaller.Services;

public record InstalledSettingsSyncResult(
    bool FoundInstalledConfigs,
    int FilesRead,
    int OptionsMatched);
