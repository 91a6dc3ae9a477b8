using System.Reflection;
using System.Text.Json;
using ModPackUninstaller.Services;
using Xunit;

namespace ModPack.Tests;

// A game folder made for one test, with the uninstaller's folder inside it.
public abstract class UninstallerGameFolder : IDisposable
{
    /// <summary>
    /// The temporary subdirectory is unique for each test instance.
    /// </summary>
    internal readonly string Game = Directory.CreateTempSubdirectory("uninst-game").FullName;
    /// <summary>
    /// The game root is resolved by going up from this two-level layout (see
    /// GameRoot_IsFoundFromTheUninstallerFolder).
    /// </summary>
    internal string UninstDir => Path.Combine(Game, "ModUninstaller", "Uninstaller");
    // InstallerPaths' names (not used by name: the installer compiles the same class too).
    internal string ManifestPath => Path.Combine(Game, "ModPackInstaller", "installed_mods.json");

    public void Dispose() => Directory.Delete(Game, true);

    internal string Put(string relative, string text = "x")
    {
        string full = Path.Combine(Game, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// Manifest paths are relative to the game folder and use forward slashes.
    /// </summary>
    internal void WriteManifest(params (string Id, string[] Files)[] mods) =>
        Put(ManifestPath, JsonSerializer.Serialize(new
        {
            ManifestVersion = 1,
            InstalledAtUtc = DateTime.UtcNow,
            Mods = mods.Select(m => new { m.Id, Title = "Title " + m.Id, m.Files }),
        }));

    /// <summary>
    /// This reads the file on disk, so it checks what Uninstall wrote back.
    /// </summary>
    internal string[] ManifestIds() =>
        JsonDocument.Parse(File.ReadAllText(ManifestPath)).RootElement.GetProperty("Mods")
            .EnumerateArray().Select(m => m.GetProperty("Id").GetString()!).ToArray();
}

// The uninstaller's service as the window uses it: a new service, LoadInstalledMods, then
// Uninstall of the chosen mods.
public sealed class UninstallerTests : UninstallerGameFolder
{
    private ModUninstallService Service() => new(Game, UninstDir);

    [Fact]
    public void Manifest_ModsAreListedRemovedAndManifestRewritten()
    {
        // Both files of A share res_mods/1.0.0. Once they are removed, the empty folders go too,
        // while res_mods stays because it still holds b.pak.
        WriteManifest(("A", ["res_mods/1.0.0/a/x.pak", "res_mods/1.0.0/a/y.pak"]), ("B", ["res_mods/b.pak"]));
        Put("res_mods/1.0.0/a/x.pak"); Put("res_mods/1.0.0/a/y.pak"); Put("res_mods/b.pak");

        var service = Service();
        var mods = service.LoadInstalledMods();
        Assert.Equal(["A", "B"], mods.Select(m => m.Name));
        Assert.Equal("Title A", mods[0].DisplayName);

        var result = service.Uninstall([mods[0]]);

        Assert.True(result.Success);
        Assert.Equal(2, result.FilesDeleted);
        Assert.False(Directory.Exists(Path.Combine(Game, "res_mods", "1.0.0")));
        Assert.True(File.Exists(Path.Combine(Game, "res_mods", "b.pak")));
        Assert.Contains("Deleted: res_mods/1.0.0/a/x.pak", File.ReadAllText(result.LogPath));
        Assert.StartsWith(Path.Combine(Game, "ModUninstaller", "ModUninstaller_Backups"), result.LogPath);
        Assert.Equal(["B"], ManifestIds());
        Assert.Equal(["B"], Service().LoadInstalledMods().Select(m => m.Name));
    }

    [Fact]
    public void ModsInstalledIni_IsUsedWithoutManifestAndRewritten()
    {
        // The [Mod_manager] section is not a mod, and its FileNumber is ignored. A mod's files are
        // separated by "|". After removal, ModCount drops from 2 to 1 and the comment and order
        // are kept.
        string ini = Put("Mod_manager/ModsInstalled.ini",
            "; list\n[Mod_manager]\nModCount=2\nFileNumber=ignored.pak\n[A]\nFileNumber=mods/a.pak|mods/a2.pak\n[B]\nFileNumber=mods/b.pak\n");
        Put("mods/a.pak"); Put("mods/a2.pak"); Put("mods/b.pak");

        var service = Service();
        var mods = service.LoadInstalledMods();
        Assert.Equal(["A", "B"], mods.Select(m => m.Name));

        var result = service.Uninstall(mods.Where(m => m.Name == "A").ToList());

        Assert.Equal(2, result.FilesDeleted);
        Assert.Equal("; list\n[Mod_manager]\nModCount=1\nFileNumber=ignored.pak\n[B]\nFileNumber=mods/b.pak\n",
            File.ReadAllText(ini).ReplaceLineEndings("\n"));
        Assert.Equal(["B"], Service().LoadInstalledMods().Select(m => m.Name));
    }

    [Fact]
    public void LegacyList_ResolvesVersionPlaceholderAndWildcards()
    {
        // Mod3 is left out because its only file is missing. A mod without a Title shows its Id.
        Put("ModUninstaller/Uninstaller/ModsInstalled.ini",
            "[Mod_manager]\nFileCount=3\n[Mod1]\nId=Skin\nTitle=Skins\nFileNumber=Mods/{version}/skin.pak\n" +
            "[Mod2]\nId=Sounds\nFileNumber=res/audio/*.bnk\n[Mod3]\nId=Gone\nFileNumber=missing.pak\n");
        // {version} resolves to the highest version compared by number: 1.10.0 beats 1.9.0, which
        // would win as text.
        Put("Mods/1.9.0/skin.pak"); Put("Mods/1.10.0/skin.pak");
        // The wildcard reaches subfolders (sub/b.bnk) but keeps to the extension (c.txt is not
        // listed).
        Put("res/audio/a.bnk"); Put("res/audio/sub/b.bnk"); Put("res/audio/c.txt");

        var service = Service();
        var mods = service.LoadInstalledMods();

        Assert.Equal(["Skin", "Sounds"], mods.Select(m => m.Name));
        Assert.Equal("Skins", mods[0].DisplayName);
        Assert.Equal("Sounds", mods[1].DisplayName);
        Assert.Equal([Path.Combine("Mods", "1.10.0", "skin.pak")], mods[0].Files);
        Assert.Equal([Path.Combine("res", "audio", "a.bnk"), Path.Combine("res", "audio", "sub", "b.bnk")], mods[1].Files.Order());

        var result = service.Uninstall([mods[0]]);
        Assert.Equal(1, result.FilesDeleted);
        Assert.True(File.Exists(Path.Combine(Game, "Mods", "1.9.0", "skin.pak")));
    }

    [Fact]
    public void ProtectedFoldersAndEscapingPaths_AreNeverDeleted()
    {
        // The file sits beside the game folder, so "../" plus its name leaves the game folder.
        string outside = Path.Combine(Path.GetDirectoryName(Game)!, Path.GetFileName(Game) + "-outside.txt");
        File.WriteAllText(outside, "keep");
        try
        {
            // The first four are protected: Overwrite at any depth, Mod_manager/Backups and
            // ModUninstaller_Backups. Only ok.txt is deleted, which gives FilesDeleted of 1.
            string[] files = ["Overwrite/keep.txt", "data/Overwrite/keep.txt", "Mod_manager/Backups/b.ini",
                "ModUninstaller/ModUninstaller_Backups/old.log", "../" + Path.GetFileName(outside), outside, "ok.txt"];
            WriteManifest(("Evil", files), ("Other", ["other.txt"]));
            foreach (string f in files.Take(4).Append("ok.txt").Append("other.txt")) Put(f);

            var service = Service();
            var mods = service.LoadInstalledMods();
            // Paths that leave the game folder are dropped when the list is read.
            Assert.Equal(files.Take(4).Append("ok.txt"), mods[0].Files);

            var result = service.Uninstall([mods[0]]);
            Assert.True(result.Success);
            Assert.Equal(1, result.FilesDeleted);
            Assert.All(files.Take(4), f => Assert.True(File.Exists(Path.Combine(Game, f)), f));
            Assert.Contains("Skipped protected file: Overwrite/keep.txt", File.ReadAllText(result.LogPath));

            // A mod handed in with an escaping path (not from the loaders) fails that file and
            // stays in the record.
            var crafted = new InstalledMod("Other", "Other", ["../" + Path.GetFileName(outside), "other.txt"]);
            // other.txt is still deleted, but the mod stays in the manifest because one of its
            // files failed.
            result = service.Uninstall([crafted]);
            Assert.False(result.Success);
            Assert.Single(result.Errors);
            Assert.True(File.Exists(outside));
            Assert.False(File.Exists(Path.Combine(Game, "other.txt")));
            Assert.Equal(["Other"], ManifestIds());
        }
        finally
        {
            // This file lies outside Game, so Dispose does not remove it.
            File.Delete(outside);
        }
    }

    /// <summary>
    /// Names are matched without regard to case, and a subfolder below Uninstaller still resolves.
    /// Any other layout yields the folder itself.
    /// </summary>
    [Theory]
    [InlineData("ModUninstaller/Uninstaller", "")]
    [InlineData("modUNINSTALLER/uninstaller/bin", "")]
    [InlineData("Tools/Uninstaller", "Tools/Uninstaller")]
    public void GameRoot_IsFoundFromTheUninstallerFolder(string baseDir, string expected)
    {
        Assert.Equal(Path.Combine(Game, expected),
            UninstallerPathResolver.ResolveGameRoot(Path.Combine(Game, baseDir)));
    }

    [Theory]
    [InlineData("tanki.exe", true, true)]
    [InlineData("tanki.exe", false, false)]
    [InlineData("other.exe", true, false)]
    public void GameFolder_NeedsVersionTxtAndAGameExe(string exe, bool versionTxt, bool valid)
    {
        Put(exe);
        if (versionTxt) Put("version.txt");
        Assert.Equal(valid, GameDetectionService.ValidateGamePath(Game));
    }
}

/// <summary>
/// Run swaps process-wide Console writers and AppContext data, so these tests must not overlap.
/// </summary>
[CollectionDefinition("UninstallerCli", DisableParallelization = true)]
public sealed class UninstallerCliCollection;

// The command line through Program's argument handling (TryRunCliMode, which Main runs
// first; Main itself names the WPF App, which cannot load here) with the uninstaller laid out at
// <game>/ModUninstaller/Uninstaller/. The CLI reads AppContext.BaseDirectory, which the runtime
// takes from the APP_CONTEXT_BASE_DIRECTORY value; the test points that value at the folder.
[Collection("UninstallerCli")]
public sealed class UninstallerCliTests : UninstallerGameFolder
{
    public UninstallerCliTests()
    {
        WriteManifest(("A", ["mods/a.pak"]), ("B", ["mods/b.pak"]), ("C", ["mods/c.pak"]));
        Put("mods/a.pak"); Put("mods/b.pak"); Put("mods/c.pak");
        Directory.CreateDirectory(UninstDir);
    }

    private (string Out, string Err) Run(params string[] args)
    {
        object? baseDir = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        TextWriter stdout = Console.Out, stderr = Console.Error;
        var o = new StringWriter();
        var e = new StringWriter();
        try
        {
            // The base directory is given with a trailing separator, as AppContext.BaseDirectory
            // has one.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", UninstDir + Path.DirectorySeparatorChar);
            Console.SetOut(o);
            Console.SetError(e);
            // True means the arguments were handled and Main returns without opening the window.
            Assert.True((bool)typeof(ModPackUninstaller.Program)
                .GetMethod("TryRunCliMode", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!);
        }
        finally
        {
            // The previous values are restored even when the assertion fails, so later tests see
            // the real console.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDir);
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
        return (o.ToString(), e.ToString());
    }

    /// <summary>
    /// The backups folder exists only once something has been logged.
    /// </summary>
    private string[] CliLogs() => Directory.Exists(Path.Combine(Game, "ModUninstaller", "ModUninstaller_Backups"))
        ? Directory.GetFiles(Path.Combine(Game, "ModUninstaller", "ModUninstaller_Backups"), "Cli_*.log")
        : [];

    [Fact]
    public void NamedMods_AreRemovedAndLogged()
    {
        // The switch and mod names are matched without regard to case. An unknown name is skipped
        // while others match.
        var (stdout, stderr) = Run("--UNINSTALL", "--mods", "a", "C", "Unknown");

        Assert.Equal("", stderr);
        Assert.Contains("Success=True, FilesDeleted=2, Errors=0", stdout);
        Assert.False(File.Exists(Path.Combine(Game, "mods", "a.pak")));
        Assert.False(File.Exists(Path.Combine(Game, "mods", "c.pak")));
        Assert.True(File.Exists(Path.Combine(Game, "mods", "b.pak")));
        Assert.Equal(["B"], ManifestIds());
        string log = File.ReadAllText(Assert.Single(CliLogs()));
        Assert.Contains("ResolvedGamePath: " + Game, log);
        Assert.Contains("UninstallResult: Success=True, FilesDeleted=2", log);
    }

    [Theory]
    [InlineData(false, "--mods", "A")]
    [InlineData(false, "--uninstall", "--mods")]
    [InlineData(true, "--uninstall", "--mods", "Nope", "Nada")]
    public void WrongArguments_AreReportedAndNothingIsDeleted(bool logged, params string[] args)
    {
        var (stdout, stderr) = Run(args);

        Assert.Equal("", stdout);
        Assert.StartsWith("ERROR: ", stderr);
        Assert.All(["a", "b", "c"], m => Assert.True(File.Exists(Path.Combine(Game, "mods", m + ".pak"))));
        Assert.Equal(["A", "B", "C"], ManifestIds());
        // Errors before the service is built reach only the console.
        Assert.Equal(logged ? 1 : 0, CliLogs().Length);
        if (logged)
            Assert.Contains("ERROR: ", File.ReadAllText(CliLogs()[0]));
    }
}
