using System;
using System.Collections.Generic;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Pure grid rasteriser for a paint drag. A drag only produces its start and
/// end cells as it passes between mouse samples, so the cells between them are
/// bridged here — without this a fast drag leaves gaps in what gets painted.
/// </summary>
public static class PaintStrokeRasterizer
{
    /// <summary>
    /// Yields every cell <i>after</i> <paramref name="from"/> up to and
    /// including <paramref name="to"/>, ordered from <paramref name="from"/>.
    /// The caller already holds <paramref name="from"/> from the previous
    /// move.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Bresenham line walk: each step advances at most one cell along each
    /// axis, so no cell is yielded twice and the result is an 8-connected
    /// path with no holes.
    /// </para>
    /// <para>
    /// The end is inclusive, and a zero-length span returns nothing.
    /// </para>
    /// </remarks>
    public static IEnumerable<(int Col, int Row)> CellsBetween(
        (int Col, int Row) from, (int Col, int Row) to)
    {
        var col = from.Col;
        var row = from.Row;

        // On an axis with no span the step is -1, but that axis never moves because its error test
        // never passes.
        var stepCol = from.Col < to.Col ? 1 : -1;
        var stepRow = from.Row < to.Row ? 1 : -1;

        // Bresenham, error-accumulation form. Steps along whichever axis is
        // behind; when both are behind it advances on both in one diagonal step.
        var spanCol = Math.Abs(to.Col - from.Col);
        // The row span is stored negative so one error term serves both axes. For example,
        // (0,0)->(3,1) gives spanCol 3, spanRow -1 and error 2.
        var spanRow = -Math.Abs(to.Row - from.Row);
        var error = spanCol + spanRow;

        // Each pass moves one or both axes, so the loop ends exactly on the target. It yields
        // lazily as the caller enumerates.
        while (col != to.Col || row != to.Row)
        {
            var doubled = 2 * error;
            if (doubled >= spanRow) { error += spanRow; col += stepCol; }
            if (doubled <= spanCol) { error += spanCol; row += stepRow; }
            // The position is yielded after stepping, which is why from itself is never returned.
            yield return (col, row);
        }
    }
}
