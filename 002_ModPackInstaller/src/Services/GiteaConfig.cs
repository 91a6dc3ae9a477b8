using System.Net.Http;

namespace ModPackInstaller.Services;

/// <summary>
/// Where <see cref="UpdateCheckService.GetLatestReleaseTagAsync"/> reads the release tag. No bot
/// token ships with the installer, so that probe returns null without a request.
/// </summary>
internal static class GiteaConfig
{
    public static string BotToken => "";
    public static string ServerUrl => "";
    public static string Owner => "";
    public static string Repo => "";
    public static string PacklistPath => "";
}

internal static class ApiHttpClient
{
    public static readonly HttpClient Shared = new();
}
