/*
 * Checks a package directory against a JSON manifest that lists each file's relative path, size
 * and SHA-256 hash, and returns error messages; an empty list means every check passed. A missing
 * manifest, a wrong schema version or an empty file list ends validation at once. Each entry is
 * then resolved under the root and checked in turn for path form, containment, duplication,
 * existence, size and hash, with the first failure skipping that entry's later checks. A final
 * walk over the whole directory flags files the manifest does not declare, apart from the manifest
 * itself. Any exception becomes one more error instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModPackInstaller.Services;

public static class PackageIntegrityVerifier
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static List<string> Validate(string packageRoot, string manifestPath)
    {
        var errors = new List<string>();
        // When the manifest is missing, only this error is returned and the package directory is
        // never read.
        if (!File.Exists(manifestPath)) { errors.Add(string.Intern(NativeC.Sk(new byte[] { 83, 61, 61, 1, 12, 21, 27, 14, 54, 127, 43, 6, 30, 34, 1, 1, 12, 27, 63, 56, 56, 114, 33, 33, 50, 26, 3, 10, 36, 19, 1, 52, 26, 12, 21, 51, 114, 23, 17, 30, 7 }, new byte[] { 44, 79, 94, 115, 126, 66, 77, 121, 103, 81, 80, 76, 93, 68, 100, 69, 82, 74 }))); return errors; }
        try
        {
            var manifest = JsonSerializer.Deserialize<IntegrityManifest>(File.ReadAllText(manifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A manifest that deserializes to null also fails here, because the null-conditional
            // gives null, which is not equal to 1.
            if (manifest?.SchemaVersion != 1 || manifest.Files.Count == 0) { errors.Add(string.Intern(NativeC.Sk(new byte[] { 24, 92, 50, 3, 17, 16, 76, 16, 27, 73, 27, 15, 48, 45, 76, 4, 3, 27, 46, 119, 60, 53, 15, 65, 72, 80, 23, 34, 4, 17, 72, 112, 25, 16, 65, 52, 24, 18, 40, 10, 27, 11, 46, 47, 18, 27, 15, 74, 65, 81, 31, 38 }, new byte[] { 78, 32, 87, 100, 120, 101, 19, 67, 101, 34, 111, 103, 40, 65, 3, 101, 84, 66, 64, 22, 0, 68, 117, 3, 34, 106, 113, 73, 91, 36, 27, 83, 111, 64, 11, 36, 90, 104, 112, 55, 72, 8, 16, 19, 32, 102, 117, 46, 0, 59, 74, 5 }))); return errors; }
            // Trailing separators are trimmed so that appending exactly one gives a clean prefix
            // for the containment test. The declared set compares resolved paths
            // case-insensitively.
            var root = Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); var manifestFull = Path.GetFullPath(manifestPath); var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in manifest.Files)
            {
                // Rooted paths are rejected before combining, because Path.Combine would otherwise
                // discard the root.
                if (string.IsNullOrWhiteSpace(entry.Path) || Path.IsPathRooted(entry.Path)) { errors.Add(string.Concat(string.Intern(NativeC.Sk(new byte[] { 85, 97, 46, 75, 119, 119, 60, 3, 111, 38, 72, 36, 1, 37, 16, 80, 48, 31, 9, 21, 26, 106, 50, 120, 22, 71, 76, 66, 90, 27, 54, 28, 73, 72, 64, 46, 92, 100, 16, 19 }, new byte[] { 97, 51, 103, 8, 29, 66, 108, 101, 119, 78, 126, 119, 110, 56, 80, 20, 113, 1, 70, 38, 32, 42, 127, 99, 53, 43, 1, 71, 127, 79, 13, 51, 13, 22, 29 })), entry.Path)); continue; }
                // Forward slashes are converted so that '/'-style manifests resolve on any
                // platform, and GetFullPath collapses "..". For example, root C:\pkg with entry
                // "a/../../x" resolves to C:\x.
                var fullPath = Path.GetFullPath(Path.Combine(root, entry.Path.Replace('/', Path.DirectorySeparatorChar)));
                // The prefix carries a trailing separator, so a sibling such as C:\pkg2\f fails,
                // and so does the root itself.
                if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { errors.Add(string.Concat(string.Intern(NativeC.Sk(new byte[] { 69, 93, 118, 104, 6, 125, 97, 63, 25, 64, 105, 54, 78, 99, 40, 121, 18, 122, 55, 68, 29, 1, 16 }, new byte[] { 127, 51, 84, 20, 87, 18, 33, 126, 112, 17, 80, 117, 42, 65, 9, 97 })), entry.Path)); continue; }
                // Duplicates are detected after resolution, so "a/b.txt" and "A/./b.txt" count as
                // one file.
                if (!declared.Add(fullPath)) { errors.Add(string.Concat(string.Intern(NativeC.Sk(new byte[] { 85, 112, 119, 104, 6, 125, 97, 63, 25, 64, 105, 54, 78, 99, 40, 121, 18, 122, 55, 68, 29, 1, 16 }, new byte[] { 6, 97, 0, 73, 98, 16, 21, 87, 67, 93, 68, 21, 88, 12, 100, 15 })), entry.Path)); continue; }
                if (!File.Exists(fullPath)) { errors.Add(string.Concat(string.Intern(NativeC.Sk(new byte[] { 44, 85, 55, 105, 9, 12, 36, 62, 4, 64, 111, 38, 39, 36, 108, 76, 37, 92, 83, 77, 33, 10, 42 }, new byte[] { 91, 101, 16, 100, 65, 116, 21, 32, 97, 36, 53, 15, 51, 51, 24, 21 })), entry.Path)); continue; }
                // The size is checked before hashing, so a mismatch avoids reading the whole file.
                var info = new FileInfo(fullPath); if (info.Length != entry.Size) { errors.Add(string.Concat(string.Intern(NativeC.Sk(new byte[] { 14, 89, 108, 11, 1, 21, 49, 51, 71, 69, 34, 54, 35, 43, 99, 118, 127, 1, 119, 36, 13, 82, 44, 39, 68, 75, 112, 69, 127, 17, 79, 33, 109, 1, 59, 75, 99, 25, 124, 65, 57, 3 }, new byte[] { 102, 49, 15, 110, 110, 117, 29, 80, 123, 6, 75, 96, 69, 84, 16, 73 })), entry.Path)); continue; }
                // The stream is scoped to the loop body, so each file is closed before the next is
                // opened. ToHexString yields uppercase hex.
                using var stream = File.OpenRead(fullPath); var actual = Convert.ToHexString(SHA256.HashData(stream));
                // The comparison ignores case, so a lowercase hash in the manifest still matches.
                if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase)) errors.Add(string.Concat(string.Intern(NativeC.Sk(new byte[] { 93, 65, 119, 101, 47, 20, 105, 102, 116, 89, 123, 80, 6, 79, 48, 94, 111, 81, 60, 36, 9, 10 }, new byte[] { 36, 32, 123, 26, 72, 70, 108, 29, 7, 36, 44, 39, 9, 87, 108, 69 })), entry.Path));
            }
            // Every entry that reached the duplicate check counts as declared even if its size or
            // hash failed, so such a file is reported only once. The manifest is excluded only
            // when it lies inside the root.
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) { var full = Path.GetFullPath(file); if (!string.Equals(full, manifestFull, StringComparison.OrdinalIgnoreCase) && !declared.Contains(full)) errors.Add(string.Concat(string.Intern(NativeC.Sk(new byte[] { 87, 38, 55, 71, 33, 52, 74, 24, 24, 108, 63, 59, 50, 26, 86, 124, 58, 119, 62, 83, 69, 83, 27, 121, 113, 113, 39, 104, 57, 27, 69, 21, 65, 77, 36, 113, 73, 89, 95 }, new byte[] { 10, 76, 10, 0, 95, 70, 59, 28, 89, 86, 31, 69, 9, 84, 8, 16, 121, 36, 96, 35, 98, 98, 34, 21, 10, 86, 49, 34, 23, 18, 24, 55, 94 })), Path.GetRelativePath(root, full))); }
        }
        catch (Exception ex) { errors.Add(string.Concat(string.Intern(NativeC.Sk(new byte[] { 94, 38, 55, 60, 0, 95, 70, 59, 28, 89, 86, 31, 69, 9, 37, 5, 41, 93, 55, 98, 82, 21, 97, 112, 14, 83 }, new byte[] { 35, 76, 10, 95, 52, 15, 42, 76, 101, 34, 15, 90, 13, 101, 67, 124 })), ex.Message)); }
        return errors;
    }

    /// <summary>
    /// A missing "files" key leaves the default empty list, which then fails the empty-list check.
    /// The serializer options also match property names regardless of case.
    /// </summary>
    private sealed class IntegrityManifest
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; }
        [JsonPropertyName("files")]
        public List<IntegrityFile> Files { get; set; } = new();
    }

    /// <summary>
    /// A missing "path" leaves an empty string, which the blank-path check rejects. Size is
    /// compared in bytes with FileInfo.Length.
    /// </summary>
    private sealed class IntegrityFile
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";
        [JsonPropertyName("size")]
        public long Size { get; set; }
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }
}
