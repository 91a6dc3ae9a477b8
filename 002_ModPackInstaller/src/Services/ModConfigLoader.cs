/*
 * Reads mod definitions from an INI file into ModItem objects and rewrites their file paths with a
 * detected game version. LoadFromIni takes the count from ModInfo's ModCount and reads sections
 * Mod1 to ModN. ResolveVersionPlaceholders then replaces "$version$" in each file path with the
 * newest four-part version folder name under the payload root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModPackInstaller.Services;

public class ModItem
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Files { get; set; } = [];
    public List<ModOptionItem> Options { get; set; } = [];
    public string Name => Title;
    public string DisplayName => Title;
    public string? ComponentCategory { get; set; }
    public string? Subcategory { get; set; }
    public bool? Unlockable { get; set; }
}

public static class ModConfigLoader
{
    public static List<ModItem> LoadFromIni(string iniPath)
    {
        var result = new List<ModItem>();
        if (!File.Exists(iniPath)) return result;

        var parser = IniParser.Parse(iniPath);
        // A missing file or a non-numeric ModCount yields an empty list rather than an error.
        if (!int.TryParse(parser.Get("ModInfo", "ModCount"), out int count)) return result;

        for (int i = 1; i <= count; i++)
        {
            string section = $"Mod{i}";
            var item = new ModItem
            {
                Id = parser.Get(section, "Id") ?? "",
                Category = parser.Get(section, "Category") ?? "",
                Title = parser.Get(section, "Title") ?? "",
                ImagePath = parser.Get(section, "ImagePath") ?? "",
                Description = (parser.Get(section, "Description") ?? "").Replace("|", "\n"),
                Files = ParseFilesList(parser.Get(section, "Files"))
            };

            // Entries lacking a title or files are dropped, so the result can be shorter than
            // ModCount.
            if (!string.IsNullOrWhiteSpace(item.Title) && item.Files.Count > 0)
                result.Add(item);
        }

        return result;
    }

    public static void ResolveVersionPlaceholders(List<ModItem> mods, string payloadRoot)
    {
        var version = DetectGameVersion(payloadRoot);
        // With no version folder found, file lists stay unchanged.
        if (string.IsNullOrEmpty(version)) return;
        foreach (var mod in mods)
            mod.Files = mod.Files.Select(f => f.Replace("$version$", version, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static string? DetectGameVersion(string payloadRoot)
    {
        var pattern = new Regex(@"^\d+\.\d+\.\d+\.\d+$");
        var candidates = new List<(Version Ver, string Folder)>();

        foreach (var baseDir in new[] { "mods\\__embedded", "SeasonalPackData" })
        {
            string path = Path.Combine(payloadRoot, baseDir);
            if (!Directory.Exists(path)) continue;
            foreach (var dir in Directory.EnumerateDirectories(path))
            {
                var name = Path.GetFileName(dir);
                // The regex demands exactly four numeric parts; TryParse still rejects parts too
                // large for an int.
                if (pattern.IsMatch(name) && Version.TryParse(name, out var v))
                    candidates.Add((v, name));
            }
        }

        return candidates.OrderByDescending(x => x.Ver).Select(x => x.Folder).FirstOrDefault();
    }

    private static List<string> ParseFilesList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return [];
        // "a.pak; ;b.pak" gives ["a.pak", "b.pak"], since blank pieces vanish after trimming.
        return raw.Split(';', StringSplitOptions.RemoveEmptyEntries)
                  .Select(s => s.Trim())
                  .Where(s => s.Length > 0)
                  .ToList();
    }
}
