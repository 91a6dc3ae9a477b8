/*
 * Applies the selected mods' configurable options to a game install as one step of the installer.
 * For each mod, it walks the options that are visible or dirty. It applies only those that were
 * changed and that the detected payload schema version supports. One specific option id is written
 * directly as a toggle value into a JSON file under the game root. Every other option runs its own
 * actions, or those of its chosen choice, through the JSON-set or comment-toggle handlers. Each
 * touched file goes through the shared transaction and installedFiles map and is logged. Small
 * helpers format byte sizes, split paths and turn wildcards into regexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached,
        /// printing at most two decimals. For example, 1536 gives "1.5 KB" and 5 gives "5 B".
        /// Anything past 1024 GB stays in GB, and a negative input is never divided, so it stays in
        /// B.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FormatSize(long bytes)
        {
            string[] units = new string[]
            {
                "B",
                "KB",
                "MB",
                "GB"
            };
            double value = bytes;
            int i = 0;
            while (value >= 1024.0 && i < units.Length - 1)
            {
                value /= 1024.0;
                i++;
            }
            return value.ToString("0.##") + " " + units[i];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyModOptions(string gamePath, IEnumerable<ModItem> selectedMods, IDictionary<string, HashSet<string>> installedFiles, string logPath, InstallTransaction transaction)
        {
            // The game version comes from the payload root first; the install folder is consulted
            // only when the payload yields null.
            string gameVersion = ModConfigLoader.DetectGameVersion(_payloadRoot) ?? ModConfigLoader.DetectGameVersion(gamePath);
            // An option whose MinSchemaVersion is above this value is skipped. For example, an
            // option needing 3 with a payload at 2 never applies.
            int schemaVersion = ModOptionSchemaValidator.DetectPayloadSchemaVersion(_payloadRoot, gameVersion);
            foreach (ModItem mod in selectedMods)
            {
                if (mod.Options.Count == 0)
                {
                    continue;
                }
                // The lookup is built per mod and passed into the enumeration, so options are
                // resolved only against their own mod's options.
                Dictionary<string, ModOptionItem> optionLookup = ModOptionsLoader.BuildLookup(mod.Options);
                foreach (ModOptionItem option in ModOptionsLoader.EnumerateVisibleOrDirty(mod.Options, optionLookup))
                {
                    // Unchanged options are left alone even when visible; only dirty or
                    // factory-modified ones within the schema limit reach the code below.
                    if ((option.IsDirty || option.IsFactoryModified) && option.MinSchemaVersion <= schemaVersion)
                    {
                        // This one option id bypasses its declared actions and writes its toggle
                        // value straight into a fixed file.
                        if (string.Equals(option.Id, string.Intern("mSlkZMSqrGa" + "1OaQVMSYZhR"), StringComparison.Ordinal))
                        {
                            string relativeTarget = Path.Combine(string.Intern("zsTVs99i1A" + "7U9ytK1Bme4"), string.Intern("ptYXW9pJ8X" + "kK7p1esuZ3a"), "csproj", string.Intern("4W1xzwnTM8" + "MXF7e7AS0nN"));
                            string targetPath = CombineUnderRoot(gamePath, relativeTarget, string.Intern("9EVXUwdMQe" + "KVI4KqWorQW"));
                            string targetDirectory = Path.GetDirectoryName(targetPath);
                            if (!string.IsNullOrWhiteSpace(targetDirectory))
                            {
                                // The directory and the file are both handed to the transaction
                                // before the file is read or overwritten.
                                transaction.EnsureDirectory(targetDirectory);
                            }
                            transaction.CaptureFile(targetPath);
                            // Starts empty and is replaced only when the existing file parses as a
                            // JSON object. A parse failure or a non-object root is swallowed, and
                            // the file is then rewritten with only the two keys below.
                            JsonObject root = new JsonObject();
                            if (File.Exists(targetPath))
                            {
                                try
                                {
                                    if (JsonNode.Parse(File.ReadAllText(targetPath), null, new JsonDocumentOptions
                                    {
                                        CommentHandling = JsonCommentHandling.Skip,
                                        AllowTrailingCommas = true
                                    }) is JsonObject jsonObject)
                                    {
                                        root = jsonObject;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // The same toggle value goes under two keys, and any other keys
                            // already in a parsed file are kept.
                            root[string.Intern("XKThlDrTmO" + "rZilZyTVsX9")] = option.ToggleValue;
                            root[string.Intern("9nxAhQvVAw" + "VY2AcMVcBs2")] = option.ToggleValue;
                            File.WriteAllText(targetPath, root.ToJsonString(new JsonSerializerOptions
                            {
                                WriteIndented = true
                            }));
                            // The file is recorded under the mod's id by its relative path, and
                            // the log line shows the option's current value as a string.
                            RegisterInstalledFile(mod.Id, relativeTarget, installedFiles);
                            AppendLogLine(logPath, string.Intern("0XSGJ7tlHe" + "Rpw3yZT7J42") + relativeTarget + string.Intern("aw7R9RwhLx" + "9pKGuE6xxBE") + option.CurrentValueAsString);
                            continue;
                        }
                        List<ModOptionActionItem> actions;
                        // Select options take their actions from the chosen choice; with no
                        // choice, the empty list applies nothing.
                        if (option.Type != ModOptionType.Select)
                        {
                            actions = option.Actions;
                        }
                        else
                        {
                            actions = option.SelectedChoice?.Actions ?? new List<ModOptionActionItem>();
                        }
                        foreach (ModOptionActionItem action in actions)
                        {
                            // A blank resolved target throws, which stops all remaining options
                            // and mods as well.
                            string actionTarget = ResolveActionTarget(action.Target, gameVersion);
                            if (string.IsNullOrWhiteSpace(actionTarget))
                            {
                                throw new InvalidDataException(string.Intern("D3VEfFgMtk" + "I7MuUzQEPYf") + option.Id + string.Intern("uKzW6P7SAT" + "Dvsam2Xq1C2"));
                            }
                            // Only JSON-set and comment-toggle actions are supported; any other
                            // type throws InvalidDataException naming the option.
                            switch (action.Type)
                            {
                                case ModOptionActionType.SetJson:
                                    ApplyJsonOptionAction(gamePath, mod.Id, actionTarget, action, option, installedFiles, logPath, transaction);
                                    break;
                                case ModOptionActionType.ToggleCommentLine:
                                    ApplyToggleAction(gamePath, mod.Id, actionTarget, action, option, installedFiles, logPath, transaction);
                                    break;
                                default:
                                    throw new InvalidDataException(string.Intern("HnzveYZ3L3" + "sWo1gzbf2hx") + option.Id + string.Intern("rakFJwxzCl" + "O4aBOHArYQo"));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits on the last platform separator only. For example, "a/b/c.json" on Unix gives
        /// ("a/b", "c.json"). A path with no separator returns a fixed directory string and the
        /// whole path as the file name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (string Dir, string File) SplitPath(string path)
        {
            int lastSeparator = path.LastIndexOf(Path.DirectorySeparatorChar);
            if (lastSeparator < 0)
            {
                return (string.Intern("gqNqNZw54s" + "nHSAUtt640H"), path);
            }
            return (path.Substring(0, lastSeparator), path.Substring(lastSeparator + 1));
        }

        /// <summary>
        /// Escapes the pattern, then turns escaped * into .* and ? into a single-character match,
        /// anchored at both ends and case-insensitive. For example, "*.json" matches "Config.JSON"
        /// but not "a.json.bak".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Regex WildcardToRegex(string pattern)
        {
            return new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
