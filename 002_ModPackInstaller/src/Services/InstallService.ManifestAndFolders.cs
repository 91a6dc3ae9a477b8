using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using ModPackInstaller.Models;
using ModPackUninstaller.Services;

namespace ModPackInstaller.Services;

/// <summary>
/// Backs up and installs mod-pack payloads.
/// </summary>
public partial class InstallService
{
    /// <summary>
    /// Removes empty parent folders of a path, walking upwards until the root or a protected folder is reached.
    /// </summary>
    /// <param name="path">Path whose parent folders are checked.</param>
    /// <param name="rootPath">Root folder that is never removed.</param>
    private static void PruneEmptyParentDirectories(string path, string rootPath)
    {
        // Normalizing the root and trimming trailing separators lets the equality and prefix
        // checks below match "C:\Game\" and "C:\Game" alike.
        string fullPath = Path.GetFullPath(rootPath);
        char[] trimChars = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        string root = fullPath.TrimEnd(trimChars);

        string? parentPath = Path.GetDirectoryName(path);
        while (!string.IsNullOrWhiteSpace(parentPath))
        {
            string parent = Path.GetFullPath(parentPath);
            parent = parent.TrimEnd(trimChars);
            if (string.Equals(parent, root, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // The two protected folders directly under the root are kept even when empty.
            if (string.Equals(parent, Path.Combine(root, "PLACEHOLDER_PROTECTED_FOLDER_1"), StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (string.Equals(parent, Path.Combine(root, "PLACEHOLDER_PROTECTED_FOLDER_2"), StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // Appending a separator to the root keeps a sibling such as "C:\GameX" from passing as
            // inside "C:\Game"; any parent outside the root stops the walk.
            if (!parent.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (!Directory.Exists(parent))
            {
                break;
            }

            // Only a folder with no files or subfolders is removed, so the walk stops at the first
            // folder that still holds anything.
            if (Directory.EnumerateFileSystemEntries(parent).Any())
            {
                break;
            }

            // The delete is non-recursive, so it throws instead of removing content if an entry
            // appears after the emptiness check.
            Directory.Delete(parent, recursive: false);
            // The next parent comes from the normalized path, so a relative or unnormalized input
            // still walks upward one level at a time.
            parentPath = Path.GetDirectoryName(parent);
        }
    }

    /// <summary>
    /// Writes the installed-mods manifest that lists the files of each mod, in the format the
    /// uninstaller reads.
    /// </summary>
    /// <param name="gameRoot">Game installation root that holds the manifest folder.</param>
    /// <param name="modFiles">Relative game files keyed by mod id.</param>
    /// <param name="modNames">Mod titles keyed by mod id; a key without a title keeps its id.</param>
    /// <param name="transaction">Transaction used to track changes for rollback.</param>
    private void WriteInstalledManifest(string gameRoot, IDictionary<string, HashSet<string>> modFiles, IDictionary<string, string> modNames, InstallTransaction transaction)
    {
        string metadataDir = CombineUnderRoot(gameRoot, InstallerPaths.MetadataFolderName, "PLACEHOLDER_BACKUP_FOLDER");
        transaction.EnsureDirectory(metadataDir);

        string metaPath = Path.Combine(metadataDir, InstallerPaths.InstalledModsManifestFileName);
        // The existing metadata file is captured before it is overwritten so a rollback can
        // restore it.
        transaction.CaptureFile(metaPath);
        string metaJson = JsonSerializer.Serialize(new InstallManifest
        {
            ManifestVersion = 1,
            InstalledAtUtc = DateTime.UtcNow,
            Mods = modFiles
                .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kvp => new InstallManifestMod
                {
                    Title = modNames.TryGetValue(kvp.Key, out var title) ? title : kvp.Key,
                    Id = kvp.Key,
                    Files = kvp.Value.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                })
                .ToList()
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(metaPath, metaJson);
    }

    /// <summary>
    /// Copies the pack data folder into its live game destination.
    /// </summary>
    /// <param name="gameRoot">Game installation root.</param>
    /// <param name="transaction">Transaction used to track changes for rollback.</param>
    /// <exception cref="DirectoryNotFoundException">Thrown when the source folder is missing.</exception>
    private void InstallPackFolder(string gameRoot, InstallTransaction transaction)
    {
        string sourcePath = CombineUnderRoot(_payloadRoot, "PLACEHOLDER_PACK_FOLDER", "PLACEHOLDER_PACK_DATA_FOLDER");
        if (!Directory.Exists(sourcePath))
        {
            throw new DirectoryNotFoundException("Pack data folder missing: " + sourcePath);
        }

        string destDir = CombineUnderRoot(gameRoot, Path.Combine("Survival", "PLACEHOLDER_GAME_SUBFOLDER"), "PLACEHOLDER_GAME_DATA_FOLDER");
        // The destination is captured before it is deleted so a rollback can bring back the old
        // data folder.
        transaction.CaptureDirectory(destDir);
        if (Directory.Exists(destDir))
        {
            // The old folder is removed first so files absent from the pack do not survive the
            // install.
            Directory.Delete(destDir, recursive: true);
        }

        // The parent is created through the transaction so a folder created here is also recorded
        // for rollback.
        transaction.EnsureDirectory(Path.GetDirectoryName(destDir)!);
        CopyDirectoryRecursive(sourcePath, destDir);
    }

    /// <summary>
    /// Recursively copies a directory tree, overwriting existing filesystem entries.
    /// </summary>
    /// <param name="source">Source directory to copy.</param>
    /// <param name="destination">Destination directory to create and populate.</param>
    private static void CopyDirectoryRecursive(string source, string destination)
    {
        // Folders are copied depth-first, files before subfolders; a failed copy throws and leaves
        // a partial tree.
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            string targetFile = Path.Combine(destination, Path.GetFileName(file));
            File.Copy(file, targetFile, overwrite: true);
        }

        foreach (string dir in Directory.EnumerateDirectories(source))
        {
            string targetDir = Path.Combine(destination, Path.GetFileName(dir));
            CopyDirectoryRecursive(dir, targetDir);
        }
    }

    /// <summary>
    /// Deletes a directory tree if it exists, logging the outcome instead of throwing.
    /// </summary>
    /// <param name="path">Directory path to delete.</param>
    /// <param name="logPath">Log file path.</param>
    /// <param name="displayPath">Folder text written to the log.</param>
    private void TryDeleteDirectory(string path, string logPath, string displayPath)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        // Cleanup failures are logged instead of thrown so one stuck folder does not stop the
        // caller.
        try
        {
            Directory.Delete(path, recursive: true);
            AppendLogLine(logPath, "  Removed created folder: " + displayPath);
        }
        catch (Exception ex)
        {
            AppendLogLine(logPath, "  Failed to clean created folder: " + displayPath + " - " + ex.Message);
        }
    }
}
