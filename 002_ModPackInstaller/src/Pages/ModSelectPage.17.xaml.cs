using System.Buffers.Text;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : System.Windows.Controls.Page, IWizardPage
{
    public void PrepareForDisplay()
    {
        WizardSteps.SetStep(StepNav, 2);
        LoadTree();
    }

    public void OnLeaving()
    {
        // Tag clearing runs before saving, so any change it makes is in place when the
        // configurations are written.
        ClearTagIfMismatch();
        SaveModuleConfigurationsToDb();
    }

    private void SaveModuleConfigurationsToDb()
    {
        // A null or empty tree saves nothing, leaving earlier stored configurations as they were.
        if (_tree is not { Count: > 0 }) return;
        var main = (MainWindow)System.Windows.Application.Current.MainWindow;
        foreach (var vm in _tree)
        {
            var m = vm.Mod;
            bool isActive = vm.IsSelected;
            // Each module gets its own dictionary; option ids only need to be unique within one
            // module.
            var optionsDict = new System.Collections.Generic.Dictionary<string, int>();
            SaveOptionsRecursive(m.Options, optionsDict);
            main.WebModuleConfigs.SetModuleConfiguration(m.Id, isActive, optionsDict, m.Version);
        }
    }

    private void SaveOptionsRecursive(IEnumerable<ModOptionItem> options, System.Collections.Generic.IDictionary<string, int> dict)
    {
        foreach (var opt in options)
        {
            if (!string.IsNullOrEmpty(opt.Id))
            {
                if (opt.Type == ModOptionType.Toggle)
                {
                    dict[opt.Id] = opt.ToggleValue ? 1 : 0;
                }
                else if (opt.Type == ModOptionType.SingleChoice && !string.IsNullOrEmpty(opt.SelectedChoiceId))
                {
                    // A choice is stored as its index in Choices, not its id; -1 when Choices is
                    // null or the id is not found, so reordering choices changes what saved values
                    // mean.
                    dict[opt.Id] = opt.Choices?.FindIndex(c => c.Id == opt.SelectedChoiceId) ?? -1;
                }
            }

            // Recursion runs even for options without an Id, so unnamed group options still save
            // the settings nested under them.
            if (opt.Type == ModOptionType.SingleChoice && opt.Choices is not null)
            {
                // Only the selected choice's nested options are saved; options under unselected
                // choices are left out of the dictionary.
                var selected = opt.Choices.Find(c => c.Id == opt.SelectedChoiceId);
                if (selected is not null)
                {
                    SaveOptionsRecursive(selected.Options, dict);
                }
            }
            else if (opt.Type == ModOptionType.Toggle && opt.ChildOptions is not null)
            {
                SaveOptionsRecursive(opt.ChildOptions, dict);
            }
        }
    }

    private sealed record CategoryViewModel(
        string             Key,
        string             Label,
        int                Count,
        string             ShortLabel,
        CategoryColorDef   BgColor,
        CategoryColorDef   TextColor,
        CategoryColorDef   BadgeBgColor,
        CategoryColorDef   BadgeTextColor)
    {
        public string WorldTag { get; init; } = "";

        public bool IsWorldTag => WorldTag.Length > 0;

        /// <summary>Filter value used when clicking a stored (as-typed) or AnyOf-expanded tag pill.</summary>
        public string FilterValue => IsWorldTag ? WorldTag : Key;

        public bool IsSelected      { get; set; }
        public bool IsPreFiltered   { get; set; }

        public SolidColorBrush BgBrush            => SelPill.Brush(BgColor);
        public SolidColorBrush TextBrush          => SelPill.Brush(TextColor);
        public SolidColorBrush BadgeBgBrush       => SelPill.Brush(BadgeBgColor);
        public SolidColorBrush BadgeTextBrush     => SelPill.Brush(BadgeTextColor);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Held-down F12 repeats are ignored so one press opens only one diagnostics window.
        if (e.Key != System.Windows.Input.Key.F12 || e.IsRepeat) return;
        var vm = ViewModel;
        // The highlighted tree item wins; MiddleItem is the fallback when none is selected.
        var module = vm.SelectedTreeItem?.Mod ?? vm.MiddleItem?.Mod;
        if (module is null) return;
        var diagView = new ModPackInstaller.Controls.ModuleDiagnosticsView(module) { Owner = System.Windows.Application.Current.MainWindow };
        diagView.Show();
    }
}
