using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// Picks the layout a caller should work on. It takes the one the ambient layout
/// context names when that layout is among those the caller loaded. Otherwise it
/// takes the first loaded layout.
/// </summary>
public static class CurrentLayoutContextExtensions
{
    /// <param name="context">The ambient layout context; absent or empty falls back to the first layout.</param>
    /// <param name="layouts">The layouts the caller has already loaded, in their own order.</param>
    /// <returns>The layout the context names if it is among them, otherwise the first one, otherwise null.</returns>
    public static LayoutListItem? ResolveLayout(
        this ICurrentLayoutContext? context,
        IReadOnlyList<LayoutListItem>? layouts)
    {
        // A null or empty list returns null before the context is read, so the result is always
        // one of the caller's own layouts or nothing.
        if (layouts is null || layouts.Count == 0)
        {
            return null;
        }

        // A null context and a context with no current layout both fall through to the first
        // layout.
        var current = context?.Current;
        if (current is not null)
        {
            foreach (var layout in layouts)
            {
                // The first layout with a matching Id wins, so a later duplicate is never
                // returned.
                if (layout.Id == current.LayoutId)
                {
                    return layout;
                }
            }
        }

        // A context naming a layout the caller did not load is passed over without notice, and the
        // first layout is used instead.
        return layouts[0];
    }

    /// <summary>
    /// The same choice over the operator's own loaded layout list.
    /// </summary>
    public static OperatorLayout? ResolveLayout(
        this ICurrentLayoutContext? context,
        IReadOnlyList<OperatorLayout>? layouts)
    {
        // Same rules as the overload above, over operator layouts.
        if (layouts is null || layouts.Count == 0)
        {
            return null;
        }

        var current = context?.Current;
        if (current is not null)
        {
            foreach (var layout in layouts)
            {
                if (layout.Id == current.LayoutId)
                {
                    return layout;
                }
            }
        }

        return layouts[0];
    }
}

/// <summary>
/// A layout summary as the operator services see it.
/// </summary>
public sealed record OperatorLayout(Guid Id, string Name);

/// <summary>
/// A train as an operator's panels see it.
/// </summary>
/// <param name="Id">The train's identifier.</param>
/// <param name="Name">The name the train was saved under.</param>
/// <param name="Symbol">
/// A short reporting mark, or empty when none was recorded.
/// </param>
public sealed record OperatorTrain(Guid Id, string Name, string Symbol)
{
    /// <summary>
    /// What a panel should draw for this train: the mark when one exists, and
    /// the full name when it does not.
    /// </summary>
    public string Display
        => string.IsNullOrWhiteSpace(Symbol) ? Name : Symbol;
}
