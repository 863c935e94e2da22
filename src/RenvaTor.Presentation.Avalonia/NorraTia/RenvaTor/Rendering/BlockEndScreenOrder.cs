using System;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The order a block's occupancy ends are screened in, keyed off the end cells' placement alone.
/// The axis with the larger difference between the ends is the run axis; the end with the smaller
/// coordinate on that axis is the first to be screened, for both horizontal and vertical runs.
/// The comparison is purely relational, so it holds at any grid offset.
/// </summary>
public static class BlockEndScreenOrder
{
    /// <summary>
    /// True when End1 should be screened first: the axis on which the ends differ most (the run axis)
    /// decides, and the end with the smaller coordinate on that axis is first. Equal differences put End1 first.
    /// </summary>
    public static bool End1IsFirst(int end1Col, int end1Row, int end2Col, int end2Row)
    {
        // Deltas are absolute, so swapping the ends gives the same run axis; for ends (2,5) and
        // (7,6) colDelta is 5 and rowDelta 1, so columns decide and End1 at column 2 is first.
        var colDelta = Math.Abs(end2Col - end1Col);
        var rowDelta = Math.Abs(end2Row - end1Row);

        // A tie, such as an exact diagonal or both ends in one cell, has no run axis.
        if (colDelta == rowDelta) return true;
        return colDelta > rowDelta ? end1Col < end2Col : end1Row < end2Row;
    }
}
