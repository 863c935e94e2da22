using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>
/// Plans a drag-to-draw stroke: straight track laid cell by cell from the start cell towards the
/// end cell, along the nearest of the eight grid directions.
/// </summary>
public sealed class CellPlacementPlanner
{
    /// <summary>What goes into one cell of the stroke; ReplacesExisting when a cell already sits there.</summary>
    public readonly record struct PlannedCell(
        string ElementTypeCode, SwitchboardBand Band, byte Orientation, bool ReplacesExisting);

    /// <summary>
    /// The cells of a stroke from (startCol, startRow) to (endCol, endRow). The stroke follows
    /// the start row or column, or a 45° diagonal, whichever is nearest the drag; each cell gets a
    /// straight track turned to that direction (octants: 0 = horizontal, 1 = down-right,
    /// 2 = vertical, 3 = up-right). With preserveOrder the cells come in drag order from the
    /// start, otherwise row by row.
    /// </summary>
    public IReadOnlyList<(int Col, int Row, PlannedCell Placement)> PlanDragToDraw(
        int startCol, int startRow, int endCol, int endRow,
        IReadOnlyList<EditorCellModel> existing, bool preserveOrder)
    {
        int dx = endCol - startCol, dy = endRow - startRow;
        int ax = Math.Abs(dx), ay = Math.Abs(dy);
        // A component less than half the other is dropped, so a drag within 22.5° of an axis
        // stays on that axis.
        int stepX = 2 * ax < ay ? 0 : Math.Sign(dx);
        int stepY = 2 * ay < ax ? 0 : Math.Sign(dy);
        int length = Math.Max(ax, ay);
        byte orientation = (stepX, stepY) switch
        {
            (0, _) => 2,
            (_, 0) => 0,
            _ when stepX == stepY => 1,
            _ => 3,
        };
        var occupied = existing.Select(c => (c.Col, c.Row)).ToHashSet();
        var result = new List<(int Col, int Row, PlannedCell Placement)>(length + 1);
        for (int i = 0; i <= length; i++)
        {
            int col = startCol + i * stepX, row = startRow + i * stepY;
            // Cells left of or above the grid are not placed.
            if (col < 0 || row < 0) continue;
            result.Add((col, row, new PlannedCell(
                WellKnownElementTypes.Straight, SwitchboardBand.TrackGeometry, orientation,
                occupied.Contains((col, row)))));
        }
        return preserveOrder
            ? result
            : result.OrderBy(r => r.Row).ThenBy(r => r.Col).ToList();
    }
}
