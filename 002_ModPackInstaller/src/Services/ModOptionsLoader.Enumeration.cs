/*
 * Walks a tree of option items depth-first and lazily, yielding each parent before its children;
 * one walk drops items failing IsVisible with their whole subtree, the other also keeps dirty
 * items and always descends.
 */
using System.Xml.Linq;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services;

public static partial class ModOptionsLoader
{
    public static IEnumerable<ModOptionItem> EnumerateVisible(IEnumerable<ModOptionItem> items, IDictionary<string, ModOptionItem> allById)
    {
        foreach (var item in items)
        {
            if (!IsVisible(item, allById))
            {
                // Skipping here also skips this item's children, so a hidden parent hides its
                // entire subtree.
                continue;
            }

            yield return item;
            foreach (var child in EnumerateVisible(item.Children, allById))
            {
                yield return child;
            }
        }
    }

    public static IEnumerable<ModOptionItem> EnumerateVisibleOrDirty(IEnumerable<ModOptionItem> items, IDictionary<string, ModOptionItem> allById)
    {
        foreach (var item in items)
        {
            if (IsVisible(item, allById) || item.IsDirty)
            {
                yield return item;
            }

            // Runs whether or not the item was yielded, so a visible or dirty child under a hidden
            // parent still appears.
            foreach (var child in EnumerateVisibleOrDirty(item.Children, allById))
            {
                yield return child;
            }
        }
    }
}
