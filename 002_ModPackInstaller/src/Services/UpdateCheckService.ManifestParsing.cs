/*
 * Turns update-manifest JSON text into an UpdateManifest and checks it, returning success and
 * putting the reason for any failure in the error out parameter. Parsing walks the root object's
 * properties once, copying each recognized field whose JSON type matches and ignoring everything
 * else. Validation then runs in a fixed order: schema, product name, target version, download URL,
 * then SHA-256. Each failed check sets manifest to null and returns false.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ModPackInstaller.Services
{
    public static partial class UpdateCheckService
    {
        /// <summary>
        /// Blank, malformed or rejected input gives false and a message instead of an exception; an
        /// exception raised while parsing is caught and its message appended to the error text.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool TryParseManifest(string json, out UpdateManifest manifest, out string error)
        {
            manifest = null;
            error = null;
            // Null, empty and whitespace-only input all fail here, before JsonDocument.Parse is
            // called.
            if (string.IsNullOrWhiteSpace(json)) { error = "Empty manifest"; return false; }
            try
            {
                // Comments are skipped and trailing commas allowed, so {"schemaVersion": 1, //
                // note\n} parses, while malformed JSON throws into the catch below. Every value is
                // read inside this block because elements of a disposed JsonDocument can no longer
                // be used.
                using (var doc = JsonDocument.Parse(json,
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
                {
                    var root = doc.RootElement;
                    // An array or scalar root such as [1] is rejected with its own message.
                    if (root.ValueKind != JsonValueKind.Object) { error = "Manifest root must be a JSON object"; return false; }

                    manifest = new UpdateManifest();
                    // Names match case-insensitively, so "SHA256" fills Sha256. An unknown name,
                    // or a known name with the wrong JSON type such as "sizeBytes": "10", falls
                    // through every branch and is ignored. When a name repeats, a scalar field
                    // keeps the last value that matched.
                    foreach (var property in root.EnumerateObject())
                    {
                        var name = property.Name;
                        var value = property.Value;
                        if (name.Equals("schemaVersion", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var schema))
                            manifest.SchemaVersion = schema;
                        else if (name.Equals("product", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.Product = value.GetString();
                        else if (name.Equals("client", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.Client = value.GetString() ?? "";
                        else if (name.Equals("latestGameVersion", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.LatestGameVersion = value.GetString() ?? "";
                        else if (name.Equals("latestBuildId", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.LatestBuildId = value.GetString() ?? "";
                        else if (name.Equals("minCompatibleBuildId", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.MinCompatibleBuildId = value.GetString() ?? "";
                        else if (name.Equals("publishedAtUtc", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.PublishedAtUtc = value.GetString() ?? "";
                        else if (name.Equals("isMandatory", StringComparison.OrdinalIgnoreCase)
                            && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False))
                            manifest.IsMandatory = value.GetBoolean();
                        else if (name.Equals("sizeBytes", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var size))
                            manifest.SizeBytes = size;
                        else if (name.Equals("sha256", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.Sha256 = value.GetString() ?? "";
                        else if (name.Equals("downloadUrl", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.DownloadUrl = value.GetString() ?? "";
                        else if (name.Equals("webUrl", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.WebUrl = value.GetString();
                        else if (name.Equals("pageUrl", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.PageUrl = value.GetString();
                        else if (name.Equals("botUrl", StringComparison.OrdinalIgnoreCase)
                            && value.ValueKind == JsonValueKind.String)
                            manifest.BotUrl = value.GetString();
                        else if (name.Equals("changelog", StringComparison.OrdinalIgnoreCase))
                        {
                            // A string changelog is split on CRLF or LF. For example,
                            // "a\r\n\r\nb\n" yields "a" and "b". Whitespace-only lines are
                            // dropped, but kept lines are not trimmed. Each changelog property
                            // appends, so repeated properties accumulate.
                            if (value.ValueKind == JsonValueKind.String)
                            {
                                var block = value.GetString();
                                if (!string.IsNullOrWhiteSpace(block))
                                {
                                    foreach (var line in block.Split(new[] { "\r\n", "\n" },
                                        StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        if (!string.IsNullOrWhiteSpace(line)) manifest.Changelog.Add(line);
                                    }
                                }
                            }
                            else if (value.ValueKind == JsonValueKind.Array)
                            {
                                // The array form keeps only string items, each trimmed, and skips
                                // blank ones. Numbers or objects in the array are ignored.
                                foreach (var item in value.EnumerateArray())
                                {
                                    if (item.ValueKind == JsonValueKind.String)
                                    {
                                        var text = item.GetString()?.Trim();
                                        if (!string.IsNullOrWhiteSpace(text)) manifest.Changelog.Add(text);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { error = "Could not read update manifest: " + ex.Message; return false; }

            if (manifest == null) { error = "Empty manifest"; return false; }
            // Only schema version 1 passes. If schemaVersion was absent or was not an Int32,
            // SchemaVersion keeps whatever value UpdateManifest starts with.
            if (manifest.SchemaVersion <= 0 || manifest.SchemaVersion > 1) { manifest = null; error = "Update manifest uses an unsupported schema"; return false; }
            // product must match the expected pack name when present
            if (!string.IsNullOrWhiteSpace(manifest.Product)
                && !string.Equals(manifest.Product, "NorthwindPack", StringComparison.Ordinal))
            {
                // The comparison is ordinal and case-sensitive, so any other casing of the fixed
                // pack name is rejected. A blank or missing product skips this check.
                manifest = null;
                error = "Update manifest is not for this mod pack";
                return false;
            }
            // must contain at least one of latestGameVersion or latestBuildId
            if (string.IsNullOrWhiteSpace(manifest.LatestGameVersion)
                && string.IsNullOrWhiteSpace(manifest.LatestBuildId))
            {
                // A manifest with only a build id, or only a game version, passes; it fails only
                // when both are blank.
                manifest = null;
                error = "Update manifest is missing its target version";
                return false;
            }
            // downloadUrl must be https when present
            if (!string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                // The trimmed value is used only for the check; DownloadUrl keeps the text the
                // JSON held.
                var url = manifest.DownloadUrl.Trim();
                // Either test is enough to pass. An absolute https URI passes even if
                // IsAllowedDownloadUrl rejects it, while a relative or http URL passes only when
                // IsAllowedDownloadUrl accepts it.
                if (!IsAllowedDownloadUrl(url)
                    && !(Uri.TryCreate(url, UriKind.Absolute, out var dl) && string.Equals(dl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                {
                    manifest = null;
                    error = "Mod-pack download URL must use https";
                    return false;
                }
            }
            // sha256 is validated and stored lowercase when present
            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                var hash = manifest.Sha256.Trim();
                // Surrounding whitespace is trimmed before Sha256Regex is applied.
                if (!Sha256Regex.IsMatch(hash))
                {
                    manifest = null;
                    error = "Update manifest has an invalid SHA-256";
                    return false;
                }
                // The stored hash is normalized, so an uppercase value in the JSON is kept
                // lowercase and without surrounding whitespace.
                manifest.Sha256 = hash.ToLowerInvariant();
            }
            // Reached only when every checked field that is present passed. Fields such as webUrl,
            // pageUrl and botUrl are copied without any validation.
            return true;
        }
    }
}
