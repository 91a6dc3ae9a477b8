/*
 * Applies a chosen preset to the mod selection page when the preset combo box changes. The handler
 * reads the selected preset, clears the current option choices and, with the
 * _settingPresetSelection flag raised, fills the option combo boxes and then sets named check
 * boxes and combos from a lookup built from the preset's options. It then lowers the flag, shows
 * the saving-setting panel and refreshes the preset description.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ModPackInstaller.Services;
namespace ModPackInstaller.Pages
{
    /// <summary>
    /// ModSelectPage.xaml について
    /// </summary>
    public partial class ModSelectPage : Page, IWizardPage
    {
        /// <summary>
        /// Runs on each preset selection change. The steps must stay in this order: clear the
        /// options, apply the preset's values, then update the panel and description.
        /// </summary>
        private void CbPreset_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var selectedPreset = GetSelectedPreset();
            // With no preset selected, the handler returns before clearing anything, so the
            // current option choices stay as they are.
            if (selectedPreset == null)
            {
                return;
            }

            // Clearing runs before the preset's values are applied, and before the flag is raised.
            ClearAllOptionSelections();
            // The flag is true only while the preset's values are being written into the controls.
            _settingPresetSelection = true;
            try
            {
                PopulateOptionComboBoxesFromPreset(selectedPreset.Options);
                // The lookup is built once from the preset's options and shared by every setter
                // call below, so each control key is resolved against the same data.
                var presetLookup = ModOptionsLoader.BuildLookup(selectedPreset.Options);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_cameradrone", true);
                SetDirectComboSelection(presetLookup, "bt_cb_cameradrone_resolution", "bt_cb_detective_mode_extend");
                SetDirectComboSelection(presetLookup, "bt_cb_detective_mode_ex", "bt_cb_HQ_core_cockpit");
                SetCheckBoxFromLookup(presetLookup, "bt_cb_HD_texture", true);
                SetCheckBoxFromLookup(presetLookup, "bt_rb_super_sampling", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_texture_control", true);
                SetCheckBoxFromLookup(presetLookup, "radar_type", true);
                SetCheckBoxFromLookup(presetLookup, "hangar_type", true);
                SetCheckBoxFromLookup(presetLookup, "radar_tex_quality", true);
                SetCheckBoxFromLookup(presetLookup, "radar_quality", true);
                SetCheckBoxFromLookup(presetLookup, "radar_sensor_quality", true);
                SetCheckBoxFromLookup(presetLookup, "hangar_controller_type", true);
                SetCheckBoxFromLookup(presetLookup, "radar_quality_hawar", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_shadow_quality", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_billboard_quality", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_soft_quality", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_allshader8speedup", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_razerultranational", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_noper", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_no99", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_savesetting", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_nointro", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_use_reticle", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_no_reticle", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_skip_world_select", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_no_time_skip", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_use_logcool", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_no_antialiasing", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_curvature", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_core_crema", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_cream_align", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_controller_to_usbgamepad", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_hide_camera", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_show_camera", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_show_camera_detail", true);
                SetCheckBoxFromLookup(presetLookup, "bt_cb_not_calibration_meter_gauge", true);
            }
            finally
            {
                // The finally block lowers the flag even if one of the setter calls throws.
                _settingPresetSelection = false;
            }

            // The panel update and description refresh run only after the flag is back to false.
            UpdateVisibility(SavingSettingPanel, true);
            UpdatePresetDescription();

            // This fixed text is assigned last, so the description box shows it when the handler
            // returns.
            TbPresetDescription.Text = "https://modpack.example/wiki/2613";
        }
    }
}
