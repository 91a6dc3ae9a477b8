/*
 * Lists installed mods from one of three records and deletes the files of the mods a caller picks,
 * keeping every deletion inside the game folder. LoadInstalledMods tries the metadata JSON
 * manifest, then the mod manager's ModsInstalled.ini, then a legacy ini beside the uninstaller,
 * and remembers in _installedModsSource which of the first two supplied the list. Uninstall should
 * therefore follow LoadInstalledMods on the same instance, because that field decides whether the
 * JSON manifest or the game-side ini is rewritten afterwards. Every path taken from a record
 * passes through EnsureInsideGameDir, and IsProtectedPath keeps files under backup, log and a few
 * reserved folders from being deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ModPackUninstaller.Services;

/// <summary>
/// Keeps no state between calls apart from the two resolved folders and the source tag set by
/// LoadInstalledMods; a fresh instance has an empty tag, which Uninstall handles like the JSON
/// case.
/// </summary>
public class ModUninstallService
{
    /// <summary>
    /// Absolute game folder: the root every mod path is resolved against and the boundary that no
    /// deletion or folder removal may cross.
    /// </summary>
    private readonly string _gameDir;
    /// <summary>
    /// Absolute uninstaller folder, used only to locate the legacy ModsInstalled.ini.
    /// </summary>
    private readonly string _uninstallerDir;
    /// <summary>
    /// Set to "json" or "ini" when LoadInstalledMods finds mods in the manifest or the game-side
    /// ini. It is not reset when the legacy ini is used, so it keeps its previous value, which is
    /// empty on a new instance.
    /// </summary>
    private string _installedModsSource = "";

    /// <summary>
    /// The command line's own log, in the protected log folder beside the uninstall logs.
    /// </summary>
    public string LogPath { get; }

    /// <summary>
    /// Both folders go through Path.GetFullPath, so relative arguments are resolved once against
    /// the current directory and all later prefix checks compare absolute paths.
    /// </summary>
    public ModUninstallService(string gamePath, string uninstallerDir)
    {
        _gameDir         = Path.GetFullPath(gamePath);
        _uninstallerDir  = Path.GetFullPath(uninstallerDir);
        // A timestamp alone would repeat for two runs in the same second, so the appended GUID
        // keeps each log name unique. The path is only computed here; nothing is created.
        LogPath = Path.Combine(_gameDir, "ModUninstaller", "ModUninstaller_Backups",
            "Cli_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N") + ".log");
    }

    /// <summary>
    /// Takes the first source that yields at least one mod. An empty or unreadable manifest or ini
    /// counts as no mods and falls through to the next source, while the legacy result is returned
    /// even when it is empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<InstalledMod> LoadInstalledMods()
    {
        List<InstalledMod> modsFromManifest = GetModsFromManifest();
        if (modsFromManifest.Count > 0)
        {
            _installedModsSource = "json";
            return modsFromManifest;
        }

        List<InstalledMod> modsFromIni = GetModsFromModsInstalledIni();
        if (modsFromIni.Count > 0)
        {
            _installedModsSource = "ini";
            return modsFromIni;
        }

        return GetModsFromLegacyIni();
    }

    /// <summary>
    /// Deletes each selected mod's files and logs every step, then rewrites the install record to
    /// drop the mods whose files all went without error. A file that is already missing, or that
    /// two selected mods list and the first one deleted, is neither counted nor a failure.
    /// Protected files are skipped without marking the mod, so such a mod still leaves the record.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UninstallResult Uninstall(List<InstalledMod> selectedMods)
    {
        var skipped = new List<string>();
        int deleteCount = 0;
        List<InstalledMod> actualRemovedMods = [];

        // Placed under ModUninstaller\ModUninstaller_Backups, which IsProtectedPath matches, so no
        // mod file list can remove its own uninstall log.
        string logRelativePath = Path.Combine(
            "ModUninstaller",
            "ModUninstaller_Backups",
            "Backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N") + ".log");

        string logPath = EnsureInsideGameDir(logRelativePath, "uninstall log");
        // The folder has to exist before the first AppendLog, because appending to a file in a
        // missing directory throws.
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

        foreach (InstalledMod mod in selectedMods)
        {
            bool modHadSkippedFile = false;

            // Entries that differ only in case are collapsed, matching the case-insensitive path
            // checks used everywhere else.
            foreach (string relativeFile in mod.Files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (IsProtectedPath(relativeFile))
                {
                    AppendLog(logPath, "Skipped protected file: " + relativeFile);
                    continue;
                }

                // A failing file is recorded and the loop moves on, so one locked file does not
                // stop the rest of this mod or the other mods.
                try
                {
                    string sourcePath = EnsureInsideGameDir(relativeFile, "mod file");

                    if (File.Exists(sourcePath))
                    {
                        File.Delete(sourcePath);
                        deleteCount++;
                        AppendLog(logPath, "Deleted: " + relativeFile);

                        // Prunes the folders this deletion left empty, walking up toward the game
                        // root.
                        TryDeleteEmptyParentDirs(Path.GetDirectoryName(sourcePath));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure keeps this mod in the install record, so a later run can retry
                    // its remaining files.
                    modHadSkippedFile = true;
                    skipped.Add($"{relativeFile}: {ex.Message}");
                    AppendLog(logPath, "Failed: " + relativeFile + ": " + ex.Message);
                }
            }

            if (!modHadSkippedFile)
            {
                actualRemovedMods.Add(mod);
            }
        }

        // Runs once after all deletions, so the record changes only for mods whose loops finished
        // without a caught exception.
        RemoveActualModsFromGeneratedJson(actualRemovedMods);

        // The skipped count covers failed files only; protected files appear in the log but not in
        // this number or in the returned list.
        AppendLog(logPath, $"Finished. Deleted: {deleteCount}, skipped: {skipped.Count}");

        return new UninstallResult(deleteCount, logPath, skipped);
    }

    /// <summary>
    /// Reads the JSON manifest from the metadata folder. Any exception, such as malformed JSON or a
    /// null Files list, makes the whole manifest count as empty, so LoadInstalledMods falls back to
    /// the ini.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<InstalledMod> GetModsFromManifest()
    {
        try
        {
            string manifestPath = Path.Combine(
                _gameDir,
                InstallerPaths.MetadataFolderName,
                InstallerPaths.InstalledModsManifestFileName);

            if (!File.Exists(manifestPath))
            {
                return new List<InstalledMod>();
            }

            InstalledModsManifestFile? manifest = JsonSerializer.Deserialize<InstalledModsManifestFile>(
                File.ReadAllText(manifestPath));

            if (manifest?.Mods == null)
            {
                return new List<InstalledMod>();
            }

            // Paths that leave the game folder are dropped one by one, and a mod left with no
            // files is dropped entirely, so every returned mod has at least one in-bounds path.
            return manifest.Mods
                .Select(m => new InstalledMod(
                    m.Id,
                    m.Title,
                    m.Files.Where(IsSafeRelativePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList()))
                .Where(m => m.Files.Count > 0)
                .ToList();
        }
        catch
        {
            return new List<InstalledMod>();
        }
    }

    /// <summary>
    /// Parses the game-side ini, where each [section] names a mod and each FileNumber= line inside
    /// it lists files separated by '|'. Id and title are both the section name. Lines before the
    /// first section and the Mod_manager section are ignored, and a section with two FileNumber
    /// lines yields two entries with the same id.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<InstalledMod> GetModsFromModsInstalledIni()
    {
        try
        {
            string modsInstalledPath = Path.Combine(_gameDir, "Mod_manager", "ModsInstalled.ini");

            if (!File.Exists(modsInstalledPath))
            {
                return new List<InstalledMod>();
            }

            string[] lines = File.ReadAllLines(modsInstalledPath);

            var result = new List<InstalledMod>();

            string? currentModId = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();

                if (trimmed.StartsWith(";") || string.IsNullOrEmpty(trimmed))
                {
                    continue;
                }

                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentModId = trimmed[1..^1].Trim();
                    continue;
                }

                if (currentModId == null)
                {
                    continue;
                }

                if (string.Equals(currentModId, "Mod_manager", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (trimmed.StartsWith("FileNumber=", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "FileNumber=Data\a.pak||Data\a.pak|..\x" gives the single path
                    // "Data\a.pak": the empty part is removed, "..\x" fails IsSafeRelativePath
                    // because it resolves outside the game folder, and the duplicate is folded.
                    List<string> files = trimmed["FileNumber=".Length..]
                        .Trim()
                        .Split('|', StringSplitOptions.RemoveEmptyEntries)
                        .Where(IsSafeRelativePath)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (files.Count > 0)
                    {
                        result.Add(new InstalledMod(
                            currentModId,
                            currentModId,
                            files));
                    }
                }
            }

            return result;
        }
        catch
        {
            return new List<InstalledMod>();
        }
    }

    /// <summary>
    /// Fallback for the older format kept beside the uninstaller. Entries may carry a {version}
    /// placeholder and wildcards, so only files that exist now are returned, as paths relative to
    /// the game folder.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<InstalledMod> GetModsFromLegacyIni()
    {
        string legacyIniPath = Path.Combine(_uninstallerDir, "ModsInstalled.ini");

        if (!File.Exists(legacyIniPath))
        {
            return new List<InstalledMod>();
        }

        List<ModManifestEntry> entries = ReadLegacyModEntries(legacyIniPath);

        // Null when no folder under Mods or Mod has a three-part numeric name; the placeholder
        // then stays in the paths as written.
        string? versionFolder = FindLatestVersionFolderName();

        if (!string.IsNullOrEmpty(versionFolder))
        {
            foreach (ModManifestEntry entry in entries)
            {
                for (int i = 0; i < entry.Files.Count; i++)
                {
                    // Replaces in place in the entry's mutable list before expansion, so
                    // "Mods\{version}\x.pak" becomes "Mods\1.4.2\x.pak" when 1.4.2 is the newest
                    // folder.
                    entry.Files[i] = entry.Files[i].Replace("{version}", versionFolder, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        var result = new List<InstalledMod>();

        foreach (ModManifestEntry entry in entries)
        {
            List<string> existingFiles = ExpandExistingFiles(entry.Files);

            if (existingFiles.Count > 0)
            {
                result.Add(new InstalledMod(entry.Id, entry.Title, existingFiles));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the highest version-named folder across both Mods and Mod. The names are compared as
    /// System.Version, so "1.10.0" ranks above "1.9.0", the reverse of an ordinal string sort.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string? FindLatestVersionFolderName()
    {
        var versionRegex = new Regex(@"^\d+\.\d+\.\d+$");

        string[] directoryNames =
        [
            "Mods",
            "Mod"
        ];

        var versionedDirs = new List<(Version version, string dirName)>();

        foreach (string directoryName in directoryNames)
        {
            string path = Path.Combine(_gameDir, directoryName);

            if (!Directory.Exists(path))
            {
                continue;
            }

            foreach (string child in Directory.EnumerateDirectories(path))
            {
                string name = Path.GetFileName(child);

                if (!versionRegex.IsMatch(name))
                {
                    continue;
                }

                if (Version.TryParse(name, out Version? version))
                {
                    versionedDirs.Add((version, name));
                }
            }
        }

        return versionedDirs
            .OrderByDescending(static x => x.version)
            .Select(static x => x.dirName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Turns legacy entries into existing game-relative file paths. A plain file is taken as is, a
    /// folder contributes every file below it, and an entry with '*' or '?' in its last segment is
    /// matched against the files under its folder. Results are folded case-insensitively, so
    /// overlapping entries list each file once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<string> ExpandExistingFiles(List<string> modFiles)
    {
        var existingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string originalEntry in modFiles)
        {
            // Each entry has its own try, so an out-of-bounds path or an I/O error drops only that
            // entry; files it had already added stay in the set.
            try
            {
                string entry = originalEntry.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                bool entryHasWildcard = entry.Contains('*');
                bool entryHasSingleWildcard = entry.Contains('?');

                if (!entryHasWildcard && !entryHasSingleWildcard)
                {
                    // EnsureInsideGameDir throws for rooted or escaping entries, and the catch
                    // below turns that into skipping the entry.
                    string filePath = EnsureInsideGameDir(entry, "legacy file entry");

                    if (File.Exists(filePath))
                    {
                        existingFiles.Add(Path.GetRelativePath(_gameDir, filePath));
                    }
                    else if (Directory.Exists(filePath))
                    {
                        foreach (string file in Directory.EnumerateFiles(filePath, "*", SearchOption.AllDirectories))
                        {
                            string relative = Path.GetRelativePath(_gameDir, file);

                            EnsureInsideGameDir(relative, "legacy folder entry");

                            existingFiles.Add(relative);
                        }
                    }

                    continue;
                }

                // Wildcards are honoured only after the last separator; the part before it is
                // treated as a plain folder.
                int lastSlash = entry.LastIndexOf(Path.DirectorySeparatorChar);

                string directoryPart = lastSlash >= 0
                    ? entry[..lastSlash]
                    : "";

                string searchPattern = lastSlash >= 0
                    ? entry[(lastSlash + 1)..]
                    : entry;

                // An entry without a folder part, such as "*.pak", searches from the game root
                // itself.
                string searchRootPath = !string.IsNullOrWhiteSpace(directoryPart)
                    ? EnsureInsideGameDir(directoryPart, "legacy wildcard folder")
                    : _gameDir;

                if (!Directory.Exists(searchRootPath))
                {
                    continue;
                }

                // The pattern becomes an anchored, case-insensitive regex, so "*.pak" turns into
                // ^.*\.pak$ and "a?.txt" into ^a.\.txt$. It is tested against the path relative to
                // the search root, and '.*' also crosses separators, so "*.pak" matches
                // "sub\deep\x.pak" as well.
                var regex = new Regex("^" + Regex.Escape(searchPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

                foreach (string file in Directory.EnumerateFiles(searchRootPath, "*", SearchOption.AllDirectories))
                {
                    string filename = Path.GetRelativePath(searchRootPath, file);

                    if (!regex.IsMatch(filename))
                    {
                        continue;
                    }

                    string relative = Path.GetRelativePath(_gameDir, file);
                    // Called only for its exception: a match that resolves outside the game folder
                    // abandons the rest of this entry.
                    EnsureInsideGameDir(relative, "legacy wildcard match");
                    existingFiles.Add(relative);
                }
            }
            catch
            {
                // Ignore bad/unsafe legacy file entries instead of stopping LoadInstalledMods.
            }
        }

        return existingFiles.ToList();
    }
    /// <summary>
    /// Drops the removed mods from the record LoadInstalledMods read. When the tag is "ini" the
    /// game-side ini is rewritten; otherwise the JSON manifest is rewritten if it exists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveActualModsFromGeneratedJson(List<InstalledMod> removedMods)
    {
        if (_installedModsSource == "ini")
        {
            RemoveActualModsFromTargetModsIni(removedMods);
            return;
        }

        string manifestPath = Path.Combine(
            _gameDir,
            InstallerPaths.MetadataFolderName,
            InstallerPaths.InstalledModsManifestFileName);

        if (!File.Exists(manifestPath))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(manifestPath);

            InstalledModsManifestFile? manifest = JsonSerializer.Deserialize<InstalledModsManifestFile>(json);

            if (manifest?.Mods == null)
            {
                return;
            }

            // Removal is by id and case-insensitive, so every manifest entry sharing an id with a
            // removed mod goes.
            var removedModIds = new HashSet<string>(
                removedMods.Select(static m => m.Id),
                StringComparer.OrdinalIgnoreCase);

            // Only the three mapped properties are written back; JSON members not declared on
            // InstalledModsManifestFile are not carried into the rewritten file.
            manifest.Mods = manifest.Mods.Where(m => !removedModIds.Contains(m.Id)).ToList();

            string updatedJson = JsonSerializer.Serialize(
                manifest,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            File.WriteAllText(manifestPath, updatedJson);
        }
        catch
        {
            // Do not fail uninstall just because JSON cleanup failed.
        }
    }

    /// <summary>
    /// Rewrites the game-side ini without the sections of removed mods, then recomputes ModCount.
    /// Lines before the first section are kept, and everything inside a removed section, comments
    /// included, is dropped up to the next header.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveActualModsFromTargetModsIni(List<InstalledMod> removedMods)
    {
        string iniPath = Path.Combine(_gameDir, "Mod_manager", "ModsInstalled.ini");

        if (!File.Exists(iniPath))
        {
            return;
        }

        var removedModIds = new HashSet<string>(
            removedMods.Select(static m => m.Id),
            StringComparer.OrdinalIgnoreCase);

        try
        {
            List<string> lines = File.ReadAllLines(iniPath).ToList();

            var output = new List<string>();

            bool skipping = false;
            string? currentModId = null;

            foreach (string line in lines)
            {
                string trimmed = line.Trim();

                bool isSectionHeader =
                    trimmed.StartsWith("[") &&
                    trimmed.EndsWith("]");

                if (isSectionHeader)
                {
                    // Each header switches skipping on or off for every line up to the next
                    // header.
                    currentModId = trimmed[1..^1].Trim();

                    skipping = currentModId != null &&
                               removedModIds.Contains(currentModId);

                    if (!skipping)
                    {
                        output.Add(line);
                    }

                    continue;
                }

                if (skipping)
                {
                    continue;
                }

                output.Add(line);
            }

            // Counts the remaining section headers other than Mod_manager. Example: with sections
            // [Mod_manager], [A] and [B] and A removed, this gives ModCount=1.
            int modCount = output.Count(static l =>
            {
                string header = l.Trim();

                return header.StartsWith("[") &&
                       header.EndsWith("]") &&
                       !string.Equals(header[1..^1].Trim(), "Mod_manager", StringComparison.OrdinalIgnoreCase);
            });

            // Only the first ModCount line is rewritten, and it loses its original indentation; a
            // file that has no ModCount line gets no new one.
            for (int i = 0; i < output.Count; i++)
            {
                string trimmed = output[i].Trim();
                if (!trimmed.StartsWith("ModCount=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                output[i] = "ModCount=" + modCount;
                break;
            }

            File.WriteAllLines(iniPath, output);
        }
        catch
        {
            // Same policy as JSON cleanup: do not fail uninstall if the sidecar file cannot be updated.
        }
    }

    /// <summary>
    /// Opens, appends and closes the log for each message, so each line is written before the next
    /// step runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AppendLog(string logPath, string message)
    {
        File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
    }

    /// <summary>
    /// Turns EnsureInsideGameDir into a predicate for the LINQ filters: any exception, including
    /// the one for an empty path, means the path is rejected.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSafeRelativePath(string relativePath)
    {
        try
        {
            EnsureInsideGameDir(relativePath, "mod file list");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches whole path segments anywhere in the path by wrapping both sides in separators.
    /// Example on Windows: "Mod_manager/Backups/x.dat" becomes "\Mod_manager\Backups\x.dat\", which
    /// contains "\Mod_manager\Backups\". "Overwrites\a.txt" does not contain "\Overwrite\", so
    /// names that only start the same way stay deletable.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsProtectedPath(string relativePath)
    {
        string normalized = ((relativePath ?? "")
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar))
            .TrimStart(Path.DirectorySeparatorChar);

        // The trailing separator lets the last segment match too, so a path that names a protected
        // folder itself, such as "Overwrite", is also caught.
        string wrappedPath =
            string.Concat(Path.DirectorySeparatorChar, normalized, Path.DirectorySeparatorChar);

        return wrappedPath.Contains(
                   WrapSegments("ModUninstaller", "ModUninstaller_Backups"),
                   StringComparison.OrdinalIgnoreCase) ||
               wrappedPath.Contains(
                   WrapSegments("Mod_manager", "Backups"),
                   StringComparison.OrdinalIgnoreCase) ||
               wrappedPath.Contains(
                   WrapSegments("Mod_manager", "Backup", "Original"),
                   StringComparison.OrdinalIgnoreCase) ||
               wrappedPath.Contains(
                   WrapSegments("Mod_manager", "Backup", "Original", "Data"),
                   StringComparison.OrdinalIgnoreCase) ||
               wrappedPath.Contains(
                   WrapSegments("TeldaNor"),
                   StringComparison.OrdinalIgnoreCase) ||
               wrappedPath.Contains(
                   WrapSegments("Overwrite"),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins the segments with the platform separator and adds one at each end; for example,
    /// ("Mod_manager", "Backups") gives "\Mod_manager\Backups\" on Windows.
    /// </summary>
    private static string WrapSegments(params string[] segments)
    {
        char separator = Path.DirectorySeparatorChar;
        return separator + string.Join(separator, segments) + separator;
    }

    /// <summary>
    /// Resolves a record path against the game folder and returns the absolute path, or throws
    /// InvalidDataException when the path is blank, rooted or resolves outside. Example with game
    /// folder C:\Game: "Mods\a.pak" gives C:\Game\Mods\a.pak. "..\GameX\a.pak" resolves to
    /// C:\GameX\a.pak, which fails because the prefix must include the separator, "C:\Game\". "."
    /// returns C:\Game itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string EnsureInsideGameDir(string relativePath, string description)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new InvalidDataException("Empty path in " + description + ".");
        }

        string normalized = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

        // Rooted covers both drive and leading-separator forms such as "C:\x" or "\x", which
        // Path.Combine would otherwise let replace the game folder.
        if (Path.IsPathRooted(normalized))
        {
            throw new InvalidDataException("Absolute paths are not allowed in " + description + ".");
        }

        // Trailing separators are trimmed so the equality and prefix checks below compare against
        // one canonical form of the root. The path is combined with the untrimmed folder, so a
        // drive root stays "D:\" and does not become the drive-relative "D:".
        string gameRoot = _gameDir
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // GetFullPath collapses "." and ".." segments, so the checks below see where the path
        // really lands.
        string fullPath = Path.GetFullPath(Path.Combine(_gameDir, normalized));

        if (string.Equals(fullPath, gameRoot, StringComparison.OrdinalIgnoreCase))
        {
            return fullPath;
        }

        if (!fullPath.StartsWith(string.Concat(gameRoot, Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Path points outside the game data folder (" + description + ").");
        }

        return fullPath;
    }

    /// <summary>
    /// Reads the legacy layout: a FileCount= line within the 39 lines after the first line starting
    /// with [Mod_manager], then sections [Mod1] to [ModN]. Example: FileCount=2 reads [Mod1] and
    /// [Mod2]. A section without an Id gets "Mod2", and one without a Title reuses its id. If no
    /// count is found, zero mods are read, and sections without FileNumber files are left out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static List<ModManifestEntry> ReadLegacyModEntries(string iniPath)
    {
        string[] lines = File.ReadAllLines(iniPath);

        var result = new List<ModManifestEntry>();

        int fileCount = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].Trim();

            if (!trimmed.StartsWith("[Mod_manager]", StringComparison.OrdinalIgnoreCase))
                continue;

            // The search stops at the first FileCount line that parses; a line that does not parse
            // is passed over and the search goes on.
            for (int j = i + 1; j < Math.Min(i + 40, lines.Length); j++)
            {
                string nextLine = lines[j].Trim();

                if (nextLine.StartsWith("FileCount=", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(nextLine["FileCount=".Length..], out int count))
                    {
                        fileCount = count;
                        break;
                    }
                }
            }

            // Only the first matching header is examined, whether or not a count was found.
            break;
        }

        for (int i = 1; i <= fileCount; i++)
        {
            string targetSection = "[Mod" + i + "]";

            string id =
                ReadIniValue(lines, targetSection, "Id") ??
                "Mod" + i;

            string title =
                ReadIniValue(lines, targetSection, "Title") ??
                id;

            string fileNumber =
                ReadIniValue(lines, targetSection, "FileNumber") ??
                "";

            List<string> files =
                fileNumber.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();

            if (files.Count == 0)
            {
                continue;
            }

            result.Add(new ModManifestEntry(id, title, files));
        }

        return result;
    }

    /// <summary>
    /// Returns the trimmed value of the first matching key inside any section whose header equals
    /// sectionName, or null if there is none. Comments, blank lines and lines starting with '=' are
    /// skipped, and each call rescans the whole file.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string? ReadIniValue(
        string[] lines,
        string sectionName,
        string key)
    {
        bool inSection = false;

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();

            if (line.StartsWith(";"))
                continue;

            if (line.Length == 0)
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                inSection = string.Equals(line, sectionName, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inSection)
                continue;

            int equalsIndex = line.IndexOf('=');

            if (equalsIndex <= 0)
                continue;

            string currentKey =
                line[..equalsIndex].Trim();

            if (!string.Equals(
                currentKey,
                key,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return line[(equalsIndex + 1)..].Trim();
        }

        return null;
    }

    /// <summary>
    /// Removes empty folders from the given one upward. The walk stops at the game root, at a
    /// folder outside it, at a missing or non-empty folder, or at the first folder that cannot be
    /// deleted. Example: after C:\Game\Mods\1.2.3\a\b.pak is deleted, it tries a, then 1.2.3, then
    /// Mods, and never C:\Game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryDeleteEmptyParentDirs(string? parentDirectory)
    {
        string gameRoot = Path.GetFullPath(_gameDir).TrimEnd(Path.DirectorySeparatorChar);

        while (!string.IsNullOrWhiteSpace(parentDirectory))
        {
            string fullPath = Path.GetFullPath(parentDirectory).TrimEnd(Path.DirectorySeparatorChar);

            if (string.Equals(fullPath, gameRoot, StringComparison.OrdinalIgnoreCase))
                break;

            if (!fullPath.StartsWith(gameRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                break;

            if (!Directory.Exists(fullPath))
                break;

            if (Directory.EnumerateFileSystemEntries(fullPath).Any())
                break;

            // A folder that cannot be removed (it filled up again since the emptiness check, or
            // another process holds it) ends the walk; the file itself was deleted.
            try
            {
                // Non-recursive, so a folder that gained content is never removed along with that
                // content.
                Directory.Delete(fullPath, recursive: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                break;
            }

            parentDirectory = Path.GetDirectoryName(fullPath);
        }
    }

    /// <summary>
    /// Legacy entry before expansion; its Files list is changed in place when {version} is
    /// substituted.
    /// </summary>
    private record ModManifestEntry(string Id, string Title, List<string> Files);

    /// <summary>
    /// Shape of the JSON manifest. The property names are fixed by the attributes, so renaming a C#
    /// property does not change the file format.
    /// </summary>
    private class InstalledModsManifestFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("ManifestVersion")]
        public int ManifestVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("InstalledAtUtc")]
        public DateTime InstalledAtUtc { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Mods")]
        public List<ManifestMod> Mods { get; set; } = new();
    }

    /// <summary>
    /// One manifest mod. The defaults give empty strings and an empty list when a member is absent,
    /// but an explicit JSON null still yields null.
    /// </summary>
    private class ManifestMod
    {
        [System.Text.Json.Serialization.JsonPropertyName("Id")]
        public string Id { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("Title")]
        public string Title { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("Files")]
        public List<string> Files { get; set; } = new();
    }
}
