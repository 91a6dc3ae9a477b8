/*
 * Keeps one JSON file per game client that holds the installer's remembered module selection, so a
 * later run can restore it. Load reads the file through LoadFile and falls back to a ".last-good"
 * copy when the main file is unreadable. It returns null with a warning instead of throwing.
 * TrySave checks the same rules, writes a temporary file and swaps it in, keeping the previous
 * valid file as ".last-good". Capture and Restore are static helpers that turn the mod list into a
 * snapshot and back, using ModOptionsLoader for the profile JSON.
 */
namespace ModPackInstaller.Services;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed class InstallerSelectionStore
{
    public string FilePath { get; }
    public string Client { get; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public InstallerSelectionStore(string client, string? directory = null)
    {
        // The client name is normalized first, so " lesta " and "Lesta" share the file
        // "selection-lesta.json".
        Client = client.Trim().ToUpperInvariant();
        // Only the two normalized names "LESTA" and "WG" are accepted, and any other value throws
        // before a path is built.
        if (Client != "LESTA" && Client != "WG") throw new ArgumentException("Unknown client.");
        var dir = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModPackInstaller", "installer-selection");
        // The path is made absolute once here, so every later read, temp file and backup name
        // comes from the same full path; for "WG" the file name is "selection-wg.json".
        FilePath = Path.Combine(Path.GetFullPath(dir), $"selection-{Client.ToLowerInvariant()}.json");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public InstallerSelectionMemory? Load(out string? warning)
    {
        warning = null;
        // A missing file is the normal first-run case and returns null with no warning.
        if (!File.Exists(FilePath)) return null;
        // An unsupported schema version is reported at once, without trying the backup file.
        try { return LoadFile(FilePath); }
        catch (NotSupportedException) { warning = "The installer selection memory has an unsupported format and was not used."; return null; }
        catch (Exception ex) when (IsMemoryReadError(ex))
        {
            try
            {
                // If the ".last-good" file is missing, FileInfo.Length throws
                // FileNotFoundException, an IOException, which lands in the catch below and gives
                // the baseline warning.
                var backup = LoadFile(FilePath + ".last-good");
                warning = "The main installer selection memory was damaged. The last good backup was used.";
                return backup;
            }
            catch (Exception ex2) when (IsMemoryReadError(ex2) || ex2 is NotSupportedException)
            { warning = "The installer selection memory could not be read. Baslines were used."; return null; }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private InstallerSelectionMemory LoadFile(string path)
    {
        // The size is checked before any text is read, so a file over 10,485,760 bytes is rejected
        // without loading it.
        if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new InvalidDataException("Memory too large.");
        // A JSON literal null deserializes to null and is treated as empty memory.
        var data = JsonSerializer.Deserialize<InstallerSelectionMemory>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty memory.");
        // This throws NotSupportedException rather than InvalidDataException, which lets Load and
        // TrySave tell an unknown format apart from damage.
        if (data.SchemaVersion != 1) throw new NotSupportedException("Unknown memory schema.");
        // A file written for the other client, or missing either game path, counts as damaged.
        if (data.Client != Client || data.GamePath is null || data.LastInstalledGamePath is null) throw new InvalidDataException("Wrong memory scope.");
        ValidateSnapshot(data.Draft);
        if (data.LastInstalled is not null) ValidateSnapshot(data.LastInstalled);
        return data;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ValidateSnapshot(InstallerSelectionSnapshot? snapshot)
    {
        // Each id list is capped at 4096 entries of up to 512 non-blank characters, and
        // ProfileJson must parse with a "mods" object, which Restore relies on when it casts
        // without checks.
        if (snapshot is null || snapshot.KnownModuleIds is null || snapshot.SelectedModuleIds is null || snapshot.PendingOptionIds is null
            || snapshot.KnownModuleIds.Count > 4096 || snapshot.SelectedModuleIds.Count > 4096 || snapshot.PendingOptionIds.Count > 4096 || snapshot.KnownModuleIds.Concat(snapshot.SelectedModuleIds).Concat(snapshot.PendingOptionIds).Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 512)
            || string.IsNullOrEmpty(snapshot.ProfileJson) || JsonNode.Parse(snapshot.ProfileJson)?["mods"] is not JsonObject)
            throw new InvalidDataException("Invalid profile snapshot.");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TrySave(InstallerSelectionMemory data, out string? warning)
    {
        // hadFile stays true unless the existing file fails to load, and it decides whether
        // File.Replace keeps a ".last-good" backup.
        warning = null; string? temp = null; bool hadFile = true;
        try
        {
            if (data.SchemaVersion != 1 || data.Client != Client) throw new InvalidDataException("Invalid memory.");
            ValidateSnapshot(data.Draft); if (data.LastInstalled is not null) ValidateSnapshot(data.LastInstalled);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // A damaged existing file is copied aside under a ".damaged-" name with a UTC
            // timestamp and a GUID. hadFile is cleared so the damaged content does not become the
            // last good backup. An unsupported schema in the existing file is not caught here, so
            // the save aborts with the unsupported-format warning.
            if (File.Exists(FilePath)) { try { LoadFile(FilePath); } catch (Exception ex) when (IsMemoryReadError(ex)) { hadFile = false; File.Copy(FilePath, FilePath + $".damaged-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}"); } }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(data, new JsonSerializerOptions { WriteIndented = true });
            // This is the same 10 MB cap as LoadFile, so nothing is saved that Load would refuse
            // by size.
            if (bytes.Length > 10 * 1024 * 1024) throw new InvalidDataException("Memory too large.");
            // After a successful replace or move, the temp file no longer exists. The finally
            // block's delete therefore only removes a temp file left behind by a failure.
            temp = FilePath + $".tmp-{Guid.NewGuid():N}";
            // CreateNew with a fresh GUID name never reuses an existing file, and Flush(true)
            // pushes the bytes to disk before the swap.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
            // With hadFile true, the old file becomes ".last-good"; otherwise no backup is made.
            // When no file exists yet, a plain move is used instead.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, hadFile ? FilePath + ".last-good" : null);
            else File.Move(temp, FilePath);
            return true;
        }
        catch (Exception ex) when (IsMemoryReadError(ex) || ex is NotSupportedException)
        {
            warning = ex is NotSupportedException
                ? "The installer selection has an unsupported format and could not be saved."
                : "The installer selection could not be saved. The next installer run may use baselines.";
            return false;
        }
        finally { if (temp is not null) try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool IsMemoryReadError(Exception ex) => ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or InvalidDataException;

    /// <summary>
    /// The id lists are made distinct ignoring case, which matches the case-insensitive sets
    /// Restore builds. PendingOptionIds collects the ids of options flagged IsDirty across every
    /// mod's option lookup.
    /// </summary>
    public static InstallerSelectionSnapshot Capture(IEnumerable<ModItem> mods, IEnumerable<ModItem> selected, string version)
    {
        var list = mods.ToList();
        return new InstallerSelectionSnapshot { KnownModuleIds = list.Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), SelectedModuleIds = selected.Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), PendingOptionIds = list.SelectMany(m => ModOptionsLoader.BuildLookup(m.Options).Values).Where(o => o.IsDirty).Select(o => o.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), ProfileJson = ModOptionsLoader.ExportProfileJson(list, version) };
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static List<ModItem> Restore(IEnumerable<ModItem> mods, InstallerSelectionSnapshot snapshot, ISet<string> readFromGame)
    {
        var copies = mods.ToList();
        var modules = (JsonObject)JsonNode.Parse(snapshot.ProfileJson)!["mods"]!;
        var pending = new HashSet<string>(snapshot.PendingOptionIds, StringComparer.OrdinalIgnoreCase);
        var comparableModules = new JsonObject();
        // The profile lists option ids flat under "mods". Only options not read from the game, or
        // with a pending edit, are re-applied from the snapshot, so values the game already holds
        // are not overwritten by older saved ones.
        foreach (var kv in modules)
            if (!readFromGame.Contains(kv.Key) || pending.Contains(kv.Key))
                comparableModules[kv.Key] = kv.Value?.DeepClone();
        // The filtered options are wrapped back into an object with a "mods" key, the shape
        // ValidateSnapshot requires. The import's result and out values are ignored.
        ModOptionsLoader.TryImportProfileJson(copies, new JsonObject { ["mods"] = comparableModules }.ToJsonString(), out _, out _);
        var selected = new HashSet<string>(snapshot.SelectedModuleIds, StringComparer.OrdinalIgnoreCase);
        // Only mods whose id appears in SelectedModuleIds are returned, compared ignoring case, so
        // a saved "Minimap" matches a current mod "minimap".
        return copies.Where(mod => selected.Contains(mod.Id)).ToList();
    }
}
