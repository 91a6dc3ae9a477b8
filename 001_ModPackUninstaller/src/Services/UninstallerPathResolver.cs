/*
 * Turns the folder an uninstaller runs from into the game root folder, climbing past the
 * uninstaller's two nested folders when it sits inside them and otherwise returning the given
 * folder's full path; blank input or any exception gives an empty string.
 */
using System.IO;

namespace ModPackUninstaller.Services;

public static class UninstallerPathResolver
{
    public static string ResolveGameRoot(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory)) return string.Empty;

        try
        {
            DirectoryInfo? current = new(Path.GetFullPath(baseDirectory));
            if (IsUninstallerDirectory(current))
            {
                // Example: C:\Game\Root\Uninstaller steps up twice to C:\Game.
                return current.Parent!.Parent!.FullName;
            }

            // Also covers running from a subfolder of the uninstaller folder, which needs three
            // steps up.
            if (current.Parent != null && IsUninstallerDirectory(current.Parent))
            {
                return current.Parent.Parent!.Parent!.FullName;
            }

            return current.FullName;
        }
        catch
        {
            return string.Empty;
        }
    }

    // The uninstaller is deployed to <game>\<UninstallerRootFolderName>\<UninstallerFolderName>\.
    private static bool IsUninstallerDirectory(DirectoryInfo directory)
    {
        // Both names are compared case-insensitively; a folder with no parent has a null parent
        // name and does not match.
        return string.Equals(directory.Name, InstallerPaths.UninstallerFolderName, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(directory.Parent?.Name, InstallerPaths.UninstallerRootFolderName, StringComparison.OrdinalIgnoreCase);
    }
}
