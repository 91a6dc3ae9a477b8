/*
 * Applies a fixed recommended preset to the selected mod's options when its button is clicked. The
 * mod's current options are cleared and the option controls rebuilt. A name lookup is then used to
 * set individual toggles and pick choices within groups. A selection-sync flag is held for the
 * whole batch of changes. Afterwards the counter toggle, the options hint and the preset
 * description are refreshed.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using ModPackInstaller.Models;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : Page, IWizardPage
{
    private void BtnPresetRecommended_Click(object sender, RoutedEventArgs e)
    {
        var modItem = GetSelectedMod();
        // With no mod selected, nothing is cleared or changed.
        if (modItem is null)
            return;

        ClearOptionsForSelectedMod();
        // The flag stays true across every preset change and is reset in finally, so an exception
        // part-way through the batch still leaves it cleared.
        _syncingSelection = true;
        try
        {
            // Controls are rebuilt from the same option list that the lookup below is built from.
            BuildDynamicOptions(modItem.Options);
            var options = ModOptionsLoader.BuildLookup(modItem.Options);
            SetOptionByName(options, "HeightStringsCommonwealth", true);
            // Picks one named choice within a named option group, unlike the on/off toggles.
            SelectChoiceByName(options, "HeightStringsFollownWest", "OptionalTextures");
            SelectChoiceByName(options, "SelectShaders", "UltraFoliage");
            SetOptionByName(options, "VWD", false);
            SetOptionByName(options, "BVWD", false);
            SetOptionByName(options, "ActorFadeForMerges", false);
            SetOptionByName(options, "Wind (Linux Only)", false);
            SetOptionByName(options, "Parallax When Useable", false);
            SetOptionByName(options, "Better Builtin Parallax", true);
            SetOptionByName(options, "Shadowmapparamsfix", true);
            SetOptionByName(options, "Shadow_Trees", true);
            SetOptionByName(options, "Shadow_Meshes", true);
            SetOptionByName(options, "Shadow_RocksStones", true);
            SetOptionByName(options, "Shadow_Misc", true);
            SetOptionByName(options, "Shadow_Architecture", true);
            SetOptionByName(options, "Ultra Shadows", true);
            SetOptionByName(options, "AGVWCJ", true);
            SetOptionByName(options, "AGVWIGNWC", true);
            SetOptionByName(options, "IntenseFires", true);
            SetOptionByName(options, "EaglesOverhaul", true);
            SetOptionByName(options, "Towns and Villages (06) - Rebuilt Villages", true);
            SetOptionByName(options, "SLMT", true);
            SetOptionByName(options, "Water Facelift", true);
            SetOptionByName(options, "Water FOV4", false);
        }
        finally
        {
            _syncingSelection = false;
        }

        // The call's result is discarded, and suppressEvents is passed as true.
        _ = EmitFomodCounterToggle(ChkCounterRedux, suppressEvents: true);
        UpdateOptionsHint();
        TbPresetDescription.Text = "Selecting this preset will modify your list of optional mods to be installed. You are free to make changes to the preset's selections, or proceed with the game's default recommended selections.";
    }
}
