/*
 * Imports mod option settings from a profile JSON file the user picks, and provides helpers that
 * reset options or set a toggle or choice option by id. The click handler reads the file, passes
 * it with the current mods to ModOptionsLoader.TryImportProfileJson, reports the updated count or
 * the error, then redraws the options panel and list highlights. The helpers do nothing when the
 * id is unknown or the option type doesn't match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

/// <summary>
/// Page for selecting mods and their options.
/// </summary>
public partial class ModSelectPage : Page, IWizardPage
{
    private void ImportOptions_Click(object sender, RoutedEventArgs e)
    {
        if (_mainWindow == null || _mainWindow.Mods.Count == 0) return;
        var dlg = new OpenFileDialog
        {
            Title = "Import mod options (profile JSON)",
            Filter = "JSON (*.json)|*.json",
            DefaultExt = "json"
        };
        if (dlg.ShowDialog() != true) return;
        // The flag marks the coming option changes as programmatic, and the finally block clears
        // it even if reading or importing throws.
        _isProgrammaticOptionChange = true;
        try
        {
            var json = System.IO.File.ReadAllText(dlg.FileName);
            if (!ModOptionsLoader.TryImportProfileJson(_mainWindow.Mods, json, out int updated, out string? error))
            {
                MessageBox.Show(error ?? "Import failed.", "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            MessageBox.Show($"Updated {updated} option(s).", "Import complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Import failed: " + ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isProgrammaticOptionChange = false;
        }
        // Runs after a successful import or a caught exception, but not after a reported failure,
        // whose return exits through the finally block.
        ShowOptionsForMod(_configuredMod, true);
        RefreshModListHighlights();
    }

    private static void ResetOptionStates(IEnumerable<ModOptionItem> options)
    {
        foreach (var opt in options)
            opt.ResetToDefault();
    }

    private static void ApplySelectOptionState(IDictionary<string, ModOptionItem> byId, string id, bool selected)
    {
        if (!byId.TryGetValue(id, out var opt) || opt.Type != ModOptionType.Toggle) return;
        opt.ToggleValue = selected;
    }

    private static void ApplyChoiceOptionState(IDictionary<string, ModOptionItem> byId, string id, string choiceId)
    {
        if (!byId.TryGetValue(id, out var opt) || opt.Type != ModOptionType.Choice) return;
        // A choice id that matches none of the option's choices leaves the current selection
        // unchanged.
        var choice = opt.Choices.FirstOrDefault(c => c.Id == choiceId);
        if (choice == null) return;
        opt.SelectedChoiceId = choice.Id;
    }
}
