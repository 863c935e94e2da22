using System.Collections.Generic;
using NorraTia.Application.RenvaTor.Painting;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Pure cycling rule for the paint-brush selection: a wrap-around ordinal cycle.
/// </summary>
public static class PaintBrushSelection
{
    /// <summary>
    /// Steps the selection by <paramref name="delta"/> through
    /// <paramref name="brushes"/>, wrapping end to end. An unknown
    /// <paramref name="selectedId"/> snaps to the first brush on a forward step
    /// and the last on a backward step; an empty list returns it untouched.
    /// </summary>
    /// <param name="brushes">The available brushes, in display order.</param>
    /// <param name="selectedId">The current selection, matched ordinally.</param>
    /// <param name="delta">+1 steps forward, -1 steps backward.</param>
    /// <returns>The id to select next.</returns>
    public static string Step(IReadOnlyList<PaintBrush> brushes, string selectedId, int delta)
    {
        // A zero delta returns the id unchanged, even when that id is unknown.
        if (brushes.Count == 0 || delta == 0) return selectedId;
        var index = -1;
        for (var i = 0; i < brushes.Count; i++)
        {
            if (string.Equals(brushes[i].Id, selectedId, System.StringComparison.Ordinal)) { index = i; break; }
        }

        if (index < 0) return delta > 0 ? brushes[0].Id : brushes[^1].Id;
        // C# % keeps the dividend's sign, so adding Count folds negatives back into range for any
        // delta. For example, index 0, delta -1, count 4 gives (-1 % 4 + 4) % 4 = 3.
        var stepped = ((index + delta) % brushes.Count + brushes.Count) % brushes.Count;
        return brushes[stepped].Id;
    }
}
