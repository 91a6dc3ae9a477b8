/*
 * Refreshes the HUD preview on the mod selection page from the options of the currently selected
 * mod. It builds one lookup over those options, derives on/off flags and a preset label from it,
 * then sets badge states, texts, visibility and opacity on the preview elements. Sub-options count
 * only while "Radar and HUD Elements" is on; the other flags are read on their own.
 */
using System.Windows.Controls;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : Page, IWizardPage
{
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateHudPreview()
    {
        var selection = GetSelectedMod();
        // With no selection or no options, the method returns before touching any element, so the
        // preview keeps whatever it showed last.
        if (selection is null || selection.Options.Count == 0)
            return;

        // Built once per call and shared by every option query below.
        var lookup = ModOptionsLoader.BuildLookup(selection.Options);

        var hasShaytan = IsOptionEnabled(lookup, "Radar and HUD Elements", true);

        var presetValue = GetOptionValue(lookup, "Presets for Flare Detector", "Default");
        // Each of the five known names passes through unchanged; any other value, such as
        // "Aggressive", becomes "Custom".
        string presetTag = presetValue switch
        {
            "Default"     => "Default",
            "Minimal"     => "Minimal",
            "Competitive" => "Competitive",
            "Cinematic"   => "Cinematic",
            "Full"        => "Full",
            _             => "Custom",
        };

        // Sub-options only count while the main HUD option is enabled.
        var hasArmor       = hasShaytan && IsOptionEnabled(lookup, "Armor Thickness", true);
        var hasReloadTimer = hasShaytan && IsOptionEnabled(lookup, "Reload Timer", true);
        var hasReloadCmp   = hasShaytan && IsOptionEnabled(lookup, "Reload CMP", true);
        var hasAmmoIcon    = hasShaytan && IsOptionEnabled(lookup, "Show Ammo Icon", true);
        var hasReadyNow    = hasShaytan && IsOptionEnabled(lookup, "Ready-Now Calculator", true);
        var hasOverlay     = hasShaytan && IsOptionEnabled(lookup, "HUD SIGHT Overlay Settings", true);
        // This reads the same option as hasXray, but it also needs hasShaytan. With the main HUD
        // off, the fly-time badge dims while the Xray chip can still read "HUD".
        var hasFlyTime     = hasShaytan && IsOptionEnabled(lookup, "Xray Flight Time", true);

        // These four flags ignore hasShaytan.
        var hasTundra      = IsOptionEnabled(lookup, "Tundra Stats", true);
        var hasXray        = IsOptionEnabled(lookup, "Xray Flight Time", true);
        var hasHudSettings = IsOptionEnabled(lookup, "HUD Settings", true);
        var hasMrl         = IsOptionEnabled(lookup, "MRL", true);

        TbHudPresetTag.Text = hasShaytan
            ? "LIVE Presets: " + presetTag
            : "❌ No Presets";

        UpdateHudStatusBadge(HudChipShaytan, TbHudShaytanState, hasShaytan, hasShaytan ? "Active" : "Off",
            AccentCyanBrush, BgDarkBrush, DimBrush);

        // The preset chip's active state follows hasShaytan, not the preset value.
        UpdateHudStatusBadge(HudChipPreset, TbHudPresetChip, hasShaytan, "Preset: " + presetTag,
            PresetAccentBrush, PresetBgBrush, PresetDimBrush);

        UpdateHudStatusBadge(HudChipTundra, TbHudTundra, hasTundra, hasTundra ? "Stats" : "Off",
            UsGreenBrush, UsGreenBgBrush, UsGreenDimBrush);

        UpdateHudStatusBadge(HudChipXray, TbHudXray, hasXray, hasXray ? "HUD" : "Off",
            UsGreenBrush, UsGreenBgBrush, UsGreenDimBrush);

        // Both rings are made visible on every refresh, whatever the options.
        HudOuterRing.Visibility        = System.Windows.Visibility.Visible;
        HudInnerRing.Visibility        = System.Windows.Visibility.Visible;
        HudAimPointMarker.Opacity      = hasOverlay ? 1.0 : 0.15;
        // Collapsed frees the marker's layout space, whereas the diamond frame below uses Hidden
        // and keeps its space.
        HudStrikePointMarker.Visibility = IsOptionEnabled(lookup, "Mouse-Aim", true) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        HudDiamondFrame.Visibility     = IsOptionEnabled(lookup, "Camera Animations", true) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

        if (HudTankContourPath   is not null) HudTankContourPath.Opacity   = hasXray ? 1.0 : 0.2;
        if (HudFoliageOverlay    is not null) HudFoliageOverlay.Opacity    = hasTundra ? 1.0 : 0.15;
        if (HudAnglesArcPath     is not null) HudAnglesArcPath.Opacity     = hasHudSettings ? 1.0 : 0.15;

        // Either reload sub-option gives full opacity. For example, timer off and CMP on gives 1.0
        // with only the CMP text visible.
        HudReloadBox.Opacity = (hasReloadTimer || hasReloadCmp) ? 1.0 : 0.5;

        TbHudReloadTimer.Visibility = hasReloadTimer ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        TbHudReloadCmp.Visibility   = hasReloadCmp   ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        HudArmorBox.Opacity     = hasArmor ? 1.0 : 0.4;

        HudTargetInfoBadge.Opacity = (hasAmmoIcon || hasReadyNow) ? 1.0 : 0.5;

        // The ammo icon alone brightens the badge, but the text stays "none".
        TbHudTargetInfo.Text = hasReadyNow
            ? "Ready-Now"
            : "none";

        HudFlyTimeBadge.Opacity = hasFlyTime     ? 1.0 : 0.3;
        HudAnglesBadge.Opacity  = hasHudSettings ? 1.0 : 0.3;
        HudMrlBadge.Opacity     = hasMrl         ? 1.0 : 0.3;
    }
}
