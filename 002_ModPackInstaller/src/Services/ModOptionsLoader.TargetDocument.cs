/*
 * Resolves a relative options target to a parsed JSON object by building an ordered list of
 * candidate files under the game folder and returning the first one that parses as an object.
 * Candidates come from fixed defaults folders first, then from the target path with one folder
 * segment swapped and a version placeholder filled from the detected version, then from matching
 * subfolders of the versions folder. Hits and misses both go into the caller's cache under the
 * normalized path. The loaded counter rises only on a fresh read from disk. For one file name, two
 * options are set to false unless the file lies inside a marked managed folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModPackInstaller.Services
{
    public static partial class ModOptionsLoader
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static JsonObject LoadTargetDocument(string gamePath, string target, string detectedVersion, IDictionary<string, JsonObject> cache, ref int loaded)
        {
            // Forward slashes become the platform separator and leading separators are dropped, so
            // on Windows "/cfg/x.json" becomes "cfg\x.json", the same key as "cfg/x.json".
            string normalizedTarget = target.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            string fileName = Path.GetFileName(normalizedTarget);
            // A target ending in a separator has no file name, so this returns null before the
            // cache or the loaded counter are touched.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            // The cache is keyed by the normalized relative path, so two targets that only share a
            // file name are read separately.
            if (cache.TryGetValue(normalizedTarget, out JsonObject cachedNode))
            {
                // TryGetValue also succeeds for a stored miss, so a cached null is returned here
                // as well.
                return cachedNode;
            }

            // Only the two known option file names get an alternate name; null means no alternate
            // candidates are added anywhere below.
            string alternateFileName;
            if (!string.Equals(fileName, PrimaryOptionsFileName, StringComparison.OrdinalIgnoreCase))
            {
                alternateFileName = !string.Equals(fileName, SecondaryOptionsFileName, StringComparison.OrdinalIgnoreCase) ? null : SecondaryOptionsAlternateFileName;
            }
            else
            {
                alternateFileName = PrimaryOptionsAlternateFileName;
            }

            List<string> candidates = new List<string>();
            // The defaults candidate is added first, so it wins over any versioned file when both
            // exist.
            candidates.Add(Path.Combine(gamePath, DefaultsFolderA, DefaultsFolderB, DefaultsFolderC, DefaultsFolderD, fileName));
            if (alternateFileName != null)
            {
                candidates.Add(Path.Combine(gamePath, AlternateDefaultsFolderA, AlternateDefaultsFolderB, AlternateDefaultsFolderC, AlternateDefaultsFolderD, alternateFileName));
            }

            char separator = Path.DirectorySeparatorChar;
            // The segment is matched only with separators on both sides, so a source folder at the
            // very start of the path, which has no leading separator after normalization, is left
            // unchanged.
            string relativePath = normalizedTarget.Replace($"{separator}{SourceFolderName}{separator}", $"{separator}{TargetFolderName}{separator}", StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(detectedVersion))
            {
                // If the path has no placeholder, versionedPath equals relativePath and the
                // candidate is the plain target path.
                string versionedPath = relativePath.Replace(VersionPlaceholder, detectedVersion, StringComparison.OrdinalIgnoreCase);
                candidates.Add(Path.Combine(gamePath, versionedPath));
                if (alternateFileName != null)
                {
                    string directory = Path.GetDirectoryName(versionedPath) ?? "";
                    candidates.Add(Path.Combine(gamePath, directory, alternateFileName));
                }

                string legacyPath = versionedPath.Replace($"{separator}{LegacyFolderName}{separator}", $"{separator}{CurrentFolderName}{separator}", StringComparison.OrdinalIgnoreCase);
                // The legacy variant is added only when the segment swap actually changed the
                // path, which avoids a duplicate candidate.
                if (!string.Equals(legacyPath, versionedPath, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(Path.Combine(gamePath, legacyPath));
                    if (alternateFileName != null)
                    {
                        string directory = Path.GetDirectoryName(legacyPath) ?? "";
                        candidates.Add(Path.Combine(gamePath, directory, alternateFileName));
                    }
                }
            }
            else
            {
                // Without a detected version, a path that still holds the placeholder cannot name
                // a real file, so it is skipped.
                if (!relativePath.Contains(VersionPlaceholder, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(Path.Combine(gamePath, relativePath));
                }
            }

            string versionsDirectory = Path.Combine(gamePath, VersionsFolderName);
            if (Directory.Exists(versionsDirectory))
            {
                if (relativePath.Contains(VersionPlaceholder, StringComparison.OrdinalIgnoreCase))
                {
                    // Only folders whose names occur inside detectedVersion are kept, and they are
                    // tried newest first. A kept name that does not parse as a Version after '-'
                    // becomes '.' is tried last.
                    List<string> versionFolders = Directory.EnumerateDirectories(versionsDirectory)
                        .Select(Path.GetFileName)
                        .Where(name => detectedVersion != null && detectedVersion.Contains(name))
                        .OrderByDescending(name => Version.TryParse(name.Replace("-", "."), out var version) ? version : null)
                        .ToList();
                    // Each kept folder adds up to four candidates in the same pattern as above.
                    // These come after the detected-version candidates, and some may repeat them.
                    foreach (string versionFolder in versionFolders)
                    {
                        string versionedPath = relativePath.Replace(VersionPlaceholder, versionFolder, StringComparison.OrdinalIgnoreCase);
                        candidates.Add(Path.Combine(gamePath, versionedPath));
                        if (alternateFileName != null)
                        {
                            string directory = Path.GetDirectoryName(versionedPath) ?? "";
                            candidates.Add(Path.Combine(gamePath, directory, alternateFileName));
                        }

                        string legacyPath = versionedPath.Replace($"{separator}{LegacyVersionFolderName}{separator}", $"{separator}{CurrentVersionFolderName}{separator}", StringComparison.OrdinalIgnoreCase);
                        if (!string.Equals(legacyPath, versionedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            candidates.Add(Path.Combine(gamePath, legacyPath));
                            if (alternateFileName != null)
                            {
                                string directory = Path.GetDirectoryName(legacyPath) ?? "";
                                candidates.Add(Path.Combine(gamePath, directory, alternateFileName));
                            }
                        }
                    }
                }
            }

            // Candidates are tried in the order they were added. A missing file is skipped, and so
            // is a file that fails to read, fails to parse or parses to something other than an
            // object. In each case the next candidate is tried.
            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    string json = File.ReadAllText(candidate);
                    if (JsonNode.Parse(json, default(JsonNodeOptions?), new JsonDocumentOptions
                    {
                        CommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true,
                    }) is JsonObject jsonObject)
                    {
                        if (string.Equals(fileName, ProtectedOptionsFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            string managedRoot = Path.Combine(gamePath, ManagedConfigFolderA, ManagedConfigFolderB, ManagedConfigFolderC);
                            string markerPath = Path.Combine(managedRoot, ManagedMarkerFileName);
                            // The trailing separator stops a sibling folder that only shares a
                            // name prefix from matching. GetFullPath on both sides resolves any
                            // relative segments before the comparison.
                            string managedPrefix = string.Concat(Path.GetFullPath(Path.Combine(managedRoot, ManagedRootFolderName)), separator.ToString());
                            bool isManaged = File.Exists(markerPath)
                                && Path.GetFullPath(candidate).StartsWith(managedPrefix, StringComparison.OrdinalIgnoreCase);
                            if (!isManaged)
                            {
                                jsonObject[ForcedOffOptionKey] = false;
                                jsonObject[SecondForcedOffOptionKey] = false;
                            }
                        }

                        // The cached object is the same instance returned to the caller, including
                        // any forced false values, so later callers share it.
                        cache[normalizedTarget] = jsonObject;
                        // Only this disk read increments the counter. Cache hits return earlier
                        // and leave it unchanged.
                        loaded++;
                        return jsonObject;
                    }
                }
                catch
                {
                }
            }

            // Caching the miss means later calls for this path return null without searching the
            // disk again.
            cache[normalizedTarget] = null;
            return null;
        }
    }
}
