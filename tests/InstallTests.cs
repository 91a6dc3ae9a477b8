using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModPackInstaller.Services;
using ModPackUninstaller.Services;
using Xunit;

namespace ModPack.Tests;

// The Installing page's calls: new InstallService(PayloadRoot, AssetsRoot, ToolsRoot, null),
// ValidateInstallPlan, then CopySelectedModsAsync; mods come from mods.ini through ModConfigLoader.
public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// The four-part version folder. $version$ in mods.ini resolves to it against Payload.
    /// </summary>
    private const string Ver = "1.2.3.4";
    private readonly string root = Directory.CreateTempSubdirectory("install").FullName;
    private string Payload => Path.Combine(root, "1");
    private string Tools => Path.Combine(root, "Tools");
    private string Game => Path.Combine(root, "game");
    /// <summary>
    /// The deployed uninstaller folder. ResolveGameRoot from here must give Game back.
    /// </summary>
    private string UninstDir => Path.Combine(Game, "ModUninstaller", "Uninstaller");
    private string ManifestPath => Path.Combine(Game, "ModPackInstaller", "installed_mods.json");

    private static readonly string[] FilesA = [$"SeasonalPackData/{Ver}/configs/a.json", $"SeasonalPackData/{Ver}/configs/a.cfg"];
    private static readonly string[] FilesB = [$"SeasonalPackData/{Ver}/b/b1.txt", $"SeasonalPackData/{Ver}/b/sub/b2.txt"];

    public InstallTests()
    {
        Put(Payload, FilesA[0], """{ "settings": { "enabled": false, "size": 2 } }""");
        // An indented, commented-out line that the x option targets.
        Put(Payload, FilesA[1], "  // enable_x=1\nother=2");
        Put(Payload, FilesB[0], "b1");
        Put(Payload, FilesB[1], "b2");
        Put(Tools, "ModPackUninstaller.exe", "uninstaller");
        Put(Game, "keep.txt", "game");
        Directory.CreateDirectory(Path.Combine(root, "Assets"));
    }

    public void Dispose() => Directory.Delete(root, true);

    private static void Put(string dir, string relative, string text)
    {
        var full = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    private string Read(string relative) => File.ReadAllText(Path.Combine(Game, relative));

    // mods.ini as the window loads it: A by wildcard in a folder, B by a whole-folder pattern.
    private List<ModItem> LoadMods(string filesB = "SeasonalPackData/$version$/b/*")
    {
        var ini = Path.Combine(root, "mods.ini");
        // Mod3 has no Title and is dropped, so only A and B load. Mod2's Files value carries
        // spaces and a trailing " ;" that must be tolerated.
        File.WriteAllText(ini, $"""
            ; comment
            [ModInfo]
            ModCount=3
            [Mod1]
            Id=A
            Title=Mod A
            Files=SeasonalPackData/$version$/configs/a.*
            [Mod2]
            Id=B
            Title=Mod B
            Files= {filesB} ;
            [Mod3]
            Id=NoTitle
            Files=x.txt
            """);
        var mods = ModConfigLoader.LoadFromIni(ini);
        ModConfigLoader.ResolveVersionPlaceholders(mods, Payload);
        return mods;
    }

    // modOption.ini as the window attaches it; the user turns on both of A's options: a JSON value
    // and a commented-out line.
    private void AddOptions(List<ModItem> mods, bool factoryJson = false)
    {
        var ini = Path.Combine(root, "modOption.ini");
        // With factoryJson, the declared default is true while the payload's a.json holds false.
        // The precheck then fails and names 'enabled'.
        File.WriteAllText(ini, $$"""
            { "mods": [ { "modId": "A", "options": [
              { "id": "enabled", "type": "Toggle", "defaultValue": {{(factoryJson ? "true" : "false")}},
                "actions": [ { "type": "CreateFile", "target": "SeasonalPackData/{version}/configs/a.json",
                  "path": "settings.enabled", "valueWhenTrue": true, "valueWhenFalse": false } ] },
              { "id": "x", "type": "Toggle", "defaultValue": false,
                "actions": [ { "type": "CommentLine", "target": "SeasonalPackData/{version}/configs/a.cfg", "matchLine": "enable_x=1" } ] } ] } ] }
            """);
        ModOptionsLoader.AttachOptionsToMods(mods, ini);
        // The user's choice: every option of mod A is on.
        mods[0].Options.ForEach(o => o.ToggleValue = true);
    }

    private InstallService Service(Action<InstallTransactionStage>? fault = null) =>
        new(Payload, Path.Combine(root, "Assets"), Tools, fault);

    private sealed class Collect : IProgress<string>
    {
        public readonly List<string> Lines = [];
        /// <summary>
        /// Locked because progress may be reported from more than one thread.
        /// </summary>
        public void Report(string value) { lock (Lines) Lines.Add(value); }
    }

    /// <summary>
    /// Every file and folder under Game with its text, folders as "&lt;dir&gt;". Before/after
    /// comparisons are exact.
    /// </summary>
    private Dictionary<string, string> Snapshot() =>
        Directory.EnumerateFileSystemEntries(Game, "*", SearchOption.AllDirectories)
            .ToDictionary(p => Path.GetRelativePath(Game, p), p => File.Exists(p) ? File.ReadAllText(p) : "<dir>");

    [Fact]
    public async Task Install_CopiesAppliesOptionsWritesManifestDeploysUninstaller_UninstallerRemovesExactlyThat()
    {
        var mods = LoadMods();
        Assert.Equal(["A", "B"], mods.Select(m => m.Id));
        AddOptions(mods);
        var service = Service();

        var precheck = service.ValidateInstallPlan(Game, mods);
        Assert.True(precheck.IsValid, string.Join("\n", precheck.Errors));
        // 4 = two A files + two B files, including b/sub/b2.txt.
        Assert.Equal(4, precheck.FilesPlanned);

        var progress = new Collect();
        var result = await service.CopySelectedModsAsync(Game, mods, progress, default, deployUninstaller: true);

        Assert.Empty(result.Errors);
        Assert.Equal((4, 4), (result.FilesCopied, result.FilesPlanned));
        Assert.True(InstallFlowPolicy.CanShowSuccess(InstallFlowPolicy.FromResult(result.FilesCopied, result.FilesPlanned, result.Errors)));
        Assert.StartsWith("[100%] ", progress.Lines[^1]);
        Assert.Equal("b2", Read(FilesB[1]));
        var json = JsonNode.Parse(Read(FilesA[0]))!;
        Assert.True(json["settings"]!["enabled"]!.GetValue<bool>());
        // Only the path an action names changes; size keeps its 2.
        Assert.Equal(2, json["settings"]!["size"]!.GetValue<int>());
        // With the toggle on, CommentLine drops the "// " and keeps the indentation.
        Assert.Equal(["  enable_x=1", "other=2"], File.ReadAllLines(Path.Combine(Game, FilesA[1])));
        Assert.Equal("uninstaller", File.ReadAllText(Path.Combine(UninstDir, "ModPackUninstaller.exe")));
        Assert.Equal(Path.GetFullPath(Game), UninstallerPathResolver.ResolveGameRoot(UninstDir));

        var uninstaller = new ModUninstallService(Game, UninstDir);
        var listed = uninstaller.LoadInstalledMods();
        Assert.Equal(["A", "B"], listed.Select(m => m.Id).Order());
        Assert.Equal("Mod A", listed.Single(m => m.Id == "A").Title);
        Assert.Equal(FilesA.Concat(FilesB).Select(Norm).Order(), listed.SelectMany(m => m.Files).Select(Norm).Order());

        // Removes exactly the listed files. keep.txt and the uninstaller itself stay.
        Assert.True(uninstaller.Uninstall(listed).Success);
        Assert.All(FilesA.Concat(FilesB), f => Assert.False(File.Exists(Path.Combine(Game, f))));
        Assert.Equal("game", Read("keep.txt"));
        Assert.Equal("uninstaller", File.ReadAllText(Path.Combine(UninstDir, "ModPackUninstaller.exe")));
    }

    private static string Norm(string path) => path.Replace('\\', '/');

    // A failure or a cancel late in the transaction (after copy, options, stale cleanup, manifest
    // and uninstaller) leaves the game folder exactly as it was, and a cancel is not a result.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FailureOrCancelBeforeCommit_RollsTheGameFolderBack(bool cancel)
    {
        // Prior state the rollback must restore: b1 that the copy overwrites, and stale.txt, which
        // the old manifest lists so stale cleanup deletes it.
        Put(Game, FilesB[0], "old b1");
        Put(Game, "stale.txt", "stale");
        Put(Game, ManifestPath,
            JsonSerializer.Serialize(new { ManifestVersion = 1, Mods = new[] { new { Id = "Old", Title = "Old", Files = new[] { "stale.txt" } } } }));
        var before = Snapshot();
        var mods = LoadMods();
        AddOptions(mods);
        using var cts = new CancellationTokenSource();
        var reached = new List<InstallTransactionStage>();
        // The hook runs as each stage completes. It strikes only at the last stage,
        // UninstallerDeployed.
        var service = Service(stage =>
        {
            reached.Add(stage);
            if (stage != InstallTransactionStage.UninstallerDeployed) return;
            if (cancel) cts.Cancel();
            else throw new IOException("disk full");
        });

        var install = service.CopySelectedModsAsync(Game, mods, null, cts.Token, deployUninstaller: true);

        if (cancel)
        {
            // A cancel surfaces as an exception, never as a result.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
        }
        else
        {
            var result = await install;
            Assert.Contains(result.Errors, e => e.Contains("disk full"));
            // After rollback, no file counts as copied.
            Assert.Equal(0, result.FilesCopied);
            Assert.False(InstallFlowPolicy.CanShowSuccess(InstallFlowPolicy.FromResult(result.FilesCopied, result.FilesPlanned, result.Errors)));
        }

        // All five stages must have run, in this order, before the fault.
        Assert.Equal(
            [InstallTransactionStage.PayloadCopied, InstallTransactionStage.OptionsApplied, InstallTransactionStage.StaleCleanupCompleted,
             InstallTransactionStage.ManifestSaved, InstallTransactionStage.UninstallerDeployed], reached);
        Assert.Equal(before.OrderBy(p => p.Key), Snapshot().OrderBy(p => p.Key));
    }

    [Theory]
    [InlineData("conflict")]
    [InlineData("missing file")]
    [InlineData("schema")]
    [InlineData("no game")]
    [InlineData("no payload")]
    public async Task Precheck_RefusesAndInstallChangesNothing(string fault)
    {
        // conflict makes B claim A's a.json, and the error must name both mods. missing file gives
        // B a pattern that matches nothing.
        var mods = LoadMods(fault switch
        {
            "conflict" => "SeasonalPackData/$version$/configs/a.json",
            "missing file" => "SeasonalPackData/$version$/b/none.txt",
            _ => "SeasonalPackData/$version$/b/*",
        });
        AddOptions(mods, factoryJson: fault == "schema");
        var game = fault == "no game" ? Path.Combine(root, "nogame") : Game;
        if (fault == "no payload") Directory.Delete(Payload, true);
        var before = Snapshot();

        var precheck = Service().ValidateInstallPlan(game, mods);

        Assert.False(precheck.IsValid);
        Assert.NotEmpty(precheck.Errors);
        if (fault == "conflict") Assert.Contains(precheck.Errors, e => e.Contains("Mod A") && e.Contains("Mod B"));
        if (fault == "schema") Assert.Contains(precheck.Errors, e => e.Contains("'enabled'"));
        // A missing game or payload folder makes the install throw rather than return errors.
        if (fault.StartsWith("no "))
        {
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Service().CopySelectedModsAsync(game, mods, null));
        }
        else
        {
            var result = await Service().CopySelectedModsAsync(game, mods, null);
            Assert.NotEmpty(result.Errors);
            Assert.Equal(0, result.FilesCopied);
        }

        Assert.Equal(before.OrderBy(p => p.Key), Snapshot().OrderBy(p => p.Key));
    }

    // The second install keeps the option value read back from the game (not changed, so not
    // dirty) although the copy puts the payload's factory file in place again.
    [Fact]
    public async Task SecondInstall_RemovesStaleFilesAndKeepsTheOptionValuesReadFromTheGame()
    {
        var mods = LoadMods();
        AddOptions(mods);
        Assert.Empty((await Service().CopySelectedModsAsync(Game, mods, null, deployUninstaller: false)).Errors);
        Assert.All(FilesB, f => Assert.True(File.Exists(Path.Combine(Game, f))));
        mods = LoadMods();
        AddOptions(mods);
        ModOptionsLoader.SyncOptionsFromInstalledGame(mods, Game);

        // Only mod A this time. B's files from the first install are stale and get removed, and
        // the manifest lists A alone.
        var result = await Service().CopySelectedModsAsync(Game, [mods[0]], null, deployUninstaller: false);

        Assert.Empty(result.Errors);
        Assert.True(JsonNode.Parse(Read(FilesA[0]))!["settings"]!["enabled"]!.GetValue<bool>());
        Assert.All(FilesB, f => Assert.False(File.Exists(Path.Combine(Game, f))));
        Assert.All(FilesA, f => Assert.True(File.Exists(Path.Combine(Game, f))));
        Assert.False(Directory.Exists(UninstDir));
        var listed = new ModUninstallService(Game, UninstDir).LoadInstalledMods();
        Assert.Equal("A", Assert.Single(listed).Id);
    }

    // metadata.json names a three-part game version; the payload's version folders have four.
    [Theory]
    [InlineData("1.2.3", "WG", 0)]
    [InlineData("1.2.4", "WG", 1)]
    [InlineData("1.2.3", "Any", 0)] // a package for any client
    public void PackageMetadata_LoadsAndMatchesThePayloadVersion(string gameVersion, string client, int errors)
    {
        var path = Path.Combine(root, "metadata.json");
        File.WriteAllText(path, $$"""{ "SchemaVersion": 1, "Product": "WoTM", "Client": "{{client}}", "GameVersion": "{{gameVersion}}", "PayloadFlavor": "client" }""");
        Put(Payload, $"SeasonalPackData/{Ver}/x_win.pyd", "pyd");
        Put(Payload, "DLLMod.dll", "dll");

        var meta = PackageMetadata.Load(path);

        Assert.Equal(errors, meta.ValidatePayload(Payload).Count);
    }

    // Every file under the package is declared with its size and SHA-256, the manifest aside.
    [Theory]
    [InlineData("ok", 0)]
    [InlineData("changed", 1)]
    [InlineData("extra", 1)]
    [InlineData("no manifest", 1)]
    public void PackageIntegrity_ChecksEveryFile(string fault, int errors)
    {
        var manifest = Path.Combine(Payload, "integrity.json");
        // Relative paths with forward slashes and uppercase hex hashes. integrity.json is written
        // afterwards, so it is not listed in itself.
        var files = Directory.EnumerateFiles(Payload, "*", SearchOption.AllDirectories).Select(f => new
        {
            path = Path.GetRelativePath(Payload, f).Replace('\\', '/'),
            size = new FileInfo(f).Length,
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))),
        }).ToList();
        if (fault != "no manifest") File.WriteAllText(manifest, JsonSerializer.Serialize(new { schemaVersion = 1, files }));
        // "B1" has the same length as "b1", so only the hash catches the change.
        if (fault == "changed") File.WriteAllText(Path.Combine(Payload, FilesB[0]), "B1");
        if (fault == "extra") Put(Payload, "extra.txt", "x");

        Assert.Equal(errors, PackageIntegrityVerifier.Validate(Payload, manifest).Count);
    }
}
