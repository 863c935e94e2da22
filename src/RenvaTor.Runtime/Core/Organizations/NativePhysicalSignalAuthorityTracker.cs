/*
 * Works out what a manual signal a train has just passed allows, then keeps track of the train's
 * progress along the turnouts that authority covers. The constructor builds a manual graph, block
 * geometry, the set of signal nodes and a map from turnout cell to turnout identity. Capture
 * matches exactly one authored signal to the crossing. It then walks the physical edges ahead,
 * through the current point positions, until it reaches the next signal or cannot go on. From that
 * walk it builds the turnout path and the target signal, and hands the result to Advance. Advance
 * can be called again with later crossings to update the entered index and the exited flag.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The current physical nearest-signal relationship. Unlike schedule route
/// legs, this crosses arbitrary unmodelled joins until it reaches a signal.
/// </summary>
internal sealed class NativePhysicalSignalAuthorityTracker
{
    private readonly NativePhysicalManualGraph graph;
    private readonly NativePhysicalBlockGeometry blocks;
    private readonly FrozenSet<Guid> signalNodes;
    private readonly FrozenDictionary<Guid, TurnoutIdentity> turnoutCells;

    internal NativePhysicalSignalAuthorityTracker(LayoutRuntimeDefinition layout)
    {
        graph = new(layout);
        blocks = new(layout);
        signalNodes = layout.Nodes.Where(row => row.Kind == RuntimeGraphNodeKind.Signal)
            .Select(row => row.Id).ToFrozenSet();
        // DistinctBy keeps the first turnout for each cell, so a cell shared by several turnouts
        // maps to only one of them.
        turnoutCells = RuntimeTurnoutDefinitions.Build(layout).Values.Where(row => row.CellId is not null)
            .DistinctBy(row => row.CellId!.Value)
            .ToFrozenDictionary(row => row.CellId!.Value, row => row.Id);
    }

    internal bool IsSignalNode(Guid nodeId) => signalNodes.Contains(nodeId);

    internal NativePhysicalSignalAuthority Capture(
        NativePhysicalPositionCrossing crossing,
        ImmutableArray<NativePhysicalManualSignal> signals,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        var firstEdge = crossing.OutgoingEdgeId ?? Guid.Empty;
        // Take(2) is enough for the length test to tell no match, one match or an ambiguous match
        // apart. Only a single match counts as a known passage.
        var authored = signals.Where(row => row.NodeId == crossing.NodeId &&
            row.IncomingEdgeId == crossing.IncomingEdgeId && row.OutgoingEdgeId == crossing.OutgoingEdgeId).Take(2).ToArray();
        if (authored.Length != 1 || firstEdge == Guid.Empty || !graph.Edges.TryGetValue(firstEdge, out var startEdge))
            return new(crossing.NodeId, crossing.IncomingEdgeId, firstEdge, null, null, null, null,
                ImmutableArray<NativeSignalTurnoutTraversal>.Empty, -1, false, "native_physical_manual_signal_passage_unknown");
        var signal = authored[0];
        // The walk runs forward along the start edge when the signal node is its source. If the
        // node is neither end of that edge, the passage is unknown.
        var forward = startEdge.SourceNodeId == crossing.NodeId;
        if (!forward && startEdge.TargetNodeId != crossing.NodeId)
            return new(crossing.NodeId, crossing.IncomingEdgeId, firstEdge, signal.AuthoredSpeed, null, null, null,
                ImmutableArray<NativeSignalTurnoutTraversal>.Empty, -1, false, "native_physical_manual_signal_passage_unknown");

        var segments = ImmutableArray.CreateBuilder<NativePhysicalManualPathSegment>();
        var crossings = ImmutableArray.CreateBuilder<NativePhysicalPositionCrossing>();
        var edge = startEdge;
        var entryForward = forward;
        var seen = new HashSet<(Guid, bool)>();
        // The walk is capped at 128 edges and also stops on a repeated edge and direction pair. A
        // loop with no signal therefore cannot run forever.
        for (var depth = 0; depth < 128; depth++)
        {
            // The walk also stops before an edge that is one-way and would be run against its
            // direction. It stops too before an edge whose alignment check reports a reason under
            // the current points, and such an edge gets no segment.
            if (!seen.Add((edge.Id, entryForward)) || (!edge.IsBidirectional && !entryForward) ||
                graph.AlignmentReason(edge, points) is not null)
                break;
            var node = entryForward ? edge.TargetNodeId : edge.SourceNodeId;
            var next = blocks.NextTopologyEdge(edge.Id, node, points, out _);
            // Each segment runs from the entry end to the far end. On a backward run of an edge
            // 500 mm long, that is FromMm 500 to ToMm 0.
            segments.Add(new(edge.Id, entryForward ? 0 : edge.LengthMm, entryForward ? edge.LengthMm : 0, node));
            crossings.Add(new(node, edge.Id, next?.Id, 0));
            // The edge that arrives at a signal node is recorded before the walk stops there. The
            // turnout path therefore includes that edge.
            if (signalNodes.Contains(node) || next is null) break;
            edge = next;
            entryForward = next.SourceNodeId == node;
        }
        var traversals = ImmutableArray.CreateBuilder<NativeSignalTurnoutTraversal>();
        Guid? target = null, targetEdge = null, targetAspect = null;
        foreach (var segment in segments)
        {
            var physical = graph.Edges[segment.EdgeId];
            foreach (var constraint in physical.RequiredTurnoutStates)
            {
                if (!TurnoutIdentity.TryParse(constraint.TurnoutCellId, out var identity))
                    return new(crossing.NodeId, crossing.IncomingEdgeId, firstEdge, signal.AuthoredSpeed, null, null, null,
                        ImmutableArray<NativeSignalTurnoutTraversal>.Empty, -1, false, "native_physical_manual_signal_turnout_path_unknown");
                // A parsed identity whose node is a known cell is replaced by that cell's turnout.
                if (turnoutCells.TryGetValue(identity.NodeId, out var cellIdentity)) identity = cellIdentity;
                // Forward is true when the segment ended at the edge's target, which means the
                // edge was run from source to target.
                traversals.Add(new(identity.ToString(), physical.Id, physical.TargetNodeId == segment.EndNodeId, constraint.RequiredState));
            }
            if (segment.EndNodeId is not { } node) continue;
            var nextCrossing = crossings.FirstOrDefault(row => row.NodeId == node && row.IncomingEdgeId == physical.Id);
            // The next signal must match the node, the arriving edge and the outgoing edge
            // recorded for that crossing. Only a single match becomes the target, and the search
            // ends at the first such segment.
            var next = signals.Where(row => row.NodeId == node && row.IncomingEdgeId == physical.Id &&
                row.OutgoingEdgeId == nextCrossing?.OutgoingEdgeId).Take(2).ToArray();
            if (next.Length == 1)
            {
                target = node;
                targetEdge = physical.Id;
                targetAspect = next[0].OutgoingEdgeId;
                break;
            }
        }
        // A prepare-to-stop aspect with no target is left unresolved, and so is a through-turnout
        // aspect that found no turnout constraints.
        var unresolved = signal.AuthoredSpeed?.PrepareToStopAtNextSignal == true && target is null
            ? "native_physical_manual_signal_prepare_target_required"
            : signal.AuthoredSpeed?.ThroughTurnout == true && traversals.Count == 0
                ? "native_physical_manual_signal_turnout_path_required" : null;
        // The target and the turnout path are kept only when the authored speed asks for them;
        // otherwise they stay null or empty.
        var result = new NativePhysicalSignalAuthority(
            crossing.NodeId, crossing.IncomingEdgeId, firstEdge, signal.AuthoredSpeed,
            signal.AuthoredSpeed?.PrepareToStopAtNextSignal == true ? target : null,
            signal.AuthoredSpeed?.PrepareToStopAtNextSignal == true ? targetEdge : null,
            signal.AuthoredSpeed?.PrepareToStopAtNextSignal == true ? targetAspect : null,
            signal.AuthoredSpeed?.ThroughTurnout == true ? traversals.ToImmutable() : [], -1, false, unresolved);
        // Running Advance on the capturing crossing itself marks a turnout path that starts on the
        // first edge as entered at once.
        return Advance(result, [crossing]);
    }

    internal NativePhysicalSignalAuthority Advance(
        NativePhysicalSignalAuthority authority,
        IEnumerable<NativePhysicalPositionCrossing> crossings)
    {
        var lastEntered = authority.LastEnteredTurnoutPathIndex;
        var exited = authority.HeadExitedFinalTurnoutPath;
        foreach (var crossing in crossings)
        {
            // Entering or leaving any path edge against its traversal direction clears the exited
            // flag.
            if (authority.TurnoutPath.Any(row =>
                    crossing.OutgoingEdgeId == row.EdgeId && !DirectedFrom(crossing.NodeId, row) ||
                    crossing.IncomingEdgeId == row.EdgeId && !DirectedTo(crossing.NodeId, row)))
                exited = false;
            // The index steps forward once for each consecutive traversal on the edge being
            // entered. For example, two constraints on edge A move it from -1 to 1 in one
            // crossing.
            while (lastEntered + 1 < authority.TurnoutPath.Length &&
                crossing.OutgoingEdgeId == authority.TurnoutPath[lastEntered + 1].EdgeId &&
                DirectedFrom(crossing.NodeId, authority.TurnoutPath[lastEntered + 1]))
                lastEntered++;
            // Exit is recorded only when the head arrives at the far end of the final traversal's
            // edge.
            if (authority.TurnoutPath.Length > 0 && crossing.IncomingEdgeId == authority.TurnoutPath[^1].EdgeId &&
                DirectedTo(crossing.NodeId, authority.TurnoutPath[^1]))
                exited = true;
        }
        return authority with { LastEnteredTurnoutPathIndex = lastEntered, HeadExitedFinalTurnoutPath = exited };
    }

    /// <summary>
    /// DirectedFrom is true when the node is the end this traversal enters its edge from.
    /// </summary>
    private bool DirectedFrom(Guid nodeId, NativeSignalTurnoutTraversal traversal)
    {
        var edge = graph.Edges[traversal.EdgeId];
        return traversal.Forward ? edge.SourceNodeId == nodeId : edge.TargetNodeId == nodeId;
    }

    /// <summary>
    /// DirectedTo is true when the node is the end this traversal leaves its edge at.
    /// </summary>
    private bool DirectedTo(Guid nodeId, NativeSignalTurnoutTraversal traversal)
    {
        var edge = graph.Edges[traversal.EdgeId];
        return traversal.Forward ? edge.TargetNodeId == nodeId : edge.SourceNodeId == nodeId;
    }
}
