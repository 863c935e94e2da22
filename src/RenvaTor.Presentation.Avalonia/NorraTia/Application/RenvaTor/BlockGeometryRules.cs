using System;
using System.Linq;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.Application.RenvaTor;

public static class BlockGeometryRules
{
    public const int MinLongAxisCells = 2;
    public const int DefaultLongAxisCells = 3;

    /// <summary>
    /// A block is never shorter than two cells along its long axis, even where the track is
    /// shorter.
    /// </summary>
    public static int ClampLongAxis(int span) => Math.Max(MinLongAxisCells, span);

    public static (int Width, int Height) Normalize(int width, int height)
    {
        var safeWidth = Math.Max(1, width);
        var safeHeight = Math.Max(1, height);
        // Ties, including 1x1, become horizontal. For example, (0,0) -> (2,1), (3,3) -> (3,1) and
        // (2,5) -> (1,5).
        return safeHeight <= safeWidth
            ? (ClampLongAxis(safeWidth), 1)
            : (1, ClampLongAxis(safeHeight));
    }

    /// <summary>
    /// Walk outward from the stationary end cell, accumulating cells while they
    /// are track and not owned by another block, and clamp the result so
    /// that the long-axis span is never below <see cref="MinLongAxisCells"/>.
    ///
    /// Returns (LongAxisSpan, StartIndex) where StartIndex is the lowest index
    /// along the axis being resolved by the caller.
    /// </summary>
    public static (int LongAxisSpan, int StartIndex) ClampSpanToTrack(
        int stationaryIndex,
        int direction,
        int proposedSpan,
        Func<int, bool> isTrackAt,
        Func<int, bool> isForeignBlockAt)
    {
        if (direction is not (-1 or 1))
            throw new ArgumentOutOfRangeException(nameof(direction), direction, "Direction must be +1 or -1.");
        ArgumentNullException.ThrowIfNull(isTrackAt);
        ArgumentNullException.ThrowIfNull(isForeignBlockAt);

        // The stationary cell always counts, so a proposed span of zero or less still yields one
        // cell before clamping.
        var actual = 1;
        for (var step = 1; step < Math.Max(1, proposedSpan); step++)
        {
            var cell = stationaryIndex + direction * step;
            // The walk stops at the first gap or foreign block. Cells beyond it are not checked,
            // even if track resumes.
            if (!isTrackAt(cell) || isForeignBlockAt(cell)) break;
            actual = step + 1;
        }

        // Clamping can reach past the checked track. For example, stationary 5, direction -1 and
        // no track at 4 gives actual 2 and start 4.
        actual = ClampLongAxis(actual);
        var start = direction > 0
            ? stationaryIndex
            : stationaryIndex - (actual - 1);

        return (actual, start);
    }

    /// <summary>
    /// Resolve a click target into (X, Y, Width, Height) for a new block.
    /// Returns null when the click cell has no track under it.
    /// </summary>
    public static (int X, int Y, int Width, int Height)? PlanPlacement(
        int col,
        int row,
        Func<int, int, bool> isTrackAt,
        Func<int, int, bool> isForeignBlockAt)
    {
        ArgumentNullException.ThrowIfNull(isTrackAt);
        ArgumentNullException.ThrowIfNull(isForeignBlockAt);

        if (!isTrackAt(col, row)) return null;

        // A cell with track on both axes, such as a crossing or corner, is placed horizontally.
        var hasHorizontal = isTrackAt(col + 1, row) || isTrackAt(col - 1, row);
        var hasVertical = isTrackAt(col, row + 1) || isTrackAt(col, row - 1);
        var isVertical = hasVertical && !hasHorizontal;

        // Seed direction prefers the positive side when it has track, otherwise the negative side.
        int seed = isVertical
            ? (isTrackAt(col, row + 1) ? +1 : -1)
            : (isTrackAt(col + 1, row) ? +1 : -1);

        // The block grows only in the seed direction, up to DefaultLongAxisCells including the
        // clicked cell. Track on the other side is ignored.
        var (span, start) = isVertical
            ? ClampSpanToTrack(row, seed, DefaultLongAxisCells,
                i => isTrackAt(col, i),
                i => isForeignBlockAt(col, i))
            : ClampSpanToTrack(col, seed, DefaultLongAxisCells,
                i => isTrackAt(i, row),
                i => isForeignBlockAt(i, row));

        return isVertical
            ? (col, start, 1, span)
            : (start, row, span, 1);
    }

    /// <summary>The cells a cell covers on its panel: its column and row and its span, at least one cell each way.</summary>
    public static (int Column, int Row, int Width, int Height) Footprint(EditorCell cell) =>
        (cell.Col, cell.Row, Math.Max(1, cell.SpanWidth), Math.Max(1, cell.SpanHeight));

    /// <summary>
    /// A switch re-fitted to a block that was resized: the block is among the switch's covered
    /// blocks exactly when their footprints overlap, the switch's other blocks are kept, and the
    /// switch drives one slave per covered block.
    /// </summary>
    public static (IReadOnlyList<Guid> CoveredBlockIds, int SlaveCount) RefitSwitch(EditorCell switchCell, EditorCell block)
    {
        var (sc, sr, sw, sh) = Footprint(switchCell);
        var (bc, br, bw, bh) = Footprint(block);
        var overlaps = Math.Max(sc, bc) < Math.Min(sc + sw, bc + bw)
            && Math.Max(sr, br) < Math.Min(sr + sh, br + bh);
        var covered = (switchCell.CoveredBlockIds ?? []).Where(id => id != block.CellId).ToList();
        if (overlaps) covered.Add(block.CellId);
        return (covered, covered.Count);
    }
}
