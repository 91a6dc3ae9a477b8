/*
 * Describes a build directory's metadata record. Load reads it from JSON and rejects any file
 * whose schema version, product, client, game version or payload flavor falls outside the accepted
 * values. Client is mapped to a vendor, and that vendor drives both the compatibility check and
 * the binary-suffix rules. ValidatePayload then compares a payload directory against the loaded
 * record and returns a list of problems instead of throwing, so callers can report every mismatch
 * at once. An empty list means no check failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModPackInstaller.Services;

/// <summary>
/// Contents of metadata.json in a build directory.
/// </summary>
public sealed class PackageMetadata
{
    public const string DefaultFileName = "metadata.json";

    /// <summary>
    /// Defaults to 0 when the JSON omits it, so Load rejects such files.
    /// </summary>
    public int SchemaVersion { get; set; }
    /// <summary>
    /// Because of this default, a JSON file without a Product key still passes the product check in
    /// Load.
    /// </summary>
    public string Product { get; set; } = "WoTM";

    /// <summary>
    /// "WG", "Lesta" or "Any".
    /// </summary>
    public string Client { get; set; } = "Any";
    public string GameVersion { get; set; } = "";
    public string PayloadFlavor { get; set; } = "";
    public string BuildId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string UpdateManifestUrl { get; set; } = "";

    /// <summary>
    /// Matching trims and ignores case, so " lesta " maps to Lesta. "Any" and any unrecognised text
    /// both map to Unknown, and Load later tells those two apart.
    /// </summary>
    [JsonIgnore]
    public GameDetectionService.GameVendor ExpectedVendor =>
        (Client ?? "").Trim().ToUpperInvariant() switch
        {
            "WG" => GameDetectionService.GameVendor.WG,
            "LESTA" => GameDetectionService.GameVendor.Lesta,
            _ => GameDetectionService.GameVendor.Unknown,
        };

    /// <summary>
    /// Returns "" for Unknown. ValidatePayload computes the same mapping inline rather than reading
    /// this property.
    /// </summary>
    [JsonIgnore]
    public string ExpectedBinarySuffix
    {
        get
        {
            if (ExpectedVendor == GameDetectionService.GameVendor.Lesta) return "_winLesta.pyd";
            if (ExpectedVendor == GameDetectionService.GameVendor.WG) return "_win.pyd";
            return "";
        }
    }

    /// <summary>
    /// Loose compatibility check — vendor must match when the package names one.
    /// </summary>
    public bool IsCompatibleWith(GameDetectionService.GameVendor vendor)
    {
        // Load has already rejected other unrecognised Client values, so for a loaded record
        // Unknown can only mean "Any".
        if (ExpectedVendor == GameDetectionService.GameVendor.Unknown)
        {
            // Any — always compatible.
            return true;
        }

        return ExpectedVendor == vendor;
    }

    public static PackageMetadata Load(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("metadata.json not found.", path);

        var json = File.ReadAllText(path);
        // Case-insensitive names let keys such as "gameVersion" fill GameVersion. Properties
        // absent from the JSON keep their initialisers.
        var meta = JsonSerializer.Deserialize<PackageMetadata>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });

        if (meta == null) throw new InvalidDataException("metadata.json is empty.");
        if (meta.SchemaVersion != 1)
            throw new InvalidDataException($"Unsupported metadata schema version {meta.SchemaVersion}.");

        if (string.IsNullOrWhiteSpace(meta.Product) || !string.Equals(meta.Product, "WoTM", System.StringComparison.Ordinal))
            throw new InvalidDataException("metadata.json: unexpected product (client built for another game).");

        // Client must be "WG" or "Lesta" (in any case, with surrounding whitespace allowed) or
        // exactly "Any". For example, "any" maps to Unknown and then fails the ordinal comparison
        // here.
        if (meta.ExpectedVendor == GameDetectionService.GameVendor.Unknown
            && !string.Equals(meta.Client, "Any", System.StringComparison.Ordinal))
            throw new InvalidDataException("metadata.json: unexpected Client=" + meta.Client + ".");

        if (meta.ExpectedVendor != GameDetectionService.GameVendor.Unknown
            && (string.IsNullOrWhiteSpace(meta.GameVersion)
                || meta.GameVersion.Split('.').Length != 3
                || !Version.TryParse(meta.GameVersion, out _)))
            throw new InvalidDataException("metadata.json: bad GameVersion " + meta.GameVersion + ".");

        // The comparison is ordinal, so "SDK" or "Client" in upper case is rejected.
        if (!string.Equals(meta.PayloadFlavor, "sdk", System.StringComparison.Ordinal)
            && !string.Equals(meta.PayloadFlavor, "client", System.StringComparison.Ordinal))
            throw new InvalidDataException("metadata.json: bad PayloadFlavor " + meta.PayloadFlavor + ".");

        return meta;
    }

    /// <summary>
    /// Verifies that payload files match what metadata.json says (Client, GameVersion, PayloadFlavor).
    /// </summary>
    public List<string> ValidatePayload(string payloadRoot)
    {
        List<string> errors = [];

        if (!Directory.Exists(payloadRoot))
        {
            errors.Add("Payload directory not found: " + payloadRoot);
            return errors;
        }

        // The listing is materialised once so the binary checks below can scan it repeatedly.
        var files = Directory.EnumerateFiles(payloadRoot, "*.*", SearchOption.AllDirectories).ToList();

        // Game version check
        var detectedVersion = ModConfigLoader.DetectGameVersion(payloadRoot);
        if (string.IsNullOrWhiteSpace(detectedVersion))
        {
            errors.Add("Could not parse metadata.xml from payload; mods_config will fall back to defaults.");
        }
        // GameVersion names the game's three parts; the payload's version folder adds a fourth.
        else if (!string.IsNullOrWhiteSpace(GameVersion)
            && !detectedVersion.StartsWith(GameVersion + ".", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Payload targets game {detectedVersion}, but package was built for {GameVersion}.");
        }

        // Executable check: Client=Lesta/WG should ship a matching binary
        var expectedExtension = ExpectedVendor switch
        {
            GameDetectionService.GameVendor.Lesta => "_winLesta.pyd",
            GameDetectionService.GameVendor.WG => "_win.pyd",
            _ => "",
        };

        // For Any packages the expected suffix is empty, so the presence check is skipped
        // entirely.
        if (!string.IsNullOrEmpty(expectedExtension) && !files.Any(path => path.EndsWith(expectedExtension, StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add($"Payload has no binary for Client={Client} ({expectedExtension}).");
        }

        // Cross-check: Lesta package must not contain WG _win.pyd (and vice versa)
        if (ExpectedVendor == GameDetectionService.GameVendor.Lesta)
        {
            // "_winLesta.pyd" does not end with "_win.pyd", so the Lesta binary itself does not
            // trip this check.
            if (files.Any(path => path.EndsWith("_win.pyd", StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add("Lesta package must not contain _win.pyd (WG binary).");
            }
        }

        if (ExpectedVendor == GameDetectionService.GameVendor.WG)
        {
            if (files.Any(path => path.EndsWith("_winLesta.pyd", StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add("WG package must not contain _winLesta.pyd (Lesta binary).");
            }
        }

        // Flavor: the mod binary's name shows whether it is an SDK build; it must agree with PayloadFlavor.
        var modBinary = files.FirstOrDefault(path => Path.GetFileName(path).StartsWith("DLL", StringComparison.OrdinalIgnoreCase));

        // Only the first file in enumeration order whose name starts with "DLL" (in any case) is
        // examined. Any further such files go unchecked.
        if (modBinary == null)
        {
            errors.Add("Payload contains no mod binary; PayloadFlavor cannot be verified.");
        }
        else
        {
            var fileName = Path.GetFileName(modBinary);
            // Detection is case-sensitive for just "SDK" and "Sdk", so a name containing only
            // "sdk" counts as a non-SDK binary.
            var isSdkBinary = fileName.Contains("SDK", StringComparison.Ordinal)
                              || fileName.Contains("Sdk", StringComparison.Ordinal);
            var isSdkFlavor = string.Equals(PayloadFlavor, "sdk", StringComparison.Ordinal);

            // A mismatch in either direction is reported, for example an SDK-named binary with
            // PayloadFlavor "client", or a plain binary with "sdk".
            if (isSdkBinary != isSdkFlavor)
            {
                errors.Add("Mod binary does not match PayloadFlavor=" + PayloadFlavor + ".");
            }
        }

        return errors;
    }
}
