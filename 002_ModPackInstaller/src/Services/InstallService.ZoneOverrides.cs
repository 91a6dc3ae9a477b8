/*
 * Patches GUI configuration files from a mod pack into a per-zone default folder under the game
 * directory. When any pack entry lies in a menu data folder, marker files are first created in a
 * data directory, each captured by the install transaction before it is written. Each entry that
 * parses as a package file name and resolves to a GUI file is merged with its source, written out
 * and logged. Merge conflicts and per-entry exceptions become warnings, so later entries are still
 * processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyZoneOverrides(string gameDirectory, IEnumerable<ModFileEntry> entries, ICollection<string> warnings, string logPath, InstallTransaction transaction)
        {
            // Materializes the entries once because they are walked twice, by Any below and by the
            // foreach.
            var list = entries as IList<ModFileEntry> ?? entries.ToList();
            // Matches case-insensitively either the folder name itself or anything under it, with
            // or without a leading mods/ segment; Mods/FancyMenu_Data/a.txt matches, but
            // fancymenu_data_old does not.
            var hasMenuData = list.Any(static entry => {
                var path = entry.RelativePath;
                return path.StartsWith("mods/fancymenu_liquid_data/", StringComparison.OrdinalIgnoreCase) || path.Equals("mods/fancymenu_liquid_data", StringComparison.OrdinalIgnoreCase) || path.StartsWith("mods/fancymenu_data/", StringComparison.OrdinalIgnoreCase) || path.Equals("mods/fancymenu_data", StringComparison.OrdinalIgnoreCase) || path.StartsWith("fancymenu_liquid_data/", StringComparison.OrdinalIgnoreCase) || path.Equals("fancymenu_liquid_data", StringComparison.OrdinalIgnoreCase) || path.StartsWith("fancymenu_data/", StringComparison.OrdinalIgnoreCase) || path.Equals("fancymenu_data", StringComparison.OrdinalIgnoreCase);
            });

            var root = gameDirectory;
            var dataDirectory = CombineUnderRoot(root, Path.Combine("mods", "config", "logs"), "config");
            var logsMarker = Path.Combine(dataDirectory, "logs");
            var modsMarker = Path.Combine(dataDirectory, "mods");
            var configMarker = Path.Combine(dataDirectory, "config");
            // Read before the markers are written below, so it reflects the state before this
            // install and later decides whether a config zone is replaced.
            var modsMarkerWasMissing = !File.Exists(modsMarker);
            // The trailing separator keeps a sibling such as fancymenu_liquid_data2 from passing
            // the prefix test.
            var protectedPrefix = Path.GetFullPath(Path.Combine(dataDirectory, "fancymenu_liquid_data")) + Path.DirectorySeparatorChar;

            if (hasMenuData)
            {
                transaction.EnsureDirectory(dataDirectory);
                string[] markers = { configMarker, logsMarker, modsMarker };
                foreach (var marker in markers)
                {
                    // Existing markers are left untouched; only missing ones are captured and then
                    // written with the content 1 and a newline.
                    if (!File.Exists(marker))
                    {
                        transaction.CaptureFile(marker);
                        File.WriteAllText(marker, "1\n");
                    }
                }
            }

            foreach (var entry in list)
            {
                if (TryParsePackageFileName(entry.RelativePath, out var zoneGroup, out var zoneKind, out var zoneName))
                {
                    // Entries that do not parse, or that resolve to no GUI file, are skipped
                    // without a warning.
                    var target = ResolveGuiFile(gameDirectory, zoneGroup, zoneKind, zoneName);
                    if (target != null)
                    {
                        try
                        {
                            // Every zone lands under mods/fancymenu_liquid_data/config/default,
                            // named by zoneName; zoneGroup and zoneKind only steer the lookup of
                            // the target.
                            var parts = new[] { "mods", "fancymenu_liquid_data", "config", "default", zoneName };
                            var relativePath = Path.Combine(parts);
                            var destination = CombineUnderRoot(gameDirectory, relativePath, "mods");
                            var destinationDirectory = Path.GetDirectoryName(destination);
                            if (!string.IsNullOrWhiteSpace(destinationDirectory))
                            {
                                transaction.EnsureDirectory(destinationDirectory);
                            }

                            transaction.CaptureFile(destination);

                            bool replaceContent;
                            // Only a zone named exactly config, compared case-sensitively, can
                            // have its content replaced; every other zone merges with
                            // replaceContent false.
                            if (string.Equals(zoneName, "config", StringComparison.Ordinal))
                            {
                                if (!modsMarkerWasMissing)
                                {
                                    // With a pre-existing mods marker, replacement happens only
                                    // when the resolved target lies outside the protected folder
                                    // in the data directory.
                                    replaceContent = !Path.GetFullPath(target.Path).StartsWith(protectedPrefix, StringComparison.OrdinalIgnoreCase);
                                }
                                else
                                {
                                    replaceContent = true;
                                }
                            }
                            else
                            {
                                replaceContent = false;
                            }

                            var content = MergeConfigFiles(target.Path, entry.SourcePath, out var conflict, replaceContent);
                            File.WriteAllBytes(destination, content);
                            AppendLogLine(logPath, "fancymenu_liquid_data-patch-" + relativePath + ": " + target.Description);

                            // A conflict still leaves the merged bytes written; it only adds a
                            // warning and a log line.
                            if (conflict)
                            {
                                var warning = "fancymenu_liquid_data-" + zoneName + ": default";
                                warnings.Add(warning);
                                AppendLogLine(logPath, "mods/fancymenu_liquid_data/" + warning);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception for this entry, including from capturing or writing,
                            // becomes a warning and a log line, and the loop moves on to the next
                            // entry.
                            var error = "mods/fancymenu_liquid_data/" + zoneName + ": " + ex.Message;
                            warnings.Add(error);
                            AppendLogLine(logPath, "fancymenu_liquid_data/" + error);
                        }
                    }
                }
            }
        }
    }
}
