/*
 * Applies a fixed option preset to the currently selected mod when its menu item is clicked. The
 * handler resets that mod's options, then sets a hard-coded list of options by name through a
 * lookup. Only after that does it rebuild the mod tree, the selection summary and the preset
 * description.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ModPackInstaller.Pages;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages
{
    public partial class ModSelectPage : Page, IWizardPage
    {
        private void MiNewMod_Click(object sender, RoutedEventArgs e)
        {
            var mod = GetSelectedMod();
            // With no mod selected, the click does nothing: no preset application is started and
            // the tree is left as it is.
            if (mod == null)
            {
                return;
            }

            BeginPresetApply();

            // The flag stays raised only while options are being changed, and the finally block
            // lowers it even if a call throws, so it cannot stay stuck.
            _isApplyingPreset = true;
            try
            {
                // Because of this reset, any option not named below ends in its reset state rather
                // than in what the user had chosen.
                ResetOptions(mod.Options);
                // The option name strings below must match the names this lookup is built from.
                var lookup = ModOptionsLoader.BuildLookup(mod.Options);
                SetOption(lookup, "1. Weapons Potcha", false);
                SetOption(lookup, "2. Armor Potcha", false);
                SetOption(lookup, "3. AO_Poke Albw Aa", false);
                SetOption(lookup, "4. AO_Neil3_Nono_Fix", false);
                SetOption(lookup, "5. Secretary", false);
                SetOption(lookup, "6. Basarios Re-Texture (4K) [BEAUTIFICATION]", false);
                SetOption(lookup, "7. Basarios Re-Texture (HD)", false);
                SetOption(lookup, "8. Bazelgeuse Re-Texture (4K) [BEAUTIFICATION]", false);
                SetOption(lookup, "9. Bazelgeuse Re-Texture (HD)", false);
                SetOption(lookup, "10. Kulve Re-Texture (4K) [BEAUTIFICATION]", false);
                SetOption(lookup, "11. Kulve Re-Texture (HD)", false);
                SetOption(lookup, "12. Rey Dau Re-Texture (4K) [BEAUTIFICATION]", false);
                SetOption(lookup, "13. Rey Dau Re-Texture (HD)", false);
                // Of the 27 entries, only these two and entries 21 through 26 are switched on, and
                // every other entry is set off explicitly.
                SetOption(lookup, "14. Jyuratodos Re-Texture (4K) [BEAUTIFICATION]", true);
                SetOption(lookup, "15. Jyuratodos Re-Texture (HD)", true);
                SetOption(lookup, "16. Completely Remove Item Weight", false);
                SetOption(lookup, "17. Damage Overhaul v2.16", false);
                SetOption(lookup, "18. Low HP Threshold", false);
                SetOption(lookup, "19. Improve Intensify Actions", false);
                SetOption(lookup, "20. QOL Improvements", false);
                SetOption(lookup, "21. Darkflame Master", true);
                SetOption(lookup, "22. Focus_Mode", true);
                SetOption(lookup, "23. Gameplay Overhaul init_attack_changer_1.1.4", true);
                SetOption(lookup, "24. More Bowgun Pellet Slots", true);
                SetOption(lookup, "25. Dereferencing to Achieve a Null Pointer 1.0.1", true);
                SetOption(lookup, "26. MH4U Like Defense Models", true);
                SetOption(lookup, "27. Urgent Quest Switch Nero", false);
            }
            finally
            {
                _isApplyingPreset = false;
            }

            // The tree and summary are rebuilt once, after the flag is lowered, rather than once
            // per option.
            RefreshModTree(_allMods, true);
            UpdateSelectionSummary();
            TbPresetDescription.Text = "Ugh, the MH:W modding community uses so many extra files. It's a massive pain and doesn't scale well at all.";
        }
    }
}
