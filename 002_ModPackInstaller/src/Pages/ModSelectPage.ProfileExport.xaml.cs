/*
 * Handles two events on the mod selection page. Choosing a mod refills its option controls and
 * then refreshes the selection and check states. Export writes the current mods, with the
 * package's game version, as a JSON profile to a file the user picks in a save dialog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : Page, IWizardPage
{
    private void OnModSelected(object sender, RoutedEventArgs e)
    {
        var mod = GetSelectedMod();
        if (mod == null) return;

        // The _loading flag is set only around PopulateOptions, and the finally clears it even if
        // PopulateOptions throws.
        _loading = true;
        try { PopulateOptions(mod.Options); }
        finally { _loading = false; }

        UpdateModSelection(_selectedMod, true);
        UpdateCheckStates();
    }
    private void ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        // With no main window or no mods, the method returns without showing a dialog.
        if (_mainWindow == null || _mainWindow.Mods.Count == 0) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Export Profile",
            Filter     = "Profile JSON (*.json)|*.json",
            DefaultExt = ".json",
            FileName   = $"profile_{DateTime.Now:yyyy-MM-dd}.json"
        };

        // ShowDialog returns a nullable bool, so both a cancel (false) and null end here.
        if (dialog.ShowDialog() != true) return;

        try
        {
            var profileJson = ModOptionsLoader.ExportProfileJson(_mainWindow.Mods, _mainWindow.Package.GameVersion);
            File.WriteAllText(dialog.FileName, profileJson);

            MessageBox.Show(
                $"Profile exported to:\n{dialog.FileName}",
                "Export Profile",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Failures from building the JSON or writing the file are shown as a warning instead
            // of propagating.
            MessageBox.Show(
                $"Could not export profile:\n{ex.Message}",
                "Export Profile",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
