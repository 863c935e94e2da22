/*
 * Groups one block's cells on a grid panel into connected drawings, then finds, for each end of
 * the block, the direction from a drawing toward the edge or neighbour that end connects to.
 * Drawings uses Points to expand multi-cell spans and Around to test eight-way adjacency.
 * Directions collects the panel cells that touch a drawing and passes their grid points to
 * Nearest, which turns the closest ones into one of eight entries of BlockEndProtocol.Directions.
 * No state is kept between calls.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Directions tries EdgeId first and uses NeighbourNodeId only when no cell of that edge touches
/// the drawing; Beyond is not read in this class.
/// </summary>
public readonly record struct BlockEndTrack(Guid? EdgeId, Guid? NeighbourNodeId)
{
    public IReadOnlyList<BlockEndTrack>? Beyond { get; init; }
}

public static class BlockEndGeometry
{
    /// <summary>
    /// Upper limit on a cell's span in Points, so a very large SpanWidth or SpanHeight cannot yield
    /// an unbounded number of points.
    /// </summary>
    public const int MaximumSpan = 64;

    public static IReadOnlyList<BlockEndGeometryPanel> InPanelOrder(IEnumerable<BlockEndGeometryPanel> panels)
    {
        ArgumentNullException.ThrowIfNull(panels);
        // Index decides the order, and PanelId breaks ties so panels with equal indexes always
        // sort the same way.
        return [.. panels.OrderBy(panel => panel.Index).ThenBy(panel => panel.PanelId)];
    }

    public static IReadOnlyList<IReadOnlyList<BlockEndGeometryCell>> Drawings(BlockEndGeometryPanel panel, Guid blockId)
    {
        ArgumentNullException.ThrowIfNull(panel);
        BlockEndGeometryCell[] cells = [.. panel.Cells.Where(cell => cell.NodeId == blockId).OrderBy(cell => cell.Row).ThenBy(cell => cell.Col).ThenBy(cell => cell.CellId)];
        // Maps each covered grid point to the index of every cell covering it, so overlapping
        // cells share one entry.
        Dictionary<(int Col, int Row), List<int>> occupants = [];
        for (int index = 0; index < cells.Length; index++)
        {
            foreach ((int Col, int Row) point in Points(cells[index]))
            {
                if (!occupants.TryGetValue(point, out List<int>? owned))
                {
                    occupants[point] = owned = [];
                }

                owned.Add(index);
            }
        }

        List<IReadOnlyList<BlockEndGeometryCell>> drawings = [];
        // A cell is marked when it is enqueued, not when it is dequeued, so it enters the queue at
        // most once.
        bool[] seen = new bool[cells.Length];
        for (int start = 0; start < cells.Length; start++)
        {
            if (seen[start])
            {
                continue;
            }

            List<BlockEndGeometryCell> found = [];
            Queue<int> pending = new([start]);
            seen[start] = true;
            while (pending.Count > 0)
            {
                int current = pending.Dequeue();
                found.Add(cells[current]);
                // Around includes the point itself, so cells that overlap join the same drawing,
                // as do cells touching by a side or a corner.
                foreach ((int Col, int Row) point in Points(cells[current]).SelectMany(Around))
                {
                    if (!occupants.TryGetValue(point, out List<int>? neighbours))
                    {
                        continue;
                    }

                    foreach (int next in neighbours.Where(other => !seen[other]))
                    {
                        seen[next] = true;
                        pending.Enqueue(next);
                    }
                }
            }

            // Drawings come out in the row, column and id order of their first cell, because
            // starts are tried in that sorted order.
            drawings.Add([.. found.OrderBy(cell => cell.Row).ThenBy(cell => cell.Col).ThenBy(cell => cell.CellId)]);
        }

        return drawings;
    }

    public static IReadOnlyList<string?> Directions(BlockEndGeometryPanel panel, IReadOnlyList<BlockEndGeometryCell> drawing, Guid blockId, IReadOnlyList<BlockEndTrack> ends)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(ends);
        if (drawing.Count == 0)
        {
            // One null per end keeps the result aligned, index for index, with ends.
            return [.. ends.Select(_ => (string?)null)];
        }

        HashSet<(int Col, int Row)> points = [.. drawing.SelectMany(Points)];
        // The first block marker is the origin; if the drawing has none, its first cell is used.
        BlockEndGeometryCell origin = drawing.Where(cell => cell.IsBlockMarker).Concat(drawing).First();
        (double X, double Y) centre = (origin.Col + .5, origin.Row + .5);
        HashSet<(int Col, int Row)> near = [.. points.SelectMany(Around)];
        (( int Col, int Row) Point, BlockEndGeometryCell Cell)[] hits = [.. panel.Cells.SelectMany(cell => Points(cell).Select(point => (Point: point, Cell: cell))).Where(row => near.Contains(row.Point))];
        return [.. ends.Select(end =>
        {
            (int Col, int Row)[] toward = end.EdgeId is Guid edge
                ? [.. hits.Where(hit => hit.Cell.EdgeId == edge && hit.Cell.NodeId != blockId).Select(hit => hit.Point)]
                : [];
            // Neighbour cells are only a fallback, and a neighbour equal to the block itself is
            // ignored.
            return Nearest(toward.Length == 0 && end.NeighbourNodeId is Guid neighbour && neighbour != blockId
                ? [.. hits.Where(hit => hit.Cell.NodeId == neighbour).Select(hit => hit.Point)]
                : toward, centre);
        })];
    }

    public static string? Nearest(IReadOnlyCollection<(int Col, int Row)> points, (double X, double Y) origin)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
        {
            return null;
        }

        ((int Col, int Row) Point, double Distance)[] ranked = [.. points.Distinct().Select(point => (Point: point, Distance: Math.Pow(point.Col + .5 - origin.X, 2) + Math.Pow(point.Row + .5 - origin.Y, 2))).Where(row => row.Distance > 1e-9)];
        if (ranked.Length == 0)
        {
            return null;
        }

        double closest = ranked.Min(row => row.Distance);
        ((int Col, int Row) Point, double Distance)[] chosen = [.. ranked.Where(row => row.Distance - closest < 1e-9)];
        double deltaX = chosen.Average(row => row.Point.Col + .5) - origin.X;
        double deltaY = chosen.Average(row => row.Point.Row + .5) - origin.Y;
        if (Math.Abs(deltaX) < 1e-9 && Math.Abs(deltaY) < 1e-9)
        {
            return null;
        }

        // deltaY is negated so that a smaller Row counts as a positive angle, which is then
        // rounded to the nearest 45 degrees. From origin (2.5, 2.5), point (1, 3) gives deltas
        // (-1, 1); atan2(-1, -1) is -3π/4, so the index is -3, and the next line wraps it to 5.
        int index = (int)Math.Round(Math.Atan2(-deltaY, deltaX) / (Math.PI / 4d));
        return BlockEndProtocol.Directions[((index % 8) + 8) % 8];
    }

    public static IEnumerable<(int Col, int Row)> Points(BlockEndGeometryCell cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        // A span below 1 counts as a single cell.
        int width = Math.Clamp(cell.SpanWidth, 1, MaximumSpan);
        int height = Math.Clamp(cell.SpanHeight, 1, MaximumSpan);
        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                yield return (cell.Col + col, cell.Row + row);
            }
        }
    }

    public static IEnumerable<(int Col, int Row)> Around((int Col, int Row) point)
    {
        for (int row = -1; row <= 1; row++)
        {
            for (int col = -1; col <= 1; col++)
            {
                // Yields nine points row by row, the centre included.
                yield return (point.Col + col, point.Row + row);
            }
        }
    }
}
