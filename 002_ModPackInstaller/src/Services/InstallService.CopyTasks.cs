/*
 * Builds the list of files to copy for the chosen mods by resolving each mod's file entries
 * against the mod repository, and records warnings instead of stopping on bad entries. An entry
 * with no directory separator is looked up under the plugins folder, either as one file or as a
 * whole directory. Any other entry is split into a game directory and a file pattern, and that
 * pattern is tested against every file beneath the directory. Before returning, the resulting
 * entries are deduplicated by relative path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace ModPackInstaller.Services;

public partial class InstallService
{
    /// <summary>
    /// Each returned task carries the source path, the path relative to the repository root, the
    /// mod id and title, and the file size in bytes. Warnings are collected per entry, so one bad
    /// entry does not abort the rest.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]

    private (List<ModFileEntry> Tasks, List<string> Warnings) CollectCopyTasks(IEnumerable<ModItem> selectedMods)
    {
        var tasks = new List<ModFileEntry>();
        var warnings = new List<string>();

        foreach (var mod in selectedMods)
        {
            foreach (var relPath in mod.Files)
            {
                try
                {
                    // Backslashes become the platform separator, so the separator checks and
                    // splitting below see only one form.
                    string normalized = relPath.Replace('\\', Path.DirectorySeparatorChar);

                    if (!normalized.Contains(Path.DirectorySeparatorChar) && !normalized.Contains("\\"))
                    {
                        string pluginsPath = CombineUnderRoot(
                            ModRepositoryPath,
                            normalized,
                            $"{Path.DirectorySeparatorChar}{PluginsFolder}{Path.DirectorySeparatorChar}"
                        );
                        string relativePath = Path.GetRelativePath(Path.GetFullPath(ModRepositoryPath), pluginsPath);

                        if (File.Exists(pluginsPath))
                        {
                            tasks.Add(new ModFileEntry(pluginsPath, relativePath, mod.Id, mod.Title, new FileInfo(pluginsPath).Length));
                        }
                        else if (Directory.Exists(pluginsPath))
                        {
                            // A directory entry expands recursively, and each file under it
                            // becomes its own task with a repository-relative path.
                            foreach (var f in Directory.EnumerateFiles(pluginsPath, "*", SearchOption.AllDirectories))
                            {
                                var rel = Path.GetRelativePath(Path.GetFullPath(ModRepositoryPath), f);
                                CombineUnderRoot(ModRepositoryPath, rel, PluginsFileDescription);
                                tasks.Add(new ModFileEntry(f, rel, mod.Id, mod.Title, new FileInfo(f).Length));
                            }
                        }
                        else
                        {
                            warnings.Add($"File or directory not found for '{normalized}");
                        }
                        // Skips the game-directory branch, which applies only to entries that
                        // contain a separator.
                        continue;
                    }

                    var (rawGameDir, rawFilePath) = SplitPath(normalized);
                    // The file part must be a single non-blank name or pattern. The exception
                    // raised here is turned into a warning by the catch below.
                    if (string.IsNullOrWhiteSpace(rawFilePath) ||
                        rawFilePath.Contains(Path.DirectorySeparatorChar) ||
                        rawFilePath.Contains(Path.AltDirectorySeparatorChar))
                    {
                        throw new InvalidDataException("Invalid game path maping");
                    }

                    // When the game-directory part is blank, the pattern is matched from the
                    // repository root itself.
                    string absGameDir = !string.IsNullOrWhiteSpace(rawGameDir)
                        ? CombineUnderRoot(ModRepositoryPath, rawGameDir, GameDirectoryDescription)
                        : Path.GetFullPath(ModRepositoryPath);

                    // Check if the mod pack contains a directory path that doesn't exist in the install path
                    if (!Directory.Exists(absGameDir))
                    {
                        warnings.Add($"Game Directory Not Found: '{rawGameDir}");
                        continue;
                    }

                    var rx = WildcardToRegex(rawFilePath);
                    bool any = false;

                    foreach (var file in Directory.EnumerateFiles(absGameDir, "*", SearchOption.AllDirectories))
                    {
                        // The pattern is tested against paths relative to the game directory,
                        // while the task stores the path relative to the repository root.
                        var rel = Path.GetRelativePath(absGameDir, file).Replace('\\', Path.DirectorySeparatorChar);
                        
                        if (rx.IsMatch(rel))
                        {
                            any = true;
                            var relFromGame = Path.GetRelativePath(Path.GetFullPath(ModRepositoryPath), file);
                            
                            CombineUnderRoot(ModRepositoryPath, relFromGame, GameFileDescription);
                            tasks.Add(new ModFileEntry(file, relFromGame, mod.Id, mod.Title, new FileInfo(file).Length));
                        }
                    }

                    // A pattern that matched no file is reported but is not treated as an error.
                    if (!any)
                    {
                        warnings.Add($"Not Found: '{normalized}");
                    }
                }
                catch (Exception ex)
                {
                    // Tasks already added for this entry before the failure are kept.
                    warnings.Add($"Entry '{relPath}': {ex.Message}");
                }
            }
        }

        // Grouping ignores case and keeps the first task in each group. For example, if mod 1
        // lists "Mods\A.dll" and mod 2 lists "mods\a.dll", only mod 1's task remains.
        var dedup = tasks.GroupBy(t => t.RelativePath, StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.First())
                         .ToList();

        return (dedup, warnings);
    }
}
