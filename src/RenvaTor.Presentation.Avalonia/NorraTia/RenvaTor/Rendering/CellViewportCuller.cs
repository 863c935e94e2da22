/*
 * Turns a view box into a range of cells widened by a margin and clamped to the grid, then tests
 * whether an item that may span several cells overlaps that range, so drawing can skip off-screen
 * cells.
 */
namespace NorraTia.RenvaTor.Rendering;

public static class CellViewportCuller
{
    public static (int MinCol, int MaxCol, int MinRow, int MaxRow) VisibleBounds(
        double viewBoxX,
        double viewBoxY,
        double viewBoxWidth,
        double viewBoxHeight,
        int cellSize,
        int gridWidth,
        int gridHeight,
        int margin = 2)
    {
        // A zero or negative cell size cannot map positions to cells, so the whole grid is treated
        // as visible.
        if (cellSize <= 0)
        {
            return (0, System.Math.Max(0, gridWidth - 1), 0, System.Math.Max(0, gridHeight - 1));
        }

        // Example: viewBoxX 250, cellSize 100 and margin 2 give floor(2.5) - 2 = 0.
        var minCol = (int)System.Math.Floor(viewBoxX / cellSize) - margin;
        var maxCol = (int)System.Math.Floor((viewBoxX + viewBoxWidth) / cellSize) + margin;
        var minRow = (int)System.Math.Floor(viewBoxY / cellSize) - margin;
        var maxRow = (int)System.Math.Floor((viewBoxY + viewBoxHeight) / cellSize) + margin;

        // An empty grid collapses every bound to 0.
        minCol = System.Math.Clamp(minCol, 0, System.Math.Max(0, gridWidth - 1));
        maxCol = System.Math.Clamp(maxCol, 0, System.Math.Max(0, gridWidth - 1));
        minRow = System.Math.Clamp(minRow, 0, System.Math.Max(0, gridHeight - 1));
        maxRow = System.Math.Clamp(maxRow, 0, System.Math.Max(0, gridHeight - 1));

        return (minCol, maxCol, minRow, maxRow);
    }

    public static bool IsCellVisible(
        int col,
        int row,
        int spanWidth,
        int spanHeight,
        int minCol,
        int maxCol,
        int minRow,
        int maxRow)
    {
        // Spans below one count as one cell; the item shows when its inclusive rectangle overlaps
        // the range on both axes.
        var width = System.Math.Max(1, spanWidth);
        var height = System.Math.Max(1, spanHeight);

        var left = col;
        var right = col + width - 1;
        var top = row;
        var bottom = row + height - 1;

        return right >= minCol && left <= maxCol && bottom >= minRow && top <= maxRow;
    }
}
