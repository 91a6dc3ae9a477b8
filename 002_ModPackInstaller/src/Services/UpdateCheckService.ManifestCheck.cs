using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ModPackInstaller.Services;

public static partial class UpdateCheckService
{
    /// <summary>Upper bound for a downloaded update package.</summary>
    public const long MaxPackageArchiveBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Exactly 64 hex digits in either case, with the whole string anchored.
    /// </summary>
    private static readonly Regex Sha256Regex = new(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    private static readonly Regex UnanchoredBuildIdPattern;

    /// <summary>
    /// Accepts an optional v, build- or dev- prefix, then a version with at least one dot, then an
    /// optional revision. Example: "v1.2.3_rev-45" gives ver 1.2.3 and rev 45. "7" fails because it
    /// has no dot.
    /// </summary>
    private static Regex CreateBuildIdPattern() =>
        new(@"^(?:v|build-|dev-)?(?<ver>\d+(?:\.\d+)+)(?:(?:\+|-|_)?(?:rev-?|r)(?<rev>\d+))?$", RegexOptions.IgnoreCase);

    /// <summary>Like the build-id pattern, unanchored, and the revision is required.</summary>
    private static Regex CreateRevisionPattern() =>
        new(@"(?<ver>\d+(?:\.\d+)+)(?:\+|-|_)?(?:rev-?|r)(?<rev>\d+)", RegexOptions.IgnoreCase);

    /// <summary>An https URL, or a local file the download copies.</summary>
    private static bool IsAllowedDownloadUrl(string url) =>
        IsLocalDownloadPath(url)
        || (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// A download URL counts as local by the same rule as a manifest endpoint.
    /// </summary>
    private static bool IsLocalDownloadPath(string path) => IsLocalManifestFile(path);

    /// <summary>
    /// The same check with client as the extra last argument.
    /// </summary>
    public static Task<UpdateCheckResult> CheckManifestAsync(
        string client,
        string gameVersion,
        string buildId,
        string endpoint,
        TimeSpan timeout,
        HttpClient http,
        CancellationToken cancellationToken) =>
        CheckForUpdatesAsync(gameVersion, buildId, endpoint, timeout, http, cancellationToken, client);

    /// <summary>
    /// Reads the manifest from a local file or over HTTP(S), parses it and compares it with the
    /// current build. Any failure gives <see cref="UpdateCheckState.OfflineOrUnavailable"/> with the
    /// error; only the caller's cancellation is rethrown.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(
        string? version,
        string? build,
        string endpoint,
        TimeSpan? timeout,
        HttpClient? http,
        CancellationToken ct)
    {
        // Computed before the try, so failure results still carry the current label. A null
        // version becomes "".
        var currentLabel = FormatBuildLabel(build, version ?? "");
        try
        {
            string json;
            if (IsLocalManifestFile(endpoint))
            {
                // The timeout does not apply to a local file; only ct does. Both branches trim the
                // endpoint.
                json = await File.ReadAllTextAsync(endpoint.Trim(), ct).ConfigureAwait(false);
            }
            else
            {
                // Linked so that either the caller's token or the timeout cancels. A null timeout
                // leaves only HttpClient.Timeout.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                if (timeout is { } limit)
                    timeoutCts.CancelAfter(limit);
                json = await (http ?? SharedHttpClient).GetStringAsync(endpoint.Trim(), timeoutCts.Token).ConfigureAwait(false);
            }

            if (!TryParseManifest(json, out var manifest, out var error))
                return new UpdateCheckResult(UpdateCheckState.OfflineOrUnavailable, "Сервер обновлений недоступен", currentLabel, currentLabel, null!, error, endpoint);

            var remoteLabel = FormatBuildLabel(manifest.LatestBuildId, manifest.LatestGameVersion);
            return IsRemoteNewer(version, build, manifest.LatestGameVersion, manifest.LatestBuildId)
                ? new UpdateCheckResult(UpdateCheckState.UpdateAvailable, "Доступно обновление", currentLabel, remoteLabel, manifest, null, endpoint)
                : new UpdateCheckResult(UpdateCheckState.UpToDate, "Установлена последняя версия", currentLabel, remoteLabel, manifest, null, endpoint);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(UpdateCheckState.OfflineOrUnavailable, "Сервер обновлений недоступен", currentLabel, currentLabel, null!, ex.Message, endpoint);
        }
    }
}
