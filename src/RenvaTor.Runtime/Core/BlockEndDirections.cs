/*
 * Turns the graph edges that touch a block into one row per block end, with the neighbour's name,
 * which way a train faces and a refusal code. It also answers whether a stated train facing fits
 * those ends. Incident collects the edges and GraphRows decides each end's side, from
 * BlockEndOrders when the block is ordered and from the edge's source or target otherwise. Project
 * adds label refusals and per-panel drawings whose directions come from BlockEndGeometry.
 * ResolveFacing, FacedEnds and FacingRefusal build rows from the same Incident output, so their
 * answers line up with the projected rows.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Answers the edge task's block-end-directions query.</summary>
internal static class BlockEndDirections
{
    internal static BlockEndProjection Project(LayoutRuntimeDefinition layout, Guid blockId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var ends = ProjectEnds(layout, blockId);
        // A null from ProjectEnds, meaning an unknown block, passes straight through; any other
        // result gets the block's railroad direction added.
        return ends is null ? null : ends with { RailroadDirection = layout.RailroadDirection.ForBlock(blockId) };
    }

    private static BlockEndProjection ProjectEnds(LayoutRuntimeDefinition layout, Guid blockId)
    {
        var block = layout.Nodes.FirstOrDefault(row => row.Id == blockId);
        // The id must name both a graph node and an entry in Blocks, otherwise there is no
        // projection.
        if (block is null || layout.Blocks.All(row => row.BlockId != blockId))
        {
            return null;
        }

        var incident = Incident(layout, blockId);
        // Above 16 incident edges no rows are built: the projection carries only the refusal code,
        // with empty rows and drawings.
        if (incident.Length > 16)
        {
            return new BlockEndProjection(blockId, "block_end_too_many", [], []);
        }

        var names = NodeNames(layout);
        // For a turnout, crossover or crossing, every incident edge becomes a refused row and no
        // drawings are gathered.
        if (IsMovable(block.Kind))
        {
            var moving = incident
                .Select(edge => Row(edge, blockId, names) with
                {
                    DirectionReason = "block_end_movable_device",
                    Refusal = "block_end_movable_device"
                })
                .ToImmutableArray();
            return new BlockEndProjection(blockId, "block_end_movable_device", moving, []);
        }

        var graph = GraphRows(layout, incident, blockId, names);
        // Every row starts with the no-drawing reason, because directions are only set inside each
        // drawing's own rows; Label then refuses ends whose neighbour name is empty or repeated.
        var rows = Label(graph.Select(row => row with { DirectionReason = "block_end_no_drawing" }).ToImmutableArray());

        var drawings = ImmutableArray.CreateBuilder<BlockEndDrawing>();
        foreach (var panel in BlockEndOrders.Panels(layout))
        {
            foreach (var group in BlockEndGeometry.Drawings(panel, blockId))
            {
                // Once 64 drawings are held, each inner loop stops on its first pass, which caps
                // the total across all panels.
                if (drawings.Count >= 64)
                {
                    break;
                }
                drawings.Add(new BlockEndDrawing(
                    PanelId: panel.PanelId,
                    CellIds: [.. group.Select(cell => cell.CellId).Take(256)],
                    Ends: Drawn(panel, group, graph, blockId)));
            }
        }
        return new BlockEndProjection(blockId, null, rows, drawings.ToImmutable());
    }

    /// <summary>The direction a stated ownership edge resolves to at this block, or why not.</summary>
    /// <returns>The direction when the edge is one of the block's resolved rows; otherwise the refusal.</returns>
    internal static (TrainFacingOrientation? Direction, string Refusal) ResolveFacing(
        LayoutRuntimeDefinition layout, Guid blockId, Guid edgeId)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var block = layout.Nodes.FirstOrDefault(row => row.Id == blockId);
        if (block is null)
        {
            return (null, "block_not_found");
        }

        var incident = Incident(layout, blockId);
        // Guid.Empty is refused outright, so an edge whose stored id is also empty can never
        // match.
        if (edgeId == Guid.Empty || incident.All(edge => edge.Id != edgeId))
        {
            return (null, "placement_facing_edge_not_incident");
        }

        // A movable device's ends are by definition resolved against several
        // edges: there is no single facing to adopt.
        if (IsMovable(block.Kind))
        {
            return (null, "placement_facing_edge_ambiguous");
        }

        // Single finds exactly one row, because the edge is known to be incident, Incident removes
        // repeated ids and GraphRows makes one row per incident edge.
        var row = GraphRows(layout, incident, blockId, NodeNames(layout)).Single(end => end.EdgeId == edgeId);
        // Every refusal, whether self-loop, shared side or unordered, is reported to the caller as
        // ambiguous.
        return row.Refusal is null
            ? ((TrainFacingOrientation?)(row.FacingTowardBlockEnd
                ? TrainFacingOrientation.TowardBlockEnd
                : TrainFacingOrientation.TowardBlockStart), null)
            : (null, "placement_facing_edge_ambiguous");
    }

    /// <summary>
    /// The two ends a travel-facing pair resolves to, or none when a facing adds
    /// nothing. Visiting the block entering at one end exits at the other; a
    /// self-loop or a facing with no end is left to the matcher, which names it.
    /// </summary>
    internal static (BlockEndRow TowardEnd, BlockEndRow TowardNext)? FacedEnds(
        LayoutRuntimeDefinition layout, Guid blockId, TrainFacingOrientation facing)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var block = layout.Nodes.FirstOrDefault(row => row.Id == blockId);
        if (block is null || IsMovable(block.Kind) || layout.Blocks.All(row => row.BlockId != blockId))
        {
            return null;
        }

        var rows = GraphRows(layout, Incident(layout, blockId), blockId, NodeNames(layout))
            .Where(row => row.Refusal is null)
            .ToArray();
        var towardEnd = facing == TrainFacingOrientation.TowardBlockEnd;
        // Rows split by side: with TowardBlockEnd, rows whose FacingTowardBlockEnd is true go to
        // ends and the rest go to nexts.
        var ends = rows.Where(row => row.FacingTowardBlockEnd == towardEnd).ToArray();
        var nexts = rows.Where(row => row.FacingTowardBlockEnd != towardEnd).ToArray();
        // A side with zero rows, or with more than one, gives null for that slot.
        var faced = (TowardEnd: ends.Length == 1 ? ends[0] : null, TowardNext: nexts.Length == 1 ? nexts[0] : null);
        return faced.TowardEnd is not null || faced.TowardNext is not null ? faced : null;
    }

    /// <summary>Why the stated facing cannot be adopted, or none when it can.</summary>
    internal static string FacingRefusal(
        LayoutRuntimeDefinition layout, Guid blockId, Guid? edgeId, bool statedTowardEnd)
    {
        // With no stated edge there is nothing to check, so no refusal.
        if (edgeId is not { } resolved)
        {
            return null;
        }

        var (direction, refusal) = ResolveFacing(layout, blockId, resolved);
        return direction is not { } derived
            ? refusal
            : derived == TrainFacingOrientation.TowardBlockEnd != statedTowardEnd
                ? "placement_facing_edge_mismatch"
                : null;
    }

    /// <summary>
    /// Repeated edge ids keep their first occurrence, and sorting by id gives every caller the same
    /// row order.
    /// </summary>
    internal static RuntimeGraphEdge[] Incident(LayoutRuntimeDefinition layout, Guid blockId) => layout.Edges
        .Where(edge => edge.SourceNodeId == blockId || edge.TargetNodeId == blockId)
        .DistinctBy(edge => edge.Id)
        .OrderBy(edge => edge.Id)
        .ToArray();

    /// <summary>
    /// When node ids repeat, the first node's name wins; a null name becomes empty.
    /// </summary>
    private static Dictionary<Guid, string> NodeNames(LayoutRuntimeDefinition layout) => layout.Nodes
        .GroupBy(row => row.Id)
        .ToDictionary(group => group.Key, group => group.First().Name ?? string.Empty);

    private static bool IsMovable(RuntimeGraphNodeKind kind) => kind is
        RuntimeGraphNodeKind.Turnout or RuntimeGraphNodeKind.Crossover or RuntimeGraphNodeKind.Crossing;

    private static BlockEndRow Row(
        RuntimeGraphEdge edge, Guid blockId, IReadOnlyDictionary<Guid, string> names)
    {
        // For a self-loop both endpoints are the block, so the neighbour is the block itself.
        var neighbour = edge.SourceNodeId == blockId ? edge.TargetNodeId : edge.SourceNodeId;
        var displayName = (names.GetValueOrDefault(neighbour) ?? string.Empty).Trim();
        return new BlockEndRow(
            EdgeId: edge.Id,
            NeighbourNodeId: neighbour,
            NeighbourName: displayName.Length > 240
                ? displayName[..240]
                : displayName,
            FacingTowardBlockEnd: edge.SourceNodeId == blockId,
            Direction: null,
            DirectionReason: null,
            Refusal: null);
    }

    /// <summary>The graph's rows for this block, in incident order, with refusal fused.</summary>
    /// <remarks>Identical input to ResolveFacing, so a resolved facing always has its row.</remarks>
    private static ImmutableArray<BlockEndRow> GraphRows(
        LayoutRuntimeDefinition layout,
        RuntimeGraphEdge[] incident,
        Guid blockId,
        IReadOnlyDictionary<Guid, string> names)
    {
        var rows = incident.Select(edge => Row(edge, blockId, names)).ToArray();
        var order = BlockEndOrders.For(layout, blockId);
        if (!order.IsOrdered)
        {
            // Without an order, the side comes from the edge direction alone.
            return rows.Select((row, index) =>
            {
                var edge = incident[index];
                if (edge.SourceNodeId == blockId && edge.TargetNodeId == blockId)
                {
                    return row with { Refusal = "block_end_self_loop" };
                }

                // Any other row on the same side, self-loops included, refuses this one. With
                // three edges, two sourced at the block and one targeted at it, the two are
                // refused and the lone one resolves.
                var sameSide = rows.Where((other, at) => at != index)
                    .Any(other => other.FacingTowardBlockEnd == row.FacingTowardBlockEnd);
                return row with
                {
                    Refusal = sameSide ? "block_end_facing_ambiguous" : null
                };
            }).ToImmutableArray();
        }

        // Each track asks the order for its end number, which may be null.
        var numbers = rows
            .Select(row => order.EndOf(new BlockEndTrack(row.EdgeId, row.NeighbourNodeId)))
            .ToArray();
        return rows.Select((row, index) =>
        {
            var edge = incident[index];
            if (edge.SourceNodeId == blockId && edge.TargetNodeId == blockId)
            {
                return row with { Refusal = "block_end_self_loop" };
            }
            // Only an end number held by exactly one row is kept, and end 2 means facing toward
            // the block end. For numbers [1, 2, 2], the first row gets end 1 and faces toward the
            // start; the other two rows are refused as not ordered.
            return numbers[index] is { } end && numbers.Count(other => other == end) == 1
                ? row with { FacingTowardBlockEnd = end == 2, OrderedEnd = end }
                : row with { Refusal = "block_end_not_ordered" };
        }).ToImmutableArray();
    }

    /// <summary>A neighbourhood no caller can mistake for another track or for the next block.</summary>
    private static ImmutableArray<BlockEndRow> Label(ImmutableArray<BlockEndRow> rows) => rows
        .Select(row => row.Direction is null && row.Refusal is null
            ? row.NeighbourName.Length == 0 || rows.Count(other =>
                string.Equals(other.NeighbourName, row.NeighbourName, StringComparison.OrdinalIgnoreCase)) > 1
                ? row with { Refusal = "block_end_unlabelled" }
                : row
            : row)
        .ToImmutableArray();

    /// <summary>
    /// The graph's rows given the ends this panel draws. A drawing that does not
    /// name exactly two distinct ends draws for nothing.
    /// </summary>
    private static ImmutableArray<BlockEndRow> Drawn(
        BlockEndGeometryPanel panel,
        IReadOnlyList<BlockEndGeometryCell> group,
        ImmutableArray<BlockEndRow> graph,
        Guid blockId)
    {
        // The returned directions are read by the same index as the graph rows.
        var directions = BlockEndGeometry.Directions(
            panel, group, blockId,
            [.. graph.Select(row => new BlockEndTrack(row.EdgeId, row.NeighbourNodeId))]);

        var drawn = graph.Select((row, index) =>
        {
            // A self-loop never takes a drawn direction, even if the geometry offers one.
            if (row.Refusal == "block_end_self_loop")
            {
                return row with { DirectionReason = "block_end_not_drawn" };
            }
            return directions[index] is { } direction
                ? row with { Direction = direction }
                : row with { DirectionReason = "block_end_not_drawn" };
        }).ToImmutableArray();

        var labelled = drawn.Where(row => row.Direction is not null).ToArray();
        // A drawing counts only when exactly two rows got directions and the two differ; otherwise
        // every direction in it is cleared.
        if (labelled.Length != 2 || labelled[0].Direction == labelled[1].Direction)
        {
            // Directions A, B, A give the shared reason; a single drawn row, or none, gives not
            // two-ended.
            var reason = labelled.GroupBy(row => row.Direction).Any(set => set.Count() > 1)
                ? "block_end_direction_shared"
                : "block_end_drawing_not_two_ended";
            drawn = drawn.Select(row => row.Direction is null
                    ? row
                    : row with { Direction = null, DirectionReason = reason })
                .ToImmutableArray();
        }
        // Rows that keep a direction skip Label's check, so only undrawn rows can be refused as
        // unlabelled here.
        return Label(drawn);
    }
}
