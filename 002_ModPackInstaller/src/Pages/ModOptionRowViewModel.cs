/*
 * Adapts one mod option into a bindable row for a tree-style option list, turning the option's
 * type, toggle value, badge, risk level and depth into text, geometry and shared brushes. Most
 * display properties are computed on every read from the wrapped option, so the view only
 * refreshes them when PropertyChanged is raised. Setting IsInspected raises its own notifications,
 * while changes to the option's value or modified state must be followed by a call to
 * NotifyStateChanged. Depth and IsGroupExpanded are fixed at construction, so a change in
 * expansion needs a new row instance.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public class ModOptionRowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Brushes are static and shared by every row, so each row only picks references and never
    /// allocates per row.
    /// </summary>
    private static readonly Brush RootEnabledCardBackground =
        new SolidColorBrush(Color.FromRgb(0xE3, 0xF2, 0xFD));

    private static readonly Brush RootDisabledCardBackground =
        new SolidColorBrush(Color.FromRgb(0xF2, 0xF6, 0xFA));

    private static readonly Brush ChildCardBackground =
        new SolidColorBrush(Color.FromRgb(0xFA, 0xFC, 0xFE));

    private static readonly Brush InspectedCardBackground =
        new SolidColorBrush(Color.FromRgb(0xF0, 0xF7, 0xFF));

    private static readonly Brush DefaultCardBorderBrush =
        new SolidColorBrush(Color.FromRgb(0xD8, 0xE3, 0xEE));

    private static readonly Brush InspectedCardBorderBrush =
        new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0));

    private static readonly Brush RootTitleForeground =
        new SolidColorBrush(Color.FromRgb(0x24, 0x32, 0x42));

    private static readonly Brush ChildTitleForeground =
        new SolidColorBrush(Color.FromRgb(0x52, 0x5B, 0x66));

    private static readonly Brush DisabledTitleForeground =
        new SolidColorBrush(Color.FromRgb(0x9A, 0xA5, 0xB0));

    private static readonly Brush InactiveBadgeBackground =
        new SolidColorBrush(Color.FromRgb(0xEC, 0xEF, 0xF3));

    private static readonly Brush InactiveBadgeBorderBrush =
        new SolidColorBrush(Color.FromRgb(0xCF, 0xD6, 0xDE));

    private static readonly Brush InactiveBadgeForeground =
        new SolidColorBrush(Color.FromRgb(0x7D, 0x86, 0x93));

    /// <summary>
    /// Each risk set (background, border, stripe, foreground) has a Safe, Caution and Danger
    /// variant, picked by the RiskLevel chains below; the stripe brushes reuse the same colours as
    /// the border brushes.
    /// </summary>
    private static readonly Brush SafeRiskBackground = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
    private static readonly Brush CautionRiskBackground = new SolidColorBrush(Color.FromRgb(0xFF, 0xF3, 0xE0));
    private static readonly Brush DangerRiskBackground = new SolidColorBrush(Color.FromRgb(0xFD, 0xE8, 0xE8));
    private static readonly Brush SafeRiskBorderBrush = new SolidColorBrush(Color.FromRgb(0x97, 0xC7, 0x9E));
    private static readonly Brush CautionRiskBorderBrush = new SolidColorBrush(Color.FromRgb(0xD8, 0x9A, 0x2B));
    private static readonly Brush DangerRiskBorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0x5A, 0x54));
    private static readonly Brush SafeRiskStripeBrush = new SolidColorBrush(Color.FromRgb(0x97, 0xC7, 0x9E));
    private static readonly Brush CautionRiskStripeBrush = new SolidColorBrush(Color.FromRgb(0xD8, 0x9A, 0x2B));
    private static readonly Brush DangerRiskStripeBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0x5A, 0x54));
    private static readonly Brush SafeRiskForegroundBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
    private static readonly Brush CautionRiskForegroundBrush = new SolidColorBrush(Color.FromRgb(0x9A, 0x67, 0x00));
    private static readonly Brush DangerRiskForegroundBrush = new SolidColorBrush(Color.FromRgb(0xB7, 0x37, 0x28));
    /// <summary>
    /// The Alt variants are used for badges that IsHotkeyBadge accepts, and the plain variants for
    /// every other badge.
    /// </summary>
    private static readonly Brush CompactFeaturedBadgeBackground = new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xCC));
    private static readonly Brush CompactFeaturedBadgeBorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xB3, 0x6A));
    private static readonly Brush CompactFeaturedBadgeForeground = new SolidColorBrush(Color.FromRgb(0x8D, 0x58, 0x12));
    private static readonly Brush CompactFeaturedBadgeBackgroundAlt = new SolidColorBrush(Color.FromRgb(0xFF, 0xED, 0xD9));
    private static readonly Brush CompactFeaturedBadgeBorderBrushAlt = new SolidColorBrush(Color.FromRgb(0xE3, 0xA8, 0x66));
    private static readonly Brush CompactFeaturedBadgeForegroundAlt = new SolidColorBrush(Color.FromRgb(0x8A, 0x4B, 0x08));

    /// <summary>
    /// Backing field for IsInspected; the constructor sets it directly, so no change event fires
    /// during construction.
    /// </summary>
    private bool _isInspected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ModOptionItem Option { get; }
    public int Depth { get; }
    public bool IsGroupExpanded { get; }

    public bool IsInspected
    {
        get => _isInspected;
        set
        {
            // Returning early on an unchanged value avoids redundant notifications and repeated
            // rebinding in the view.
            if (_isInspected == value)
                return;

            _isInspected = value;
            OnPropertyChanged(nameof(IsInspected));
            // CardBackground and CardBorderBrush both branch on IsInspected first, so they must be
            // re-announced together with it.
            OnPropertyChanged(nameof(CardBackground));
            OnPropertyChanged(nameof(CardBorderBrush));
        }
    }

    public ModOptionRowViewModel(ModOptionItem option, int depth, bool isGroupExpanded, bool isInspected)
    {
        Option = option;
        Depth = depth;
        IsGroupExpanded = isGroupExpanded;
        _isInspected = isInspected;
    }

    /// <summary>
    /// Call this after the option's value or factory-modified state changes. It re-announces only
    /// the listed properties; other members such as RowTooltip or the risk brushes are not
    /// refreshed here.
    /// </summary>
    public void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(ShowResetButton));
        OnPropertyChanged(nameof(ShowValueBadge));
        OnPropertyChanged(nameof(TitleForeground));
        OnPropertyChanged(nameof(CardBackground));
        OnPropertyChanged(nameof(MonospaceValueTag));
        OnPropertyChanged(nameof(BadgeBackground));
        OnPropertyChanged(nameof(BadgeBorderBrush));
        OnPropertyChanged(nameof(BadgeForeground));
    }

    public bool IsToggle => Option.Type == ModOptionType.Toggle;

    public bool IsSelect => Option.Type == ModOptionType.SelectSingle;

    public bool HasBadge => Option.HasBadge;

    public bool HasExpandableChildren => Option.Children.Count > 0;

    /// <summary>
    /// Only nested rows that have children get the prefix; root rows (Depth 0) and leaf rows do
    /// not.
    /// </summary>
    public bool ShowTreePrefix => Depth > 0 && HasExpandableChildren;

    public string ExpandGlyph => IsGroupExpanded ? "-" : "+";

    /// <summary>
    /// Path data for the chevron; the geometry switches with IsGroupExpanded, which is fixed for
    /// the life of this row.
    /// </summary>
    public string ExpandChevronGeometry =>
        IsGroupExpanded
            ? "M 0 5 L 6 0 L 12 5 L 11 7 L 6 3 L 1 7 Z"
            : "M 5 0 L 7 1 L 7 11 L 5 12 L 0 6 Z";

    public string TreePrefixGlyph => "|-";

    /// <summary>
    /// Indents 20 units per depth level on the left, for example Depth 2 gives a left margin of 40,
    /// with a fixed right margin of 4.
    /// </summary>
    public Thickness TreeIndentMargin => new(Depth * 20, 0, 4, 0);
    public bool ShowResetButton => Option.IsFactoryModified;

    /// <summary>
    /// A value badge shows only for toggles that carry a badge, and a badge equal to "HUD" in any
    /// letter case is excluded.
    /// </summary>
    public bool ShowValueBadge =>
        IsToggle && Option.HasBadge && !string.Equals(Option.Badge, "HUD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps risk to a one-character code: Low and Moderate have their own codes, and any other
    /// level falls through to the third code.
    /// </summary>
    public string CompactRiskCode
    {
        get
        {
            if (Option.RiskLevel == ModRiskLevel.Low)
                return "安";
            if (Option.RiskLevel == ModRiskLevel.Moderate)
                return "留";
            return "危";
        }
    }

    public string RiskBadgeText => Option.RiskBadgeText;

    public string RiskTooltip => Option.RiskReason;

    /// <summary>
    /// Builds the title, followed by the badge in brackets when there is one, then the description
    /// (or a fixed placeholder when it is null or whitespace), then the risk badge text, each part
    /// on its own line.
    /// </summary>
    public string RowTooltip => $"{(Option.HasBadge ? $"{Option.Title}  [{Option.Badge}]" : Option.Title)}\n{(string.IsNullOrWhiteSpace(Option.Description) ? "这个选项的说明还没有补充。" : Option.Description)}{Environment.NewLine}{Option.RiskBadgeText}";

    /// <summary>
    /// The risk brushes share one pattern: Low picks Safe, Moderate picks Caution, and any other
    /// level picks Danger.
    /// </summary>
    public Brush RiskStripeBrush =>
        Option.RiskLevel == ModRiskLevel.Low
            ? SafeRiskStripeBrush
            : Option.RiskLevel == ModRiskLevel.Moderate
                ? CautionRiskStripeBrush
                : DangerRiskStripeBrush;

    public Brush RiskBackground =>
        Option.RiskLevel == ModRiskLevel.Low
            ? SafeRiskBackground
            : Option.RiskLevel == ModRiskLevel.Moderate
                ? CautionRiskBackground
                : DangerRiskBackground;

    public Brush RiskBorderBrush =>
        Option.RiskLevel == ModRiskLevel.Low
            ? SafeRiskBorderBrush
            : Option.RiskLevel == ModRiskLevel.Moderate
                ? CautionRiskBorderBrush
                : DangerRiskBorderBrush;

    public Brush RiskForeground =>
        Option.RiskLevel == ModRiskLevel.Low
            ? SafeRiskForegroundBrush
            : Option.RiskLevel == ModRiskLevel.Moderate
                ? CautionRiskForegroundBrush
                : DangerRiskForegroundBrush;

    public double TitleFontSize => Depth == 0 ? 14.5 : 12.9;

    public FontWeight TitleFontWeight => Depth == 0 ? FontWeights.SemiBold : FontWeights.Normal;

    /// <summary>
    /// Only a root-level toggle that is off is greyed out; child rows keep the child colour
    /// whatever their value.
    /// </summary>
    public Brush TitleForeground =>
        IsToggle && !Option.ToggleValue && Depth == 0
            ? DisabledTitleForeground
            : Depth == 0 ? RootTitleForeground : ChildTitleForeground;

    /// <summary>
    /// Inspection wins over everything else. Otherwise root rows are shaded by ToggleValue,
    /// whatever the option type, and all child rows share one background.
    /// </summary>
    public Brush CardBackground =>
        IsInspected
            ? InspectedCardBackground
            : Depth == 0
                ? Option.ToggleValue
                    ? RootEnabledCardBackground
                    : RootDisabledCardBackground
                : ChildCardBackground;

    public Brush CardBorderBrush =>
        IsInspected
            ? InspectedCardBorderBrush
            : DefaultCardBorderBrush;

    /// <summary>
    /// Shows the badge text when there is one, or else "ON" or "OFF" taken from ToggleValue.
    /// </summary>
    public string MonospaceValueTag => Option.HasBadge ? Option.Badge : Option.ToggleValue ? "ON" : "OFF";

    /// <summary>
    /// The badge colours follow one order: a badge chooses the hotkey or the plain featured set,
    /// and with no badge an on value uses the danger brushes and an off value uses the inactive
    /// greys.
    /// </summary>
    public Brush BadgeBackground =>
        Option.HasBadge
            ? IsHotkeyBadge(Option.Badge)
                ? CompactFeaturedBadgeBackgroundAlt
                : CompactFeaturedBadgeBackground
            : Option.ToggleValue
                ? DangerRiskBackground
                : InactiveBadgeBackground;

    public Brush BadgeBorderBrush =>
        Option.HasBadge
            ? IsHotkeyBadge(Option.Badge)
                ? CompactFeaturedBadgeBorderBrushAlt
                : CompactFeaturedBadgeBorderBrush
            : Option.ToggleValue
                ? DangerRiskBorderBrush
                : InactiveBadgeBorderBrush;

    public Brush BadgeForeground =>
        Option.HasBadge
            ? IsHotkeyBadge(Option.Badge)
                ? CompactFeaturedBadgeForegroundAlt
                : CompactFeaturedBadgeForeground
            : Option.ToggleValue
                ? DangerRiskForegroundBrush
                : InactiveBadgeForeground;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Only called when the option has a badge. The "F1" prefix check also matches "F10", "F11" and
    /// "F12", and "NUM" matches names such as "NUMPAD5". Matching ignores letter case, so "hotkey"
    /// is accepted too.
    /// </summary>
    private static bool IsHotkeyBadge(string badge)
    {
        if (badge.StartsWith("F1", StringComparison.OrdinalIgnoreCase) ||
            badge.StartsWith("NUM", StringComparison.OrdinalIgnoreCase))
            return true;

        return badge.Equals("HOTKEY", StringComparison.OrdinalIgnoreCase);
    }
}
