/*
 * Holds one installer option as a bindable view model and tracks three values for it: the current
 * one that the UI edits, an initial one that marks what is installed now, and a factory one fixed
 * when the option is first set up. The Initialize methods set all three quietly, and the public
 * setters change only the current value. The Sync methods move current and initial together, and
 * the reset methods copy the factory value back. Each change raises PropertyChanged for every
 * derived property, so bound views refresh dirty flags and display text. Risk level and risk text
 * come from ModOptionsLoader and are combined across the tree of child options.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ModPackInstaller.Services
{
    /// <summary>
    /// Toggle options keep their state in the bool fields and other types keep it in the choice-id
    /// strings, so each type of option uses only one of the two field sets.
    /// </summary>
    public class ModOptionItem : INotifyPropertyChanged
    {
        /// <summary>
        /// An empty string means no choice is selected; the setters and the Sync and Initialize
        /// methods turn null into it.
        /// </summary>
        private string _selectedChoiceId = "";
        private bool   _toggleValue;
        private string _initialSelectedChoiceId = "";
        private bool   _initialToggleValue;
        /// <summary>
        /// Only InitializeChoice and InitializeToggle write the factory fields, so later syncs and
        /// resets never move this baseline.
        /// </summary>
        private string _factorySelectedChoiceId = "";
        private bool   _factoryToggleValue;

        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public string Badge { get; set; } = "";
        public int MinSchemaVersion { get; set; } = 1;
        public string? ParentId { get; set; }
        public ModOptionType Type { get; set; } = ModOptionType.Toggle;
        public List<string> VisibleWhenParentValues { get; set; } = new();
        public List<ModOptionItem> Children { get; set; } = new();
        public List<ModOptionChoiceItem> Choices { get; set; } = new();
        public List<ModOptionActionItem> Actions { get; set; } = new();

        public bool ToggleValue
        {
            get => _toggleValue;
            // The extra notifications are needed because the derived properties are computed on
            // demand and have no setters of their own to tell bound views they changed.
            set
            {
                if (_toggleValue != value)
                {
                    _toggleValue = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(IsDirty));
                    NotifyPropertyChanged(nameof(IsFactoryModified));
                    NotifyPropertyChanged(nameof(CurrentValueAsString));
                    NotifyPropertyChanged(nameof(CurrentValueDisplay));
                }
            }
        }

        public string SelectedChoiceId
        {
            get => _selectedChoiceId;
            // Ids are compared ignoring case, so setting "Fast" when "fast" is stored raises no
            // events and keeps the stored casing.
            set
            {
                var v = value ?? "";
                if (!string.Equals(_selectedChoiceId, v, StringComparison.OrdinalIgnoreCase))
                {
                    _selectedChoiceId = v;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(SelectedChoice));
                    NotifyPropertyChanged(nameof(IsDirty));
                    NotifyPropertyChanged(nameof(IsFactoryModified));
                    NotifyPropertyChanged(nameof(CurrentValueAsString));
                    NotifyPropertyChanged(nameof(CurrentValueDisplay));
                }
            }
        }

        /// <summary>
        /// For Toggle options this gives lowercase "true" or "false"; for any other type it gives
        /// the raw choice id.
        /// </summary>
        public string CurrentValueAsString => Type != ModOptionType.Toggle ? SelectedChoiceId : (ToggleValue ? "true" : "false");

        public bool InitialToggleValue => _initialToggleValue;
        public string InitialSelectedChoiceId => _initialSelectedChoiceId;
        public bool FactoryToggleValue => _factoryToggleValue;
        public string FactorySelectedChoiceId => _factorySelectedChoiceId;

        /// <summary>
        /// Only Select options compare choice ids; every other type compares toggle values. For
        /// example, a toggle initialized true and then set false is dirty until
        /// SyncInstalledToggle(false) moves the initial value.
        /// </summary>
        public bool IsDirty => Type == ModOptionType.Select
            ? !string.Equals(SelectedChoiceId, _initialSelectedChoiceId, StringComparison.OrdinalIgnoreCase)
            : ToggleValue != _initialToggleValue;

        /// <summary>
        /// This works like IsDirty but against the factory baseline, so a synced option can be
        /// clean and still factory-modified.
        /// </summary>
        public bool IsFactoryModified => Type == ModOptionType.Select
            ? !string.Equals(SelectedChoiceId, _factorySelectedChoiceId, StringComparison.OrdinalIgnoreCase)
            : ToggleValue != _factoryToggleValue;

        public ModOptionChoiceItem? SelectedChoice =>
            Choices.FirstOrDefault(c => string.Equals(c.Id, SelectedChoiceId, StringComparison.OrdinalIgnoreCase));

        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
        public bool HasCategory => !string.IsNullOrWhiteSpace(Category);
        public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);
        public bool HasChildren => Children.Count > 0;

        public string? PackageClient { get; set; }

        /// <summary>
        /// Computed again on every read by walking the whole subtree, so a parent reports the
        /// highest level among itself and all its descendants. For example, a Safe parent with one
        /// child at a higher level reports that child's level.
        /// </summary>
        public ModRiskLevel RiskLevel
        {
            get
            {
                var riskLevel = ModOptionsLoader.GetModuleRiskLevel(Id, PackageClient, ParentId);
                var childDangerMax = Children.Count == 0
                    ? (int)ModRiskLevel.Safe
                    : Children.Max(c => (int)c.RiskLevel);
                return (ModRiskLevel)System.Math.Max((int)riskLevel, childDangerMax);
            }
        }

        public string RiskBadgeText => ModOptionsLoader.GetModuleRiskBadgeText(RiskLevel);

        /// <summary>
        /// Children are compared with this option's own loader level, not with the combined
        /// RiskLevel, so the suffix is added whenever any descendant raises the level above this
        /// option's own.
        /// </summary>
        public string RiskReason
        {
            get
            {
                var reason = ModOptionsLoader.GetModuleRiskReason(Id, PackageClient, ParentId);
                var childDangerReason = Children.Any(c => c.RiskLevel > ModOptionsLoader.GetModuleRiskLevel(Id, PackageClient, ParentId))
                    ? " (children require higher permission)"
                    : "";
                return reason + childDangerReason;
            }
        }

        /// <summary>
        /// One specific Id always gets a fixed layout file path. Otherwise the primary action's
        /// Target is returned with '☮' replaced by 'π', or a placeholder when there is no action or
        /// its target is blank.
        /// </summary>
        public string? PrimaryTargetFile
        {
            get
            {
                if (string.Equals(Id, "mod.missav.toolbar_toggle", StringComparison.OrdinalIgnoreCase))
                    return "config/UILayoutConfigs/App.UILayout.json";

                var action = GetPrimaryAction();
                if (action is null || string.IsNullOrWhiteSpace(action.Target))
                    return "(no target ☮ unavailable)";

                return action.Target.Replace('☮', 'π');
            }
        }

        public string? PrimaryJsonKey
        {
            // The fallback order is a fixed key for one special Id, then the action's JSON Path,
            // then its MatchLine with a "Patch: " prefix, and finally the option Id itself.
            get
            {
                if (string.Equals(Id, "hm.profile.git_history_toggle", StringComparison.OrdinalIgnoreCase))
                    return "gitRestartCmds";

                var action = GetPrimaryAction();
                if (action is null)
                    return Id;

                if (!string.IsNullOrWhiteSpace(action.Path))
                    return action.Path;

                // For patch/file actions without a JSON path, show the match line
                if (!string.IsNullOrWhiteSpace(action.MatchLine))
                    return "Patch: " + action.MatchLine;

                return Id;
            }
        }

        /// <summary>
        /// For Select options the selected choice's action list wins even when it is empty, because
        /// ?? skips only null. The first choice is used when nothing matches, and the option's own
        /// Actions only when there are no choices. Inside that list, an action whose Target
        /// contains '☮' comes first; otherwise the first action is used, or null if the list is
        /// empty.
        /// </summary>
        private ModOptionActionItem? GetPrimaryAction()
        {
            var actions = Type == ModOptionType.Select
                ? (SelectedChoice?.Actions ?? Choices.FirstOrDefault()?.Actions ?? Actions)
                : Actions;
            return actions.FirstOrDefault(a => a.Target.Contains('☮')) ?? actions.FirstOrDefault();
        }

        public string FactoryValueDisplay => Type != ModOptionType.Toggle
            ? ResolveChoiceLabel(FactorySelectedChoiceId)
            : (FactoryToggleValue ? "Enabled" : "Disabled");

        public string InitialValueDisplay => Type != ModOptionType.Toggle
            ? ResolveChoiceLabel(InitialSelectedChoiceId)
            : (InitialToggleValue ? "Enabled" : "Disabled");

        public string CurrentValueDisplay => Type != ModOptionType.Toggle
            ? ResolveChoiceLabel(SelectedChoiceId)
            : (ToggleValue ? "Enabled" : "Disabled");

        /// <summary>
        /// A blank id gives "-", an id with no matching choice is shown as is, and a match with a
        /// label gives for example "fast (Fast mode)".
        /// </summary>
        private string ResolveChoiceLabel(string choiceId)
        {
            if (string.IsNullOrWhiteSpace(choiceId))
                return "-";

            var choice = Choices.FirstOrDefault(c => string.Equals(c.Id, choiceId, StringComparison.OrdinalIgnoreCase));
            if (choice is null)
                return choiceId;

            return string.IsNullOrWhiteSpace(choice.Label) ? choiceId : $"{choice.Id} ({choice.Label})";
        }

        /// <summary>
        /// Only the current value goes back to factory and the initial value stays, so after this
        /// the option reads as dirty whenever the installed state differs from factory.
        /// </summary>
        public void ResetSingleOption()
        {
            if (Type == ModOptionType.Toggle)
                ToggleValue = _factoryToggleValue;
            else
                SelectedChoiceId = _factorySelectedChoiceId;
        }

        /// <summary>
        /// Runs depth-first over the whole subtree, and each change is raised through the public
        /// setters.
        /// </summary>
        public void ResetToDefault()
        {
            ResetSingleOption();

            foreach (var child in Children)
                child.ResetToDefault();
        }

        /// <summary>
        /// Writes the fields directly and raises no events, so it suits setup before the item is
        /// bound; all three toggle values start equal, so the option is neither dirty nor
        /// factory-modified.
        /// </summary>
        public void InitializeToggle(bool value)
        {
            _toggleValue = value;
            _initialToggleValue = value;
            _factoryToggleValue = value;
        }

        /// <summary>
        /// A null value is stored as an empty string in all three choice fields, and no events are
        /// raised.
        /// </summary>
        public void InitializeChoice(string? value)
        {
            _selectedChoiceId = value ?? "";
            _initialSelectedChoiceId = _selectedChoiceId;
            _factorySelectedChoiceId = _selectedChoiceId;
        }

        /// <summary>
        /// Unlike ResetToDefault, this also moves the initial value to factory, so the whole
        /// subtree afterwards reads as both clean and unmodified. The fields are written directly,
        /// so the notifications are raised by hand, including InitialValueDisplay, which the
        /// setters never raise.
        /// </summary>
        internal void ResetToFactoryBaseline()
        {
            if (Type == ModOptionType.Toggle)
            {
                _toggleValue = _factoryToggleValue;
                _initialToggleValue = _factoryToggleValue;
                NotifyPropertyChanged(nameof(ToggleValue));
                NotifyPropertyChanged(nameof(IsDirty));
                NotifyPropertyChanged(nameof(IsFactoryModified));
                NotifyPropertyChanged(nameof(CurrentValueAsString));
                NotifyPropertyChanged(nameof(CurrentValueDisplay));
                NotifyPropertyChanged(nameof(InitialValueDisplay));
            }
            else
            {
                _selectedChoiceId = _factorySelectedChoiceId;
                _initialSelectedChoiceId = _factorySelectedChoiceId;
                NotifyPropertyChanged(nameof(SelectedChoiceId));
                NotifyPropertyChanged(nameof(SelectedChoice));
                NotifyPropertyChanged(nameof(IsDirty));
                NotifyPropertyChanged(nameof(IsFactoryModified));
                NotifyPropertyChanged(nameof(CurrentValueAsString));
                NotifyPropertyChanged(nameof(CurrentValueDisplay));
                NotifyPropertyChanged(nameof(InitialValueDisplay));
            }

            foreach (var child in Children)
                child.ResetToFactoryBaseline();
        }

        /// <summary>
        /// Records an installed state: current and initial both take the value, so IsDirty becomes
        /// false while IsFactoryModified still compares against factory. Children are not touched.
        /// </summary>
        internal void SyncInstalledToggle(bool value)
        {
            _toggleValue = value;
            _initialToggleValue = value;
            NotifyPropertyChanged(nameof(ToggleValue));
            NotifyPropertyChanged(nameof(IsDirty));
            NotifyPropertyChanged(nameof(IsFactoryModified));
            NotifyPropertyChanged(nameof(CurrentValueAsString));
            NotifyPropertyChanged(nameof(CurrentValueDisplay));
            NotifyPropertyChanged(nameof(InitialValueDisplay));
        }

        /// <summary>
        /// This is the choice version of SyncInstalledToggle; null becomes an empty string before
        /// both fields are set.
        /// </summary>
        internal void SyncInstalledChoice(string? value)
        {
            var normalized = value ?? "";
            _selectedChoiceId = normalized;
            _initialSelectedChoiceId = normalized;
            NotifyPropertyChanged(nameof(SelectedChoiceId));
            NotifyPropertyChanged(nameof(SelectedChoice));
            NotifyPropertyChanged(nameof(IsDirty));
            NotifyPropertyChanged(nameof(IsFactoryModified));
            NotifyPropertyChanged(nameof(CurrentValueAsString));
            NotifyPropertyChanged(nameof(CurrentValueDisplay));
            NotifyPropertyChanged(nameof(InitialValueDisplay));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so calls with no argument inside
        /// a setter report that property itself.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
