#nullable enable

using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ModPackInstaller.Services;

/// <summary>
/// Определяет источник <c>manifest.json</c> (переменная окружения <c>GALNONIA_UPDATE_MANIFEST_URL</c>, поле
/// <c>UpdateManifestUrl</c> пакета, секция <c>[update]</c> в <c>mods.ini</c> или URL по умолчанию) и проверяет наличие обновлений.
/// </summary>
public static partial class UpdateCheckService
{
    /// <summary>
    /// URL манифеста обновлений по умолчанию.
    /// </summary>
    public const string DefaultManifestUrl = "https://updates.example/api/setup/manifest.json";

    /// <summary>
    /// Переменная окружения, переопределяющая URL или путь к манифесту.
    /// </summary>
    public const string EnvManifestOverride = "GALNONIA_UPDATE_MANIFEST_URL";

    /// <summary>
    /// One client for the whole process, so every check reuses the same handler and its connections
    /// instead of opening new ones per call.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            // This 15-second limit applies to every request; the 6000 ms passed per check in
            // CheckForUpdatesAsync is a separate, shorter bound.
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = 524_288,
        };
        client.DefaultRequestHeaders.UserAgent.TryParseAdd("ModPackInstaller-UpdateCheck/1.0");
        return client;
    }
    private static readonly Regex RevisionPattern = CreateRevisionPattern();

    private static readonly Regex BuildIdPattern = CreateBuildIdPattern();
    /// <summary>
    /// Локальный путь к JSON: существующий файл (без UNC).
    /// </summary>
    private static bool IsLocalManifestFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var trimmed = path.Trim();
        // UNC shares in both slash forms are refused before Uri parsing, so a network path never
        // counts as a local manifest file.
        if (trimmed.StartsWith("\\\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal))
            return false;

        // A relative path is not an absolute URI, so it is checked against the current working
        // directory.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return File.Exists(trimmed);

        // An http or https address parses as absolute but is not a file URI, so it falls through
        // to false.
        if (uri.IsFile && !uri.IsUnc)
            return File.Exists(trimmed);

        return false;
    }

    /// <summary>
    /// Приоритет источника URL/пути к манифесту: env override →
    /// <c>package.UpdateManifestUrl</c> → <c>mods.ini</c> секция <c>[update]</c>
    /// (<c>manifest_url</c>) → <see cref="DefaultManifestUrl"/>.
    /// </summary>
    public static string ResolveManifestEndpoint(PackageMetadata? package, string? modsIniPath = null)
    {
        // A variable holding only whitespace is ignored, so the lookup continues with the package
        // value.
        var fromEnvironment = Environment.GetEnvironmentVariable(EnvManifestOverride)?.Trim();
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            return fromEnvironment;

        if (!string.IsNullOrWhiteSpace(package?.UpdateManifestUrl))
            return package!.UpdateManifestUrl!.Trim();

        if (!string.IsNullOrWhiteSpace(modsIniPath) && File.Exists(modsIniPath))
        {
            // A malformed or unreadable mods.ini falls back to the default address instead of
            // throwing.
            try
            {
                var ini = IniParser.Parse(modsIniPath);
                if (ini.GetSection("update") is { } section)
                {
                    if (section.TryGetValue("manifest_url", out var manifestUrl) && !string.IsNullOrWhiteSpace(manifestUrl))
                        return manifestUrl.Trim();
                }
            }
            catch
            {
                // Лучше упасть до default, чем сломать UI.
            }
        }

        return DefaultManifestUrl;
    }

    /// <summary>
    /// A null build id or game version becomes empty text, so "abc" with a null version gives "abc
    /// ()".
    /// </summary>
    public static string FormatBuildLabel(string? buildId, string gameVersion) =>
        string.Concat(buildId ?? "", " (", gameVersion ?? "", ")");

    /// <summary>
    /// Выжимает короткий build-токен из BuildId для подписи в UI.
    /// Если BuildId содержит ревизию, возвращается <c>v</c> + ревизия; иначе — очищенный префикс до первого <c>_</c>.
    /// </summary>
    public static string ExtractShortBuildToken(string? buildId)
    {
        if (string.IsNullOrWhiteSpace(buildId))
            return "";

        // The revision pattern is tried on the untrimmed input; a match wins over the prefix rule.
        var match = RevisionPattern.Match(buildId);
        if (match.Success)
            return string.Concat("v", match.Groups["rev"].Value);

        var trimmed = buildId.Trim();
        var separatorIndex = trimmed.IndexOf('_');
        // A leading underscore gives index 0, so the whole string is kept instead of an empty
        // head.
        var head = separatorIndex > 0 ? trimmed.Substring(0, separatorIndex) : trimmed;
        // Every character outside ASCII letters and digits becomes '_', so "a.b c" gives "a_b_c".
        var sanitized = Regex.Replace(head, @"[^A-Za-z0-9]", "_");

        char[] trimChars =
        {
            '_',
            '-',
        };

        var token = sanitized.Trim(trimChars);
        if (string.IsNullOrWhiteSpace(token))
            return "";

        // Tokens are capped at 16 characters; "abcdefghijklmnopqrs" gives "abcdefghijklmnop".
        if (token.Length <= 16)
            return token;

        return token.Substring(0, 16);
    }

    /// <summary>
    /// Выполняет HTTP-запрос к эндпоинту обновлений и возвращает <see cref="UpdateCheckResult"/>.
    /// </summary>
    public static Task<UpdateCheckResult> CheckForUpdatesAsync(
        PackageMetadata package,
        string? modsIniPath = null,
        CancellationToken cancellationToken = default)
    {
        // The endpoint is resolved again on every call, so a change to the environment variable or
        // mods.ini applies to the next check.
        var endpoint = ResolveManifestEndpoint(package, modsIniPath);
        return CheckManifestAsync(
            package.Client,
            package.GameVersion,
            package.BuildId,
            endpoint,
            TimeSpan.FromMilliseconds(6000),
            SharedHttpClient,
            cancellationToken);
    }
}
