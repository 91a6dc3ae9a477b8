namespace ModPackInstaller.Pages;

/// <summary>
/// View model for a category filter option.
/// </summary>
public class CategoryViewModel
{
    /// <summary>
    /// Starts empty rather than null, so Name is never null unless a caller sets it null.
    /// </summary>
    private string _name = "";
    public string Name { get => _name; set => _name = value; }
    public string Title => Name;
    public int Count { get; set; }

    /// <summary>
    /// The value used for filtering.
    /// </summary>
    public string FilterValue { get; set; }

    /// <summary>
    /// True if this category is an option category.
    /// </summary>
    public bool IsOptionCategory { get; set; }
}
