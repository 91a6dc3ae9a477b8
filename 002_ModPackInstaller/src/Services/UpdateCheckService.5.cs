using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ModPackInstaller.Services;

/// <summary>
/// Lightweight "is there an update?" probe against the Gitea repo. A fetch is only attempted
/// when the bot user's api token is configured; without the token every call no-ops.
/// </summary>
public static partial class UpdateCheckService {
    /// <summary>
    /// Returns the newest release tag (e.g. "v2.3.5") from the lightweight packlist manifest
    /// on the main branch, fetched through the raw-file endpoint with the bot user's api token
    /// (Authorization: token). Returns null on any failure.
    /// </summary>
    public static async Task<string?> GetLatestReleaseTagAsync() {
        if (string.IsNullOrEmpty(GiteaConfig.BotToken)) return null; // token required

        // Fetch the small packlist manifest and read .latestTag instead of listing releases.
        string url = $"{GiteaConfig.ServerUrl}/{GiteaConfig.Owner}/{GiteaConfig.Repo}/raw/branch/main/{GiteaConfig.PacklistPath}";
        try {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", "token " + GiteaConfig.BotToken);
            using var response = await ApiHttpClient.Shared.SendAsync(req);
            // A non-success status throws here and lands in the catch, so error pages are never
            // parsed as JSON.
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            return doc.RootElement.TryGetProperty("latestTag", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
        } catch {
            // Every failure (network, non-success status, bad JSON) is reported as null, and
            // IsNewerThanCurrent treats null as "no update".
            return null;
        }
    }

    /// <summary>
    /// True only when `latestTag` is strictly greater than the running build's Version
    /// (e.g. v2.3.6 → 2.3.6). Anything unparseable → false.
    /// </summary>
    public static bool IsNewerThanCurrent(string? latestTag) {
        if (string.IsNullOrEmpty(latestTag)) return false;
        // Strips any run of leading 'v' or 'V', e.g. "v2.3.6" → "2.3.6", so Version.TryParse sees
        // only digits and dots.
        string trimmed = latestTag.TrimStart('v', 'V');
        if (!Version.TryParse(trimmed, out Version? latest)) return false;
        Version? current = typeof(UpdateCheckService).Assembly.GetName().Version;
        if (current == null) return false;
        // Compare major.minor.build (ignore the 4th revision number).
        return latest.CompareTo(new Version(current.Major, current.Minor, Math.Max(current.Build, 0))) > 0;
    }
}
