/*
 * Decides whether a train may move toward a signal under restricted-speed rules, and lists the
 * nodes the train will cross ahead of its estimated position. FinalRefusal returns null to permit
 * the move, or else a reason code. It checks proof validity, the hold or match state, an optional
 * re-evaluation of the rule decision and then the evidence check against a projected stop. Capture
 * walks block geometry when the position lies in a block with a known entry edge. Otherwise it
 * walks the manual graph, starting from the reconstructed rear of the train for reverse moves.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalRestrictedAdmission(
    Guid EncounterId,
    Guid SignalId,
    Guid IncomingEdgeId,
    Guid OutgoingEdgeId,
    bool Passed,
    double DistanceToSignalMm,
    NativeRestrictedSpeedDecision Decision,
    NativeRestrictedMovementEvidence Evidence,
    SourceTenureProof Proof,
    string? HoldReason)
{
    /// <summary>
    /// When set, FinalRefusal runs this at the operating clock's time and refuses if the result
    /// differs from the stored Decision.
    /// </summary>
    internal Func<DateTimeOffset, NativeRestrictedSpeedDecision>? Reevaluate { get; init; }
    internal Func<DateTimeOffset>? OperatingClock { get; init; }

    /// <summary>
    /// Only the projected stopping distance in the evidence is replaced, so the same requirements
    /// can be tested against different stops.
    /// </summary>
    internal NativeRestrictedMovementEvaluation Check(double projectedStop)
        => NativeRestrictedSpeedRules.Check(
            Decision.Requirements,
            Evidence with { ProjectedStoppingDistanceMm = projectedStop });

    internal string? FinalRefusal(double projectedStop)
    {
        if (!Proof.IsValid) return "restricted_evidence_changed";
        // A hold reason takes priority over the decision's own reason, with a fixed code as the
        // last fallback.
        if (HoldReason is not null || Decision.Matched is null)
            return HoldReason ?? Decision.Reason ?? "restricted_source_unresolved";
        if (Reevaluate is { } rule)
        {
            var current = rule(OperatingClock?.Invoke() ?? DateTimeOffset.UtcNow);
            // Requirements are compared as ordered tuples, so the same rows in a different order
            // also count as a change.
            if (current.Matched != Decision.Matched || current.Reason != Decision.Reason ||
                !current.Requirements.Select(row => (row.RuleId, row.OverrideId, row.ActionParamsJson))
                    .SequenceEqual(Decision.Requirements.Select(row => (row.RuleId, row.OverrideId, row.ActionParamsJson))))
                return "restricted_source_changed";
        }
        var check = Check(projectedStop);
        // A failed check refuses only once the signal is passed or the stop would reach it:
        // distance 500, projected stop 400, not passed, permits even a failing check.
        if (!check.Permitted && (Passed || projectedStop >= DistanceToSignalMm))
            return check.Reason ?? "restricted_evidence_required";
        // Proof validity is read again here, so a change after the first check still refuses.
        return Proof.IsValid ? null : "restricted_evidence_changed";
    }
}

internal sealed class NativePhysicalRestrictedPath
{
    private LayoutRuntimeDefinition _layout;
    private readonly NativePhysicalManualGraph _graph;
    private readonly NativePhysicalBlockGeometry _blocks;

    /// <summary>
    /// The graph and the block geometry are both built from the same layout, and Capture also
    /// builds freight geometry from it.
    /// </summary>
    public NativePhysicalRestrictedPath(LayoutRuntimeDefinition layout)
    {
        _layout = layout;
        _graph = new(_layout);
        _blocks = new(_layout);
    }

    internal ImmutableArray<NativePhysicalRestrictedVisit> Capture(
        NativePhysicalPositionEstimate position,
        bool forward,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        double? trainLengthMm = null)
    {
        // A position with a reason or with unresolved travel yields no visits.
        if (position.Reason is not null || position.UnresolvedTravelMm > 0)
            return ImmutableArray<NativePhysicalRestrictedVisit>.Empty;
        if (position.BlockId is { } blockId && position.BlockEntryEdgeId is { } entryEdge)
        {
            if (NativePhysicalPositionEstimator.BlockWalkStart(
                _blocks, position, forward, trainLengthMm, out _) is not { } start)
                return ImmutableArray<NativePhysicalRestrictedVisit>.Empty;
            var walk = _blocks.Walk(blockId, entryEdge, start.Offset, start.Travel, 1_000_000, points);
            var result = ImmutableArray.CreateBuilder<NativePhysicalRestrictedVisit>();
            for (var index = 0; index < walk.Steps.Length; index++)
            {
                var step = walk.Steps[index];
                // Steps that lack an edge or an end node produce no visit.
                if (step.EdgeId is not { } incomingEdge ||
                    step.EndNodeId is not { } outgoingNode)
                {
                    continue;
                }
                // The next entry is the edge of the first later step with a known distance, or
                // null if no such step exists.
                var nextEntry = walk.Steps.Skip(index + 1).FirstOrDefault(row => row.DistanceKnown)?.EdgeId;
                result.Add(new(
                    outgoingNode,
                    incomingEdge,
                    nextEntry,
                    Math.Max(0, step.EndDistanceMm - position.TransitionTravelMm),
                    walk.Steps.Take(index + 1).All(row => row.DistanceKnown)));
                // The walk stops at the first node that is itself a block key.
                if (_blocks.Blocks.ContainsKey(outgoingNode)) break;
            }
            return result.ToImmutable();
        }
        var edge = position.EdgeId;
        var offset = position.OffsetMm;
        // True when the direction of movement matches the estimate's orientation along its edge.
        var physicalForward = position.ForwardAlongEdge == forward;
        if (!forward)
        {
            // Reverse moves start from the rear of the train, so they need a finite, positive
            // length.
            if (trainLengthMm is not { } length || !double.IsFinite(length) || length <= 0)
                return ImmutableArray<NativePhysicalRestrictedVisit>.Empty;
            try
            {
                var body = new NativePhysicalFreightGeometry(_layout).Reconstruct(
                    edge,
                    offset,
                    position.ForwardAlongEdge,
                    length,
                    points);
                (edge, offset) = (body.RearEdgeId, body.RearOffsetMm);
                // The direction is taken from the first body span: it is forward when that span
                // runs toward decreasing offsets.
                physicalForward = body.Spans[0].ToMm < body.Spans[0].FromMm;
            }
            catch (InvalidDataException)
            {
                return ImmutableArray<NativePhysicalRestrictedVisit>.Empty;
            }
        }
        var path = _graph.Walk(edge, offset, physicalForward, 1_000_000, points);
        var builder = ImmutableArray.CreateBuilder<NativePhysicalRestrictedVisit>(path.Crossings.Length);
        var knownDistance = true;
        foreach (var row in path.Crossings)
        {
            // Once an unmeasured incoming edge appears, every later crossing is marked as having
            // an unknown distance.
            knownDistance = knownDistance && _graph.Edges[row.IncomingEdgeId].IsMeasured;
            builder.Add(new(
                row.NodeId,
                row.IncomingEdgeId,
                row.OutgoingEdgeId,
                row.DistanceSinceAnchorMm,
                knownDistance));
        }
        return builder.ToImmutable();
    }
}
