using System;
using System.Collections.Generic;
using System.IO;

namespace ModPackInstaller.Services;

/// <summary>Element kinds of the XML option model; Empty is also the fallback of an unknown "default".</summary>
public enum ModOptionDisplayType
{
    Switcher,
    Checkbox,
    Choice,
    Mod,
    Label,
    Action,
    Empty
}

public static class ModInstallationRules
{
    /// <summary>Maps each XML file's name (case-insensitive, first one wins) to its path.</summary>
    public static IDictionary<string, string> InferXmlFiles(string[] xmlFiles)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in xmlFiles)
            result.TryAdd(Path.GetFileName(file), file);
        return result;
    }
}
