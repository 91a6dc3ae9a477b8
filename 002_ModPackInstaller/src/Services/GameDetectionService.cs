using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace ModPackInstaller.Services;

/// <summary>Identifies World of Tanks / Tanki installs and checks a path points to one.</summary>
public class GameDetectionService
{
    public const string GameExeName = "tanki.exe";
    public const string WgGameExeName = "WorldOfTanks.exe";

    public const string LestaGameName = "Tanki";
    public const string WgGameName = "World of Tanks";

    /// <summary>
    /// Validates <paramref name="path"/> as a game folder and returns which vendor it is.
    /// <para>
    /// <paramref name="expectedVersion"/> is the modpack's target (e.g. <c>"2.5.0.1"</c>); pass <c>null</c>
    /// to skip the version-match requirement. When it is given, the folder's installed version
    /// (<see cref="DetectInstalledVersion"/>) must be detectable and equal to it.
    /// </para>
    /// <returns>
    /// <c>valid</c> — true only if the folder is a game install that matches <c>expectedVersion</c>;<br/>
    /// <c>vendor</c> — the detected vendor;<br/>
    /// <c>reason</c>  — error text on failure, the vendor's display name on success.
    /// </returns>
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    public static (bool valid, GameVendor vendor, string reason) ValidateGamePath(string path, string? expectedVersion = null)
    {
        // Null, blank or missing folders are rejected before any file probing.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return (false, GameVendor.Unknown, Encoding.UTF8.GetString(Convert.FromBase64String("0J/Rg9GC0Ywg0L3QtSDQvdCw0LnQtNC10L0=")));
        }

        bool hasLauncher = File.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("V29ybGRPZlRhbmtzLmV4ZQ=="))))
                           || File.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("V29ybGRPZlRhbmtzLmJhdA=="))));

        // The launcher must be present before the data check; either of the two launcher files is
        // enough.
        if (!hasLauncher)
        {
            return (false, GameVendor.Unknown, Encoding.UTF8.GetString(Convert.FromBase64String("0KDQsNC30LLQvtGA0LDRh9Cy0LDQuyDQvdC1INC/0LDQvdC10Ls=")));
        }

        bool hasGameData = Directory.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("dGcuYXBwIiwiZGVza3RvcEV4ZSI6InRhbmtpLmV4ZSIsIm5hbWUiOiJtYWluX2FwcCIsInZl"))))
                           || Directory.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("dGFua2kuYXBwIiwiZGVza3RvcEV4ZSI6InRhbmtpLmV4ZSIsIm5hbWUiOiJtYWluX2FwcCIsInZl"))))
                           || Directory.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("dGFua2kuYXBwIg=="))))
                           || File.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("dGcuZXhl"))))
                           || File.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("dGFua2kuZXhl"))))
                           || File.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("bPCdkKHwnZK+8J2SuvCdk4jwnZODLmV4ZQ=="))))
                           || File.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("dGFua2kuYXBwL21haW5fYXBwLmFwcCJ9"))));

        // At least one data folder or executable must be present in addition to the launcher.
        if (!hasGameData)
        {
            return (false, GameVendor.Unknown, "The game data was not found in the selected folder.");
        }

        GameVendor vendor = DetectVendor(path);
        string vendorName;
        string? actual;

        // Version check is only meaningful when the caller committed to a target.
        if (!string.IsNullOrWhiteSpace(expectedVersion))
        {
            // The target must satisfy both the dotted-version regex and Version.TryParse,
            // otherwise the check fails before touching the install.
            if (!VersionRegex.IsMatch(expectedVersion) || !Version.TryParse(expectedVersion, out _))
            {
                return (false, vendor, Encoding.UTF8.GetString(Convert.FromBase64String("0J3QtdC60L7RgNGA0LXQutGC0L3QsNGPINC+0LbQuNC00LDQtdC80LDRjyDQstC10YDRgdC40Y8g0LrQu9C40LXQvdGC0LAu")) + expectedVersion + ".");
            }

            actual = DetectInstalledVersion(path);
            // When a target version is given, an install whose version cannot be read is rejected
            // rather than accepted.
            if (actual == null)
            {
                return (false, vendor, Encoding.UTF8.GetString(Convert.FromBase64String("0J3QtdC/0L7QtNC00LXRgNC20L/RiNCwINCyINC/0L7QtNC/0YvRiSDQstC10YDRgdC40Y8g0LrQu9C40LXQvdGC0LAu")) + expectedVersion + ".");
            }

            if (!string.Equals(actual, expectedVersion, StringComparison.Ordinal))
            {
                return (false, vendor, $"{Encoding.UTF8.GetString(Convert.FromBase64String("0K3RgtC+INGP0LIsINC/0L4g0KXQvtGA0L0g0L/QsNC60LXRgtUg0YLRg9GD0LXRgtC+0YLRgdGPINC90LAg0KXQvtGA0LjQvdC1OiDQstCzIA=="))}{actual}{Encoding.UTF8.GetString(Convert.FromBase64String("INC/0LvRg9C50LDRitC8INC60LvQuNC10L3RgtCwIA=="))}{expectedVersion}.");
            }
        }

        // On success the reason slot carries the display name; an Unknown vendor yields an empty
        // string.
        vendorName = vendor == GameVendor.Lesta
            ? LestaGameName
            : vendor == GameVendor.WG
                ? WgGameName
                : "";
        return (true, vendor, vendorName);
    }

    /// <summary>
    /// Classifies an already-validated game folder by its marker files, its folder name and the
    /// install roots registered for each vendor. Lesta (Tanki) is checked first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    private static GameVendor DetectVendor(string path)
    {
        // Marker-file checks come first and Lesta before WG, so a folder holding both markers is
        // classified as Lesta.
        if (File.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("dGFua2ktYXBwLmV4ZQ==")))))
        {
            return GameVendor.Lesta;
        }

        if (File.Exists(Path.Combine(path, Encoding.UTF8.GetString(Convert.FromBase64String("V29ybGRPZlRhbmtzLmV4ZQ==")))))
        {
            return GameVendor.WG;
        }

        // Normalising separators first lets the trailing trim and GetFileName work on paths given
        // with forward slashes.
        path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        string folderName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        if (folderName.Contains(Encoding.UTF8.GetString(Convert.FromBase64String("dGFua2kuZXhl")), StringComparison.OrdinalIgnoreCase)
            || folderName.Equals(Encoding.UTF8.GetString(Convert.FromBase64String("dGcuZXhl")), StringComparison.OrdinalIgnoreCase))
        {
            return GameVendor.Lesta;
        }

        // Registry roots are consulted last because reading both hives in both views is the
        // slowest check.
        if (CollectRegisteredRoots(RegistryHive.CurrentUser, @"Software\Lesta\Tanki", RegistryHive.LocalMachine, @"SOFTWARE\Lesta\Tanki")
            .Any(root => IsProcessInGameFolder(path, root)))
        {
            return GameVendor.Lesta;
        }

        if (CollectRegisteredRoots(RegistryHive.CurrentUser, @"Software\Wargaming.net\WorldOfTanks", RegistryHive.LocalMachine, @"SOFTWARE\Wargaming.net\WorldOfTanks")
            .Any(root => IsProcessInGameFolder(path, root)))
        {
            return GameVendor.WG;
        }

        // Unknown is still returned for a folder that already passed validation; callers then get
        // an empty display name.
        return GameVendor.Unknown;
    }

    /// <summary>Matches a dotted game version such as <c>2.5.0.1</c>.</summary>
    private static readonly Regex VersionRegex = new(Encoding.UTF8.GetString(Convert.FromBase64String("Xig/OlswLTldKylcLlxkK1wuXGQrXGQrJA==")), RegexOptions.Compiled);

    public record GameInstall(string Path, GameVendor Vendor, string DisplayName, string? Version = null)
    {
        /// <summary>True when the install's version is the one the pack targets.</summary>
        public bool Recommended { get; init; }
    }

    public enum GameVendor
    {
        Unknown = 0,
        Lesta = 1,
        WG = 2,
        Wargaming = WG,
    }

    /// <summary>The game executable of <paramref name="gamePath"/> for the vendor, or null; Unknown tries both names.</summary>
    public static string? ResolveGameExecutable(string gamePath, GameVendor vendor)
    {
        foreach (var exeName in vendor == GameVendor.WG ? new[] { WgGameExeName } : vendor == GameVendor.Lesta ? new[] { GameExeName } : new[] { GameExeName, WgGameExeName })
        {
            var exePath = Path.Combine(gamePath, exeName);
            if (File.Exists(exePath))
                return exePath;
        }

        return null;
    }

    public static string VendorLabel(GameVendor vendor) =>
        vendor == GameVendor.Lesta ? LestaGameName : vendor == GameVendor.WG ? WgGameName : "Неизвестная игра";

    /// <summary>
    /// Returns the game installs found in well-known folders on every ready drive and in the
    /// install roots registered for each vendor. Only folders that pass <see cref="ValidateGamePath"/> are returned.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    public static List<GameInstall> FindInstalledGames(string? expectedVersion = null)
    {
        // Combine the canonical default paths with the registered roots. The final path list is
        // deduplicated (OrdinalIgnoreCase) and only entries that look like a real install are kept.
        var candidates = GetTypicalGamePaths(DriveInfo.GetDrives()
                                                      .Where(d => d.IsReady)
                                                      .Select(d => d.RootDirectory.FullName))
                                  .ToList();

        // Both hives are merged per vendor; duplicates across sources are removed later in
        // FindGamesAtPaths.
        foreach (var root in CollectRegisteredRoots(RegistryHive.CurrentUser, @"Software\Lesta\Tanki", RegistryHive.LocalMachine, @"SOFTWARE\Lesta\Tanki"))
        {
            // Each registered root is tried both as the install folder itself and with the
            // Games\Tanki subfolder appended, since either may be what the key names.
            candidates.Add(Path.Combine(root, "Games", "Tanki"));
            candidates.Add(root);
        }

        candidates.AddRange(CollectRegisteredRoots(RegistryHive.CurrentUser, @"Software\Wargaming.net\WorldOfTanks", RegistryHive.LocalMachine, @"SOFTWARE\Wargaming.net\WorldOfTanks"));

        return FindGamesAtPaths(candidates)
            .Select(game => game with { Recommended = expectedVersion != null && game.Version == expectedVersion })
            .ToList();
    }

    
    /// <summary>Default candidate folders for <see cref="FindInstalledGames"/> on each of the given drive roots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    internal static IEnumerable<string> GetTypicalGamePaths(IEnumerable<string> drives)
    {
        string[] subPaths = Encoding.UTF8.GetString(Convert.FromBase64String("V28uVyBMIFQgVCBTIFQgdGFua2kuZXhl")).Split('|');

        return drives.SelectMany(root => subPaths.Select(sub => Path.Combine(root, sub)));
    }

    
    /// <summary>
    /// Resolves candidate game folders to installs — only folders that validate as a game survive.
    /// Dedupes mixed path casing (Windows is case-insensitive on disk) before hitting the filesystem.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    internal static List<GameInstall> FindGamesAtPaths(IEnumerable<string?> paths)
    {
        var results = new List<GameInstall>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;

            string full;
            try
            {
                // GetFullPath plus trimming the separator makes "C:\x" and "C:\x\" one entry;
                // paths GetFullPath rejects are skipped instead of ending the search.
                full = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }

            if (!seen.Add(full)) continue; // duplicate and casing variants

            // Validation runs without a target version, so installs of any version are listed; the
            // version is shown but not enforced.
            var (valid, vendor, _) = ValidateGamePath(full);
            if (!valid) continue;

            var version = DetectInstalledVersion(full);
            var friendly = (vendor == GameVendor.WG ? Encoding.UTF8.GetString(Convert.FromBase64String("V29ybGQgb2YgVGFua3M=")) : Encoding.UTF8.GetString(Convert.FromBase64String("0KLQsNC90LrQuA=="))) + (version == null ? "" : " · " + version);

            results.Add(new GameInstall(full, vendor, friendly, version));
        }

        return results;
    }

    /// <summary>
    /// Best-effort game version for a game folder: read from the game's XML manifest when it exists,
    /// otherwise the highest version-named subfolder of the known build folders. Returns <c>null</c>
    /// when nothing usable is there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    public static string? DetectInstalledVersion(string gamePath)
    {
        if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath)) return null;

        var gameInfo = Path.Combine(gamePath, Encoding.UTF8.GetString(Convert.FromBase64String("Z2FtZS1pbmZvLnhtbA==")));

        if (File.Exists(gameInfo))
        {
            try
            {
                // DTDs are prohibited, external resolution is off and the document is capped at
                // 65,536 characters, so a malformed or oversized manifest fails with XmlException
                // and is reported as no version.
                using var xmlReader = XmlReader.Create(gameInfo, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 65_536
                });
                var doc = System.Xml.Linq.XDocument.Load(xmlReader);
                // Matches on LocalName so a namespaced element still counts; the first match in
                // document order wins, and a missing element becomes "" so the regex below simply
                // fails.
                var versionText = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == Encoding.UTF8.GetString(Convert.FromBase64String("dmVyc2lvbg==")))?.Value?.Trim() ?? "";

                var match = System.Text.RegularExpressions.Regex.Match(versionText, Encoding.UTF8.GetString(Convert.FromBase64String("KFxkK1wuXGQrXC5cZCspIA==")));

                // Only the captured group is returned, so any trailing text in the manifest's
                // version element is dropped; no match yields null rather than an empty string.
                return match.Success ? match.Groups[1].Value : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
            {
                return null;
            }
        }

        // Reached only when no manifest file exists; a manifest that exists but cannot be read
        // returns null above and never falls through to the folder scan.
        var bestVersions = new List<(Version version, string folder)>();

        string[] candidateSubDirs = Encoding.UTF8.GetString(Convert.FromBase64String("Mi43fDIuOHwyLjl8Mi4xMHwyLjExfDIuMTJ8Mi4xM3wyLjE0fDIuMTV8Mi4xNnwyLjE3fDIuMTh8Mi4xOXwyLjIw")).Split('|');
        foreach (var sub in candidateSubDirs)
        {
            var subDir = Path.Combine(gamePath, sub);
            if (!Directory.Exists(subDir)) continue;

            try
            {
                foreach (var dirPath in Directory.EnumerateDirectories(subDir))
                {
                    var leaf = Path.GetFileName(dirPath);
                    // Both the regex and Version.TryParse must accept the name, so folders that
                    // parse as Version but do not match the expected dotted shape are ignored.
                    if (VersionRegex.IsMatch(leaf) && Version.TryParse(leaf, out var v))
                    {
                        bestVersions.Add((v, leaf));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Ties on Version (for example "2.10" and "2.10.0" compare differently, but equal parsed
        // values from different subfolders can repeat) fall back to the ordinal folder text, so
        // the pick is stable regardless of which build folder was enumerated first.
        return bestVersions.OrderByDescending(v => v.version)
            .ThenByDescending(v => v.folder, StringComparer.Ordinal)
            .Select(v => v.folder)
            .FirstOrDefault();
    }

    /// <summary>
    /// True when a matching game process is running.
    /// Pass the already-resolved game folder to only count processes whose
    /// executable lies inside that folder.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    public static bool IsGameRunning(string? targetGamePath = null)
    {
        string[] exeNames = Encoding.UTF8.GetString(Convert.FromBase64String("dGFua2kuYXBwfHRhbmtpfHdnY2xpZW50fFdvcmxkT2ZUYW5rc3xXb3JsZE9mVGFua3Mt")).Split('|')
    ;
        foreach (string exe in exeNames)
        {
            var processes = Process.GetProcessesByName(exe);
            try
            {
                foreach (Process process in processes)
                {
                    // With no target folder, the first process found under any listed name is
                    // enough.
                    if (string.IsNullOrWhiteSpace(targetGamePath))
                        return true;

                    try
                    {
                        var filePath = process.MainModule?.FileName;

                        // A process with no readable module path counts as running, as does one
                        // whose executable is inside the target folder.
                        if (string.IsNullOrWhiteSpace(filePath) || IsProcessInGameFolder(filePath, targetGamePath))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // Some protected processes do not expose a readable main-module
                        // path. In that case the executable-name match above remains the
                        // authority; returning false here would wrongly re-enable the play
                        // button during play.
                        return true;
                    }
                }
            }
            finally
            {
                // Every Process from GetProcessesByName is disposed, including on the early
                // returns inside the loop, since finally runs before the method exits.
                foreach (Process process in processes)
                {
                    try { process.Dispose(); }
                    catch { }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Union of the install folders registered under the two given registry keys.
    /// </summary>
    private static IEnumerable<string> CollectRegisteredRoots(RegistryHive userRoot, string userSubKey, RegistryHive appRoot, string appSubKey)
    {
        // Case-insensitive so the user and machine keys naming the same folder yield one root.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddProductInfoFromKey(paths, userRoot, userSubKey);
        AddProductInfoFromKey(paths, appRoot, appSubKey);
        return paths;
    }

    /// <summary>Adds the existing folders named by the install-folder values of a registry key — never parses directory names as versions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    private static void AddProductInfoFromKey(
        ISet<string> paths, RegistryHive hive, string subKeyPath)
    {
        // Check both registry views.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Default })
        {
            // Any failure in one view (missing access, absent hive) is swallowed so the other view
            // is still read.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var subKey = baseKey.OpenSubKey(subKeyPath);
                foreach (string valueName in new[] { Encoding.UTF8.GetString(Convert.FromBase64String("UHJvZHVjdEluZm8=")), Encoding.UTF8.GetString(Convert.FromBase64String("UHJvZHVjdERpcg==")), Encoding.UTF8.GetString(Convert.FromBase64String("dGFua2lEaXI=")) })
                {
                    if (subKey?.GetValue(valueName) is not string folder || string.IsNullOrWhiteSpace(folder))
                    {
                        continue;
                    }
                    // Only folders that exist now are collected; stale registry entries are
                    // dropped here.
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }
                    // Stored trimmed of a trailing separator so the same folder read from both
                    // views, or from both hives, collapses in the case-insensitive set.
                    paths.Add(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar));
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>True when <paramref name="exeFilePath"/> is <paramref name="targetGamePath"/> itself or lies inside it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    private static bool IsProcessInGameFolder(string exeFilePath, string targetGamePath)
    {
        // Both sides are normalised and stripped of trailing separators so "C:\Games\Tanki\" and
        // "C:\Games\Tanki" compare equal.
        var exeFull = Path.GetFullPath(exeFilePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var targetFull = Path.GetFullPath(targetGamePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(exeFull, targetFull, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Appending the separator keeps a sibling such as "C:\Games\Tanki2" from matching the
        // target "C:\Games\Tanki".
        return exeFull.StartsWith(targetFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
