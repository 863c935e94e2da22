using System;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Decides which end of a screen two station coordinates correspond to. Scan direction decides which physical end is
/// end 1, but the prefilled shape should follow the map. Station positions use column and row; the dominant axis
/// identifies the screen's long axis, and its lower coordinate anchors the first end.
/// </summary>
public static class BlockEndScreenOrder
{
    public static bool End1IsFirst(int end1Col, int end1Row, int end2Col, int end2Row)
    {
        var deltaCol = Math.Abs(end2Col - end1Col);
        var deltaRow = Math.Abs(end2Row - end1Row);
        // Rows differ more, so the row axis is long; for example, (0,0) to (3,5) puts end 1 first.
        if (deltaRow > deltaCol)
            return end1Row < end2Row;

        // Equal spans, including identical points, keep end 1 first.
        if (deltaRow == deltaCol)
            return true;

        return end1Col < end2Col;
    }
}
