/*
 * Unpacks package.zip from the executable's folder into an app folder, then runs the installer
 * inside it, waits for it and returns its exit code. PackageMaterializer reads index.json from the
 * archive and checks every listed path, size and SHA-256. An existing folder is reused only when
 * its files match the index exactly. Otherwise the files are extracted into a fresh pending
 * folder, which is verified and then moved into place, all under a named mutex derived from the
 * target path. Program recovers from a stale folder by deleting it and retrying, or by extracting
 * to a uniquely named sibling folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string text, string caption, uint type);

    /// <summary>
    /// Returns the folder that ends up holding a verified copy of the package. Only the exact
    /// "Package cache is incomplete" error, raised when app exists but does not match the index,
    /// triggers recovery; any other failure propagates to Main.
    /// </summary>
    private static string MaterializeWithSelfHeal(string archive, string baseDir)
    {
        string root = Path.Combine(baseDir, "app");
        try
        {
            PackageMaterializer.Materialize(archive, root);
            return root;
        }
        catch (IOException error) when (
            error.Message == "Package cache is incomplete" &&
            Directory.Exists(root))
        {
            try
            {
                // Removing the mismatched folder lets Materialize take its fresh-extraction path
                // instead of throwing the same error again.
                Directory.Delete(root, true);
                PackageMaterializer.Materialize(archive, root);
                return root;
            }
            catch
            {
                // If deletion or the retry fails, for example because a file in app is locked,
                // extraction goes to a new folder named with the first 8 hex digits of a GUID,
                // such as app-clean-1a2b3c4d.
                string replacement = Path.Combine(
                    baseDir,
                    "app-clean-" + Guid.NewGuid().ToString("N")[..8]);
                PackageMaterializer.Materialize(archive, replacement);
                return replacement;
            }
        }
    }

    [STAThread]
    private static int Main()
    {
        try
        {
            string baseDir = AppContext.BaseDirectory;
            string root = MaterializeWithSelfHeal(
                Path.Combine(baseDir, "package.zip"),
                baseDir);
            var startInfo = new ProcessStartInfo(
                Path.Combine(root, "ModPackInstaller.exe"))
            {
                WorkingDirectory = root,
                UseShellExecute = false
            };
            // These .NET runtime location and bundle-extraction variables are removed from the
            // child's environment so that values inherited by this process do not reach the
            // installer.
            startInfo.Environment.Remove("DOTNET_ROOT");
            startInfo.Environment.Remove("DOTNET_ROOT_X64");
            startInfo.Environment.Remove("DOTNET_ROOT(x86)");
            startInfo.Environment.Remove("DOTNET_MULTILEVEL_LOOKUP");
            startInfo.Environment.Remove("DOTNET_BUNDLE_EXTRACT_BASE_DIR");
            // Process.Start can return null when no new process is started; that case becomes an
            // exception so it reaches the error dialog.
            using var process = Process.Start(startInfo) ??
                throw new IOException("Start failed");
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception error)
        {
            string n = Environment.NewLine;
            // Any failure, including extraction errors, is shown in a modal dialog with the
            // exception type and message appended. The 0x10 flag selects the error icon, and the
            // launcher then exits with 1.
            MessageBox(
                IntPtr.Zero,
                "Не удалось открыть установщик GALNONIA. Проверьте свободное место " +
                    "на системном диске (TEMP) и повторно скачайте полный файл установщика." +
                    n + n + "Код: " + error.GetType().Name + ": " + error.Message,
                "GALNONIA",
                0x10);
            return 1;
        }
    }
}

internal static class PackageMaterializer
{
    /// <summary>
    /// One index.json record: a relative path inside the package, the expected byte length, and the
    /// hex SHA-256 of the content, which also names its blob in the archive.
    /// </summary>
    internal sealed class Entry
    {
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Paths must use forward slashes only, with no colon and no empty, "." or ".." segment. So
    /// "a/b.txt" passes, while "a//b", "../x" and "C:x" are rejected.
    /// </summary>
    internal static string Destination(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || relative.Contains('\\') ||
            relative.Contains(':') || relative.Split('/').Any(part =>
                part.Length == 0 || part == "." || part == ".."))
        {
            throw new InvalidDataException("Invalid package path");
        }
        string fullRoot = Path.GetFullPath(root);
        string prefix = fullRoot + Path.DirectorySeparatorChar;
        // After normalization, the combined path must still begin with root plus a separator,
        // compared without regard to case.
        string candidate = Path.GetFullPath(Path.Combine(root, relative));
        if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Path escaped package");
        }
        return candidate;
    }

    /// <summary>
    /// The length and reparse-point checks run before hashing, so the hash is computed only for a
    /// real file of the right size, and it is compared in any letter case.
    /// </summary>
    private static bool Matches(string path, Entry entry)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != entry.Size ||
            file.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return false;
        }
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Because index paths are distinct ignoring case, an equal file count together with every
    /// entry matching means no extra or missing files. Any reparse-point directory makes the tree
    /// count as incomplete.
    /// </summary>
    private static bool Complete(string root, Entry[] entries)
    {
        if (!Directory.Exists(root) ||
            File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint))
        {
            return false;
        }
        foreach (string directory in Directory.EnumerateDirectories(
            root,
            "*",
            SearchOption.AllDirectories))
        {
            if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }
        }
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Count() == entries.Length &&
            entries.All(entry => Matches(Destination(root, entry.Path), entry));
    }

    internal static void Materialize(string archive, string root)
    {
        // The lock name hashes the normalized path, so different spellings of the same folder
        // share one mutex; the Local prefix scopes it to the current session.
        root = Path.GetFullPath(root);
        string lockName = "Local\\GALNONIA-Setup-" +
            Convert.ToHexString(SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(root)));
        using var mutex = new Mutex(false, lockName);
        bool owned = false;
        try
        {
            try
            {
                // Waits up to two minutes for another extraction of the same folder; a mutex
                // abandoned by a crashed holder still grants ownership.
                owned = mutex.WaitOne(TimeSpan.FromMinutes(2));
            }
            catch (AbandonedMutexException)
            {
                owned = true;
            }
            if (!owned)
            {
                throw new IOException("Extraction already running");
            }

            using var zip = ZipFile.OpenRead(archive);
            ZipArchiveEntry indexItem = zip.GetEntry("index.json") ??
                throw new InvalidDataException("Missing index");
            // The index's uncompressed length is capped at 2 MiB before parsing.
            if (indexItem.Length > 2097152)
            {
                throw new InvalidDataException("Index too large");
            }
            using var indexStream = indexItem.Open();
            Entry[] entries = JsonSerializer.Deserialize<Entry[]>(indexStream) ??
                throw new InvalidDataException("Invalid index");
            // The index must have 1 to 5000 entries, a total size of at most 2 GiB, no negative
            // sizes, 64-hex-digit hashes, and no two paths equal ignoring case.
            if (entries.Length < 1 || entries.Length > 5000 ||
                entries.Sum(entry => entry.Size) > 2147483648L ||
                entries.Any(entry => entry.Size < 0 || entry.Sha256.Length != 64 ||
                    entry.Sha256.Any(character => !Uri.IsHexDigit(character))) ||
                entries.Select(entry => entry.Path)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                entries.Length)
            {
                throw new InvalidDataException("Invalid package entries");
            }
            // Every path is validated before anything on disk is touched.
            foreach (Entry entry in entries)
            {
                Destination(root, entry.Path);
            }
            if (Complete(root, entries))
            {
                return;
            }
            // An existing folder that does not match is never overwritten here; the caller decides
            // whether to delete it.
            if (Directory.Exists(root))
            {
                throw new IOException("Package cache is incomplete");
            }

            // Extraction goes to a sibling folder with a random suffix, so root appears only
            // through the final move, after full verification.
            string pending = root + ".pending-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(pending);
            try
            {
                var byHash = new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (Entry entry in entries)
                {
                    string target = Destination(pending, entry.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Entries with the same hash are copied from the first extracted file rather
                    // than read from the archive again.
                    if (byHash.TryGetValue(entry.Sha256, out string? source))
                    {
                        File.Copy(source, target);
                        continue;
                    }
                    ZipArchiveEntry item = zip.GetEntry("blobs/" + entry.Sha256) ??
                        throw new InvalidDataException("Missing file");
                    // The blob's uncompressed length must equal the index size, and CreateNew
                    // fails if the target already exists.
                    if (item.Length != entry.Size)
                    {
                        throw new InvalidDataException("Size mismatch");
                    }
                    using (var input = item.Open())
                    using (var output = new FileStream(
                        target,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        input.CopyTo(output);
                    }
                    if (!Matches(target, entry))
                    {
                        throw new InvalidDataException("Hash mismatch");
                    }
                    byHash.Add(entry.Sha256, target);
                }
                if (!Complete(pending, entries))
                {
                    throw new InvalidDataException("Incomplete extraction");
                }
                Directory.Move(pending, root);
            }
            finally
            {
                // After a successful move the pending path no longer exists, so only leftovers
                // from a failure are deleted.
                if (Directory.Exists(pending))
                {
                    Directory.Delete(pending, true);
                }
            }
        }
        finally
        {
            // The mutex is released only when it was acquired, including the abandoned case.
            if (owned)
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
