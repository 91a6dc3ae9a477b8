/*
 * Holds one update-check outcome as an immutable record and derives display text from it: the
 * badge repeats StatusText, while the detail line prefers ErrorDetail and otherwise builds a
 * state-specific message from looked-up text and the version labels.
 */
using System.Runtime.CompilerServices;

namespace ModPackInstaller.Services;

public sealed record UpdateCheckResult(UpdateCheckState State, string StatusText, string CurrentVersionLabel, string RemoteVersionLabel, UpdateManifest Manifest, string? ErrorDetail = null, string EndpointUrl = UpdateCheckService.DefaultManifestUrl)
{
    public string StatusBadgeText => StatusText;
    public string StatusDetailText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Any non-blank ErrorDetail wins; null, empty or whitespace-only detail falls to the
            // switch, where each message prefix comes from StringValues and any unlisted state
            // uses the final branch.
            return string.IsNullOrWhiteSpace(ErrorDetail) ? State switch
            {
                UpdateCheckState.Checking => string.Intern(StringValues.Get("5d3a89e7b1a1", "id", ":ecce739f310e3b9f8d4e", "value")),
                UpdateCheckState.UpdateAvailable => $"{string.Intern(StringValues.Get("95a34a79753d", "id", ":abc8c6031e4790e51e6b", "value"))}{RemoteVersionLabel}{string.Intern(StringValues.Get("ef104c1d5900", "id", ":abb34216f9a9862fc594", "value"))}{CurrentVersionLabel}).",
                UpdateCheckState.UpToDate => string.Intern(StringValues.Get("63b42e6b82c1", "id", ":ed96ae22c9d8ec5d6de2", "value")) + CurrentVersionLabel + ").",
                _ => string.Intern(StringValues.Get("fba8d316695f", "id", ":e591473657b660fecb59", "value")) + CurrentVersionLabel + ").",
            } : ErrorDetail;
        }
    }
    public bool IsUpdateAvailable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Any other state, including Checking, gives false.
            return State == UpdateCheckState.UpdateAvailable;
        }
    }
    public string LatestLabel =>  RemoteVersionLabel;
}
