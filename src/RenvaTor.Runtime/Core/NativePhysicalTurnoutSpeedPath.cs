/*
 * Works out which turnouts a train crosses, has ahead of it, has behind it, or covers with its
 * body, and whether it has fully cleared a given turnout. Each question comes down to pairs of
 * edges meeting at a node, which Crossing turns into traversal rows. Approach walks forward,
 * UncertainRear walks backward, and Body rebuilds the train body from the estimated position and
 * length. Cleared combines the ahead-of-train check, Body's known flag and a span test over the
 * rebuilt body. Every helper geometry is built once from the same layout in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Core.Organizations;
namespace RenvaTor.Runtime.Core;
/// <summary>
/// Turns layout geometry and position estimates into turnout traversals used for turnout speed
/// rules.
/// </summary>
internal sealed class NativePhysicalTurnoutSpeedPath
{
    private LayoutRuntimeDefinition layoutDefinition;
    private readonly IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> definitions;
    private readonly NativePhysicalRestrictedPath path;
    /// <summary>
    /// Walks the same layout, but with every edge made bidirectional, so a rearward walk can run
    /// against one-way edges.
    /// </summary>
    private readonly NativePhysicalRestrictedPath rearPath;
    private readonly NativePhysicalBlockGeometry blocks;
    private readonly NativePhysicalFreightGeometry freight;
    private readonly NativeTurnoutTraversalGeometry geometry;
    private readonly NativePhysicalManualGraph graph;
    private readonly BlockDesignations designations;
    public NativePhysicalTurnoutSpeedPath(LayoutRuntimeDefinition layout) { layoutDefinition = layout; definitions = RuntimeTurnoutDefinitions.Build(layoutDefinition); path = new(layoutDefinition); rearPath = new(layoutDefinition with { Edges = [.. layoutDefinition.Edges.Select(edge => edge with { IsBidirectional = true })] }); blocks = new(layoutDefinition); freight = new(layoutDefinition); geometry = new(layoutDefinition); graph = new(layoutDefinition); designations = BlockDesignations.For(layoutDefinition); }
    /// <summary>
    /// A turnout position is passed to the geometry only when its row is confirmed and its
    /// TurnoutId matches the key it is stored under; otherwise the lookup yields null.
    /// </summary>
    internal NativeTurnoutSpeedFacts Geometry(NativeTurnoutSpeedFacts facts, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points) => geometry.Capture(facts, point => points.TryGetValue(point, out var row) && row.Confirmed && row.TurnoutId == point ? row.Position : null);
    internal IEnumerable<TurnoutIdentity> PointDependencies(NativeTurnoutSpeedFacts facts) => geometry.PointDependencies(facts);
    /// <summary>
    /// Returns one traversal per turnout at the node that the incoming and outgoing edges require.
    /// It returns empty for a missing, empty or repeated edge, or for an edge that does not touch
    /// the node.
    /// </summary>
    internal ImmutableArray<NativePhysicalTurnoutTraversal> Crossing(Guid train, Guid node, Guid incoming, Guid? outgoing)
    {
        if (incoming == Guid.Empty || outgoing is null || outgoing == Guid.Empty || incoming == outgoing) return ImmutableArray<NativePhysicalTurnoutTraversal>.Empty;
        var inbound = layoutDefinition.Edges.FirstOrDefault(row => row.Id == incoming); var outbound = layoutDefinition.Edges.FirstOrDefault(row => row.Id == outgoing);
        if (inbound is null || outbound is null || (inbound.SourceNodeId != node && inbound.TargetNodeId != node) || (outbound.SourceNodeId != node && outbound.TargetNodeId != node)) return ImmutableArray<NativePhysicalTurnoutTraversal>.Empty;
        // Required states are matched to a defined turnout either by exact identity or by the same
        // cell and points. An unparseable cell id becomes default and is then dropped by the node
        // and definition filter.
        TurnoutIdentity[] points = [.. layoutDefinition.Edges.Where(edge => edge.Id == incoming || edge.Id == outgoing).SelectMany(edge => edge.RequiredTurnoutStates).Select(row => TurnoutIdentity.TryParse(row.TurnoutCellId, out var id) ? id : default)
            .Select(id => { var exact = definitions.Values.FirstOrDefault(row => row.Id == id || (row.CellId == id.NodeId && row.Id.Points == id.Points))?.Id ?? id; return exact; })
            .Where(id => id.NodeId == node && definitions.ContainsKey(id)).Distinct()];
        // With no required states and several defined turnouts at the node, the turnout crossed
        // cannot be chosen.
        if (points.Length == 0 && definitions.Keys.Count(id => id.NodeId == node) > 1) throw new InvalidDataException("turnout_speed_rule_traversal_required");
        // Otherwise a node that has turnout 1 defined, or that is a junction, falls back to
        // turnout 1. A plain node yields no traversals.
        if (points.Length == 0 && (definitions.ContainsKey(new TurnoutIdentity(node, 1)) || layoutDefinition.Nodes.Any(row => row.Id == node && row.Kind == RuntimeGraphNodeKind.Junction))) points = [new TurnoutIdentity(node, 1)];
        return points.Select(point => new NativePhysicalTurnoutTraversal(train, point, incoming, outgoing.Value)).ToImmutableArray();
    }
    /// <summary>
    /// Unlike Body, this does not catch the InvalidDataException that Crossing can throw.
    /// </summary>
    internal ImmutableArray<NativePhysicalTurnoutTraversal> Approach(Guid train, NativePhysicalPositionEstimate position, bool forward, double? length, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points) => path.Capture(position, forward, points, length).SelectMany(row => Crossing(train, row.NodeId, row.IncomingEdgeId, row.OutgoingEdgeId)).Distinct().ToImmutableArray();
    /// <summary>
    /// The walk runs forward from a flipped estimate with no length limit. Incoming and outgoing
    /// are then swapped back, so the rows describe the train's own direction of travel.
    /// </summary>
    internal ImmutableArray<NativePhysicalTurnoutTraversal> UncertainRear(Guid train, NativePhysicalPositionEstimate position, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points) { var rearward = position with { ForwardAlongEdge = !position.ForwardAlongEdge, AwaitingBlockEntry = false, TransitionTravelMm = 0 }; return rearPath.Capture(rearward, true, points, null).SelectMany(row => Crossing(train, row.NodeId, row.IncomingEdgeId, row.OutgoingEdgeId)).Select(row => row with { IncomingEdgeId = row.OutgoingEdgeId, OutgoingEdgeId = row.IncomingEdgeId }).Distinct().ToImmutableArray(); }
    internal ImmutableArray<NativePhysicalTurnoutTraversal> Body(Guid train, NativePhysicalPositionEstimate position, double? length, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points, out bool known)
    {
        known = false;
        // A position with a reason, unresolved travel, or a missing, non-positive or infinite
        // length gives empty rows with known false.
        if (position.Reason is not null || position.UnresolvedTravelMm > 0 || length is not > 0 || !double.IsFinite(length.Value)) return ImmutableArray<NativePhysicalTurnoutTraversal>.Empty;
        if (position.BlockId is { } blockId && position.BlockEntryEdgeId is { } entryEdgeId)
        {
            // The tail lies a body length behind the head. With offset 500, running forward and
            // length 200, the tail is at 300.
            var tail = position.OffsetMm - (position.ForwardAlongEdge ? length.Value : -length.Value);
            // The tail must lie strictly inside the block, at least 1e-6 from each end. The block
            // case never reports traversals, only whether the body is known.
            known = !position.AwaitingBlockEntry && blocks.ValidPosition(blockId, entryEdgeId, tail) && tail > 1e-6 && tail < blocks.Blocks[blockId].LengthMm - 1e-6;
            return ImmutableArray<NativePhysicalTurnoutTraversal>.Empty;
        }
        try
        {
            var body = freight.Reconstruct(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, length.Value, points);
            var rows = ImmutableArray.CreateBuilder<NativePhysicalTurnoutTraversal>();
            for (var index = 1; index < body.Covered.Length; index++)
            {
                var inbound = body.Covered[index - 1]; var outbound = body.Covered[index];
                // If any adjacent span pair has no junction, the whole result is empty and known
                // stays false.
                if (designations.Junction(inbound.EdgeId, inbound.FromMm, inbound.ToMm, outbound.EdgeId) is not { } node) return ImmutableArray<NativePhysicalTurnoutTraversal>.Empty;
                rows.AddRange(Crossing(train, node, inbound.EdgeId, outbound.EdgeId));
            }
            // Known is set only after every span pair has resolved. A throw from Reconstruct or
            // Crossing leaves it false.
            known = true;
            return rows.ToImmutable();
        }
        catch (InvalidDataException) { return ImmutableArray<NativePhysicalTurnoutTraversal>.Empty; }
    }
    internal bool Cleared(NativePhysicalTurnoutTraversal traversal, NativePhysicalPositionEstimate position, double? length, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        // While the estimate runs ahead, a turnout still ahead of the train, or one passed only
        // by the estimate, has not been passed, so it cannot be cleared.
        if (graph.AheadOfTrain(position) && (graph.PassedWhileAhead(position).Any(row => row.NodeId == traversal.Point.NodeId)
            || Approach(traversal.TrainId, position, true, null, points).Any(row => row.Point == traversal.Point))) return false;
        Body(traversal.TrainId, position, length, points, out var known);
        if (!known) return false;
        // A known body inside a block means the whole train is within that block.
        if (position.BlockId is not null) return true;
        // The turnout's node sits at offset 0 if it is the edge source, or at LengthMm if it is
        // the target. The turnout counts as cleared only if no covered span reaches that offset,
        // within 1e-6. With edge length 1000, target node and span 800 to 1000, the result is
        // false.
        try { var body = freight.Reconstruct(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, length!.Value, points); return !body.Covered.Any(span => { var edge = layoutDefinition.Edges.First(row => row.Id == span.EdgeId); var node = edge.SourceNodeId == traversal.Point.NodeId ? 0d : edge.TargetNodeId == traversal.Point.NodeId ? edge.LengthMm : double.NaN; return double.IsFinite(node) && node >= Math.Min(span.FromMm, span.ToMm) - 1e-6 && node <= Math.Max(span.FromMm, span.ToMm) + 1e-6; }); }
        catch (InvalidDataException) { return false; }
    }
    /// <summary>
    /// Returns null for a turnout with no definition.
    /// </summary>
    internal TurnoutControlType? ControlType(TurnoutIdentity point) => definitions.GetValueOrDefault(point)?.ControlType;
}
