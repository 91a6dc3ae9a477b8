using System.ComponentModel;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

/// <summary>
/// View model for a mod item in the mod list.
/// </summary>
public class ModListItemViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly ModPackInstaller.Services.ModItem _mod;
    private bool _isSelected;

    public ModPackInstaller.Services.ModItem Mod => _mod;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raises PropertyChanged on every assignment, even when the value is unchanged, so
            // bound controls always refresh.
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Never raises a change notification, so it reflects the mod's category and title as they
    /// stood when the binding last read it.
    /// </summary>
    public string DisplayText
    {
        get
        {
            // Show category badge if mod has category
            if (!string.IsNullOrEmpty(_mod.Category))
            {
                return $"[{_mod.Category}] {_mod.Title}";
            }
            return _mod.Title;
        }
    }

    public bool HasCategory => !string.IsNullOrWhiteSpace(_mod.Category);
    public bool IsActive => IsSelected;
    public string CategoryTitle => _mod.Category;

    /// <summary>
    /// Nothing sets it, so no mod counts as a system-group mod.
    /// </summary>
    public ModCategory? CategoryGroupKind { get; set; }

    public ModListItemViewModel(ModPackInstaller.Services.ModItem mod)
    {
        // Fixed for the object's lifetime; the readonly field cannot be reassigned.
        _mod = mod;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}

public enum ModCategory
{
    SystemGroup
}
