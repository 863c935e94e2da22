using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>
/// Fitting a name on a dispatcher block: one line where it fits, two where that letters it larger.
/// </summary>
public static class DispatcherBlockName
{
    /// <summary>The largest lettering size, as a fraction of a cell of track.</summary>
    public const float Size = 0.5f;

    /// <summary>The line height, in em.</summary>
    public const float LineHeight = 1.1f;

    /// <summary>
    /// The name's lines, and the size to letter them at. The name goes on one full-size line when it
    /// fits the block as it stands, and wraps only where that leaves it larger: the wrap whose longest
    /// line is shortest.
    /// </summary>
    public static IReadOnlyList<string> Lines(string text, float cellSize, float length, out float size)
    {
        // Characters fitted across a line between the borders, with a margin.
        static float Fit(int characters, float width)
        {
            // Assumes each character is 0.62 em wide and keeps 2% of the width as margin; 10
            // characters across 62 units gives 62 × 0.98 / 6.2 = 9.8.
            return width * 0.98f / (0.62f * Math.Max(1, characters));
        }

        // The one-line size is capped at the full lettering size even when a short name would fit
        // larger.
        float one = Math.Min(cellSize * Size, Fit(text.Length, length));
        size = one;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word cannot wrap, and a name already at full size gains nothing from wrapping.
        if (words.Length < 2 || one >= cellSize * Size) return new[] { text };

        // Tries every split between words and keeps the first with the shortest longer line; for
        // "North Yard Siding" that is "North Yard" / "Siding".
        var wrap = Enumerable.Range(1, words.Length - 1)
            .Select(at => (String.Join(' ', words[..at]), String.Join(' ', words[at..])))
            .OrderBy(pair => Math.Max(pair.Item1.Length, pair.Item2.Length))
            .First();
        // Two lines must letter larger than one, or the wrap buys nothing. Two lines also have to fit
        // the cell's height, so the size is checked against half of it too.
        float two = Math.Min(Math.Min(cellSize * Size, cellSize * 0.96f / 2.2f),
                             Fit(Math.Max(wrap.Item1.Length, wrap.Item2.Length), length));
        // Ties keep one line.
        if (two <= one) return new[] { text };
        size = two;
        return new[] { wrap.Item1, wrap.Item2 };
    }
}
