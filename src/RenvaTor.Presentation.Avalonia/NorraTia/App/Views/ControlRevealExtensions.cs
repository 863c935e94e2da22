using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace NorraTia.App.Views;

/// <summary>Opens an expander of a neighbouring view from a shortcut of another.</summary>
internal static class ControlRevealExtensions
{
    /// <summary>
    /// Walks up from the control; at the first ancestor that is, or holds, a view of type T, the
    /// expander named <paramref name="name"/> in that view's name scope is expanded and scrolled
    /// into view. Nothing happens when no such view or expander is found.
    /// </summary>
    public static void RevealAncestor<T>(this Control control, string name) where T : Control
    {
        foreach (Visual ancestor in control.GetVisualAncestors())
        {
            T? view = ancestor as T ?? ancestor.GetVisualDescendants().OfType<T>().FirstOrDefault();
            if (view is null)
            {
                continue;
            }
            if (view.FindControl<Expander>(name) is { } expander)
            {
                expander.IsExpanded = true;
                expander.BringIntoView();
            }
            return;
        }
    }
}
