/*
 * Supports replacing the path of a train that is already running a schedule, partway through.
 * Gates turns a corridor into signal gates. MarkerOnPath and ValidMarkerState check that a stop
 * marker agrees with the plan geometry and with where the train's head is. PastAuthoredBrakeArm
 * tells when the head has passed a stop's brake offset. RerouteScheduleTraversal works under the
 * engine's gate lock: it finds the live objective, refuses reroutes that start at legs it may no
 * longer change, and preflights the new legs. It then swaps the plan in and rolls the swap back if
 * the traversal no longer matches. ReplacementPlan keeps the unchanged leading legs of the old
 * plan, appends the new plan's later legs and carries the marker forward.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Yields at most one gate per corridor span, in corridor order: a mast at the exit node that
    /// lists the span's edge as its sole entrance departure. The exit is the edge's source when the
    /// span runs toward higher offsets, else its target. Masts whose departures are non-empty but
    /// exclude the edge add nothing and are not checked.
    /// </summary>
    private ImmutableArray<DirectedSignalGate> Gates(ImmutableArray<NativeSimulationTrackSpan> corridor)
    {
        var gates = ImmutableArray.CreateBuilder<DirectedSignalGate>();
        foreach (var span in corridor)
        {
            var edge = this.edges[span.EdgeId];
            var exit = span.ToMm > span.FromMm ? edge.SourceNodeId : edge.TargetNodeId;
            var masts = this.definition.SignalMasts
                .Where(row => row.NodeId == exit)
                .ToArray();
            // Two masts at one node both claiming this edge would give one span two gates, so that
            // case throws before any mast of the span is looked at.
            if (masts.Count(mast => ScheduleEntranceDepartures(mast)
                .Contains(edge.Id)) > 1)
            {
                throw Invalid("simulation_schedule_reverse_shared_anchor_unsupported");
            }

            foreach (var mast in masts)
            {
                var facing = mast.FacingPort;
                if (string.IsNullOrWhiteSpace(facing))
                {
                    throw Invalid("simulation_schedule_reverse_gate_unresolved");
                }
                var departures = ScheduleEntranceDepartures(mast);
                if (departures.Contains(edge.Id))
                {
                    // A mast that lists this edge must list nothing else; departures of edges A
                    // and B throw even when A is the span's edge.
                    if (departures.Count != 1)
                    {
                        throw Invalid("simulation_schedule_reverse_path_ambiguous");
                    }
                    gates.Add(new(mast.MastId, exit, edge.Id));
                    continue;
                }
                // A mast at this node with no departures must explicitly face
                // away from the exit port of this edge.
                if (departures.Count == 0)
                {
                    // Takes the port at whichever end of the edge was chosen as the exit above.
                    var exitPort = edge.SourceNodeId == exit
                        ? edge.SourcePortName : edge.TargetPortName;
                    if (!SignalMastFacingResolver.ExplicitlyOpposes(facing, exitPort))
                    {
                        throw Invalid("simulation_schedule_reverse_gate_unresolved");
                    }
                }
            }
        }

        return gates.ToImmutable();
    }

    private bool MarkerOnPath(
        OrganizationBlockStopGeometryTarget marker,
        NativeSimulationScheduleLeg leg,
        ImmutableArray<NativeSimulationTrackSpan> spans)
    {
        // Only the path's last span is considered, so a marker on an earlier span of the leg
        // fails; an empty span list makes this index throw.
        var span = spans[^1];
        var edge = this.edges[span.EdgeId];
        var forward = span.ToMm > span.FromMm;
        // True only when the marker is bound, belongs to the leg's destination block and lies on
        // the final edge in the same direction. That block must also be the node reached at the
        // span's end, and the stop offset must fall inside the span.
        return marker.BindingId != Guid.Empty &&
            marker.BlockId == leg.DestinationBlockId &&
            marker.EdgeId == span.EdgeId && marker.AlongEdge == forward &&
            (forward ? edge.TargetNodeId : edge.SourceNodeId) == marker.BlockId &&
            marker.StopOffsetMm >= Math.Min(span.FromMm, span.ToMm) - Epsilon &&
            marker.StopOffsetMm <= Math.Max(span.FromMm, span.ToMm) + Epsilon;
    }

    private static bool ValidMarkerState(
        NativeSimulationSchedulePathPlan plan,
        NativeSimulationScheduleTraversalState state)
    {
        // A shuttle's movement is validated by its own rules.
        if (plan.Shuttle is not null)
        {
            return ValidShuttleMovement(plan, state);
        }
        // Schedules without any stop target carry neither a geometry hash
        // nor a marker.
        if (!plan.Legs.Any(static leg => leg.StopTarget is not null))
        {
            return plan.GeometrySha256 is null && state.Marker is null;
        }

        // The marker identity is the schedule geometry the engine was
        // compiled against; a missing geometry hash or a mismatch is never
        // treated as a match.
        if (plan.GeometrySha256 is not { Length: 64 } expected ||
            expected.Any(static character => !Uri.IsHexDigit(character)) ||
            state.Marker is not { } marker ||
            marker.GeometrySha256 != expected ||
            state.HeadLegIndex < 0 ||
            state.HeadLegIndex >= plan.Legs.Length ||
            state.HeadSpanIndex < 0 ||
            state.HeadSpanIndex >= plan.At(state.HeadOccurrence).Spans.Length ||
            state.ObjectiveOccurrence < state.HeadOccurrence ||
            state.ObjectiveOccurrence > state.HeadOccurrence + 1 ||
            marker.ObjectiveLegIndex >= plan.Legs.Length ||
            marker.TargetBindingId != plan.At(state.ObjectiveOccurrence)
                .StopTarget?.BindingId)
        {
            return false;
        }
        // A remaining distance below -Epsilon means the head has already run past its objective.
        if (RemainingToObjective(plan, state) < -Epsilon)
        {
            return false;
        }
        // An objective one occurrence ahead of the head is only valid when
        // the head has reached the stop on its final span.
        if (state.ObjectiveOccurrence > state.HeadOccurrence)
        {
            var head = plan.At(state.HeadOccurrence);
            // On a forward final span with the stop at 500, a head at 502 passes and a head at 480
            // fails unless Epsilon covers the gap.
            if (head.StopTarget is null ||
                state.HeadSpanIndex != head.Spans.Length - 1 ||
                (Math.Abs(state.HeadOffsetMm - head.StopTarget.StopOffsetMm) > Epsilon &&
                    (head.Spans[^1].ToMm > head.Spans[^1].FromMm
                        ? state.HeadOffsetMm < head.StopTarget.StopOffsetMm
                        : state.HeadOffsetMm > head.StopTarget.StopOffsetMm)))
            {
                return false;
            }
        }

        return true;
    }

    private static bool PastAuthoredBrakeArm(ScheduleObjective objective)
    {
        // Returns false when the objective leg has no authored brake offset, or when the head is
        // still on an earlier occurrence than the objective.
        if (objective.Plan.At(objective.ObjectiveLegIndex).StopTarget
            ?.BrakeOffsetMm is not { } arm)
        {
            return false;
        }
        var state = TraversalState(objective);
        if (state.HeadOccurrence != state.ObjectiveOccurrence)
        {
            return false;
        }
        var objectiveLeg = objective.Plan.At(objective.ObjectiveLegIndex);
        // On the terminal span at or beyond the authored position, in the
        // direction of travel.
        return objective.SpanIndex == objectiveLeg.Spans.Length - 1 &&
            (objectiveLeg.Spans[^1].ToMm > objectiveLeg.Spans[^1].FromMm
                ? objective.HeadOffsetMm >= arm - Epsilon
                : objective.HeadOffsetMm <= arm + Epsilon);
    }

    /// <summary>
    /// Returns null when no traversal is found. FromLeg is the earliest leg a reroute may begin at:
    /// the current leg when the head sits at its start, otherwise the next one. The last flag is
    /// true for EffectiveStep &lt;= 1, the same test RerouteScheduleTraversal uses for replayable.
    /// </summary>
    internal (long PermittedThroughLegIndex, long FromLeg, long ObjectiveLegIndex,
        bool OutstandingRequested)? CaptureScheduleTraversalPermission(Guid runId, Guid trainId)
    {
        lock (this.gate)
        {
            if (!this.TryTraversal(runId, trainId, out var train, out var objective))
            {
                return default;
            }
            return (
                objective.PermittedThroughLegIndex,
                AtOccurrenceStart(objective) ? objective.LegIndex : objective.LegIndex + 1,
                objective.ObjectiveLegIndex,
                train.EffectiveStep <= 1);
        }
    }

    /// <summary>
    /// Reads the first span from objective.Path rather than objective.Plan.
    /// </summary>
    private static bool AtOccurrenceStart(ScheduleObjective objective) =>
        objective.SpanIndex == 0 &&
        Math.Abs(objective.HeadOffsetMm - objective.Path.Spans[0].FromMm) <= Epsilon;

    internal NativeSimulationSchedulePathResult RerouteScheduleTraversal(
        Guid runId,
        Guid trainId,
        IReadOnlyList<NativeSimulationScheduleLeg> legs,
        long fromLeg)
    {
        ArgumentNullException.ThrowIfNull(legs);
        lock (this.gate)
        {
            if (!this.TryTraversal(runId, trainId, out var train, out var objective))
            {
                return new(false, "simulation_schedule_objective_changed", null);
            }

            var replaced = objective.Plan;
            if (replaced.Cycle is not null ||
                replaced.Shuttle is not null ||
                objective.HumanItinerary ||
                objective.ConductorReturn)
            {
                return new(false, RerouteUnsupported, null);
            }
            // Example: LegIndex 2, ObjectiveLegIndex 3 and fromLeg 3 pass when replayable, but are
            // refused as reserved once EffectiveStep is above 1.
            var replayable = train.EffectiveStep <= 1;
            var atLegStart = fromLeg == objective.LegIndex && AtOccurrenceStart(objective);
            if (
                fromLeg < objective.LegIndex ||
                (fromLeg == objective.LegIndex &&
                    (!atLegStart || !replayable)) ||
                fromLeg >= replaced.OccurrenceCount ||
                fromLeg < objective.ObjectiveLegIndex ||
                (fromLeg == objective.ObjectiveLegIndex && !replayable))
            {
                return new(false, RerouteReserved, null);
            }
            // When not replayable, any occurrence from fromLeg through the permitted index that
            // carries protection routes blocks the reroute.
            if (train.EffectiveStep > 1)
            {
                for (var reserved = fromLeg;
                    reserved <= objective.PermittedThroughLegIndex &&
                    reserved < replaced.OccurrenceCount;
                    reserved++)
                {
                    if (!replaced.At(reserved).ProtectionRouteIds.IsEmpty)
                    {
                        return new(false, RerouteReserved, null);
                    }
                }
            }
            // A failed preflight is returned unchanged, so its failure code reaches the caller.
            var preflight = this.PreflightSchedulePathCore(trainId,
                legs, false, true,
                replaced.TraversalState!, 0, null, objective, fromLeg);
            if (!preflight.Success)
            {
                return preflight;
            }
            var replacement = preflight.Plan!;
            var priorOffset = objective.HeadOffsetMm;

            // The plan is swapped before the match check so that TraversalState(objective)
            // describes the replacement. AtOccurrenceStart already required SpanIndex to be 0, so
            // the rollback only has to restore the offset.
            objective.Plan = replacement;
            if (atLegStart)
            {
                objective.SpanIndex = 0;
                objective.HeadOffsetMm = replacement.At(fromLeg).Spans[0].FromMm;
            }
            if (!TraversalMatches(train, replacement,
                TraversalState(objective)))
            {
                objective.Plan = replaced;
                if (atLegStart)
                {
                    objective.HeadOffsetMm = priorOffset;
                }
                return new(false, "simulation_schedule_path_changed", null);
            }
            this.traversalPlans.Add(replacement, new());
            // Permission is cut back to before the first rerouted leg; permitted 5 with fromLeg 3
            // becomes 2, so the new legs must be permitted again.
            objective.PermittedThroughLegIndex = Math.Min(
                objective.PermittedThroughLegIndex, fromLeg - 1);
            return preflight;
        }
    }

    private NativeSimulationSchedulePathResult ReplacementPlan(
        ScheduleObjective replacing,
        NativeSimulationSchedulePathPlan plan,
        long fromLeg)
    {
        // Works on a copy and leaves replacing unchanged. It fails when the old plan has no
        // traversal state or the new plan is a cycle.
        var replaced = replacing.Plan;
        if (replaced.TraversalState is not { } replaying || plan.Cycle is not null)
        {
            return new(false, RerouteUnsupported, null);
        }
        // fromLeg of at least 1 keeps leg 0 from the old plan. The objective occurrence must come
        // before fromLeg so the stop being approached stays in the kept legs.
        if (fromLeg < 1 || fromLeg >= plan.Legs.Length ||
            fromLeg >= replaced.Legs.Length ||
            replaying.ObjectiveOccurrence >= fromLeg)
        {
            return new(false, RerouteReserved, null);
        }
        // Each kept leg must be identical in the new plan, with protection routes compared as sets
        // regardless of order.
        for (var index = 0; index < fromLeg; index++)
        {
            var previous = replaced.Legs[index];
            var fresh = plan.Legs[index];
            if (previous.Leg != fresh.Leg ||
                previous.StartBlockId != fresh.StartBlockId ||
                previous.Forward != fresh.Forward ||
                !previous.Spans.SequenceEqual(fresh.Spans) ||
                previous.StopTarget?.BindingId != fresh.StopTarget?.BindingId ||
                previous.StopTarget?.StopOffsetMm != fresh.StopTarget?.StopOffsetMm ||
                !previous.ProtectionRouteIds.SetEquals(fresh.ProtectionRouteIds))
            {
                return new(false, "simulation_schedule_path_changed", null);
            }
        }
        // Old legs 0..fromLeg-1 are followed by new legs from fromLeg on; 5 old legs, 6 new legs
        // and fromLeg 2 give 6 legs. The checked casts cannot overflow because fromLeg is already
        // below both leg counts.
        var spliced = ImmutableArray.ToImmutableArray(
            replaced.Legs.Take(checked((int)fromLeg))
                .Concat(plan.Legs.Skip(checked((int)fromLeg))));
        var marker = spliced.Any(static leg => leg.StopTarget is not null)
            ? plan.GeometrySha256
            : null;
        var reserved = checked((int)replaying.ObjectiveOccurrence);
        // An existing marker is kept as is. Otherwise one is built for the objective occurrence
        // using the new hash and that leg's stop binding.
        var preserved = replaying with
        {
            Marker = marker is null
                ? null
                : replaying.Marker ?? new(marker, reserved,
                    spliced[reserved].StopTarget?.BindingId)
        };
        var result = new NativeSimulationSchedulePathPlan(spliced)
        {
            GeometrySha256 = marker,
            TraversalState = preserved,
            InitialFootprint = replaced.InitialFootprint,
            IsRecovery = replaced.IsRecovery,
            FirstRetainedLegIndex = replaced.FirstRetainedLegIndex,
            FirstRetainedOccurrence = replaced.FirstRetainedOccurrence
        };
        // A kept marker whose hash differs from the new plan's fails ValidMarkerState here and
        // yields marker_history_changed.
        return ValidMarkerState(result, preserved)
            ? new(true, null, result)
            : new(false, "simulation_schedule_marker_history_changed", null);
    }
}
