/*
 * Plans a shuttle schedule for a stopped, placed train that has no schedule: the authored legs are
 * run out, reversed back to the origin, and repeated for a fixed number of trips.
 * PreflightScheduleShuttle cuts each leg's spans from its route corridor, builds the mirrored
 * reverse legs, and derives three trip templates with BodyAt and TripTemplate: the entry from the
 * current footprint, the reverse run, and the next outbound run. It hashes the plan inputs, seeds
 * or checks the traversal state with ShuttleState and ValidShuttleMovement, then registers the
 * plan. All of this runs under the shared gate lock.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Restored state and firstRetainedOccurrence are used when an existing shuttle is recovered.
    /// Without restored state, the head position and footprint are taken from the train itself.
    /// Early checks return a failure result directly. Later checks throw, and any
    /// InvalidDataException becomes a failure result carrying its message.
    /// </summary>
    internal NativeSimulationSchedulePathResult PreflightScheduleShuttle(Guid trainId, IReadOnlyList<NativeSimulationScheduleLeg> legs, int additionalRestarts, NativeSimulationScheduleTraversalState? restored = null, long firstRetainedOccurrence = 0L)
    {
        // The lock covers both the train lookup and the final registration in traversalPlans, so
        // the checks and the add see one consistent view of the trains.
        lock (gate) try {
            if (!trains.TryGetValue(trainId, out var train)) return new(false, "simulation_train_unknown", null);
            if (train.Footprint.Count == 0) return new(false, "simulation_placement_required", null);
            // A step above 1, requested or effective, counts as moving, so the train must be
            // stopped.
            if (train.RequestedStep > 1 || train.EffectiveStep > 1) return new(false, "train_must_be_stopped", null);
            if (train.Schedule != null) return new(false, "simulation_schedule_train_owned", null);
            // A valid request has 1 to 64 legs and at least one restart. With one restart the plan
            // holds two trips: out and back.
            if (legs.Count is < 1 or > 64 || additionalRestarts < 1) return new(false, "simulation_schedule_path_limit", null);
            // A restored shuttle keeps the direction it started with, even if the train has since
            // flipped.
            bool initialForward = restored?.Shuttle?.InitialForward ?? train.Forward;
            if (restored != null && restored.Shuttle == null) throw Invalid("simulation_schedule_shuttle_history_required");
            if (committingDispatchPoint) throw Invalid("simulation_dispatch_changing");
            var dispatchHold = dispatchMovement?.HoldReason;
            if (dispatchHold != null) throw Invalid(dispatchHold);
            var views = ShuttleRouteViews(legs.Select(row => row.RouteId), reversible: true);
            var normal = ImmutableArray.CreateBuilder<NativeSimulationScheduleLegPath>();
            for (var leg_index = 0; leg_index < legs.Count; leg_index++)
            {
                var leg = legs[leg_index];
                // Each leg must begin at the block where the previous leg ended, so the legs form
                // one chain.
                if (leg_index > 0 && legs[leg_index - 1].DestinationBlockId != leg.OriginBlockId) throw Invalid("simulation_schedule_leg_invalid");
                var view = views.Single(row => row.Key == new SignalRouteViewKey(leg.RouteId.Value, Reversed: false));
                // Builds the boundary sequence of the corridor: the entry node of each span in its
                // travel direction, followed by the exit node of the last span. A corridor of 3
                // spans gives 4 boundaries.
                var cut = view.Corridor.Select(span => span.ToMm > span.FromMm ? edges[span.EdgeId].SourceNodeId : edges[span.EdgeId].TargetNodeId).Append(view.Corridor[^1].ToMm > view.Corridor[^1].FromMm ? edges[view.Corridor[^1].EdgeId].TargetNodeId : edges[view.Corridor[^1].EdgeId].SourceNodeId).ToArray();
                // Boundary k is the start of span k. Example: a leg from boundary 1 to boundary 3
                // takes spans 1 and 2.
                int start = Array.IndexOf(cut, leg.OriginBlockId), end = Array.IndexOf(cut, leg.DestinationBlockId);
                if (!view.OrderedBlocks.Contains(leg.OriginBlockId) || !view.OrderedBlocks.Contains(leg.DestinationBlockId)) throw Invalid("simulation_schedule_reverse_protection_unresolved");
                if (start < 0 || end <= start) throw Invalid("simulation_schedule_reverse_path_unresolved");
                var spans = view.Corridor.Skip(start).Take(end - start).ToImmutableArray();
                // The last authored leg always stops at its destination, because that is where the
                // shuttle turns back.
                normal.Add(ShuttleLeg(train, leg with { StopAtDestination = leg.StopAtDestination || leg_index == legs.Count - 1 }, spans, initialForward));
            }
            var normal_paths = normal.ToImmutable();
            var initial_body = normal_paths.SelectMany(row => row.Spans).ToImmutableArray();
            // The joined outbound path may use each edge only once. A repeated edge would make the
            // head-position lookups in BodyAt and TripTemplate ambiguous.
            if (initial_body.Select(span => span.EdgeId).Distinct().Count() != initial_body.Length) throw Invalid("simulation_schedule_shuttle_geometry_invalid");
            // The reverse legs run in reverse order with their origin and destination swapped.
            // Each span keeps its edge but swaps From and To, and direction is the opposite of
            // initialForward. The origin's stop flag moves to the destination slot, and the final
            // reverse leg is forced to stop there.
            var reverse_paths = normal_paths.Reverse().Select((row, index) => ShuttleLeg(train, new NativeSimulationScheduleLeg(row.Leg.RouteId, row.Leg.DestinationBlockId, row.Leg.OriginBlockId, row.Leg.StopAtOrigin || index == normal_paths.Length - 1, row.Leg.StopAtDestination), row.Spans.Reverse().Select(span => new NativeSimulationTrackSpan(span.EdgeId, span.ToMm, span.FromMm)).ToImmutableArray(), !initialForward)).ToImmutableArray();
            // A fresh traversal starts at the head of the train's footprint, which is its last
            // span, on the current block.
            var traversal = restored ?? new(train.Footprint[^1].EdgeId, train.Footprint[^1].ToMm, train.Footprint[^1].ToMm > train.Footprint[^1].FromMm, train.CurrentBlockId, initialForward, 0, 0, train.Footprint[^1].ToMm);
            if (traversal.StartBlockId != legs[0].OriginBlockId) throw Invalid("simulation_schedule_path_changed");
            var route = views.Single(view => view.Key == new SignalRouteViewKey(legs[0].RouteId!.Value, Reversed: false)).Corridor;
            var body = BodyAt(route, traversal.StartEdgeId, traversal.StartOffsetMm, traversal.StartAlongEdge, train.LengthMm, "simulation_schedule_reverse_protection_unresolved");
            // For a fresh plan, the body rebuilt along the first route must match the train's
            // actual footprint span for span.
            if (restored == null && !SameFootprint(body, train.Footprint)) throw Invalid("simulation_schedule_reverse_protection_unresolved");
            // The train must sit in the first leg, with no stopping leg already behind its head.
            var entry = TripTemplate(normal_paths, body);
            if (entry.EntryLegIndex != 0) throw Invalid("simulation_schedule_path_changed");
            // Arrival at either outer stop is the reversal point; overshoot is invalid.
            var first = normal_paths[^1];
            var first_objective = first.StopTarget?.StopOffsetMm ?? first.Spans[^1].ToMm;
            // Places a train-length body with its head at the outbound objective, meaning the stop
            // marker offset or the end of the last span. Reversing that body turns its old tail
            // into the head of the return trip.
            var terminal = BodyAt(initial_body, first.Spans[^1].EdgeId, first_objective, first.Spans[^1].ToMm > first.Spans[^1].FromMm, train.LengthMm);
            var reverse = TripTemplate(reverse_paths, ReverseBody(terminal));
            var reverse_target = reverse_paths[^1].StopTarget?.StopOffsetMm ?? reverse_paths[^1].Spans[^1].ToMm;
            var reverse_initial_body = reverse_paths.SelectMany(row => row.Spans).ToImmutableArray();
            var reverse_tail = BodyAt(reverse_initial_body, reverse_paths[^1].Spans[^1].EdgeId, reverse_target, reverse_paths[^1].Spans[^1].ToMm > reverse_paths[^1].Spans[^1].FromMm, train.LengthMm);
            // The away template mirrors the return trip's end state, so trips after the first
            // outbound run start from where the train actually arrives.
            var away = TripTemplate(normal_paths, ReverseBody(reverse_tail));
            // The SHA-256 of every input that shapes the shuttle, including the route views and
            // stop geometry, is used as the shuttle's geometry hash in each traversal state. A
            // restored state from a different plan then fails the equality checks.
            var seed = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { legs, forward = normal_paths.Select(row => new { row.Spans, row.StopTarget }), reverse = reverse_paths.Select(row => new { row.Spans, row.StopTarget }), views, route = traversal.StartEdgeId, offset = traversal.StartOffsetMm, along = traversal.StartAlongEdge, start = traversal.StartBlockId, initialForward, length = train.LengthMm, geometry = definition.BlockStopGeometry }, AccountProtocol.Json)));
            var shuttle = new NativeSimulationScheduleShuttlePlan(entry, reverse, away, additionalRestarts + 1L, initialForward, seed, views);
            // The block stop geometry hash is attached only when some leg, outbound or reverse,
            // resolves a stop marker. FirstRetainedLegIndex wraps the occurrence count, for
            // example occurrence 7 over 3 legs gives index 1.
            var plan = new NativeSimulationSchedulePathPlan(normal_paths) { Shuttle = shuttle, InitialFootprint = body, GeometrySha256 = normal_paths.Concat(reverse_paths).Any(row => row.StopTarget != null) ? definition.BlockStopGeometry?.GeometrySha256 : null, TraversalState = traversal, IsRecovery = restored != null, FirstRetainedOccurrence = firstRetainedOccurrence, FirstRetainedLegIndex = (int)(firstRetainedOccurrence % legs.Count) };
            // InitialShuttleState copies from plan.TraversalState, so the provisional traversal
            // must already be on the plan before this call.
            plan = plan with { TraversalState = restored ?? InitialShuttleState(plan, 1L) };
            // At most 128 occurrences may lie between the first retained one and the head, and the
            // retained occurrence may not be ahead of the head.
            if (!ValidShuttleMovement(plan, plan.TraversalState) || firstRetainedOccurrence < 0L || firstRetainedOccurrence > plan.TraversalState.HeadOccurrence || plan.TraversalState.HeadOccurrence - firstRetainedOccurrence > 128L || !TraversalMatches(train, plan, plan.TraversalState)) throw Invalid("simulation_schedule_shuttle_history_changed");
            // The train must be able to move at step 2 in both directions, since the shuttle
            // drives both ways.
            var motion_reason = MotionRefusal(train, 2, initialForward) ?? MotionRefusal(train, 2, !initialForward);
            if (motion_reason != null) throw Invalid(motion_reason);
            traversalPlans.Add(plan, new object());
            return new(true, null, plan);
        } catch (InvalidDataException exception) { return new(false, exception.Message, null); }
    }

    /// <summary>
    /// Resolves the stop marker for the leg's destination from the final span's edge and direction.
    /// A target is kept only for a stopping leg, and it must lie on this leg's own spans.
    /// </summary>
    private NativeSimulationScheduleLegPath ShuttleLeg(Train train, NativeSimulationScheduleLeg leg, ImmutableArray<NativeSimulationTrackSpan> spans, bool forward)
    {
        var destination = spans[^1];
        var geometry = definition.BlockStopGeometry is { } catalog ? OrganizationBlockStopGeometry.Resolve(catalog, leg.DestinationBlockId, destination.EdgeId, destination.ToMm > destination.FromMm) : null;
        var stop_reason = geometry?.Reason;
        if (stop_reason != null) throw Invalid(stop_reason);
        // A block that has markers but no resolvable catalog entry is refused, rather than letting
        // the train stop at the span end.
        if (geometry == null && BlockMarkerSources.HasMarkers(definition, leg.DestinationBlockId)) throw Invalid("simulation_schedule_stop_geometry_unresolved");
        var target = leg.StopAtDestination ? geometry?.Target : null;
        if (target != null && !MarkerOnPath(target, leg, spans)) throw Invalid("simulation_schedule_stop_geometry_unresolved");
        return new(schedulePlanOwner, train.Id, train.ScheduleGeneration, leg, leg.OriginBlockId, spans, forward) { StopTarget = target };
    }

    private static ImmutableArray<NativeSimulationTrackSpan> ReverseBody(ImmutableArray<NativeSimulationTrackSpan> body) => body.Reverse().Select(span => new NativeSimulationTrackSpan(span.EdgeId, span.ToMm, span.FromMm)).ToImmutableArray();
    /// <summary>
    /// Rebuilds a train body of the given length that ends at offset on the one path span with the
    /// same edge and direction. It walks backwards across earlier spans and returns the spans
    /// ordered tail to head.
    /// </summary>
    private ImmutableArray<NativeSimulationTrackSpan> BodyAt(ImmutableArray<NativeSimulationTrackSpan> path, Guid edgeId, double offset, bool along, double length, string incompleteBodyReason = "simulation_schedule_shuttle_geometry_invalid")
    {
        // The offset may sit up to Epsilon outside a span and still count as inside it.
        var hits = Enumerable.Range(0, path.Length).Where(index => path[index].EdgeId == edgeId && path[index].ToMm > path[index].FromMm == along && offset >= Math.Min(path[index].FromMm, path[index].ToMm) - Epsilon && offset <= Math.Max(path[index].FromMm, path[index].ToMm) + Epsilon).ToArray();
        if (hits.Length > 1) throw Invalid("simulation_schedule_reverse_path_ambiguous");
        if (hits.Length == 0) throw Invalid("simulation_schedule_path_changed");
        var index = hits[0];
        var body = new List<NativeSimulationTrackSpan>();
        double remaining = length;
        // Example: path [E1 0→100, E2 0→50], head at E2 offset 30, length 80. This yields (E2
        // 0→30), then offset becomes 100 and yields (E1 50→100), after which nothing remains.
        for (; index >= 0 && remaining > Epsilon; index--)
        {
            var span = path[index]; var used = Math.Min(remaining, Math.Abs(offset - span.FromMm));
            // Parts of zero length are skipped, so a head exactly at a span start adds no span for
            // that span.
            if (used > Epsilon) { body.Add(new(span.EdgeId, offset - Math.Sign(span.ToMm - span.FromMm) * used, offset)); remaining -= used; }
            if (index > 0) offset = path[index - 1].ToMm;
        }
        // The path must hold the whole train length, and the body may not exceed
        // MaximumFootprintEdges spans.
        if (remaining > Epsilon || body.Count > MaximumFootprintEdges) throw Invalid(incompleteBodyReason);
        body.Reverse(); return [.. body];
    }

    /// <summary>
    /// Finds the one span, across all legs, that holds the body's head in the same direction. That
    /// span gives the template's entry leg, span index and offset.
    /// </summary>
    private NativeSimulationScheduleTripTemplate TripTemplate(ImmutableArray<NativeSimulationScheduleLegPath> paths, ImmutableArray<NativeSimulationTrackSpan> body)
    {
        var head = body[^1]; int leg = -1, span = -1;
        for (var index = 0; index < paths.Length; index++) for (var row = 0; row < paths[index].Spans.Length; row++) { var candidate = paths[index].Spans[row]; if (head.EdgeId == candidate.EdgeId && (head.ToMm > head.FromMm) == (candidate.ToMm > candidate.FromMm) && head.ToMm >= Math.Min(candidate.FromMm, candidate.ToMm) - Epsilon && head.ToMm <= Math.Max(candidate.FromMm, candidate.ToMm) + Epsilon) { if (leg >= 0) throw Invalid("simulation_schedule_reverse_path_ambiguous"); leg = index; span = row; } }
        if (leg < 0) throw Invalid("simulation_schedule_shuttle_geometry_invalid");
        for (var index = 0; index <= leg; index++)
        {
            var row = paths[index];
            // A stopping leg before the head's leg means the train has already passed a stop. On
            // the head's own last span, the head may not lie beyond the stop offset by more than
            // Epsilon in the direction of travel.
            if (row.Leg.StopAtDestination && (index < leg || (span == row.Spans.Length - 1 && (row.Spans[^1].ToMm > row.Spans[^1].FromMm ? head.ToMm > (row.StopTarget?.StopOffsetMm ?? row.Spans[^1].ToMm) + Epsilon : head.ToMm < (row.StopTarget?.StopOffsetMm ?? row.Spans[^1].ToMm) - Epsilon)))) throw Invalid("simulation_schedule_turnback_target_behind_head");
        }
        return new(paths, body, leg, span, head.ToMm, FindCurrentBlock(body, Guid.Empty));
    }

    /// <summary>
    /// Trip numbers start at 1. Occurrences count legs across trips, so trip 3 with 4 legs entering
    /// at leg 0 gives occurrence 8.
    /// </summary>
    private static NativeSimulationScheduleTraversalState InitialShuttleState(NativeSimulationSchedulePathPlan plan, long trip)
    {
        var entry = plan.Shuttle.Trip(trip);
        var tail = entry.EntryFootprint[^1];
        // Head and objective start on the same occurrence, so the train begins by aiming for the
        // leg it is in.
        var occurrence = (trip - 1L) * plan.Legs.Length + entry.EntryLegIndex;
        return ShuttleState(plan, trip, occurrence, entry.EntrySpanIndex, entry.EntryOffsetMm, occurrence);
    }
    private static NativeSimulationScheduleTraversalState ShuttleState(NativeSimulationSchedulePathPlan plan, long trip, long headOccurrence, int headSpan, double offset, long objectiveOccurrence)
    {
        var shuttle = plan.Shuttle;
        var entry = shuttle.Trip(trip);
        var tail = entry.EntryFootprint[^1];
        // Odd trips keep the initial direction and even trips run the opposite way.
        var forward = trip % 2 == 0 ? !shuttle.InitialForward : shuttle.InitialForward;
        // A marker state exists only when the plan carries a geometry hash. Its binding comes from
        // the objective occurrence's stop target.
        return plan.TraversalState with { Forward = forward, HeadLegIndex = plan.AuthoredLegIndex(headOccurrence), HeadSpanIndex = headSpan, HeadOffsetMm = offset, Marker = plan.GeometrySha256 is { } sha ? new NativeSimulationScheduleMarkerState(sha, plan.AuthoredLegIndex(objectiveOccurrence), plan.At(objectiveOccurrence).StopTarget?.BindingId) : null, Shuttle = new NativeSimulationScheduleShuttleMovement(shuttle.GeometrySha256, shuttle.InitialForward, trip, trip % 2 == 0, tail.EdgeId, entry.EntryOffsetMm, tail.ToMm > tail.FromMm, entry.EntryBlockId, entry.EntryLegIndex, entry.EntrySpanIndex, headOccurrence, objectiveOccurrence) };
    }
    /// <summary>
    /// A plan without a shuttle accepts only a state without shuttle data. A shuttle plan accepts
    /// only a state that ShuttleState would rebuild exactly from its own trip, occurrences and head
    /// position.
    /// </summary>
    private static bool ValidShuttleMovement(NativeSimulationSchedulePathPlan plan, NativeSimulationScheduleTraversalState state)
    {
        var shuttle = plan.Shuttle;
        if (shuttle == null) return state.Shuttle == null;
        // Both the head and the objective must fall inside the current trip, and the objective may
        // not be behind the head. Example: with 3 legs, trip 2 covers occurrences 3 to 5.
        if (state.Cycle == null && state.Shuttle is { CurrentTrip: >= 1 } movement && movement.CurrentTrip <= shuttle.PlannedTrips && movement.HeadOccurrence >= 0L && movement.ObjectiveOccurrence >= movement.HeadOccurrence && movement.ObjectiveOccurrence < plan.OccurrenceCount && movement.HeadOccurrence / plan.Legs.Length + 1L == movement.CurrentTrip && movement.ObjectiveOccurrence / plan.Legs.Length + 1L == movement.CurrentTrip && state.HeadSpanIndex >= 0 && state.HeadSpanIndex < plan.At(movement.HeadOccurrence).Spans.Length)
        {
            var expected = ShuttleState(plan, movement.CurrentTrip, movement.HeadOccurrence, state.HeadSpanIndex, state.HeadOffsetMm, movement.ObjectiveOccurrence);
            // The recorded head may not already be past its objective, allowing up to Epsilon of
            // overshoot.
            return movement == expected.Shuttle && state.Forward == expected.Forward && state.HeadLegIndex == expected.HeadLegIndex && state.Marker == expected.Marker && RemainingToObjective(plan, state) >= -Epsilon;
        }
        return false;
    }
}
