using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.RenvaTor;
using RenvaTor.Presentation.Placement;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed record BlockPropertiesEndNames(BlockPropertiesEndName End1, BlockPropertiesEndName End2, string? Note)
{
    /// <summary>Names the two ends of a block the way its drawing shows them, or nothing when the drawing
    /// cannot establish which of them is the block's own near end.</summary>
    public static BlockPropertiesEndNames For(
        EditorCell marker,
        IReadOnlyList<(Guid Id, int Page, string PageName, IReadOnlyList<EditorCell> Cells)> panels)
    {
        ArgumentNullException.ThrowIfNull(panels);
        // A marker with no block id, or an empty one, gets the generic names.
        if (marker.GraphNodeId is not { } blockId || blockId == Guid.Empty)
        {
            return Unordered;
        }

        // The shared block end order rule decides which end is which.
        var geometry = panels.Select(panel => new BlockEndGeometryPanel(
                panel.Id, panel.Page, panel.Cells.Select(Geometry).ToArray())).ToArray();
        var order = BlockEndOrderRule.Order(geometry, blockId);
        if (!order.IsOrdered || order.HomePanelId is not { } homeId)
        {
            return Unordered;
        }

        // Throws unless exactly one panel carries the home id.
        var home = geometry.Single(panel => panel.PanelId == homeId);
        // The home track is the drawing of the block that holds the home marker. It is empty when
        // no drawing holds it, which also means no screen directions and always a note.
        var homeTrack = BlockEndGeometry.Drawings(home, blockId)
                            .FirstOrDefault(group => group.Any(cell => cell.CellId == order.HomeMarkerCellId))
                        ?? [];
        var directions = homeTrack.Count > 0
            ? BlockEndGeometry.Directions(home, homeTrack, blockId, [Track(order.End1), Track(order.End2)])
            : [(string?)null, (string?)null];
        BlockPropertiesEndName end1;
        BlockPropertiesEndName end2;
        // Screen names need both directions and they must differ, otherwise both ends would read
        // alike.
        if (directions[0] is not null && directions[1] is not null && directions[0] != directions[1])
        {
            end1 = Screen(directions[0]!);
            end2 = Screen(directions[1]!);
        }
        else
        {
            // Without two distinct screen directions, fall back to what the block runs toward from
            // each end. When both would read the same, their coordinates tell them apart.
            var panelOf = panels.Single(panel => panel.Id == homeId);
            var layout = (Toward(order.End1, panelOf.Cells, blockId), Toward(order.End2, panelOf.Cells, blockId));
            // Two end-of-track ends also compare equal here (both empty), so they are named by
            // coordinates rather than "End of the track".
            if (string.Equals(layout.Item1, layout.Item2, StringComparison.OrdinalIgnoreCase))
            {
                layout = (Coordinate(order.End1), Coordinate(order.End2));
            }

            end1 = Named(layout.Item1);
            end2 = Named(layout.Item2);
        }

        // Set when the properties were opened from a drawing other than the home one.
        var note = !homeTrack.Any(cell => cell.CellId == marker.CellId)
            ? "This block is also drawn on " + panels.Single(panel => panel.Id == homeId).PageName
              + "; its ends are named as that drawing shows them."
            : null;
        return new BlockPropertiesEndNames(end1, end2, note);
    }

    private static BlockEndGeometryCell Geometry(EditorCell cell)
    {
        return new BlockEndGeometryCell(
            cell.CellId,
            cell.Col,
            cell.Row,
            cell.SpanWidth,
            cell.SpanHeight,
            cell.GraphNodeId,
            cell.GraphEdgeId,
            IsBlockMarker: cell.Code.StartsWith("block", StringComparison.OrdinalIgnoreCase))
        {
            IsEndBumper = string.Equals(cell.Code, "stub", StringComparison.OrdinalIgnoreCase),
            ConfigJson = cell.ConfigJson,
        };
    }

    private static BlockEndTrack Track(OrderedBlockEnd end) => new(end.EdgeId, end.NeighbourNodeId);

    private static BlockPropertiesEndName Screen(string direction)
    {
        var words = direction switch
        {
            "up" => "upper",
            "down" => "lower",
            "up-left" => "upper left",
            "up-right" => "upper right",
            "down-left" => "lower left",
            "down-right" => "lower right",
            _ => BlockEndLabels.ScreenWords(direction) ?? direction,
        };
        return new BlockPropertiesEndName(char.ToUpperInvariant(words[0]) + words[1..] + " end", "at the " + words + " end");
    }

    private static BlockPropertiesEndName Named(string toward) => string.IsNullOrEmpty(toward)
        ? new BlockPropertiesEndName("End of the track", "at the end of the track")
        : new BlockPropertiesEndName("End toward " + toward, "at the end toward " + toward);

    /// <summary>The panel at the end of a block's walk, named the way the operator knows it: its name when
    /// it has one, otherwise its position. End of track names nothing at all.</summary>
    private static string Toward(OrderedBlockEnd end, IReadOnlyList<EditorCell> cells, Guid blockId)
    {
        if (end.IsEndOfTrack)
        {
            return string.Empty;
        }

        // The first named cell covering the end, preferring cells that are not blocks; its position
        // when none has a name.
        var at = cells
            .Where(cell => cell.GraphNodeId != blockId
                && !string.IsNullOrWhiteSpace(cell.Name)
                && end.Col >= cell.Col && end.Col < cell.Col + Math.Max(1, cell.SpanWidth)
                && end.Row >= cell.Row && end.Row < cell.Row + Math.Max(1, cell.SpanHeight))
            .OrderBy(cell => cell.Code.StartsWith("block", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(cell => cell.CellId)
            .Select(cell => cell.Name.Trim())
            .FirstOrDefault();
        return at ?? Coordinate(end);
    }

    private static string Coordinate(OrderedBlockEnd end) => CellPositionText.Format(end.Col, end.Row);

    public static BlockPropertiesEndNames Unordered { get; } = new(
        new BlockPropertiesEndName("One end", "at one end"),
        new BlockPropertiesEndName("Other end", "at the other end"),
        null);
}
