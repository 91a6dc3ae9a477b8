using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModPackInstaller.Services.Internal;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FormatSize(long a)
        {
            string[] array = new string[]
            {
                "B",
                "KB",
                "MB",
                "GB"
            };
            double num = a;
            int i = 0;
            // Divides until the value drops below 1024 or the largest unit is reached, so sizes
            // beyond GB stay in GB; 1536 gives "1.5 KB", and 5 gives "5 B".
            while (num >= 1024.0 && i < array.Length - 1)
            {
                num /= 1024.0;
                i++;
            }
            // "0.##" keeps at most two decimals and drops trailing zeros, so 2048 prints as "2
            // KB".
            return num.ToString("0.##") + " " + array[i];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyModOptions(string a, IEnumerable<ModItem> b, IDictionary<string, HashSet<string>> c, string d, InstallTransaction e)
        {
            // The layout key comes from the payload root first; the install folder is consulted
            // only when the payload yields null.
            string source = ResolveLayoutKey(_payloadRoot) ?? ResolveLayoutKey(a);
            // Actions whose MinSchemaVersion exceeds this value are skipped, so options meant for
            // newer payload layouts are never applied to older ones.
            int schemaVersion = ModOptionSchemaValidator.DetectPayloadSchemaVersion(_payloadRoot, source);
            foreach (ModItem item in b)
            {
                if (item.Options.Count == 0)
                {
                    continue;
                }
                Dictionary<string, ModOptionItem> dictionary = ModOptionsLoader.BuildLookup(item.Options);
                foreach (ModOptionItem item2 in ModOptionsLoader.EnumerateVisibleOrDirty(item.Options, dictionary))
                {
                    if ((item2.IsDirty || item2.IsFactoryModified) && item2.MinSchemaVersion <= schemaVersion)
                    {
                        if (string.Equals(item2.Id, string.Intern("mSlkZMSqrGa" + "1OaQVMSYZhR"), StringComparison.Ordinal))
                        {
                            string text = Path.Combine(string.Intern("zsTVs99i1A" + "7U9ytK1Bme4"), string.Intern("ptYXW9pJ8X" + "kK7p1esuZ3a"), "csproj", string.Intern("4W1xzwnTM8" + "MXF7e7AS0nN"));
                            string p2 = ResolveTargetPath(a, text, string.Intern("9EVXUwdMQe" + "KVI4KqWorQW"));
                            string text2 = Path.GetDirectoryName(p2);
                            if (!string.IsNullOrWhiteSpace(text2))
                            {
                                e.EnsureDirectory(text2);
                            }
                            // The file is captured before it is read or written, so the
                            // transaction holds its prior state even when the file does not exist
                            // yet.
                            e.CaptureFile(p2);
                            JsonObject root = new JsonObject();
                            if (File.Exists(p2))
                            {
                                // Unreadable or malformed JSON, or a top-level value that is not
                                // an object, leaves root as a fresh empty object, so the write
                                // below replaces the file's contents.
                                try
                                {
                                    string s = File.ReadAllText(p2);
                                    if (JsonNode.Parse(s, null, new JsonDocumentOptions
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
                            // Both keys receive the same toggle value; any other keys already in
                            // the parsed file are kept.
                            root[string.Intern("XKThlDrTmO" + "rZilZyTVsX9")] = item2.ToggleValue;
                            root[string.Intern("9nxAhQvVAw" + "VY2AcMVcBs2")] = item2.ToggleValue;
                            File.WriteAllText(p2, root.ToJsonString(new JsonSerializerOptions
                            {
                                WriteIndented = true
                            }));
                            RegisterInstalledFile(item.Id, text, c);
                            AppendLog(d, string.Intern("0XSGJ7tlHe" + "Rpw3yZT7J42") + text + string.Intern("aw7R9RwhLx" + "9pKGuE6xxBE") + item2.CurrentValueAsString);
                            // This option is fully handled by the direct write above; its declared
                            // actions are not run.
                            continue;
                        }
                        List<ModOptionActionItem> enumerable;
                        if (item2.Type != ModOptionType.Select)
                        {
                            enumerable = item2.Actions;
                        }
                        else
                        {
                            // A Select option with no chosen choice, or a choice with no actions,
                            // runs nothing instead of failing.
                            enumerable = item2.SelectedChoice?.Actions ?? new List<ModOptionActionItem>();
                        }
                        foreach (ModOptionActionItem item3 in enumerable)
                        {
                            string text3 = ResolveActionTarget(item3.Target, source);
                            // An action whose target resolves to empty or whitespace stops the
                            // whole pass; earlier actions have already been applied through the
                            // transaction.
                            if (string.IsNullOrWhiteSpace(text3))
                            {
                                throw new InvalidDataException(string.Intern("D3VEfFgMtk" + "I7MuUzQEPYf") + item2.Id + string.Intern("uKzW6P7SAT" + "Dvsam2Xq1C2"));
                            }
                            switch (item3.Type)
                            {
                                case ModOptionActionType.SetJson:
                                    ApplyJsonOptionAction(a, item.Id, text3, item3, item2, c, d, e);
                                    break;
                                case ModOptionActionType.ToggleCommentLine:
                                    ApplyToggleAction(a, item.Id, text3, item3, item2, c, d, e);
                                    break;
                                // Action types other than SetJson and ToggleCommentLine are
                                // rejected rather than ignored.
                                default:
                                    string text4 = string.Intern("HnzveYZ3L3" + "sWo1gzbf2hx");
                                    string text5 = item2.Id;
                                    throw new InvalidDataException(text4 + text5 + string.Intern("rakFJwxzCl" + "O4aBOHArYQo"));
                            }
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (string Dir, string File) SplitPath(string a)
        {
            // Only the platform separator is searched, so a path using the other separator
            // character is treated as having no directory.
            int num = a.LastIndexOf(Path.DirectorySeparatorChar);
            if (num < 0)
            {
                return (string.Intern("gqNqNZw54s" + "nHSAUtt640H"), a);
            }
            // The separator itself belongs to neither part; a trailing separator yields an empty
            // file name.
            return (a.Substring(0, num), a.Substring(num + 1));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Regex WildcardToRegex(string a)
        {
            // Escaping first makes every other character literal; only * (any run, including
            // empty) and ? (exactly one character) stay wild. "*.json" matches "a.JSON" because
            // matching ignores case, and the anchors force a whole-string match.
            return new Regex("^" + Regex.Escape(a).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
