/*
 * Finds where the installer's data files and folders live when the window loads, then runs a
 * series of checks before showing the first page. Each location is searched under the application
 * base directory and then the current working directory. The first match that exists wins, and a
 * path under the base directory is used when none does. Package metadata is loaded first, because
 * its folder becomes the root for the integrity manifest and the installer-file checks. A failure
 * in metadata, integrity, payload or installer files shows an error and closes the window, while
 * invalid optional settings or options are tolerated.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using ModPackInstaller.Pages;
using ModPackInstaller.Services;

namespace ModPackInstaller;

public partial class MainWindow : Window
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var baseDir = AppContext.BaseDirectory;
        // The base directory comes first, so its candidates are tried before the working
        // directory's, and duplicates are dropped so the same folder is not probed twice.
        var candidateRoots = NormalizeRoots(new[] { baseDir, Environment.CurrentDirectory });

        var modsIniCandidates = candidateRoots
            .Select(root => Path.Combine(root, ModsIniFileName))
            .ToList();

        // Walks up from each root looking for a folder named 1. Step 0 joins no .. segments, so
        // for root C:\A\B the candidates are C:\A\B\1, then C:\A\1, then C:\1, and so on for six
        // levels per root, with GetFullPath collapsing the .. segments.
        var payloadCandidates = candidateRoots
            .SelectMany(root => Enumerable.Range(0, 6).Select(step => Path.GetFullPath(Path.Combine(root, string.Join(Path.DirectorySeparatorChar.ToString(), Enumerable.Repeat("..", step)), "1"))))
            .ToList();

        // Assets, Tools, the settings file and modOption.ini are looked for one level above each
        // root, whereas mods.ini and the package metadata are looked for directly in the root.
        var assetsCandidates = candidateRoots
            .Select(root => Path.GetFullPath(Path.Combine(root, "..", "Assets")))
            .ToList();

        var toolsCandidates = candidateRoots
            .Select(root => Path.GetFullPath(Path.Combine(root, "..", "Tools")))
            .ToList();

        var settingsCandidates = candidateRoots
            .Select(root => Path.GetFullPath(Path.Combine(root, "..", InstallerSettingsFileName)))
            .ToList();

        var modOptionsCandidates = candidateRoots
            .Select(root => Path.GetFullPath(Path.Combine(root, "..", "modOption.ini")))
            .ToList();

        var packageMetadataCandidates = candidateRoots
            .Select(root => Path.Combine(root, PackageMetadata.DefaultFileName))
            .ToList();

        // Fallback paths are assigned even when nothing exists, so later code and error messages
        // still have a concrete path to use.
        ModsIniPath = modsIniCandidates
            .FirstOrDefault(File.Exists) ?? Path.Combine(baseDir, ModsIniFileName);

        PayloadRoot = payloadCandidates
            .FirstOrDefault(IsPayloadRoot) ?? Path.Combine(baseDir, "1");

        AssetsRoot = assetsCandidates
            .FirstOrDefault(Directory.Exists) ?? Path.Combine(baseDir, "Assets");

        ToolsRoot = toolsCandidates
            .FirstOrDefault(IsToolsRoot) ?? Path.Combine(baseDir, "Tools");

        ModOptionsPath = modOptionsCandidates
            .FirstOrDefault(File.Exists) ?? Path.Combine(baseDir, "modOption.ini");

        PackageMetadataPath = packageMetadataCandidates
            .FirstOrDefault(File.Exists) ?? Path.Combine(baseDir, PackageMetadata.DefaultFileName);

        try
        {
            // A missing metadata file is not an error here: a default instance is used, and the
            // payload check below is skipped.
            Package = File.Exists(PackageMetadataPath)
                ? PackageMetadata.Load(PackageMetadataPath)
                : new PackageMetadata();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Installer metadata is invalid.\n{ex.Message}", "Invalid Installer Data", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }

        // The folder of the resolved metadata path is the root for the integrity manifest and the
        // executable check, even when the metadata file itself was not found.
        var packageInstallerRoot = Path.GetDirectoryName(PackageMetadataPath) ?? baseDir;
        var integrityManifestPath = Path.Combine(packageInstallerRoot, IntegrityManifestFileName);

        var integrityFailures = PackageIntegrityVerifier.Validate(packageInstallerRoot, integrityManifestPath);
        if (integrityFailures.Count > 0)
        {
            // Only the first three failures are listed, which keeps the message box short.
            MessageBox.Show(
                $"Installer executable integrity check failed.\n{string.Join("\n", integrityFailures.Take(3))}",
                "Integrity Check Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Close();
            return;
        }

        // Payload validation runs only when the metadata file was actually found, since the
        // default instance has nothing loaded from disk.
        if (File.Exists(PackageMetadataPath))
        {
            var payloadIssues = Package.ValidatePayload(PayloadRoot);
            if (payloadIssues.Count > 0)
            {
                MessageBox.Show(
                    $"Installer payload integrity check failed.\n{string.Join("\n", payloadIssues)}",
                    "Integrity Check Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Close();
                return;
            }
        }
        try
        {
            // An exception from either call is reported as an integrity failure;
            // VerifyInstallerFiles throws when the folder or ModPackInstaller.exe is missing.
            VerifyInstallerFiles(packageInstallerRoot);
            RegisterClientPackage(packageInstallerRoot);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Installer integrity check failed.\n{ex.Message}",
                "Integrity Check Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Close();
            return;
        }

        // Settings are optional: with no file, SaveLogsToGameFolder keeps its current value, and
        // unreadable or invalid JSON resets it to false.
        var settingsPath = settingsCandidates
            .FirstOrDefault(File.Exists);
        if (!string.IsNullOrWhiteSpace(settingsPath))
        {
            try
            {
                var settingsJson = File.ReadAllText(settingsPath, Encoding.UTF8);
                var settings = JsonSerializer.Deserialize<InstallerRuntimeSettings>(settingsJson);
                if (settings is not null)
                {
                    SaveLogsToGameFolder = settings.SaveLogsToGameFolder;
                }
            }
            catch
            {
                // Ignore invalid optional installer settings.
                SaveLogsToGameFolder = false;
            }
        }

        // When no Assets folder was found, an Assets\Images folder is created under the base
        // directory, while AssetsRoot keeps the path resolved above.
        if (!Directory.Exists(AssetsRoot))
        {
            Directory.CreateDirectory(Path.Combine(baseDir, "Assets", "Images"));
        }

        // Social links and mods are both read from the same mods.ini file.
        Social = SocialConfigLoader.LoadFromIni(ModsIniPath);
        UpdateSocialButtonsVisibility();

        Mods = ModConfigLoader.LoadFromIni(ModsIniPath);
        // Version placeholders are resolved against the payload root, so this call must follow
        // PayloadRoot resolution.
        ModConfigLoader.ResolveVersionPlaceholders(Mods, PayloadRoot);
        try
        {
            // A broken options file only produces a warning; the mods already loaded are kept and
            // startup continues.
            ModOptionsLoader.AttachOptionsToMods(Mods, ModOptionsPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to load modOption.ini.\nPath: {ModOptionsPath}\nError: {ex.Message}", "Options Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // With no mods there is nothing to install, so diagnostics are shown: whether mods.ini
        // exists, its size, the resolved roots, every path tried and up to 800 characters of its
        // text. The window then closes.
        if (Mods.Count == 0)
        {
            var existsNow = File.Exists(ModsIniPath);
            var raw = existsNow ? File.ReadAllText(ModsIniPath, Encoding.UTF8) : "";
            var text =
                $"No mods were loaded.\n\n" +
                $"Exists: {existsNow}\n" +
                $"Primary mods.ini path:\n{ModsIniPath}\n" +
                $"\nPayload root:\n{PayloadRoot}\n" +
                $"\nAssets root:\n{AssetsRoot}\n" +
                $"File length: {(existsNow ? new FileInfo(ModsIniPath).Length : 0)}\n" +
                $"\nTried paths:\n{string.Join("\n", modsIniCandidates)}";
            if (existsNow && raw.Length > 0)
            {
                text += "\n\nINI preview:\n" + raw.Substring(0, Math.Min(800, raw.Length));
            }
            MessageBox.Show(text, "No Mods Loaded", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }

        // This point is reached only after every check passed and at least one mod loaded.
        LoadSelectionMemory(null);
        NavigateTo(new WelcomePage(this), addToHistory: false);
        RunUpdateCheckAsync();
    }

    private const string ModsIniFileName = "mods.ini";
    private const string InstallerSettingsFileName = "installer-settings.json";
    private const string IntegrityManifestFileName = "integrity.json";
    private const string UpdateDownloadFolderName = "ModPackInstallerUpdate";

    /// <summary>
    /// Drops blank entries, makes each path absolute and strips any trailing separator, then
    /// removes case-insensitive duplicates. For example, C:\App\ and c:\app both become C:\App and
    /// collapse to one entry.
    /// </summary>
    private static List<string> NormalizeRoots(string[] roots) => roots
        .Where(root => !string.IsNullOrWhiteSpace(root))
        .Select(root => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Any existing directory counts; the folder's contents are not inspected.
    /// </summary>
    private static bool IsPayloadRoot(string path) => Directory.Exists(path);

    /// <summary>
    /// As with the payload root, only the directory's existence is checked.
    /// </summary>
    private static bool IsToolsRoot(string path) => Directory.Exists(path);

    /// <summary>
    /// Throws when the installer folder or its executable is missing.
    /// </summary>
    private static void VerifyInstallerFiles(string directory)
    {
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException(directory);
        var executable = Path.Combine(directory, "ModPackInstaller.exe");
        if (!File.Exists(executable))
            throw new FileNotFoundException("ModPackInstaller.exe not found.", executable);
    }
}
