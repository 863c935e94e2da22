/*
 * Turns a layout definition into per-block physical spans (a length plus the edges at each end)
 * and walks a manual movement distance through blocks and the connectors between them. The
 * constructor precomputes edge adjacency, the block id set, a cell-to-turnout map, and either a
 * span or a refusal reason for each block. Walk alternates between moving inside a block, leaving
 * it through SelectExit, and crossing connectors checked by PointGate and NextConnector, until the
 * distance is used up, the step cap is hit or something refuses. The static helpers re-read one
 * block's length straight from its configs without building the geometry, and sort blocks into
 * unmeasured, lengthless, unknown-length, unrunnable and unusable sets.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class NativePhysicalBlockGeometry
{
    /// <summary>
    /// Caps the steps of one walk, and bounds both the inner and the outer loop, so a cycle in the
    /// topology ends with a path-limit reason instead of looping forever.
    /// </summary>
    internal const int MaximumPathSteps = 128;
    /// <summary>
    /// Lengths within 0.000001 mm of each other count as equal, and a remaining distance at or
    /// below it counts as fully travelled.
    /// </summary>
    private const double Epsilon = 0.000001;
    private readonly NativePhysicalManualGraph graph;
    /// <summary>
    /// Every node maps to the edges touching it, deduplicated and ordered by edge Id so that exit
    /// and candidate order is deterministic; a node with no edges gets an empty array.
    /// </summary>
    private readonly FrozenDictionary<Guid, RuntimeGraphEdge[]> adjacency;
    /// <summary>
    /// Refusal reasons for declared blocks that failed validation; each block id ends up in either
    /// Blocks or this map, never both.
    /// </summary>
    private readonly FrozenDictionary<Guid, string> reasons;
    /// <summary>
    /// Maps a panel cell Id to its turnout node Id, keeping the first turnout that claims a cell so
    /// ToFrozenDictionary sees no duplicate keys.
    /// </summary>
    private readonly FrozenDictionary<Guid, Guid> turnoutCells;
    /// <summary>
    /// Nodes declared in layout.Blocks, minus Annotation, Signal and Detection kinds; refused
    /// blocks stay in this set, which is how Walk tells a bad block from a plain node.
    /// </summary>
    private readonly FrozenSet<Guid> blockIds;

    internal FrozenDictionary<Guid, NativePhysicalBlockSpan> Blocks { get; }

    internal NativePhysicalBlockGeometry(LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        graph = new NativePhysicalManualGraph(layout);
        // Each edge is listed under both of its endpoints, so the lookup yields every edge
        // touching a node whatever its direction; a self-loop is listed twice under one node,
        // hence DistinctBy below.
        var links = layout.Edges.SelectMany(edge => new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) })
            .ToLookup(row => row.Item1, row => row.Item2);
        adjacency = layout.Nodes.ToFrozenDictionary(node => node.Id,
            node => links[node.Id].DistinctBy(edge => edge.Id).OrderBy(edge => edge.Id).ToArray());
        var declaredBlocks = layout.Blocks.Select(block => block.BlockId).ToHashSet();
        blockIds = layout.Nodes.Where(node => declaredBlocks.Contains(node.Id)
            && node.Kind is not RuntimeGraphNodeKind.Annotation and not RuntimeGraphNodeKind.Signal and not RuntimeGraphNodeKind.Detection)
            .Select(node => node.Id).ToFrozenSet();
        // Only turnout rows bound to a cell enter the map.
        turnoutCells = RuntimeTurnoutDefinitions.Build(layout).Values.Where(row => row.CellId.HasValue)
            .DistinctBy(row => row.CellId).ToFrozenDictionary(row => row.CellId!.Value, row => row.Id.NodeId);
        // Panel cells bound to a graph node and flagged as a block segment, or whose element type
        // code starts with "block", supply extra length configs for that node.
        var cellConfigs = layout.PanelDocument.TopologyPanels.SelectMany(panel => panel.Cells)
            .Where(cell => cell.GraphNodeId.HasValue && (cell.IsBlockSegment || cell.ElementTypeCode.StartsWith("block", StringComparison.OrdinalIgnoreCase)))
            .ToLookup(cell => cell.GraphNodeId!.Value, cell => cell.ConfigJson);
        var spans = new Dictionary<Guid, NativePhysicalBlockSpan>();
        var spanReasons = new Dictionary<Guid, string>();
        foreach (var node in layout.Nodes.Where(node => blockIds.Contains(node.Id)))
        {
            var authored = new List<double>();
            var measured = new List<double>();
            string? configReason = null;
            // The node's own config is read first, then each cell's; ??= keeps the first reason,
            // while later configs are still read and can add lengths.
            foreach (var config in cellConfigs[node.Id].Prepend(node.ConfigJson))
            {
                var reason = ReadLengths(config, authored, measured);
                if (reason is not null) configReason ??= reason;
            }
            // Any measured length overrides the authored ones entirely: authored [500] with
            // measured [480] gives 480.
            var measurements = measured.Count > 0 ? measured : authored;
            // A missing length is only an error when a measured edge touches the block; otherwise
            // the block becomes a span of length 0 with a false last flag.
            if (measurements.Count == 0 && adjacency[node.Id].Any(edge => edge.IsMeasured))
                configReason ??= "native_physical_block_length_required";
            // Every value is compared with the first: 500 and 500.0000005 agree, while 500 and
            // 500.01 conflict.
            if (measurements.Count > 1 && measurements.Any(value => Math.Abs(value - measurements[0]) > Epsilon))
                configReason ??= "native_physical_block_length_conflict";
            // Each touching edge becomes an end: the neighbour is the other endpoint, the port
            // name is the one on this block's side, and the last flag records whether the block is
            // the edge's source.
            var ends = adjacency[node.Id].Select(edge =>
            {
                var neighbour = edge.SourceNodeId == node.Id ? edge.TargetNodeId : edge.SourceNodeId;
                return new NativePhysicalBlockEnd(edge.Id, neighbour, graph.Nodes[neighbour].Name,
                    edge.SourceNodeId == node.Id ? edge.SourcePortName : edge.TargetPortName,
                    edge.SourceNodeId == node.Id);
            }).ToImmutableArray();
            // A block with no edges, or one with a self-loop edge, is refused as invalid topology.
            if (ends.IsDefaultOrEmpty || ends.Any(end => end.NeighbourNodeId == node.Id)) configReason ??= "native_physical_block_topology_invalid";
            // The object initializer binds only to the second operand, so a train capacity is set
            // only on zero-length spans, and a capacity that is zero or negative becomes null.
            if (configReason is not null) spanReasons[node.Id] = configReason;
            else spans[node.Id] = measurements.Count > 0
                ? new NativePhysicalBlockSpan(node.Id, node.Name, measurements[0], ends, true)
                : new NativePhysicalBlockSpan(node.Id, node.Name, 0, ends, false)
                {
                    MaximumTrainLengthMm = NativeBlockTrainCapacity.MaximumTrainLengthMm(layout, node.Id) is { } capacity && capacity > 0
                        ? capacity : null
                };
        }
        Blocks = spans.ToFrozenDictionary();
        reasons = spanReasons.ToFrozenDictionary();
    }

    internal static double? BlockLengthMm(LayoutRuntimeDefinition layout, Guid blockId)
    {
        return ReadBlockLength(layout, blockId).LengthMm;
    }

    /// <summary>Whether the block's declared length is present but unusable — conflicting, invalid, or
    /// held in a configuration that cannot be read.</summary>
    internal static bool LengthUnusable(LayoutRuntimeDefinition layout, Guid blockId)
    {
        var reason = ReadBlockLength(layout, blockId).Reason;
        // Only these three reasons count as unusable; length_required and block_unknown do not.
        return reason is "native_physical_block_length_conflict"
            or "native_physical_block_length_invalid"
            or "native_physical_block_config_invalid";
    }

    /// <summary>
    /// Unlike the constructor, this returns on the first config reason, skips the topology check,
    /// and reports length_required whenever no length is found, whether or not a measured edge
    /// touches the block.
    /// </summary>
    private static (double? LengthMm, string? Reason) ReadBlockLength(LayoutRuntimeDefinition layout, Guid blockId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var node = layout.Nodes.FirstOrDefault(node => node.Id == blockId);
        if (node is null) return (null, "native_physical_block_unknown");
        var configs = layout.PanelDocument.TopologyPanels.SelectMany(panel => panel.Cells)
            .Where(cell => cell.GraphNodeId == blockId && (cell.IsBlockSegment || cell.ElementTypeCode.StartsWith("block", StringComparison.OrdinalIgnoreCase)))
            .Select(cell => cell.ConfigJson).Prepend(node.ConfigJson);
        var authored = new List<double>();
        var measured = new List<double>();
        foreach (var config in configs)
        {
            var reason = ReadLengths(config, authored, measured);
            // Stops at the first bad config, so later configs add nothing.
            if (reason is not null) return (null, reason);
        }
        var lengths = measured.Count > 0 ? measured : authored;
        if (lengths.Count == 0) return (null, "native_physical_block_length_required");
        return lengths.Any(value => Math.Abs(value - lengths[0]) > Epsilon)
            ? (null, "native_physical_block_length_conflict")
            : (lengths[0], null);
    }

    /// <summary>Blocks among <paramref name="blockIds"/> whose physical length has never been declared.</summary>
    internal static FrozenSet<Guid> Unmeasured(LayoutRuntimeDefinition layout, IEnumerable<Guid> blockIds)
    {
        return blockIds.Where(id =>
            ReadBlockLength(layout, id).Reason == "native_physical_block_length_required").ToFrozenSet();
    }

    /// <summary>Blocks with no usable positive length, whether never declared or declared but rejected.</summary>
    internal static FrozenSet<Guid> Lengthless(LayoutRuntimeDefinition layout, IEnumerable<Guid> blockIds)
    {
        // "is not > 0" matches null as well as any non-positive length, so unknown ids, refused
        // lengths and missing lengths all land here.
        return blockIds.Where(id => BlockLengthMm(layout, id) is not > 0).ToFrozenSet();
    }

    /// <summary>Unmeasured blocks that no measured edge touches.</summary>
    internal static FrozenSet<Guid> UnknownLength(LayoutRuntimeDefinition layout, IEnumerable<Guid> blockIds)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Unmeasured(layout, blockIds).Where(id => !layout.Edges.Any(edge => edge.IsMeasured
            && (edge.SourceNodeId == id || edge.TargetNodeId == id))).ToFrozenSet();
    }

    /// <summary>Lengthless blocks other than those of unknown length.</summary>
    internal static FrozenSet<Guid> Unrunnable(LayoutRuntimeDefinition layout, IEnumerable<Guid> blockIds)
    {
        var ids = blockIds.ToArray();
        // For example, a block with conflicting lengths is lengthless but not of unknown length,
        // so it is unrunnable, while a block with no length and no measured edge is excluded.
        return Lengthless(layout, ids).Except(UnknownLength(layout, ids)).ToFrozenSet();
    }

    /// <summary>The reason a block's length refuses it, or none when the length is usable or unknown.</summary>
    internal static string? LengthRefusal(LayoutRuntimeDefinition layout, Guid blockId)
    {
        var (length, reason) = ReadBlockLength(layout, blockId);
        // This parses as (a || b) ? null : (reason ?? ...); the fallback covers a length that was
        // read but is not positive, since no reason comes with it.
        return length is > 0 || UnknownLength(layout, [blockId]).Contains(blockId) ? null : reason
            ?? "native_physical_block_length_required";
    }

    /// <summary>The blocks whose declared length was rejected outright.</summary>
    internal static FrozenSet<Guid> UnusableLengths(LayoutRuntimeDefinition layout, IEnumerable<Guid> blockIds)
    {
        return blockIds.Where(id => LengthUnusable(layout, id)).ToFrozenSet();
    }

    /// <summary>The lengthless block an unmeasured edge enters from another node, or none.</summary>
    internal static Guid? LengthlessEntered(RuntimeGraphEdge edge, Guid entering, Guid origin,
        IReadOnlySet<Guid> lengthless)
    {
        ArgumentNullException.ThrowIfNull(edge);
        // Only an unmeasured edge crossing into a different node that is in the lengthless set
        // yields that node.
        return !edge.IsMeasured && entering != origin && lengthless.Contains(entering) ? entering : null;
    }

    /// <summary>
    /// Null for a valid span, the stored refusal for a rejected block, otherwise block_unknown.
    /// </summary>
    internal string? Reason(Guid blockId) => Blocks.ContainsKey(blockId)
        ? null : reasons.GetValueOrDefault(blockId) ?? "native_physical_block_unknown";

    /// <summary>
    /// The offset must be finite and within [0, length] inclusive, and the entry edge must be one
    /// of the block's ends; a zero-length span accepts only offset 0.
    /// </summary>
    internal bool ValidPosition(Guid blockId, Guid entryEdgeId, double offsetMm) => Blocks.TryGetValue(blockId, out var block)
        && double.IsFinite(offsetMm) && offsetMm is >= 0 && offsetMm <= block.LengthMm && block.Ends.Any(end => end.EdgeId == entryEdgeId);

    internal RuntimeGraphEdge? ExitEdge(Guid blockId, Guid entryEdgeId, bool increasing) =>
        SelectExit(blockId, entryEdgeId, increasing, out _);

    internal NativePhysicalBlockPath Walk(
        Guid blockId,
        Guid entryEdgeId,
        double offsetMm,
        bool increasing,
        double distanceMm,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var steps = ImmutableArray.CreateBuilder<NativePhysicalBlockPathStep>();
        double travelled = 0, remaining = distanceMm;
        bool unknown = false;
        // Distances are capped at 1,000,000 mm; an invalid start still returns a path, with no
        // steps and the whole distance remaining.
        if (!ValidPosition(blockId, entryEdgeId, offsetMm) || !double.IsFinite(distanceMm) || distanceMm is < 0 or > 1_000_000)
            return Complete("native_physical_manual_position_invalid");

        // Each outer pass moves inside one block and then crosses connectors until the next block
        // is entered.
        while (remaining > Epsilon && steps.Count < MaximumPathSteps)
        {
            var block = Blocks[blockId];
            // Moves toward the exit end, up to length when increasing or down to 0 when
            // decreasing: length 800, offset 300, increasing and remaining 1000 gives move 500,
            // target 800 and remaining 500.
            var move = Math.Min(increasing ? block.LengthMm - offsetMm : offsetMm, remaining);
            double target = offsetMm + (increasing ? move : -move);
            steps.Add(new(blockId, entryEdgeId, null, offsetMm, target, null, travelled, travelled + move, true));
            travelled += move;
            remaining -= move;
            // Returning here means no exit is needed when the distance ends inside the block.
            if (remaining <= Epsilon) return Complete(null);
            string? stopReason;
            var edge = SelectExit(blockId, entryEdgeId, increasing, out stopReason);
            if (edge is null) return Complete(stopReason);
            // Origin is the node the current connector is left from; it orients the edge for
            // direction and point checks.
            var origin = blockId;
            bool entered = false;
            while (steps.Count < MaximumPathSteps)
            {
                // Forward means crossing from source to target; a one-way edge may only be crossed
                // forward.
                bool forward = edge.SourceNodeId == origin;
                if (!edge.IsBidirectional && !forward) return Complete("native_physical_manual_track_direction");
                // PointGate yields an immediate failure and a pending reason; the pending one
                // stops the walk only once the connector is fully crossed.
                var (failure, pending) = graph.PointGate(edge, origin, points);
                if (failure is not null) return Complete(failure);
                if (edge.LengthMm < 0) return Complete("native_physical_block_connector_length_invalid");
                // Connectors touching a block get length 0, so they count as unknown: they are
                // crossed with zero distance, reach their end at once and mark the whole path
                // unknown.
                var length = ConnectorLengthMm(edge);
                bool known = length > 0;
                unknown |= !known;
                var distance = known ? Math.Min(remaining, length) : 0;
                double from = forward ? 0 : length;
                double to = from + (forward ? distance : -distance);
                // A step that is not terminal always uses up the remaining distance, so the walk
                // returns on the next check; for example length 200 and remaining 150 gives
                // distance 150.
                bool terminal = !known || distance >= length - Epsilon;
                var next = forward ? edge.TargetNodeId : edge.SourceNodeId;
                // The next node is recorded only when the connector's far end is reached.
                steps.Add(new(null, null, edge.Id, from, to, terminal ? next : null, travelled, travelled + distance, known));
                travelled += distance;
                remaining -= distance;
                if (remaining <= Epsilon) return Complete(null);
                if (terminal && pending is not null) return Complete(pending);
                // Entering a block always starts at offset 0 moving increasing from the edge just
                // crossed, so offsets in the new block are measured from that end.
                if (blockIds.Contains(next))
                {
                    // A declared block that was refused stops the walk with its own reason.
                    if (!Blocks.ContainsKey(next)) return Complete(Reason(next));
                    blockId = next;
                    entryEdgeId = edge.Id;
                    offsetMm = 0;
                    increasing = true;
                    entered = true;
                    break;
                }
                var successor = NextConnector(edge.Id, next, points, out var nodeReason);
                if (successor is null) return Complete(nodeReason);
                origin = next;
                edge = successor;
            }
            // The inner loop ran out of steps without entering a block.
            if (!entered) return Complete("native_physical_manual_path_limit");
        }
        return Complete(remaining > Epsilon ? "native_physical_manual_path_limit" : null);

        NativePhysicalBlockPath Complete(string? reason) => new(steps.ToImmutable(), travelled, Math.Max(0, remaining), unknown, reason);
    }

    /// <summary>Connectors that touch a block carry no length of their own; all others keep theirs.</summary>
    private double ConnectorLengthMm(RuntimeGraphEdge connector) =>
        blockIds.Contains(connector.SourceNodeId) || blockIds.Contains(connector.TargetNodeId)
            ? 0 : connector.LengthMm;

    /// <summary>The next edge along the topology: a block's increasing exit, otherwise the connector
    /// onward from the node.</summary>
    internal RuntimeGraphEdge? NextTopologyEdge(Guid incomingEdge, Guid nodeId,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points, out string reason) =>
        blockIds.Contains(nodeId)
            ? SelectExit(nodeId, incomingEdge, true, out reason)
            : NextConnector(incomingEdge, nodeId, points, out reason);

    /// <summary>Exit selection: the entry edge going decreasing, the one other declared edge going
    /// increasing.</summary>
    private RuntimeGraphEdge? SelectExit(Guid blockId, Guid entryEdgeId, bool increasing, out string? reason)
    {
        // The reason is preset from Reason, so an unknown or refused block returns null with that
        // reason.
        reason = Reason(blockId);
        if (!Blocks.TryGetValue(blockId, out var block)) return null;
        var entry = block.Ends.SingleOrDefault(end => end.EdgeId == entryEdgeId);
        if (entry is null)
        {
            reason ??= "native_physical_manual_position_invalid";
            return null;
        }
        // Going decreasing leaves back through the entry edge, and for a valid block the reason
        // stays null.
        if (!increasing) return graph.Edges[entryEdgeId];
        // An exit is any other end, unless both ends name the same port (compared without case); a
        // blank port name never excludes. With ends A "a", B "b" and C "a", entering at A leaves
        // only B, but ports "b" and "c" would give two exits and so be ambiguous.
        var exits = block.Ends.Where(end => end.EdgeId != entryEdgeId
            && (string.IsNullOrWhiteSpace(entry.PortName) || string.IsNullOrWhiteSpace(end.PortName)
                || !entry.PortName.Equals(end.PortName, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (exits.Length != 1)
            reason = exits.Length == 0 ? "native_physical_manual_track_end" : "native_physical_manual_path_ambiguous";
        return exits.Length == 1 ? graph.Edges[exits[0].EdgeId] : null;
    }

    private RuntimeGraphEdge? NextConnector(Guid incomingEdge, Guid nodeId, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points, out string? reason)
    {
        var node = graph.Nodes[nodeId];
        reason = null;
        // Movable nodes, and nodes of Unknown kind, need an alignment that this route does not
        // choose.
        if (node.Kind is RuntimeGraphNodeKind.Turnout or RuntimeGraphNodeKind.Crossing or RuntimeGraphNodeKind.DoubleSlipCrossing or RuntimeGraphNodeKind.Unknown)
        {
            reason = "native_physical_manual_movable_alignment_required";
            return null;
        }
        if (node.Kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper)
        {
            reason = "native_physical_manual_track_end";
            return null;
        }
        var incoming = graph.Edges[incomingEdge];
        // The incoming edge is gated as leaving its far node; a pending reason from it stops the
        // walk at this node.
        var incomingGate = graph.PointGate(incoming, incoming.SourceNodeId == nodeId ? incoming.TargetNodeId : incoming.SourceNodeId, points);
        if (incomingGate.Item2 is not null)
        {
            reason = incomingGate.Item2;
            return null;
        }
        var candidates = new List<RuntimeGraphEdge>();
        foreach (var candidate in adjacency[nodeId])
        {
            // Skips the incoming edge and any one-way edge that points into this node.
            if (candidate.Id == incomingEdge || (!candidate.IsBidirectional && candidate.SourceNodeId != nodeId)) continue;
            var candidateGate = graph.PointGate(candidate, nodeId, points);
            // A candidate failing its gate is dropped and its reason kept, each later one
            // overwriting the last, as a fallback if no candidate remains.
            if (candidateGate.Item1 is not null) { reason = candidateGate.Item1; continue; }
            // At a Junction, JunctionTraversal decides; the parser remaps a cell Id to its turnout
            // node Id through turnoutCells and leaves unmapped ids as they are.
            if (node.Kind == RuntimeGraphNodeKind.Junction
                && !JunctionTraversal.Admits(nodeId, incoming, candidate,
                    (string text, out TurnoutIdentity point) =>
                    {
                        if (!TurnoutIdentity.TryParse(text, out point)) return false;
                        point = new(turnoutCells.GetValueOrDefault(point.NodeId, point.NodeId), point.Points);
                        return true;
                    },
                    edge => graph.PointGate(edge,
                        edge.SourceNodeId == nodeId ? edge.TargetNodeId : edge.SourceNodeId, points)
                        .Item2 is null))
            {
                reason = "native_physical_manual_point_binding_required";
                continue;
            }
            candidates.Add(candidate);
        }
        // The candidates go to Choose together with the alignment check, the fallback reason and
        // the ambiguous and track-end reasons.
        return NativePhysicalManualGraph.Choose(candidates, edge => graph.AlignmentReason(edge, points), ref reason,
            "native_physical_manual_path_ambiguous", "native_physical_manual_track_end");
    }

    private static string? ReadLengths(string configJson, List<double> authored, List<double> measured)
    {
        // A blank config adds nothing and is not an error.
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        try
        {
            // The size is checked in characters before encoding, and the same limit is passed to
            // the parser.
            if (configJson.Length > 16_777_216)
                return "native_physical_block_config_invalid";
            if (BlockGovernedConfiguration.Root(RuntimeDefinitionJson.Parse(Encoding.UTF8.GetBytes(configJson),
                16_777_216)) is not { } source) return "native_physical_block_config_invalid";
            // The measured value is added before the authored reason is checked, so it stays in
            // the list even when this config returns a reason.
            if (MeasuredLengthMm(source) is { } observed) measured.Add(observed);
            var (length, lengthReason) = RuntimeBlockLength.Authored(source);
            if (lengthReason is not null) return lengthReason;
            if (length is { } value) authored.Add(value);
            return null;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException
            or InvalidOperationException or EncoderFallbackException or OverflowException) { return "native_physical_block_config_invalid"; }
    }

    private static double? MeasuredLengthMm(JsonElement source)
    {
        var measured = RuntimeBlockMeasuredLength.Read(source);
        // A measured length above 1,000,000 mm is ignored as if absent, which lets authored
        // lengths apply.
        return measured is not null && measured.LengthMm <= 1_000_000
            ? measured.LengthMm : null;
    }
}
