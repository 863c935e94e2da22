using System.Text.Json;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The drawing deciding the two cab ends—the same standardised parse for every tether.
///
/// The panel remembers "block B hangs between A and C", and no more than that. Which way round, and
/// *where* the trains end up, live in the picture, so this is read from the picture and remembered.
///
/// It is not what makes the two ends exactly where the drawing says. Stamping those into the block
/// is "freezing" it, and that leaves the track with two truths: the drawing says one thing, the
/// block records what the block thought. They agree the day the drawing is made, and stop agreeing
/// the day the track moves—which is exactly when somebody neatens up a layout, writes on the back of
/// the panel, and the ends come back wrong without anyone having changed a thing.
///
/// The order is the whole of it. Which way round X and Y are is developer knowledge, but
/// *which* is X is the builder's and never anybody else's, so this is decided once and diagnosed:
/// <c>BlockEndOrder</c>, reading <see cref="Order"/>'s answer.
///
/// Per-tether, deliberately. A tether is the builder's statement about this particular junction—
/// these edges belong together, across there the other way—and the order follows the drawing
/// independently for each of them.
///
/// Pure, for reasons learned: a rule that reads the live program or the store reads whatever is
/// there when it runs, not what was stored when the fact was believed.
/// </summary>
public static class BlockEndOrderRule
{
    /// <summary>The key a block registry entry keeps against each edge of a tether.</summary>
    public const string StoredOrderKey = "endOrder";

    /// <summary>
    /// Which source decided the order, reported with the result.
    /// </summary>
    public const string FromStoredOrder = "stored_order";
    public const string FromDrawing = "drawing";

    /// <summary>
    /// Diagnostics returned in place of an order; the ends are then null.
    /// </summary>
    public const string NoMarker = "block_end_order_no_marker";
    public const string NotTwoEnds = "block_end_order_not_two_ends";

    /// <summary>
    /// The two cab ends of <paramref name="blockId"/> in this panel, in the order the drawing
    /// itself says.
    /// </summary>
    /// <param name="ends">The tether's two track edges as the registry names them. Confirmation that the
    /// drawing agrees—which edge the author said, not which outcome is acceptable. Same edge and node,
    /// in either order; a different edge is a different junction and carries no opinion here.</param>
    public static BlockEndOrdering Order(
        IReadOnlyList<BlockEndGeometryPanel> panels, Guid blockId, IReadOnlyList<BlockEndTrack>? ends = null)
    {
        ArgumentNullException.ThrowIfNull(panels);

        var qualified = BlockEndGeometry.InPanelOrder(panels)
            .SelectMany(panel => panel.Cells
                .Where(cell => cell.IsBlockMarker && cell.NodeId == blockId)
                .OrderBy(cell => cell.Col).ThenBy(cell => cell.Row).ThenBy(cell => cell.CellId)
                .Select(cell => (panel, cell)))
            .ToArray();
        // With no marker for the block on any panel there is no drawing to read, so the result
        // carries only the diagnostic.
        if (qualified.Length == 0) return new BlockEndOrdering(blockId, null, null, null, null, null, NoMarker);

        // The first marker in panel order, then column, row and id, is the home cell; every other
        // marker is consulted only for a stored order.
        var (panel, home) = qualified[0];
        var drawing = BlockEndGeometry.Drawings(panel, blockId)
            .FirstOrDefault(group => group.Any(cell => cell.CellId == home.CellId)) ?? [home];
        var footprint = drawing.SelectMany(BlockEndGeometry.Points).ToHashSet();

        // The author's words come first, and are checked rather than overridden. The panel remembers
        // which two edges are the tether and how the drawing was read; the *where* of the ends is
        // from the drawing, which is what has to agree with the blocks either side.
        foreach (var (stampPanel, stampCell) in qualified)
        {
            var stored = Stored(stampCell.ConfigJson);
            if (stored is null) continue;
            // One answer per block, and one panel: an order stored for another panel is not taken.
            if (stored.Value.PanelId != panel.PanelId) break;

            var one = Identify(panel, blockId, footprint, stored.Value.One);
            var two = Identify(panel, blockId, footprint, stored.Value.Two);
            // An end that names neither one of the tether's edges nor a step beyond one means the
            // stored order describes a different junction, so it is not used.
            if (!Fits(one, ends) || !Fits(two, ends)) break;

            // What the drawing says is *where* the ends are, and confirmation that the tether means
            // what the drawing says: which of its edges those ends are.
            one = AsTrack(one, ends);
            two = AsTrack(two, ends);
            // Two stored ends that resolve to one track would give the block a single end, so the
            // stored order is dropped and the drawing decides.
            if (Same(one, two)) break;
            return new BlockEndOrdering(blockId, panel.PanelId, home.CellId, one, two, FromStoredOrder, null);
        }

        // From the drawing: the tracks leaving the block, then its end-of-track cells.
        var found = new List<OrderedBlockEnd>();
        foreach (var track in ends ?? Beside(panel, blockId, footprint))
        {
            var located = Locate(panel, blockId, footprint, track);
            if (located is not null) found.Add(located);
        }

        // A buffer stop in the drawing is an end of its own.
        foreach (var end in drawing.Where(cell => cell.IsEndBumper))
        {
            found.Add(new OrderedBlockEnd(end.Col, end.Row, end.Col, end.Row, null, null, true));
        }

        // Fewer or more than two ends, counting tracks found and buffer stops, cannot be put in
        // order, so no ends are reported.
        if (found.Count != 2) return new BlockEndOrdering(blockId, panel.PanelId, home.CellId, null, null, null, NotTwoEnds);

        // The drawing's answer, the same scan order every time it is asked.
        var decided = found.OrderBy(end => end.Col).ThenBy(end => end.Row)
            .ThenBy(end => end.InsideCol).ThenBy(end => end.InsideRow).ToArray();
        return new BlockEndOrdering(blockId, panel.PanelId, home.CellId, decided[0], decided[1], FromDrawing, null);
    }

    /// <summary>
    /// The ordering the registry wrote down, when there is one—and it is what the block has always
    /// meant until now.
    /// </summary>
    public static (Guid PanelId, (int Col, int Row) One, (int Col, int Row) Two)? Stored(string? configJson)
    {
        // A blank, non-object or malformed config, or a stamp missing the panel or either end, all
        // read as no stored order rather than an error.
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(configJson, new JsonDocumentOptions { MaxDepth = 64 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            JsonElement stamp = default;
            var have = false;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // The key is matched ignoring case, and only the first matching property is read.
                if (!string.Equals(property.Name, StoredOrderKey, StringComparison.OrdinalIgnoreCase)) continue;
                stamp = property.Value;
                have = true;
                break;
            }

            if (!have || stamp.ValueKind != JsonValueKind.Object) return null;
            if (!stamp.TryGetProperty("panelId", out var panel) || panel.ValueKind != JsonValueKind.String ||
                !Guid.TryParse(panel.GetString(), out var panelId)) return null;
            var one = Cell(stamp, "end1");
            if (one is null) return null;
            var two = Cell(stamp, "end2");
            if (two is null) return null;
            return (panelId, one.Value, two.Value);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Both col and row must be present and fit in an int, or the end counts as missing.
    /// </summary>
    private static (int Col, int Row)? Cell(JsonElement stamp, string name) =>
        stamp.TryGetProperty(name, out var end) && end.ValueKind == JsonValueKind.Object &&
        end.TryGetProperty("col", out var col) && col.ValueKind == JsonValueKind.Number && col.TryGetInt32(out var x) &&
        end.TryGetProperty("row", out var row) && row.ValueKind == JsonValueKind.Number && row.TryGetInt32(out var y)
            ? (x, y) : null;

    private static OrderedBlockEnd Identify(
        BlockEndGeometryPanel panel, Guid blockId, HashSet<(int Col, int Row)> footprint, (int Col, int Row) at)
    {
        // Plain track first, block markers after; whatever is there at all, so a stored end that has
        // since become plain track still says where it is. This block's own id is never taken as
        // the neighbour.
        var here = panel.Cells.Where(cell => BlockEndGeometry.Points(cell).Contains(at))
            .OrderBy(cell => cell.IsBlockMarker ? 1 : 0).ThenBy(cell => cell.CellId).ToArray();

        // A cell spans cells, and a crossover answers for rails of two tethers: the truth in the
        // edge or node named, when one is, and nothing invented from a cell that touches several.
        var edgeId = here.Select(cell => cell.EdgeId).FirstOrDefault(id => id.HasValue);
        // The block's own id is skipped so that its marker, which also covers the stored point, is
        // never reported as the neighbour.
        var nodeId = here.Select(cell => cell.NodeId).FirstOrDefault(id => id.HasValue && id != blockId);
        // An empty footprint leaves no point to measure from, so the stored point serves as its
        // own inside reference.
        var reference = footprint.Count == 0
            ? at
            : footprint.OrderBy(point => Distance(point, at)).ThenBy(point => point.Col)
                .ThenBy(point => point.Row).First();
        // The edge wins over the node when both are present; an end with neither is treated as end
        // of track, which Fits always accepts.
        return new OrderedBlockEnd(
            at.Col, at.Row, reference.Col, reference.Row, edgeId, edgeId is not null ? null : nodeId,
            edgeId is null && nodeId is null);
    }

    /// <summary>
    /// What the block was pointed at will still exist. An end of track always fits, as does any end
    /// when no tether is given; otherwise the end must name one of the tether's edges or a step beyond one.
    /// </summary>
    private static bool Fits(OrderedBlockEnd end, IReadOnlyList<BlockEndTrack>? ends) =>
        end.IsEndOfTrack || ends is null || ends.Any(track => Names(end, track) ||
            (track.Beyond ?? []).Any(step => Names(end, step)));

    private static bool Names(OrderedBlockEnd end, BlockEndTrack track) =>
        end.EdgeId is { } edge ? track.EdgeId == edge : track.NeighbourNodeId == end.NeighbourNodeId;

    /// <summary>
    /// The cell lifted to the edge the author named, when the drawing itself did not name one—a cell
    /// spanning two tethers carries the right *node* and neither tether's edge.
    /// </summary>
    private static OrderedBlockEnd AsTrack(OrderedBlockEnd end, IReadOnlyList<BlockEndTrack>? ends)
    {
        // Ends of track, calls without a tether, and ends already naming a tether edge pass
        // through unchanged; only an end matched through a step beyond is rewritten.
        if (end.IsEndOfTrack || ends is null || ends.Any(track => Names(end, track))) return end;
        // The end was found beyond one of the tether's edges; it stands for that edge.
        var track = ends.First(track => (track.Beyond ?? []).Any(step => Names(end, step)));
        return end with { EdgeId = track.EdgeId, NeighbourNodeId = track.NeighbourNodeId };
    }

    /// <summary>
    /// True when both ends sit on the same cell, or, at different cells, when they name the same
    /// edge or the same neighbour node. Two end-of-track ends at different cells carry neither, so
    /// they are never the same.
    /// </summary>
    private static bool Same(OrderedBlockEnd first, OrderedBlockEnd second) =>
        first.Col != second.Col || first.Row != second.Row
            ? first.EdgeId is { } edge && edge == second.EdgeId ||
              first.NeighbourNodeId is { } node && node == second.NeighbourNodeId
            : true;

    /// <summary>
    /// Where a track leaves the block: the track itself first, then the steps beyond it, as long as
    /// each node passed on the way is drawn inside the block.
    /// </summary>
    private static OrderedBlockEnd? Locate(
        BlockEndGeometryPanel panel, Guid blockId, HashSet<(int Col, int Row)> footprint, BlockEndTrack track)
    {
        // Outside points are cells not belonging to this block that lie off the footprint yet
        // touch it, so every candidate end sits on the block's border.
        var outside = panel.Cells.Where(cell => cell.NodeId != blockId)
            .SelectMany(cell => BlockEndGeometry.Points(cell)
                .Select(point => (Point: point, Cell: cell)))
            .Where(row => !footprint.Contains(row.Point) &&
                          BlockEndGeometry.Around(row.Point).Any(footprint.Contains)).ToArray();

        var direct = TryAt(track);
        if (direct is not null) return direct;

        var neighbour = track.NeighbourNodeId;
        foreach (var step in track.Beyond ?? [])
        {
            // Walking beyond the tether's edge is allowed only while the node just passed is
            // itself drawn within the block's footprint; the first node drawn outside stops the
            // walk.
            if (!DrawnInside(panel, footprint, neighbour)) break;
            var beyond = TryAt(step);
            if (beyond is not null) return beyond;
            neighbour = step.NeighbourNodeId;
        }

        return null;

        OrderedBlockEnd? TryAt(BlockEndTrack step)
        {
            var matched = step.EdgeId is { } edge
                ? outside.Where(row => row.Cell.EdgeId == edge).ToArray() : [];
            // An edge id is tried first; the neighbour node is the fallback, and never this
            // block's own id.
            if (matched.Length == 0 && step.NeighbourNodeId is { } next && next != blockId)
            {
                matched = outside.Where(row => row.Cell.NodeId == next).ToArray();
            }

            if (matched.Length == 0) return null;
            // Among matches, the point closest to the footprint wins, ties broken by column then
            // row, so the same drawing always yields the same end.
            var row = matched
                .Select(row => (row.Point,
                    Reference: footprint.OrderBy(point => Distance(point, row.Point))
                        .ThenBy(point => point.Col).ThenBy(point => point.Row).First()))
                .OrderBy(row => Distance(row.Reference, row.Point))
                .ThenBy(row => row.Point.Col).ThenBy(row => row.Point.Row).First();
            // The returned end carries the tether's own edge and node even when it was found at a
            // step beyond, so callers see which tether edge it stands for.
            return new OrderedBlockEnd(
                row.Point.Col, row.Point.Row, row.Reference.Col, row.Reference.Row,
                track.EdgeId, track.NeighbourNodeId, false);
        }
    }

    private static bool DrawnInside(BlockEndGeometryPanel panel, HashSet<(int Col, int Row)> footprint, Guid? node) =>
        node is { } id && panel.Cells.Any(cell => cell.NodeId == id &&
                                                  BlockEndGeometry.Points(cell).Any(footprint.Contains));

    /// <summary>Tracks beside the block: cells of other edges or nodes touching its footprint.</summary>
    private static IEnumerable<BlockEndTrack> Beside(
        BlockEndGeometryPanel panel, Guid blockId, HashSet<(int Col, int Row)> footprint) =>
        panel.Cells.Where(cell => cell.NodeId != blockId && (cell.EdgeId != null || cell.NodeId != null) &&
                                  BlockEndGeometry.Points(cell)
                                      .Any(point => !footprint.Contains(point) &&
                                                    BlockEndGeometry.Around(point).Any(footprint.Contains)))
            .Select(cell => cell.EdgeId is { } edgeId
                ? new BlockEndTrack(edgeId, null)
                : new BlockEndTrack(null, cell.NodeId)).Distinct();

    /// <summary>
    /// Squared distance, which is enough for ordering: (0,0) to (3,4) gives 25, not 5.
    /// </summary>
    private static double Distance((int Col, int Row) a, (int Col, int Row) b) =>
        Math.Pow(a.Col - b.Col, 2) + Math.Pow(a.Row - b.Row, 2);
}
