using System;
using System.Collections.Generic;
using System.IO;

namespace ModPackInstaller.Services;

/// <summary>
/// Reads an INI file into sections of key/value pairs. Section and key names ignore case, lines
/// starting with ';' or '#' are comments, and a later key of the same name replaces an earlier one.
/// </summary>
public sealed class IniParser
{
    private readonly Dictionary<string, Dictionary<string, string>> _sections = new(StringComparer.OrdinalIgnoreCase);

    public static IniParser Parse(string path)
    {
        var parser = new IniParser();
        Dictionary<string, string>? current = null;
        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var name = line[1..^1].Trim();
                if (!parser._sections.TryGetValue(name, out current))
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    parser._sections[name] = current;
                }

                continue;
            }

            // Only the first '=' splits, so values may contain '=' and ';' (file lists use ';').
            // Lines outside a section or without a key are skipped.
            var separator = line.IndexOf('=');
            if (current == null || separator <= 0)
            {
                continue;
            }

            current[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }

        return parser;
    }

    public string? Get(string section, string key)
        => _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;

    public Dictionary<string, string>? GetSection(string section)
        => _sections.TryGetValue(section, out var values) ? values : null;
}
