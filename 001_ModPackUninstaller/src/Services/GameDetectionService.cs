/*
 * Finds installs of two variants of a tank game client and checks whether either client process is
 * running. A folder counts as an install when it holds version.txt plus one of the two
 * executables. FindInstalledGames first probes fixed folder names on each ready drive, then
 * folders read from registry values, and passes every candidate through TryAddGame, which skips
 * repeated paths and labels each valid one by the executable it finds. Registry reads try both
 * 32-bit and 64-bit views and swallow any failure. IsGameRunning matches processes by name and,
 * when given a folder, compares each process's executable folder with it.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace ModPackUninstaller.Services;

public static class GameDetectionService
{
    public const string GameExeName = "tanki.exe";
    public const string WgGameExeName = "WorldOfTanks.exe";
    public const string LestaGameName = "Игровой клиент";
    public const string WgGameName = "World of Tanks";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsGameRunning(string? targetGamePath = null)
    {
        // Stays null when no target is given or the path cannot be resolved, and then any matching
        // process counts as running.
        string? fullTargetPath = null;
        if (!string.IsNullOrWhiteSpace(targetGamePath))
        {
            try
            {
                // Trimming the trailing separator lets "D:\Games\Tanks\" and "D:\Games\Tanks"
                // compare equal below.
                fullTargetPath = Path.GetFullPath(targetGamePath).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch
            {
                fullTargetPath = null;
            }
        }

        string[] processNames = ["tanki", "WorldOfTanks"];

        foreach (var processName in processNames)
        {
            var processes = Process.GetProcessesByName(processName);
            try
            {
                foreach (var process in processes)
                {
                    // With no usable target, the first process found under either name is enough.
                    if (fullTargetPath is null) return true;

                    try
                    {
                        var path = process.MainModule?.FileName;
                        // A process whose executable path is blank is treated as a match, so
                        // uncertain cases report the game as running.
                        if (string.IsNullOrWhiteSpace(path)) return true;

                        var dir = Path.GetDirectoryName(Path.GetFullPath(path))?.TrimEnd(Path.DirectorySeparatorChar);
                        // The separator is appended before the prefix test, so a target of
                        // "D:\Tanks" matches "D:\Tanks\bin" but not "D:\Tanks2".
                        if (dir != null && (dir.Equals(fullTargetPath, StringComparison.OrdinalIgnoreCase) ||
                                            dir.StartsWith(fullTargetPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // Any error while reading the process's module, such as denied access,
                        // also counts as a match.
                        return true;
                    }
                }
            }
            finally
            {
                // Runs even after an early return, so every process object fetched for this name
                // is disposed.
                foreach (var process in processes)
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch { }
                }
            }
        }

        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ValidateGamePath(string path)
        => File.Exists(Path.Combine(path, "version.txt")) &&
           (File.Exists(Path.Combine(path, GameExeName)) ||
            File.Exists(Path.Combine(path, WgGameExeName)));

    public record GameInstall(string Path, string DisplayName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<GameInstall> FindInstalledGames()
    {
        var results = new List<GameInstall>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var drives = DriveInfo.GetDrives()
            .Where(d => d.IsReady)
            .Select(d => d.Name.TrimEnd(Path.DirectorySeparatorChar))
            .ToList();

        // Fallback when no drive reports ready, so the fixed folders are still probed on C:.
        if (drives.Count == 0) drives.Add("C:");

        string[] commonPaths = [
            "Games\\Tanks",
            "Games\\Tanki",
            "Games\\World_of_Tanks",
            "Games\\WorldOfTanks",
            "tanks",
            "tanki",
            "WorldOfTanks"
        ];

        foreach (var drive in drives)
        {
            foreach (var commonPath in commonPaths)
            {
                // Drive "D:\" was trimmed to "D:", so the separator is added back: "D:" with
                // "Games\Tanks" gives "D:\Games\Tanks".
                var fullPath = Path.Combine(drive + Path.DirectorySeparatorChar, commonPath);
                TryAddGame(results, seenPaths, fullPath);
            }
        }

        foreach (var path in GetRegistryGamePaths(RegistryHive.LocalMachine, @"SOFTWARE\Wargaming.net\GameCenter",
                     RegistryHive.CurrentUser, @"SOFTWARE\WOW_WG"))
        {
            // The nested folder is tried before the registry folder itself, and both are added if
            // both validate.
            TryAddGame(results, seenPaths, Path.Combine(path, "SUBDIR_1", "SUBDIR_2"));
            TryAddGame(results, seenPaths, path);
        }

        foreach (var path in GetRegistryGamePaths(RegistryHive.LocalMachine, @"SOFTWARE\WOW_LESTA",
                     RegistryHive.CurrentUser, @"SOFTWARE\Lesta\WorldOfTanks"))
        {
            TryAddGame(results, seenPaths, path);
        }

        return results;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void TryAddGame(List<GameInstall> results, HashSet<string> seenPaths, string? path)
    {
        // A path is marked seen before validation, so an invalid folder is not rechecked; matching
        // is case-insensitive text with no normalisation, so a trailing separator makes a
        // different entry.
        if (string.IsNullOrWhiteSpace(path) || !seenPaths.Add(path)) return;

        if (ValidateGamePath(path))
        {
            // When both executables exist, the "tanki.exe" game's name is recorded.
            var displayName = File.Exists(Path.Combine(path, GameExeName))
                ? LestaGameName
                : WgGameName;

            results.Add(new GameInstall(path, displayName));
        }
    }

    private static IEnumerable<string> GetRegistryGamePaths(RegistryHive hive1, string key1, RegistryHive hive2, string key2)
    {
        // The set merges duplicate folders found under both keys and both registry views.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        TryExtractRegistry(paths, hive1, key1);
        TryExtractRegistry(paths, hive2, key2);

        return paths;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void TryExtractRegistry(ISet<string> paths, RegistryHive hive, string keyPath)
    {
        // On 64-bit Windows, 32-bit software keys sit in a separate view, so both views are read.
        RegistryView[] views = [RegistryView.Registry32, RegistryView.Registry64];
        foreach (var view in views)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(keyPath);
                string[] valueNames = ["wot_path", "GamePath", "InstallPath"];
                foreach (var valueName in valueNames)
                {
                    // Values that are missing, not strings, blank, or pointing to a folder that
                    // does not exist are skipped.
                    if (key?.GetValue(valueName) is string pathValue &&
                        !string.IsNullOrWhiteSpace(pathValue) &&
                        Directory.Exists(pathValue))
                    {
                        // Paths are made absolute and stripped of a trailing backslash, matching
                        // the form used by the drive probe.
                        paths.Add(Path.GetFullPath(pathValue).TrimEnd('\\'));
                    }
                }
            }
            catch { }
        }
    }
}
