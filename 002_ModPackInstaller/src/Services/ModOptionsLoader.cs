/*
 * Loads per-mod option trees from a JSON config and attaches them to mods whose ids match,
 * ignoring case. It can reset those options to factory baseline, or overwrite them with state read
 * from an installed game's files. Loading and reset clear the static last-path and last-result
 * properties, and a sync sets them. A sync first resets every option, then walks each option tree
 * recursively, sharing one JSON cache and running counters across all mods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services
{
    public static partial class ModOptionsLoader
    {
        public const string TankiPolicyUrl = "https://tanki.su/ru/content/guide/ban/nonusefulmods/";
        public const string WotPolicyUrl = "https://worldoftanks.eu/en/news/general-news/fair-play-policy-update-april-2019/";

        /// <summary>
        /// Set to whatever path the last sync received, even one that proves invalid; null after
        /// loading or a factory reset.
        /// </summary>
        public static string? LastSyncedGamePath { get; private set; }

        public static InstalledSettingsSyncResult LastSyncResult { get; private set; } =
            new InstalledSettingsSyncResult(false, 0, 0);

        public static void AttachOptionsToMods(IList<ModItem> mods, string configPath)
        {
            // Stale sync state is cleared first, so an early return on a missing or empty config
            // still leaves none behind.
            LastSyncedGamePath = null;
            LastSyncResult = new InstalledSettingsSyncResult(false, 0, 0);

            if (!File.Exists(configPath))
                return;

            var json = File.ReadAllText(configPath);
            var root = JsonSerializer.Deserialize<OptionsRootDto>(json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                });

            if (root?.Mods == null || root.Mods.Count == 0)
                return;

            // Matching ignores case, so a config id "MyMod" finds mod "mymod"; two mods whose ids
            // differ only in case make ToDictionary throw.
            var modMap = mods.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < root.Mods.Count; i++)
            {
                var modDto = root.Mods[i];
                if (string.IsNullOrWhiteSpace(modDto.ModId))
                    continue;

                // Config entries with an unknown or blank id are skipped, and a mod's existing
                // options are replaced rather than merged.
                if (modMap.TryGetValue(modDto.ModId, out var mod))
                    mod.Options = BuildOptions(modDto.Options, null, GuessPackageClient(configPath));
            }
        }

        /// <summary>Все статусы в заводской базовой конфигурации (без файлов игры).</summary>
        public static void ResetAllToFactoryBaseline(IEnumerable<ModItem> mods)
        {
            LastSyncedGamePath = null;
            LastSyncResult = new InstalledSettingsSyncResult(false, 0, 0);

            if (mods == null)
                return;

            foreach (var mod in mods)
            {
                foreach (var option in mod.Options)
                    option.ResetToFactoryBaseline();
            }
        }

        public static InstalledSettingsSyncResult SyncOptionsFromInstalledGame(
            IEnumerable<ModItem> mods,
            string gamePath,
            ISet<string>? readFromGame = null)
        {
            // A null sequence becomes an empty list, giving a false result with zero counts.
            var modList = mods?.ToList() ?? new List<ModItem>();

            // The reset runs before the path check, so an invalid path still leaves every option
            // at factory baseline.
            foreach (var mod in modList)
            {
                foreach (var option in mod.Options)
                    option.ResetToFactoryBaseline();
            }

            LastSyncedGamePath = gamePath;

            if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
            {
                LastSyncResult = new InstalledSettingsSyncResult(false, 0, 0);
                return LastSyncResult;
            }

            var gameVersion = ModConfigLoader.DetectGameVersion(gamePath);
            // One cache serves every mod in this call, so the read helpers can reuse parsed JSON
            // objects instead of re-reading them.
            var jsonCache = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
            var scannedEntries = 0;
            var appliedEntries = 0;

            foreach (var mod in modList)
            {
                if (mod.Options.Count == 0)
                    continue;

                SyncOptionNodes(mod.Options, gamePath, gameVersion, jsonCache, ref scannedEntries, ref appliedEntries, readFromGame);
            }

            // Success needs at least one scanned and one applied entry; 5 scanned with 0 applied
            // yields false.
            LastSyncResult = new InstalledSettingsSyncResult(
                scannedEntries > 0 && appliedEntries > 0,
                scannedEntries,
                appliedEntries);
            return LastSyncResult;
        }

        private static void SyncOptionNodes(IEnumerable<ModOptionItem> options, string gamePath, string gameVersion,
            IDictionary<string, JsonObject> cache, ref int scannedEntries, ref int appliedEntries, ISet<string>? readFromGame)
        {
            // Counters passed by ref accumulate across the whole tree and all mods. Option types
            // other than Toggle and Select are not read, but their children still are.
            foreach (var option in options)
            {
                if (option.Type == ModOptionType.Toggle)
                {
                    if (TryReadToggleState(option, gamePath, gameVersion, cache, ref scannedEntries, out var value))
                    {
                        option.SyncInstalledToggle(value);
                        appliedEntries++;
                        // readFromGame collects the ids of options whose state came from game
                        // files; as a set, it keeps a repeated id once.
                        readFromGame?.Add(option.Id);
                    }
                }
                else if (option.Type == ModOptionType.Select)
                {
                    if (TryReadSelectedChoice(option, gamePath, gameVersion, cache, ref scannedEntries, out var choiceOptionId))
                    {
                        option.SyncInstalledChoice(choiceOptionId);
                        appliedEntries++;
                        readFromGame?.Add(option.Id);
                    }
                }

                if (option.Children.Count > 0)
                    SyncOptionNodes(option.Children, gamePath, gameVersion, cache, ref scannedEntries, ref appliedEntries, readFromGame);
            }
        }
    }
}
