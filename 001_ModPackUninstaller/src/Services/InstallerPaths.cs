namespace ModPackUninstaller.Services;

/// <summary>
/// Names under the game folder that the installer writes by and the uninstaller reads by; the
/// file is compiled into both apps.
/// </summary>
public static class InstallerPaths
{
    public const string MetadataFolderName = "ModPackInstaller";
    public const string InstalledModsManifestFileName = "installed_mods.json";

    // The uninstaller is deployed to <game>\ModUninstaller\Uninstaller\, beside its logs.
    public const string UninstallerRootFolderName = "ModUninstaller";
    public const string UninstallerFolderName = "Uninstaller";
}
