using System.IO;
using System.Text.Json.Nodes;
using ModPackInstaller.Services;
using Xunit;

namespace ModPack.Tests;

/// <summary>
/// Each test gets its own temporary folder, made in the constructor and deleted in Dispose.
/// </summary>
public sealed class OptionsTests : IDisposable
{
    // modOption.ini is JSON: a toggle with a client default and a child, a choice whose child shows
    // only for one value, and a risky option under the choice.
    private const string OptionsJson = """
    {
      // comments and trailing commas are accepted
      "mods": [
        { "modId": "HUD", "options": [
          { "id": "clock", "type": "Toggle", "defaultValue": false, "defaultValueByClient": { "lesta": true },
            "actions": [ { "type": "CreateFile", "target": "res/config/hud.json", "path": "ui.clock", "valueWhenTrue": 1, "valueWhenFalse": 0 } ],
            "options": [ { "id": "seconds", "type": "Toggle", "defaultValue": true,
              "actions": [ { "type": "CreateFile", "target": "res/ui/hud.json", "path": "ui.seconds" } ] } ] },
          { "id": "theme", "type": "Select", "defaultValue": "dark",
            "choices": [
              { "id": "dark", "label": "Dark", "actions": [ { "type": "CreateFile", "target": "res/{version}/theme.json", "path": "theme.name", "value": "dark" } ] },
              { "id": "light", "actions": [ { "type": "CreateFile", "target": "res/{version}/theme.json", "path": "theme.name", "value": "light" } ] } ],
            "options": [
              { "id": "contrast", "type": "Toggle", "visibleWhenParentValues": [ "light" ] },
              { "id": "Map4", "type": "Toggle", "defaultValue": false } ] },
        ] },
        { "modId": "nobody", "options": [ { "id": "x", "type": "Toggle" } ] }
      ]
    }
    """;

    /// <summary>
    /// xUnit builds a new instance for every test, and the Guid keeps those folders apart when
    /// tests run in parallel.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "options-tests-" + Guid.NewGuid().ToString("N"));

    public OptionsTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The client name "Lesta" must match the "lesta" key in defaultValueByClient regardless of
    /// case. Mod "hud" picks up the "HUD" entry, while "plain" matches no modId and "nobody"
    /// matches no mod, so "plain" keeps an empty option list.
    /// </summary>
    private List<ModItem> LoadMods(string client = "Lesta")
    {
        var dir = Path.Combine(_root, "package");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "modOption.ini"), OptionsJson);
        // With $$, single braces stay literal JSON and only {{client}} is interpolated.
        File.WriteAllText(Path.Combine(dir, "package.json"), $$"""{ "ksClient": "{{client}}" }""");
        var mods = new List<ModItem> { new() { Id = "hud", Title = "HUD" }, new() { Id = "plain", Title = "Plain" } };
        ModOptionsLoader.AttachOptionsToMods(mods, Path.Combine(dir, "modOption.ini"));
        return mods;
    }

    /// <summary>
    /// The lookup covers nested options too, so children such as "seconds" and "contrast" are found
    /// by id.
    /// </summary>
    private static ModOptionItem Opt(List<ModItem> mods, string id) => ModOptionsLoader.BuildLookup(mods[0].Options)[id];

    private string MakeGame()
    {
        var game = Path.Combine(_root, "game");
        Directory.CreateDirectory(Path.Combine(game, "mods", "__embedded", "1.2.3.4"));
        Directory.CreateDirectory(Path.Combine(game, "mods\\__embedded", "1.2.3.4")); // the same folder on Windows
        Directory.CreateDirectory(Path.Combine(game, "res", "config"));
        Directory.CreateDirectory(Path.Combine(game, "res", "ui"));
        Directory.CreateDirectory(Path.Combine(game, "res", "1.2.3.4"));
        Directory.CreateDirectory(Path.Combine(game, "3")); // folders named as parts of the version, no Version
        Directory.CreateDirectory(Path.Combine(game, "4"));
        File.WriteAllText(Path.Combine(game, "res", "config", "hud.json"), """{ "ui": { "clock": 0 } }""");
        File.WriteAllText(Path.Combine(game, "res", "ui", "hud.json"), """{ "ui": { "seconds": false } }"""); // same name, other folder
        File.WriteAllText(Path.Combine(game, "res", "1.2.3.4", "theme.json"), """{ "theme": { "name": "light" } }""");
        return game;
    }

    [Fact]
    public void Options_load_with_client_defaults_and_export_then_import_back()
    {
        var mods = LoadMods();
        Assert.Empty(mods[1].Options);
        Assert.Equal(new[] { "clock", "theme" }, mods[0].Options.Select(o => o.Id));
        Assert.True(Opt(mods, "clock").ToggleValue);                 // "lesta" client default
        Assert.False(LoadMods("WG")[0].Options[0].ToggleValue);      // plain default for another client
        Assert.Equal("dark", Opt(mods, "theme").SelectedChoiceId);

        Opt(mods, "clock").ToggleValue = false;
        Opt(mods, "theme").SelectedChoiceId = "light";
        Opt(mods, "contrast").ToggleValue = true;
        var json = ModOptionsLoader.ExportProfileJson(mods, "1.2");
        Assert.Equal("1.2", JsonNode.Parse(json)!["packageVersion"]!.GetValue<string>());

        var fresh = LoadMods();
        Assert.True(ModOptionsLoader.TryImportProfileJson(fresh, json, out var applied, out var error), error);
        // The HUD mod has five options in its tree: clock, seconds, theme, contrast and Map4. The
        // count of five shows the profile carries unchanged options as well.
        Assert.Equal(5, applied);
        Assert.False(Opt(fresh, "clock").ToggleValue);
        Assert.Equal("light", Opt(fresh, "theme").SelectedChoiceId);
        Assert.True(Opt(fresh, "contrast").ToggleValue);
    }

    [Theory]
    [InlineData("{ not json", "Invalid JSON")]
    [InlineData("[1, 2]", "must be an object")]
    [InlineData("""{ "mods": { "theme": "no-such-choice", "unknown": true } }""", "No matching")]
    public void A_bad_profile_is_reported(string json, string message)
    {
        var mods = LoadMods();
        Assert.False(ModOptionsLoader.TryImportProfileJson(mods, json, out _, out var error));
        Assert.Contains(message, error);
        // The choice is still the default after a failed import, so a bad profile leaves the
        // options as they were.
        Assert.Equal("dark", Opt(mods, "theme").SelectedChoiceId);
    }

    [Fact]
    public void Installed_values_are_read_back_from_the_game_folder()
    {
        var mods = LoadMods();
        var read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = ModOptionsLoader.SyncOptionsFromInstalledGame(mods, MakeGame(), read);

        // Only clock, seconds and theme have CreateFile actions whose targets exist in the game
        // folder, hence 3 and 3.
        Assert.Equal(new InstalledSettingsSyncResult(true, 3, 3), result);
        Assert.Same(result, ModOptionsLoader.LastSyncResult);
        Assert.Equal(new[] { "clock", "seconds", "theme" }, read.OrderBy(x => x));
        var clock = Opt(mods, "clock");
        Assert.False(clock.ToggleValue);                              // "0" equals valueWhenFalse
        // The current value equals the installed one, so the option is not dirty, though it
        // differs from the "lesta" factory default.
        Assert.False(clock.IsDirty);
        Assert.True(clock.IsFactoryModified);
        Assert.False(Opt(mods, "seconds").ToggleValue);              // nested dotted path, plain bool
        Assert.Equal("light", Opt(mods, "theme").InitialSelectedChoiceId); // {version} resolved

        // A game folder without configs puts every option back to its factory value.
        var missing = ModOptionsLoader.SyncOptionsFromInstalledGame(mods, Path.Combine(_root, "none"));
        Assert.False(missing.FoundInstalledConfigs);
        Assert.True(clock.ToggleValue);                               // back to factory
    }

    [Fact]
    public void Diff_lists_installed_against_chosen_values_including_children()
    {
        var mods = LoadMods();
        ModOptionsLoader.SyncOptionsFromInstalledGame(mods, MakeGame());
        // Right after a sync, the chosen values equal the installed ones, so there is nothing to
        // diff.
        Assert.Empty(ModOptionsLoader.BuildJsonDiffEntries(mods));

        Opt(mods, "clock").ToggleValue = true;
        Opt(mods, "seconds").ToggleValue = true;
        Opt(mods, "theme").SelectedChoiceId = "dark";
        var diff = ModOptionsLoader.BuildJsonDiffEntries(mods).ToDictionary(d => d.OptionId);

        Assert.Equal(3, diff.Count);
        Assert.Equal(("res/config/hud.json", "hud.json", "ui.clock", "0", "1"),
            (diff["clock"].TargetFile, diff["clock"].ShortTargetFile, diff["clock"].JsonPath, diff["clock"].OldValue, diff["clock"].NewValue));
        Assert.NotEqual(diff["seconds"].OldValue, diff["seconds"].NewValue);
        // String values appear JSON-quoted, while numbers like "0" and "1" do not.
        Assert.Equal(("theme.json", "\"light\"", "\"dark\""), (diff["theme"].ShortTargetFile, diff["theme"].OldValue, diff["theme"].NewValue));
    }

    [Fact]
    public void Visibility_follows_the_parent_and_resets_keep_their_baselines()
    {
        var mods = LoadMods();
        var lookup = ModOptionsLoader.BuildLookup(mods[0].Options);
        var (clock, seconds, theme) = (lookup["clock"], lookup["seconds"], lookup["theme"]);

        Assert.True(ModOptionsLoader.IsVisible(seconds, lookup));
        Assert.False(ModOptionsLoader.IsVisible(lookup["contrast"], lookup));
        // Parent values are matched without regard to case: "LIGHT" shows the child listed for
        // "light".
        theme.SelectedChoiceId = "LIGHT";
        Assert.True(ModOptionsLoader.IsVisible(lookup["contrast"], lookup));
        clock.ToggleValue = false;
        // A toggle's child is visible only while the toggle is on.
        Assert.False(ModOptionsLoader.IsVisible(seconds, lookup));
        Assert.DoesNotContain(seconds, ModOptionsLoader.EnumerateVisibleOrDirty(mods[0].Options, lookup));
        seconds.ToggleValue = false;                                  // hidden but changed: still listed
        Assert.Contains(seconds, ModOptionsLoader.EnumerateVisibleOrDirty(mods[0].Options, lookup));

        clock.SyncInstalledToggle(false);                             // installed differs from factory
        // A single reset goes to the factory value, not the installed one. The value now differs
        // from the installed baseline, so it counts as dirty.
        clock.ResetSingleOption();
        Assert.True(clock.ToggleValue);
        Assert.True(clock.IsDirty);
        Assert.False(clock.IsFactoryModified);
        // Resetting a parent resets its children too: "seconds" returns to its default of true.
        clock.ResetToDefault();
        Assert.True(seconds.ToggleValue);
        ModOptionsLoader.ResetAllToFactoryBaseline(mods);
        Assert.False(clock.IsDirty);
        Assert.Equal("dark", theme.SelectedChoiceId);
    }

    [Fact]
    public void Risk_comes_from_the_option_and_its_riskiest_child()
    {
        var mods = LoadMods();
        // The option is Forbidden by itself, with no actions.
        Assert.Equal(ModRiskLevel.Forbidden, Opt(mods, "Map4").RiskLevel);
        var theme = Opt(mods, "theme");
        // The choice takes the highest risk among its children and adds the reason suffix.
        Assert.Equal(ModRiskLevel.Forbidden, theme.RiskLevel);
        Assert.Equal(" (children require higher permission)", theme.RiskReason);
        Assert.Equal(ModRiskLevel.Safe, Opt(mods, "clock").RiskLevel);
    }

    [Fact]
    public void Selection_is_saved_per_client_restored_and_a_damaged_file_falls_back()
    {
        var dir = Path.Combine(_root, "memory");
        // Only known clients are accepted.
        Assert.Throws<ArgumentException>(() => new InstallerSelectionStore("LCU", dir));
        var store = new InstallerSelectionStore(" Lesta ", dir);
        // The client name is trimmed and lower-cased, so " Lesta " and "LESTA" share one file.
        Assert.Equal(Path.Combine(dir, "selection-lesta.json"), store.FilePath);
        Assert.Null(store.Load(out _));

        var mods = LoadMods();
        Opt(mods, "theme").SelectedChoiceId = "light";
        var memory = new InstallerSelectionMemory { Client = store.Client, GamePath = "g1" };
        memory.Draft = InstallerSelectionStore.Capture(mods, new[] { mods[0] }, "1.0");
        Assert.True(store.TrySave(memory, out var warning), warning);
        memory.GamePath = "g2";
        // The first save ("g1") stays as the backup that the damaged-file fallback reads.
        Assert.True(store.TrySave(memory, out warning), warning);

        var loaded = new InstallerSelectionStore("LESTA", dir).Load(out warning);
        Assert.Null(warning);
        Assert.Equal("g2", loaded!.GamePath);
        // Only "theme" differs from its default, so it is the only pending option.
        Assert.Equal(new[] { "theme" }, loaded.Draft.PendingOptionIds);
        var fresh = LoadMods();
        var selected = InstallerSelectionStore.Restore(fresh, loaded.Draft, new HashSet<string>());
        Assert.Equal(new[] { "hud" }, selected.Select(m => m.Id));
        Assert.Equal("light", Opt(fresh, "theme").SelectedChoiceId);

        // A main file that does not parse, or parses but fails the checks, falls back alike.
        foreach (var damaged in new[] { "{ damaged", "null" })
        {
            File.WriteAllText(store.FilePath, damaged);
            Assert.Equal("g1", store.Load(out warning)!.GamePath);
            Assert.Contains("last good backup", warning);
        }
        Assert.True(store.TrySave(memory, out warning), warning);
        // Two damaged contents were written, but a single damaged copy is kept beside the file
        // after the save.
        Assert.Single(Directory.GetFiles(dir, "selection-lesta.json.damaged-*"));
        Assert.Equal("g2", store.Load(out _)!.GamePath);
    }
}
