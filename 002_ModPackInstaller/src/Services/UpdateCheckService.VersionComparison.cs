/*
 * Decides whether a remote release is newer than the installed one, and adds a client-family check
 * to the update check. IsRemoteNewer compares game versions first. On a tie or an unusable version
 * it falls back to build identifiers split by ParseBuildId into a version and an optional
 * revision. It then tries plain version parsing of the build strings. NormalizeVersion drops the
 * fourth component, so revision-level differences never decide a comparison.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services;

public static partial class UpdateCheckService
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsRemoteNewer(string? currentGameVersion, string? currentBuildId, string? remoteGameVersion, string? remoteBuildId)
    {
        bool parsedCurrentGameVersion = Version.TryParse(currentGameVersion?.Trim(), out Version? currentGameVer);
        bool parsedRemoteGameVersion = Version.TryParse(remoteGameVersion?.Trim(), out Version? remoteGameVer);

        // Both game versions must parse for this branch. Equal normalized versions fall through to
        // the build checks: "1.2" and "1.2.0" both become 1.2.0.
        if (parsedCurrentGameVersion && parsedRemoteGameVersion && currentGameVer != null && remoteGameVer != null)
        {
            Version currentNormalized = NormalizeVersion(currentGameVer);
            Version remoteNormalized = NormalizeVersion(remoteGameVer);

            int comparison = remoteNormalized.CompareTo(currentNormalized);
            if (comparison > 0)
            {
                return true;
            }

            if (comparison < 0)
            {
                return false;
            }
        }
        else if (!parsedCurrentGameVersion && parsedRemoteGameVersion)
        {
            // A parseable remote game version beats an unparseable current one. If only the remote
            // fails to parse, the build identifiers decide.
            return true;
        }

        (Version? currentVersionCode, int currentRevisionCode) = ParseBuildId(currentBuildId);
        (Version? remoteVersionCode, int remoteRevisionCode) = ParseBuildId(remoteBuildId);

        // Null means the build identifier was absent or did not match, so it takes part in no
        // comparison.
        if (remoteVersionCode != null && currentVersionCode != null)
        {
            // Version's operators compare by value, so identical codes from different instances
            // count as equal here.
            if (remoteVersionCode != currentVersionCode)
            {
                return remoteVersionCode > currentVersionCode;
            }

            // A revision of 0 means none was captured, so revisions are compared only when both
            // are positive.
            if (remoteRevisionCode > 0 && currentRevisionCode > 0 && remoteRevisionCode != currentRevisionCode)
            {
                return remoteRevisionCode > currentRevisionCode;
            }
            else if (remoteRevisionCode > 0 && currentRevisionCode == 0)
            {
                // A revision on the remote build with none locally counts as newer. The opposite
                // case falls through.
                return true;
            }
        }
        else if (remoteVersionCode != null && currentVersionCode == null)
        {
            return true;
        }

        // Last resort, also reached when the parsed codes tie. A leading v is stripped, so "v1.4"
        // against "1.3.9" gives 1.4.0 > 1.3.9, which is newer.
        if (!string.IsNullOrWhiteSpace(remoteBuildId) && !string.IsNullOrWhiteSpace(currentBuildId))
        {
            string parseRemote = remoteBuildId.Trim().TrimStart('v', 'V');
            if (Version.TryParse(parseRemote, out Version? vRemote))
            {
                string parseCurr = currentBuildId.Trim().TrimStart('v', 'V');
                if (Version.TryParse(parseCurr, out Version? vCur))
                {
                    return NormalizeVersion(vRemote) > NormalizeVersion(vCur);
                }
            }
        }

        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Version NormalizeVersion(Version version)
    {
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (Version? versionCode, int revisionCode) ParseBuildId(string? buildId)
    {
        // Blank or unmatched identifiers yield (null, 0), which IsRemoteNewer treats as absent.
        if (string.IsNullOrWhiteSpace(buildId))
        {
            return (null, 0);
        }

        Match match = BuildIdPattern.Match(buildId);
        if (!match.Success)
        {
            return (null, 0);
        }

        // The match can succeed while the ver group still fails to parse, giving a null version
        // code.
        Version? versionCode = Version.TryParse(match.Groups["ver"].Value, out Version? versionCodeVal) ? versionCodeVal : null;
        int revisionCodeVal = 0;

        // A revision too large for int leaves the value at 0, the same as having no revision.
        if (match.Groups["rev"].Success && int.TryParse(match.Groups["rev"].Value, out int revVal))
        {
            revisionCodeVal = revVal;
        }

        return (versionCode, revisionCodeVal);
    }

    static UpdateCheckService()
    {
        // Unlike the anchored BuildIdPattern, this pattern matches inside longer text.
        UnanchoredBuildIdPattern = new Regex(@"(?<ver>\d+(?:\.\d+)+)(?:(?:\+|-|_)?(?:rev-?|r)(?<rev>\d+))?", RegexOptions.IgnoreCase);
    }

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(
        string? version,
        string? build,
        string endpoint,
        TimeSpan timeout,
        HttpClient? http,
        CancellationToken ct,
        string? clientFamily)
    {
        UpdateCheckResult result = await CheckForUpdatesAsync(version, build, endpoint, timeout, http, ct);

        if (result.Manifest != null)
        {
            string? remoteClientInfo = result.Manifest.Client;
            // The comparison is ordinal and case-sensitive. Two nulls count as equal, and a result
            // without a manifest is returned unchanged.
            if (!string.Equals(remoteClientInfo, clientFamily, StringComparison.Ordinal))
            {
                // On a mismatch the manifest is dropped and the state becomes Unknown, with
                // ErrorDetail recording the reason.
                return result with
                {
                    State = UpdateCheckState.Unknown,
                    Manifest = null,
                    ErrorDetail = "ClientInfoMismatch"
                };
            }
        }

        return result;
    }
}
