/*
 * Turns the option values of a set of mods into a JSON profile and applies such a profile back
 * onto the mods' option objects. Export and import both index each mod's options through
 * BuildLookup, so option ids are matched case-insensitively. Export writes metadata plus one flat
 * "mods" object shared by all mods. Import changes option objects in place and reports how many
 * values it applied. BuildJsonDiffEntries collects diff entries for options flagged dirty.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModPackInstaller.Services;

/// <summary>
/// mod 옵션 JSON 내보내기/불러오기.
/// </summary>
public static partial class ModOptionsLoader {
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static JsonNode GetNodeAtPath(JsonObject root, string path)
  {
    JsonNode current = root;
    // Segments are split on dots; empty segments are dropped, so an empty path returns the root
    // itself.
    var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
    for (int index = 0; index < segments.Length; index++) {
      var segment = segments[index];
      // Walking through a non-object value, such as an array or a string, ends the lookup with
      // null instead of throwing.
      if (current is not JsonObject currentObject) {
        return null;
      }
      if (!currentObject.TryGetPropertyValue(segment, out current))
        return null;
    }
    return current;
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  public static string ExportProfileJson(IEnumerable<ModItem> mods, string packageVersion = null)
  {
    var root = new JsonObject ();
    root["schemaVersion"] = "1.0";
    root["installerVersion"] = "ModPackInstaller";
    // A null, empty or whitespace version is written as "unknown".
    root["packageVersion"] = !string.IsNullOrWhiteSpace (packageVersion) ? packageVersion : "unknown";
    // The "O" format gives a round-trip ISO 8601 UTC timestamp.
    root["exportedAt"] = DateTime.UtcNow.ToString ("O");

    var modsNode = new JsonObject ();
    foreach (var mod in mods) {
      if (mod.Options.Count == 0) continue;
      var lookup = BuildLookup (mod.Options);
      // Sorting by key without regard to case keeps the output order stable between exports.
      var owned = lookup.OrderBy(keyValue => keyValue.Key, StringComparer.OrdinalIgnoreCase).Select(keyValue => keyValue.Value);
      foreach (var opt in owned) {
        // Every option is written under its bare id in the shared object, so an id that appears in
        // two mods keeps only the last mod's value. Any type other than Toggle writes its selected
        // choice id.
        if (opt.Type == ModOptionType.Toggle)
          modsNode[opt.Id] = JsonValue.Create (opt.ToggleValue);
        else
          modsNode[opt.Id] = JsonValue.Create (opt.SelectedChoiceId);
      }
    }
    root["mods"] = modsNode;

    return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  public static bool TryImportProfileJson(IEnumerable<ModItem> mods, string json, out int appliedOptions, out string errorMessage)
  {
    appliedOptions = 0;
    errorMessage = default;

    if (string.IsNullOrWhiteSpace (json)) {
      errorMessage = "No JSON to import.";
      return false;
    }

    JsonObject rootDoc;
    try {
      var textSnapshot = json;
      var nodeOptions = new JsonDocumentOptions {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
      };
      // The parser accepts trailing commas and comments. The cast yields null for an array root, a
      // primitive root or a literal null, and the check below handles that.
      rootDoc = JsonNode.Parse (textSnapshot, null, nodeOptions) as JsonObject;
    } catch (Exception ex) {
      errorMessage = "Invalid JSON: " + ex.Message;
      return false;
    }

    if (rootDoc == null) {
      errorMessage = "The JSON root must be an object.";
      return false;
    }

    // If there is no "mods" object, the root itself is scanned, so a flat map of option ids also
    // imports. In that case the metadata keys are simply ignored unless they happen to match an
    // option id.
    var modsObj = rootDoc["mods"] as JsonObject ?? rootDoc;

    foreach (var mod in mods) {
      if (mod.Options.Count == 0) continue;

      var lookup = BuildLookup (mod.Options);

      foreach (var kvp in modsObj) {
        // Keys that match no option of this mod are skipped, as are JSON nulls. A key that matches
        // options in several mods is applied to each of them and counted each time.
        if (!lookup.TryGetValue(kvp.Key, out var opt) || kvp.Value == null) continue;

        if (opt.Type == ModOptionType.Toggle) {
          try {
            // GetValue<bool> throws for a non-boolean JSON value. The catch then tries a string
            // such as "True", which bool.TryParse reads without regard to case.
            opt.ToggleValue = kvp.Value.GetValue<bool> ();
            appliedOptions++;
          } catch {
            if (bool.TryParse (AsString (kvp.Value, null), out var bv)) {
              opt.ToggleValue = bv;
              appliedOptions++;
            }
          }
        } else if (opt.Type == ModOptionType.Select) {
          var choiceStr = AsString (kvp.Value, null);
          if (!string.IsNullOrWhiteSpace (choiceStr)) {
            // Choice ids are compared case-sensitively, and an unknown choice leaves the current
            // selection unchanged.
            var matchedChoice = opt.Choices.FirstOrDefault (c => c.Id == choiceStr);
            if (matchedChoice != null) {
              opt.SelectedChoiceId = matchedChoice.Id;
              appliedOptions++;
            }
          }
        }
      }
    }

    // Valid JSON that changes nothing is still reported as a failure.
    if (appliedOptions == 0) {
      errorMessage = "No matching options were found.";
      return false;
    }

    return true;
  }

  public static Dictionary<string, ModOptionItem> BuildLookup(IEnumerable<ModOptionItem> options)
  {
    // The case-insensitive comparer is what makes the lookups during import ignore case.
    var dict = new Dictionary<string, ModOptionItem>(StringComparer.OrdinalIgnoreCase);
    IndexOptions(options, dict);
    return dict;
  }

  public static List<ModOptionDiffEntry> BuildJsonDiffEntries(IEnumerable<ModItem> mods)
  {
    var list = new List<ModOptionDiffEntry> ();
    if (mods == null) return list;

    foreach (var mod in mods) {
      if (mod.Options.Count == 0) continue;
      var lookup = BuildLookup (mod.Options);
      foreach (var opt in EnumerateVisibleOrDirty(mod.Options, lookup)) {
        // Only dirty options produce entries, even though the enumeration also yields visible
        // options that are not dirty.
        if (!opt.IsDirty) continue;
        AddOptionDiffEntries (opt, list);
      }
    }
    return list;
  }
}
