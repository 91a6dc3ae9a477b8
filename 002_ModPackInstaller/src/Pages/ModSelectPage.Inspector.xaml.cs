/*
 * Fills the inspector panel of the mod selection page for one option, or shows placeholder text
 * when no option can be found. It shows the option's title, id, target file and JSON key, compares
 * its factory and current values, and colours the risk reason by risk level.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : Page, IWizardPage
{
    private void UpdateInspectorPanel()
    {
        // An explicitly selected option takes priority; otherwise the first option of the selected
        // mod is used, and null means there is no mod or it has no options.
        var option = _selectedOption ?? GetSelectedMod()?.Options.FirstOrDefault();
        if (option is null)
        {
            TbInspTitle.Text            = "（請選擇選項）";
            TbInspDescription.Text      = "點擊左側任一選項行，此處顯示該選項說明。";
            TbInspId.Text               = "-";
            TbInspTargetFile.Text       = "-";
            TbInspJsonKey.Text          = "-";
            TbInspValueCompare.Text     = "-";
            TbInspRiskReason.Text       = "-";
            BtnInspResetOption.IsEnabled = false;
            return;
        }

        TbInspTitle.Text       = option.HasBadge ? $"{option.Title}  [{option.Badge}]" : option.Title;
        TbInspDescription.Text = string.IsNullOrWhiteSpace(option.Description) ? "（無說明）" : option.Description;
        TbInspId.Text          = string.IsNullOrWhiteSpace(option.Badge) ? option.Id : $"{option.Id}  [{option.Badge}]";
        TbInspTargetFile.Text  = SimplifyFileName(option.PrimaryTargetFile);
        TbInspJsonKey.Text     = option.PrimaryJsonKey;

        // A modified option that is also dirty gets ✎, a modified but clean one gets ✓, and an
        // unmodified one gets no mark.
        string flag = option.IsFactoryModified ? (option.IsDirty ? "✎" : "✓") : "";
        // Every quoted occurrence of the primary key is replaced by "_bp_" in both value strings.
        string factory  = option.FactoryValueDisplay
            .Replace($"\"{option.PrimaryJsonKey}\"", "\"_bp_\"", StringComparison.Ordinal)
            .Replace($"\"{option.PrimaryJsonKey}\" :", "\"_bp_\" :", StringComparison.Ordinal);
        string current  = option.CurrentValueDisplay
            .Replace($"\"{option.PrimaryJsonKey}\"", "\"_bp_\"", StringComparison.Ordinal)
            .Replace($"\"{option.PrimaryJsonKey}\" :", "\"_bp_\" :", StringComparison.Ordinal);
        TbInspValueCompare.Text       = $"原廠： {factory}\n現在： {current}{flag}";
        // Fixed red is used only when the option is neither dirty nor factory-modified.
        TbInspValueCompare.Foreground = (!option.IsDirty && !option.IsFactoryModified)
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x3D, 0x42))
            : CautionRiskBrush;

        TbInspRiskReason.Text       = option.RiskReason;
        // Any level other than Safe or Caution falls to the danger brush.
        TbInspRiskReason.Foreground = option.RiskLevel switch
        {
            ModRiskLevel.Safe    => SafeRiskBrush,
            ModRiskLevel.Caution => CautionRiskBrush,
            _                    => DangerRiskBrush,
        };
        BtnInspResetOption.IsEnabled = option.IsFactoryModified;
    }
}
