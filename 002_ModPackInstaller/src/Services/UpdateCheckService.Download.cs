/*
 * Fetches an installer update archive named by an update manifest into a uniquely named file under
 * a staging directory, either by copying a local file or by streaming it over HTTPS. Manifest
 * fields are checked before any file work. The copy is capped at the declared size, and progress
 * is reported per chunk. The finished file must match the manifest's exact size and SHA-256 before
 * its path is returned. On any exception the partial file is deleted and the exception is
 * rethrown, so a returned path always points at a verified archive.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ModPackInstaller.Services;

public static partial class UpdateCheckService
{
    public static async Task<string> DownloadUpdatePackage(
        UpdateManifest? manifest,
        string destinationDirectory,
        IProgress<(long bytesReceived, long? totalBytes)>? progress = null,
        CancellationToken cancellationToken = default,
        HttpClient? httpClient = null)
    {
        if (manifest is null)
            throw new ArgumentNullException(nameof(manifest));
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            throw new InvalidOperationException("Update manifest did not include a download URL.");
        if (string.IsNullOrWhiteSpace(manifest.Sha256) || !Sha256Regex.IsMatch(manifest.Sha256.Trim()))
            throw new InvalidDataException("Update manifest did not include a valid SHA-256 for the ModPackInstaller package.");
        // Past this check SizeBytes is known positive, so maxBytes becomes the smaller of it and
        // the cap, and the final length comparison always runs.
        if (manifest.SizeBytes <= 0L || manifest.SizeBytes > MaxPackageArchiveBytes)
            throw new InvalidDataException("Update manifest package size is missing or outside the allowed installer update range.");

        var sourceUrl = manifest.DownloadUrl.Trim();
        var stagingRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ModPackInstaller.Staging", "updates"));
        // An empty or whitespace destination falls back to the staging folder under the system
        // temp directory.
        var root = string.IsNullOrWhiteSpace(destinationDirectory)
            ? stagingRoot
            : Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(root);

        const string archiveExtension = ".zip";
        // This default name is kept when the source yields no name ending in .zip.
        var fileName = "update" + archiveExtension;
        var isLocalSource = IsLocalDownloadPath(sourceUrl);
        if (isLocalSource)
        {
            // A local source keeps its own name only if it ends in .zip in any case, so "Mod.ZIP"
            // is kept while "pack.tar" leaves "update.zip".
            var fromPath = Path.GetFileName(sourceUrl);
            if (!string.IsNullOrWhiteSpace(fromPath) && fromPath.EndsWith(archiveExtension, StringComparison.OrdinalIgnoreCase))
                fileName = fromPath;
        }
        else if (Uri.TryCreate(sourceUrl, UriKind.Absolute, out var downloadUri))
        {
            // Any other absolute scheme, such as http or file, is refused before a request is
            // made.
            if (!string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Installer updates must be downloaded over HTTPS.");

            // LocalPath excludes the query, so ".../v2/pack.zip?sig=x" yields "pack.zip".
            var fromUri = Path.GetFileName(downloadUri.LocalPath);
            if (!string.IsNullOrWhiteSpace(fromUri) && fromUri.EndsWith(archiveExtension, StringComparison.OrdinalIgnoreCase))
                fileName = fromUri;
        }
        else
        {
            throw new InvalidOperationException("Update download location is neither a local path nor an absolute URL.");
        }

        // Each character outside letters, digits, dot, underscore and hyphen becomes an
        // underscore, which also removes path separators; "my pack (1).zip" becomes
        // "my_pack__1_.zip".
        var safeFileName = Regex.Replace(fileName, @"[^A-Za-z0-9._-]", "_");
        if (!safeFileName.EndsWith(archiveExtension, StringComparison.OrdinalIgnoreCase))
            safeFileName = safeFileName + archiveExtension;

        // The 32-hex-digit GUID prefix gives every call its own file, so repeated or concurrent
        // downloads cannot overwrite each other.
        var temporaryPath = Path.GetFullPath(Path.Combine(root, $"{Guid.NewGuid():N}_{safeFileName}"));
        // The path is compared only after full normalisation, so it must still sit inside the
        // chosen root.
        if (!temporaryPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Update file path was outside the staging root.");

        var maxBytes = manifest.SizeBytes > 0 ? Math.Min(manifest.SizeBytes, MaxPackageArchiveBytes) : MaxPackageArchiveBytes;
        var client = httpClient ?? SharedHttpClient;

        try
        {
            if (isLocalSource)
            {
                await using var source = File.OpenRead(sourceUrl);
                await using var destination = File.Create(temporaryPath);

                var totalBytes = source.Length;
                var buffer = new byte[128 * 1024];
                long copiedBytes = 0L;
                int bytesRead;
                // The running total is checked before each write, so an oversized source throws
                // before the chunk that crosses the limit reaches disk.
                while ((bytesRead = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    copiedBytes += bytesRead;
                    if (copiedBytes > maxBytes)
                        throw new InvalidDataException("Downloaded installer update exceeds the allowed size.");

                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                    progress?.Report((copiedBytes, totalBytes));
                }
            }
            else
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed in
                // chunks instead of buffered whole; non-success status codes throw.
                using var response = await client.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength
                                 ?? (manifest.SizeBytes > 0 ? (long?)manifest.SizeBytes : null);
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var destination = File.Create(temporaryPath);

                var buffer = new byte[128 * 1024];
                long copiedBytes = 0L;
                while (true)
                {
                    // A fresh linked source per chunk makes the 30-second limit apply to each read
                    // and write rather than the whole transfer, while caller cancellation still
                    // flows through the link.
                    using var linkedTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    linkedTimeout.CancelAfter(TimeSpan.FromSeconds(30));

                    var bytesRead = await source.ReadAsync(buffer.AsMemory(), linkedTimeout.Token)
                        .ConfigureAwait(false);
                    if (bytesRead <= 0)
                        break;

                    copiedBytes += bytesRead;
                    if (copiedBytes > maxBytes)
                        throw new InvalidDataException("Downloaded installer update exceeds the allowed size.");

                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), linkedTimeout.Token).ConfigureAwait(false);
                    progress?.Report((copiedBytes, totalBytes));
                }
            }

            // The write streams were disposed when their blocks ended, so this length covers every
            // written byte.
            var downloaded = new FileInfo(temporaryPath);
            if (manifest.SizeBytes > 0 && downloaded.Length != manifest.SizeBytes)
            {
                throw new InvalidDataException(
                    $"Downloaded update size mismatch: got {downloaded.Length}, expected {manifest.SizeBytes}.");
            }

            string digest;
            // The file on disk is hashed rather than the streamed bytes, so the check covers
            // exactly what is returned.
            await using (var verificationStream = File.OpenRead(temporaryPath))
            {
                var hash = await SHA256.HashDataAsync(verificationStream, cancellationToken).ConfigureAwait(false);
                // ToHexString yields uppercase hex, and the comparison ignores case, so lowercase
                // manifest hashes still match.
                digest = Convert.ToHexString(hash);
            }

            if (!string.Equals(digest, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Downloaded update hash mismatch. expected={manifest.Sha256.Trim()[..12]}..., actual={digest[..12]}...");
            }

            // This final report sets received equal to total, so listeners see completion even
            // when the header total differed.
            progress?.Report((downloaded.Length, downloaded.Length));
            return temporaryPath;
        }
        catch
        {
            try
            {
                // This cleanup also runs on cancellation, timeouts and size or hash mismatches.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch
            {
                // ignore cleanup failures
            }

            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }
}
