/*
 * Applies a ToggleLine action to a text file under the game folder: every line equal to MatchLine,
 * with or without the comment prefix, is written uncommented or commented to match the option's
 * toggle value, and the line can be appended if it is absent. The transaction is given the file
 * before it is rewritten, then the path is recorded under the mod id and a timestamped line goes
 * to the log. The other helpers expand a {{ModRoot}} placeholder, pick the highest version-named
 * folder, and overwrite an existing key in a JSON tree addressed by a dotted path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Each line is compared after trimming and stripping one leading prefix, so every match is
        /// rewritten, not only the first. Example with prefix "#" and MatchLine "fps=60": the line
        /// "  #fps=60" compares as "fps=60". ToggleValue true gives "  fps=60", and false gives "
        /// # fps=60".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ApplyToggleAction(
            string gameFolder,
            string modId,
            string relativePath,
            ModOptionActionItem action,
            ModOptionItem option,
            IDictionary<string, HashSet<string>> installedFiles,
            string logPath,
            InstallTransaction transaction)
        {
            var absoluteFile = CombineUnderRoot(
                gameFolder,
                relativePath,
                "ToggleLine");

            // Both checks run before anything is read, so a failure leaves the transaction and the
            // file untouched.
            if (!File.Exists(absoluteFile))
            {
                throw new FileNotFoundException("ToggleLine file not found.", relativePath);
            }

            if (string.IsNullOrWhiteSpace(action.MatchLine))
            {
                throw new InvalidDataException(
                    "ToggleLine action requires MatchLine: " + relativePath);
            }

            var prefix = string.IsNullOrWhiteSpace(action.CommentPrefix)
                ? "//"
                : action.CommentPrefix;
            // The lines are held in a list so that AddIfMissing can append to it.
            var lines = File.ReadAllLines(absoluteFile).ToList();
            var found = false;

            for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var line = lines[lineIndex];
                var leadingWhitespaceCount = line
                    .TakeWhile(char.IsWhiteSpace)
                    .Count();
                // The original indentation is kept on rewritten lines. Appended lines get none.
                var indentation = line[..leadingWhitespaceCount];
                var trimmed = line.Trim();
                var comparable = trimmed.StartsWith(prefix, StringComparison.Ordinal)
                    ? trimmed[prefix.Length..].TrimStart()
                    : trimmed;

                if (!string.Equals(comparable, action.MatchLine, StringComparison.Ordinal))
                {
                    continue;
                }

                lines[lineIndex] = option.ToggleValue
                    ? indentation + action.MatchLine
                    : indentation + prefix + " " + action.MatchLine;
                found = true;
            }

            if (!found && action.AddIfMissing)
            {
                lines.Add(option.ToggleValue
                    ? action.MatchLine
                    : prefix + " " + action.MatchLine);
                found = true;
            }

            // If nothing matched and AddIfMissing is off, the method returns without writing,
            // registering or logging anything.
            if (!found)
            {
                return;
            }

            // The transaction receives the path before the write, so it sees the file as it was
            // before the rewrite. Matched lines are rewritten and saved even when they already had
            // the wanted state.
            transaction.CaptureFile(absoluteFile);
            File.WriteAllLines(absoluteFile, lines);

            // The file is recorded under the mod id. The set ignores case, so applying the
            // action twice records the path once.
            RegisterInstalledFile(modId, relativePath, installedFiles);
            AppendLogLine(logPath,
                $"Applied ToggleLine action in {relativePath}@{action.MatchLine} with value {option.CurrentValueAsString}");
        }

        private static void RegisterInstalledFile(
            string modId,
            string relativePath,
            IDictionary<string, HashSet<string>> files)
        {
            // The first file recorded for a mod creates its set. Later calls add to that same set.
            if (!files.TryGetValue(modId, out var fileSet))
            {
                fileSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                files[modId] = fileSet;
            }

            fileSet.Add(relativePath);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ExpandModRoot(
            string candidatePath,
            string modRoot)
        {
            // A blank path gives "". Without a mod root the placeholder is left in place and only
            // the slashes are converted.
            if (string.IsNullOrWhiteSpace(candidatePath))
            {
                return "";
            }

            if (string.IsNullOrWhiteSpace(modRoot))
            {
                return candidatePath.Replace('/', Path.DirectorySeparatorChar);
            }

            // The placeholder match ignores case. Slashes inside modRoot are converted as well.
            // For example, "{{modroot}}/cfg/a.ini" with root "C:/M" becomes "C:\M\cfg\a.ini" on
            // Windows.
            return candidatePath
                .Replace("{{ModRoot}}", modRoot, StringComparison.OrdinalIgnoreCase)
                .Replace('/', Path.DirectorySeparatorChar);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string FindNewestVersionForMod(string modpackRoot)
        {
            var versions = new List<(Version ver, string name)>();
            // Both folders are searched and pooled, so a version in _retired can win.
            foreach (var modFolder in new[] { "Mods", "_retired" })
            {
                var folderPath = Path.Combine(modpackRoot, modFolder);
                if (!Directory.Exists(folderPath))
                {
                    continue;
                }

                foreach (var folder in Directory.EnumerateDirectories(folderPath))
                {
                    var dir = Path.GetFileName(folder);
                    if (!Regex.IsMatch(dir, @"^[^ ]*$"))
                    {
                        continue;
                    }

                    // Only names that System.Version parses are kept. This needs two to four
                    // numeric parts, so "2" is skipped.
                    if (Version.TryParse(dir, out var version))
                    {
                        versions.Add((version, dir));
                        continue;
                    }
                }
            }

            // Ordering by Version rather than by text puts "1.10" above "1.9". The result is null
            // when no folder qualifies.
            return versions.OrderByDescending(x => x.ver).Select(x => x.name).FirstOrDefault();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SetJsonValueAtKeyPath(JsonObject? root, string keyPath, JsonNode? value)
        {
            // Empty segments are dropped, so "a..b" walks "a" then "b". An empty path changes
            // nothing.
            var parts = keyPath.Split(".", StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return;
            }

            JsonObject targetObject = root!;
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var part = parts[i];
                // Every intermediate segment must already be an object. Nothing is created.
                if (targetObject[part] is not JsonObject child)
                {
                    throw new InvalidDataException("Unknown INI key: " + keyPath);
                }

                targetObject = child;
            }

            // The final key must already exist, even if its value is null.
            if (!targetObject.ContainsKey(parts[^1]))
            {
                throw new InvalidDataException("Unknown INI key: " + keyPath);
            }

            // The value is cloned because a JsonNode can belong to only one parent.
            targetObject[parts[^1]] = value?.DeepClone();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AppendLogLine(string logPath, string message)
        {
            // The lock serializes concurrent appends to the log. Timestamps use local time.
            lock (_installLock)
            {
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
    }
}
