namespace ModPackInstaller.Services;

/// <summary>
/// A const is inlined into callers, so changing it requires recompiling them.
/// </summary>
public static class BuildArtifactPolicy
{
    // Release builds MUST fail fast when payload/assets are missing.
    public const bool AllowMissingReleaseArtifacts = false;
}
