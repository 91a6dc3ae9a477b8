/*
 * Applies a fixed "folder" preset to the mod currently selected on the mod selection page. It
 * rebuilds that preset's options panel, then sets a hard-coded list of option keys to fixed
 * checkbox or value states through key-based helpers. The option-change flag stays raised for the
 * whole bulk update and is cleared in a finally block. Only after that are the preset button
 * highlighted, the visuals refreshed and the description replaced.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : Page, IWizardPage
{
    private void BtnPresetFolder_Click(object sender, RoutedEventArgs e)
    {
        ModItem? preset = GetSelectedPreset();
        // With no preset selected the click does nothing, leaving existing highlights and options
        // untouched.
        if (preset == null)
        {
            return;
        }

        ClearPresetHighlights();
        // Raised before the panel is rebuilt so handlers that read it can ignore these
        // programmatic changes; the finally clears it even if a helper throws, which keeps option
        // events from staying muted.
        _suppressModOptionsEvents = true;
        try
        {
            LoadModOptionsPanel(preset.Options);
            // The lookup is built from the same Options collection just loaded, so the key-based
            // setters below address those items.
            Dictionary<string, ModOptionItem> lookup = ModOptionsLoader.BuildLookup(preset.Options);
            SetModOptionCheckbox(lookup, "archipelagoPathParamater", true);
            // Two keys take string values; every other key in the list gets a boolean.
            SetModOptionValue(lookup, "bad_ai", "default");
            SetModOptionValue(lookup, "badgeCamouflage", "default");
            SetModOptionCheckbox(lookup, "collectedTrainCrash", false);
            SetModOptionCheckbox(lookup, "costlyLights", true);
            SetModOptionCheckbox(lookup, "deathLink", true);
            SetModOptionCheckbox(lookup, "diagonalDirection", true);
            SetModOptionCheckbox(lookup, "energyLink", true);
            SetModOptionCheckbox(lookup, "enemyModes", true);
            SetModOptionCheckbox(lookup, "enemyStats", true);
            SetModOptionCheckbox(lookup, "enemyTypes", true);
            SetModOptionCheckbox(lookup, "extraTrains", false);
            SetModOptionCheckbox(lookup, "falseTracks", false);
            SetModOptionCheckbox(lookup, "flipStick", false);
            SetModOptionCheckbox(lookup, "frettingLights", true);
            SetModOptionCheckbox(lookup, "gateBoost", true);
            SetModOptionCheckbox(lookup, "hardcoreMode", true);
            SetModOptionCheckbox(lookup, "hypercorrection", false);
            SetModOptionCheckbox(lookup, "invisibleTeslas", false);
            SetModOptionCheckbox(lookup, "lost", false);
            SetModOptionCheckbox(lookup, "painterTrail", false);
            SetModOptionCheckbox(lookup, "perpetiumFreak", false);
            SetModOptionCheckbox(lookup, "playableElements", false);
            SetModOptionCheckbox(lookup, "psychic", false);
            SetModOptionCheckbox(lookup, "reverse", false);
            SetModOptionCheckbox(lookup, "reversePush", true);
            SetModOptionCheckbox(lookup, "safeLink", true);
            SetModOptionCheckbox(lookup, "shuffledColouredBeacons", true);
            SetModOptionCheckbox(lookup, "slamLink", false);
            SetModOptionCheckbox(lookup, "smartLink", true);
            SetModOptionCheckbox(lookup, "spare", true);
            SetModOptionCheckbox(lookup, "superHelpful", true);
            SetModOptionCheckbox(lookup, "switch", true);
            SetModOptionCheckbox(lookup, "timeVortex", true);
            SetModOptionCheckbox(lookup, "unboosted", true);
            SetModOptionCheckbox(lookup, "unboostedLights", false);
        }
        finally
        {
            _suppressModOptionsEvents = false;
        }

        SetPresetHighlight(_presetFolderButton, true);
        // A single refresh after the flag is cleared covers every change made while events were
        // muted.
        RefreshModOptionVisuals();
        TbPresetDescription.Text = "生成基於 archipelago.json 目前勾選之選項所推薦之 玩家資料夾 一次性大匯出指令碼";
    }
}
