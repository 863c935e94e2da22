/*
 * Manages scheduled movement for simulated trains under the shared `gate` lock. It starts a
 * schedule leg after a chain of refusal checks, reports progress, checks arrival, pauses, resumes
 * and cancels motion, and steps a moving train through the planned spans edge by edge. For cycle
 * plans it hashes the cycle geometry, checks a restored traversal state, measures distance inside
 * an occurrence and rebuilds a train footprint backward from the head. It also turns signal
 * interlocking routes into directional corridor views through a bounded depth-first search. Most
 * string-returning methods give null on success and a refusal code otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Returns the first refusal code, or null after committing the leg as the train's schedule.
    /// All checks run before any train field is written, so a refused call leaves the train
    /// unchanged.
    /// </summary>
    internal string? StartScheduleObjective(Guid runId, Guid trainId,
        NativeSimulationScheduleLegPath leg, int step)
    {
        ArgumentNullException.ThrowIfNull(leg);
        lock (gate)
        {
            // An empty run id is refused in the same way as an unknown train.
            if (runId == Guid.Empty || !trains.TryGetValue(trainId, out Train? train))
                return "simulation_schedule_train_invalid";
            string? ownershipRefusal = HostlerOwnershipRefusal(trainId);
            if (ownershipRefusal is not null) return ownershipRefusal;
            // The leg must come from this engine's plan owner and this train, and must carry the
            // train's current ScheduleGeneration. ClearSchedule swaps that generation object, so
            // legs issued before a clear fail here.
            if (!ReferenceEquals(leg.Owner, schedulePlanOwner) || leg.TrainId != trainId
                || leg.ControlGeneration != train.ScheduleGeneration)
                return "simulation_schedule_path_changed";
            OrganizationSimulationTrainEngine.ScheduleObjective? old = train.Schedule;
            // An existing schedule blocks a new leg unless it belongs to the same run and has
            // already arrived. A run can therefore only chain its next leg after arriving.
            if (old is not null && (old.RunId != runId || !old.Arrived))
                return "simulation_schedule_train_owned";
            // Steps 0 and 1 both count as stopped. Any requested or effective step above 1 means
            // the train is moving.
            if (train.RequestedStep > 1 || train.EffectiveStep > 1)
                return "train_must_be_stopped";
            // Valid speed steps run from 2 through 128 inclusive. For example, 1 and 129 are both
            // refused.
            if (step is < 2 or > 128)
                return "simulation_speed_step_invalid";
            string? inspectionRefusal = InspectionDepartureRefusal(train);
            if (inspectionRefusal is not null) return inspectionRefusal;
            if (committingDispatchPoint) return "simulation_dispatch_changing";
            string? dispatchHold = dispatchMovement?.HoldReason;
            if (dispatchHold is not null) return dispatchHold;
            // The last footprint span is the head. LastOrDefault gives null on an empty footprint,
            // and the null test below catches that case.
            NativeSimulationTrackSpan head = train.Footprint.LastOrDefault()!;
            NativeSimulationTrackSpan first = leg.Spans[0];
            // The leg's first span must continue the head on the same edge, starting within
            // Epsilon of where the head ends. Direction and current block must also match.
            if (head is null || head.EdgeId != first.EdgeId
                || Math.Abs(head.ToMm - first.FromMm) > OrganizationSimulationTrainEngine.Epsilon
                || train.Forward != leg.Forward
                || train.CurrentBlockId != leg.StartBlockId)
                return "simulation_schedule_path_changed";
            // Motion is checked at the requested step and again at step 2. The `??` returns
            // whichever refusal is found first.
            string? motionRefusal = MotionRefusal(train, step, train.Forward)
                ?? MotionRefusal(train, 2, train.Forward);
            if (motionRefusal is not null) return motionRefusal;
            // The first span is checked against the head's requirements and later spans against
            // their edge's requirements, each also against blocking. A refusal on a later span of
            // a leg with a DirectPath ends the scan and the leg is still accepted. Any other
            // refusal is returned.
            for (int index = 0; index < leg.Spans.Length; index++)
            {
                NativeSimulationTrackSpan span = leg.Spans[index];
                if (!((index == 0 ? HeadRequirementsAllow(head, out string reason)
                        : RequirementsAllow(edges[span.EdgeId], out reason))
                    && !Blocked(trainId, [span], train.CurrentBlockId, out reason)))
                {
                    if (leg.Leg.DirectPath is null || index == 0) return reason!;
                    break;
                }
            }
            // The requested direction is set to the train's current direction, and any earlier
            // hold reason is cleared.
            train.Schedule = new ScheduleObjective(runId, leg, step);
            train.RequestedStep = step;
            train.RequestedForward = train.Forward;
            train.HoldReason = null;
            return null;
        }
    }

    /// <summary>
    /// Returns null when the train is unknown or its schedule belongs to another run. Otherwise it
    /// reports the objective leg's route and destination, the remaining distance, and the arrived
    /// and paused flags.
    /// </summary>
    internal NativeSimulationScheduleProgress? CaptureScheduleObjective(Guid runId, Guid trainId)
    {
        lock (gate)
        {
            if (trains.TryGetValue(trainId, out Train? train)
                && train.Schedule?.RunId == runId)
            {
                Guid destination = train.Schedule.Plan.At(
                    train.Schedule.ObjectiveLegIndex).Leg.DestinationBlockId;
                return new NativeSimulationScheduleProgress(
                    runId, trainId, train.Schedule.Plan.At(train.Schedule.ObjectiveLegIndex)
                        .Leg.RouteId,
                    destination,
                    ScheduleRemaining(train), train.Schedule.Arrived,
                    train.Schedule.Paused);
            }
            return null;
        }
    }

    /// <summary>
    /// For a plain leg, arrival means the head ends exactly at the far node of its edge in travel
    /// direction, and that node is the leg's destination block. Destinations that are not blocks,
    /// or that carry block markers, are refused as unresolved.
    /// </summary>
    internal string? ValidateScheduleArrival(Guid trainId,
        NativeSimulationScheduleLeg leg)
    {
        ArgumentNullException.ThrowIfNull(leg);
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out Train? train)
                || train.Footprint.Count == 0)
                return "simulation_placement_required";
            if (train.RequestedStep > 1 || train.EffectiveStep > 1)
                return "train_must_be_stopped";
            if (!blocks.Contains(leg.DestinationBlockId)
                || BlockMarkerSources.HasMarkers(definition, leg.DestinationBlockId))
                return "simulation_schedule_stop_geometry_unresolved";
            // The footprint is known to be non-empty at this point because of the count check
            // above.
            NativeSimulationTrackSpan head = train.Footprint[^1];
            RuntimeGraphEdge edge = edges[head.EdgeId];
            // Example: an ascending head on a 1200 mm edge must end within Epsilon of 1200 at
            // TargetNodeId. A descending head must end at 0 at SourceNodeId.
            bool ascending = head.ToMm > head.FromMm;
            if ((ascending ? edge.TargetNodeId : edge.SourceNodeId)
                    != leg.DestinationBlockId
                || Math.Abs(head.ToMm
                    - (ascending ? edge.LengthMm : 0.0)) > Epsilon)
                return "simulation_schedule_not_arrived";
            return null;
        }
    }

    /// <summary>
    /// For a path plan, the plan must be one IssuedPlan accepts for this train, and the index must
    /// lie inside its occurrence count. Arrival then needs a stopping leg, with the head on the
    /// final span's edge and ending at the stop point, travelling in the final span's direction.
    /// </summary>
    internal string? ValidateScheduleArrival(Guid trainId,
        NativeSimulationSchedulePathPlan plan, long objectiveLegIndex)
    {
        ArgumentNullException.ThrowIfNull(plan);
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out Train? train)
                || train.Footprint.Count == 0)
                return "simulation_placement_required";
            if (!IssuedPlan(train, plan) || objectiveLegIndex < 0
                || objectiveLegIndex >= plan.OccurrenceCount)
                return "simulation_schedule_path_changed";
            if (train.RequestedStep > 1 || train.EffectiveStep > 1)
                return "train_must_be_stopped";
            NativeSimulationScheduleLegPath path = plan.At(objectiveLegIndex);
            NativeSimulationTrackSpan final = path.Spans[^1];
            NativeSimulationTrackSpan head = train.Footprint[^1];
            // The stop point is the stop target offset when one exists, otherwise the final span's
            // end. Example: final span 0→800 with stop offset 650 means the head must end at
            // 650±Epsilon while ascending.
            double stop = path.StopTarget?.StopOffsetMm ?? final.ToMm;
            return path.Leg.StopAtDestination && head.EdgeId == final.EdgeId
                && Math.Abs(head.ToMm - stop) <= Epsilon
                && (head.ToMm > head.FromMm) == (final.ToMm > final.FromMm)
                ? null : "simulation_schedule_not_arrived";
        }
    }

    internal string? PauseScheduleMotion(Guid runId, Guid trainId)
    { return ChangeScheduleMotion(runId, trainId, "pause"); }
    internal string? ResumeScheduleMotion(Guid runId, Guid trainId)
    { return ChangeScheduleMotion(runId, trainId, "resume"); }
    internal string? CancelScheduleMotion(Guid runId, Guid trainId)
    { return ChangeScheduleMotion(runId, trainId, "cancel"); }
    /// <summary>
    /// Any action other than "resume" or "cancel" behaves as pause. A missing train and a schedule
    /// from another run get the same refusal.
    /// </summary>
    private string? ChangeScheduleMotion(Guid runId, Guid trainId, string action)
    {
        lock (gate)
            if (!trains.TryGetValue(trainId, out Train? train)
                || train.Schedule?.RunId != runId)
                return "simulation_schedule_objective_changed";
            else if (action == "resume")
            {
                // A resume is refused while dispatch movement holds. The step is restored only
                // when the schedule has not arrived, so an arrived train stays stopped.
                string? hold = dispatchMovement?.HoldReason;
                if (hold is not null) return hold;
                train.Schedule.Paused = false;
                if (!train.Schedule.Arrived) train.RequestedStep = train.Schedule.Step;
            }
            else
            {
                // Pause and cancel zero both the requested and effective step at once, so the
                // train stops without braking through steps. Cancel drops the schedule but, unlike
                // ClearSchedule, keeps ScheduleGeneration.
                train.RequestedStep = train.EffectiveStep = 0;
                if (action == "cancel") train.Schedule = null;
                else train.Schedule.Paused = true;
            }
        return null;
    }
    /// <summary>
    /// Stops every train and marks every schedule paused without any dispatch check. Trains restart
    /// only through a per-train resume.
    /// </summary>
    internal void PauseAllMotion()
    {
        lock (gate) foreach (Train train in trains.Values)
            { train.RequestedStep = train.EffectiveStep = 0;
              if (train.Schedule is not null) train.Schedule.Paused = true; }
    }
    /// <summary>
    /// Replacing the generation with a fresh object invalidates every leg issued against the old
    /// generation. StartScheduleObjective compares these generations.
    /// </summary>
    private static void ClearSchedule(Train train)
    { train.Schedule = null; train.ScheduleGeneration = new object(); }
    /// <summary>
    /// Returns 0 when there is no schedule or no footprint, and clamps negative results to 0.
    /// </summary>
    private static double ScheduleRemaining(Train train)
    {
        ScheduleObjective? schedule = train.Schedule;
        return schedule is null || train.Footprint.Count == 0 ? 0.0
            : Math.Max(0.0, RemainingToObjective(schedule.Plan,
                TraversalState(schedule)));
    }
    /// <summary>
    /// Called when the train leaves currentEdge and reaches node. It advances the legIndex and
    /// spanIndex refs to the next planned span and returns that edge if the edge is entered at
    /// node. Otherwise it returns null with a reason: destination, permission required, or path
    /// changed.
    /// </summary>
    private RuntimeGraphEdge? ScheduleNextEdge(Train train, Guid currentEdge,
        Guid node, ref long legIndex, ref int spanIndex, out bool destination,
        out string? reason)
    {
        destination = false;
        reason = null;
        ScheduleObjective schedule = train.Schedule!;
        // The guard allows at most 65 passes. Only the `continue` below repeats the loop, when
        // zero-length first spans are skipped.
        for (int guard = 0; guard <= 64; guard++)
        {
            NativeSimulationScheduleLegPath leg = schedule.Plan.At(legIndex);
            // A current span that differs from the edge being left means the plan and the train's
            // position no longer agree.
            if (leg.Spans[spanIndex].EdgeId != currentEdge)
                break;
            if (spanIndex == leg.Spans.Length - 1)
            {
                // The train reaches its destination at the end of a stopping leg at or after the
                // objective, or at the end of the plan's last occurrence.
                if ((leg.Leg.StopAtDestination
                        && legIndex >= schedule.ObjectiveLegIndex)
                    || legIndex == schedule.Plan.OccurrenceCount - 1)
                { destination = true; reason = "simulation_schedule_destination"; return null; }
                // The indexes are left unchanged here, so the same step can be retried once
                // permission extends PermittedThroughLegIndex.
                if (legIndex + 1 > schedule.PermittedThroughLegIndex)
                { reason = "simulation_schedule_permission_required"; return null; }
                legIndex++; spanIndex = 0; leg = schedule.Plan.At(legIndex);
                // A zero-length first span is re-examined as the current span at the top of the
                // loop. This lets a leg that begins on the edge just left be passed over.
                if (Math.Abs(leg.Spans[0].ToMm - leg.Spans[0].FromMm) <= Epsilon)
                    continue;
            }
            else spanIndex++;
            NativeSimulationTrackSpan span = leg.Spans[spanIndex];
            RuntimeGraphEdge edge = edges[span.EdgeId];
            // An ascending span is entered at the edge's source node and a descending one at its
            // target. A zero-length span counts as entered if either end is node. Example: span
            // 0→500 on edge S→T must be entered at S.
            Guid next = Math.Abs(span.ToMm - span.FromMm) <= Epsilon
                ? edge.SourceNodeId == node || edge.TargetNodeId == node ? node : Guid.Empty
                : span.ToMm > span.FromMm ? edge.SourceNodeId : edge.TargetNodeId;
            if (next == node) return edge;
            break;
        }
        reason = "simulation_schedule_path_changed"; return null;
    }
    /// <summary>
    /// Cycle entry point for the shared preflight core. It fixes two flags, passes no argument for
    /// the second-to-last parameter and passes 0 for the last.
    /// </summary>
    internal NativeSimulationSchedulePathResult PreflightScheduleCycle(
        Guid trainId,
        IReadOnlyList<NativeSimulationScheduleLeg> legs,
        int additionalRestarts,
        NativeSimulationScheduleTraversalState? restored = null,
        long firstRetainedOccurrence = 0)
        => PreflightSchedulePathCore(trainId, legs, false, true, restored,
            firstRetainedOccurrence, additionalRestarts, null, 0);
    /// <summary>
    /// Produces a lowercase hex SHA-256 of the JSON for the initial legs, the wrap leg, and the
    /// definition's edges, nodes and block stop geometry. A change to any of these changes the
    /// digest.
    /// </summary>
    private string CycleGeometry(IEnumerable<NativeSimulationScheduleLegPath> initial,
        NativeSimulationScheduleLegPath wrap)
    {
        // Protection route ids are sorted so their stored order does not affect the digest.
        object Path(NativeSimulationScheduleLegPath leg) => new
        {
            leg.Leg,
            leg.Spans,
            ProtectionRouteIds = leg.ProtectionRouteIds.Order().ToArray(),
            leg.PredecessorProtectionDistanceMm,
            leg.StopTarget
        };
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Initial = initial.Select(Path).ToArray(),
            Wrap = Path(wrap),
            definition.Edges,
            definition.Nodes,
            definition.BlockStopGeometry
        }, AccountProtocol.Json);
        return Convert.ToHexStringLower(SHA256.HashData(json));
    }
    /// <summary>
    /// Checks a traversal state against a plan: the head occurrence and span index must be in
    /// range. A plan without a cycle accepts only a state without cycle movement.
    /// </summary>
    private static bool ValidCycleMovement(
        NativeSimulationSchedulePathPlan plan,
        NativeSimulationScheduleTraversalState state)
    {
        if (state.HeadOccurrence < 0
            || state.HeadOccurrence >= plan.OccurrenceCount
            || state.HeadSpanIndex < 0
            || state.HeadSpanIndex >= plan.At(state.HeadOccurrence).Spans.Length)
            return false;
        if (plan.Cycle is not { } cycle)
            return state.Cycle is null;
        NativeSimulationScheduleCycleMovement? movement = state.Cycle;
        // For cycles, the digests must match and the objective must be the head occurrence or the
        // one after it. The next one is allowed only when the head occurrence has a stop target.
        // The leg indexes must equal occurrences modulo the leg count; for example, occurrence 7
        // of 3 legs gives leg index 1.
        return movement is not null
            && movement.GeometrySha256 == cycle.GeometrySha256
            && movement.HeadOccurrence >= 0
            && movement.HeadOccurrence < plan.OccurrenceCount
            && movement.ObjectiveOccurrence >= movement.HeadOccurrence
            && movement.ObjectiveOccurrence
                <= movement.HeadOccurrence + 1
            && movement.ObjectiveOccurrence < plan.OccurrenceCount
            && (movement.ObjectiveOccurrence == movement.HeadOccurrence
                || plan.At(movement.HeadOccurrence).StopTarget is not null)
            && state.HeadLegIndex == movement.HeadOccurrence % plan.Legs.Length
            && (state.Marker is null || state.Marker.ObjectiveLegIndex
                == movement.ObjectiveOccurrence % plan.Legs.Length);
    }
    /// <summary>
    /// The distance travelled inside the head occurrence: whole spans before the head span plus the
    /// offset into the head span. Example: spans of 400 and 300 with the head 120 mm into the
    /// second give 520.
    /// </summary>
    private static double DistanceInOccurrence(
        NativeSimulationSchedulePathPlan plan,
        NativeSimulationScheduleTraversalState state)
        => plan.At(state.HeadOccurrence).Spans.Take(state.HeadSpanIndex)
            .Sum(span => Math.Abs(span.ToMm - span.FromMm))
            + Math.Abs(state.HeadOffsetMm
                - plan.At(state.HeadOccurrence)
                    .Spans[state.HeadSpanIndex].FromMm);
    /// <summary>
    /// Reports whether the train's tail may still lie on the plan's initial footprint. Plans
    /// without a cycle always need it. From occurrence 2×legs on, it is treated as never needed.
    /// </summary>
    private static bool NeedsInitialFootprint(
        NativeSimulationSchedulePathPlan plan,
        NativeSimulationScheduleTraversalState state, double length)
    {
        if (plan.Cycle is null)
            return true;
        if (state.HeadOccurrence >= plan.Legs.Length * 2L)
            return false;
        double distance = DistanceInOccurrence(plan, state);
        // Adds whole earlier occurrences, from occurrence 0 upward, until the total reaches the
        // train length. Example: length 1000, 300 into occurrence 1, occurrence 0 of 400 gives
        // 700, so the initial footprint is still needed.
        for (long index = 0; index < state.HeadOccurrence && distance < length;
            distance += plan.At(index).DistanceMm, index++) { }
        return distance < length - Epsilon;
    }
    /// <summary>
    /// Rebuilds the train's footprint by walking backward from the head through earlier
    /// occurrences. The plan's initial footprint covers whatever length remains. Returns null if
    /// the length cannot be covered or the edge limit is exceeded.
    /// </summary>
    private List<NativeSimulationTrackSpan>? CycleFootprint(Train train,
        NativeSimulationSchedulePathPlan plan,
        NativeSimulationScheduleTraversalState state)
    {
        List<NativeSimulationTrackSpan> retained = [];
        double needed = train.LengthMm;
        long occurrence = state.HeadOccurrence;
        int spanIndex = state.HeadSpanIndex;
        double offset = state.HeadOffsetMm;
        for (int diagnosticLeg = 0;
            occurrence >= 0 && needed > Epsilon
                && diagnosticLeg <= MaximumRetainedCycleOccurrences; diagnosticLeg++)
        {
            NativeSimulationTrackSpan[] spans = plan.At(occurrence).Spans.ToArray();
            for (int index = spanIndex; index >= 0 && needed > Epsilon; index--)
            {
                // The head span is measured from the head offset. Earlier spans start from their
                // far end.
                double start = index == spanIndex ? offset : spans[index].ToMm;
                double distance = Math.Min(needed,
                    Math.Abs(start - spans[index].FromMm));
                if (distance > Epsilon)
                {
                    // Each piece ends at start and reaches back by distance against travel
                    // direction. Example: span 1000→200 with start 600 and distance 150 gives a
                    // piece 750→600.
                    retained.Add(new NativeSimulationTrackSpan(
                        spans[index].EdgeId,
                        start - Math.Sign(spans[index].ToMm - spans[index].FromMm)
                        * distance, start));
                    needed -= distance;
                    if (retained.Count > OrganizationSimulationTrainEngine
                            .MaximumFootprintEdges)
                        return null;
                }
            }
            // Moves to the last span of the preceding occurrence, starting from its end.
            if (occurrence > 0)
            {
                spanIndex = plan.At(occurrence - 1).Spans.Length - 1;
                offset = plan.At(occurrence - 1).Spans[spanIndex].ToMm;
            }
            occurrence--;
        }
        if (needed > Epsilon)
            foreach (NativeSimulationTrackSpan span in ((IEnumerable<NativeSimulationTrackSpan>)plan.InitialFootprint).Reverse())
            {
                double distance = Math.Min(needed,
                    Math.Abs(span.ToMm - span.FromMm));
                if (distance > Epsilon)
                {
                    retained.Add(new NativeSimulationTrackSpan(span.EdgeId,
                        span.ToMm
                        - Math.Sign(span.ToMm - span.FromMm) * distance,
                        span.ToMm));
                    needed -= distance;
                }
                if (needed <= Epsilon)
                    break;
            }
        if (needed > Epsilon
            || retained.Count > OrganizationSimulationTrainEngine
                .MaximumFootprintEdges)
            return null;
        // Pieces were gathered head-first, so they are reversed to tail-first order. Consecutive
        // pieces on the same edge that meet within Epsilon are then merged into one span.
        retained.Reverse();
        List<NativeSimulationTrackSpan> combined = [];
        foreach (NativeSimulationTrackSpan span in retained)
            if (combined.Count > 0
                && combined[^1].EdgeId == span.EdgeId
                && Math.Abs(combined[^1].ToMm - span.FromMm) <= Epsilon)
                combined[^1] = combined[^1] with { ToMm = span.ToMm };
            else
                combined.Add(span);
        return combined;
    }
    /// <summary>
    /// Sums the occurrences from head through objective inclusive, less the part already travelled,
    /// less the tail beyond any stop target. Example: 1000 with 300 travelled plus 800 stopping 200
    /// short gives 1300.
    /// </summary>
    private static double RemainingToObjective(
        NativeSimulationSchedulePathPlan plan,
        NativeSimulationScheduleTraversalState state)
    {
        long index = state.HeadOccurrence;
        double remaining = -DistanceInOccurrence(plan, state);
        for (; index <= state.ObjectiveOccurrence; index++)
            remaining += plan.At(index).DistanceMm;
        NativeSimulationScheduleLegPath objective = plan.At(state.ObjectiveOccurrence);
        if (objective.StopTarget is { } target)
            remaining -= Math.Abs(objective.Spans[^1].ToMm
                - target.StopOffsetMm);
        return remaining;
    }
    /// <summary>
    /// Builds the non-reversible view for one route, which yields exactly one view. Returns null
    /// when resolution throws one of the caught exception types.
    /// </summary>
    internal SignalRouteDirectionalView? CaptureForwardSignalRoute(Guid routeId)
    {
        lock (gate)
            try
            {
                return ShuttleRouteViews(new[] { (Guid?)routeId },
                    reversible: false).Single();
            }
            catch (Exception exception) when (exception is InvalidDataException
                or ArgumentException or OverflowException) { return null; }
    }
    /// <summary>
    /// For each distinct route id, it resolves the entrance and exit masts and searches for exactly
    /// one corridor between them. It then emits a forward view and, when reversible, a reverse
    /// view, both sharing one digest. The search budget is shared across all routes in the call.
    /// </summary>
    private ImmutableArray<SignalRouteDirectionalView> ShuttleRouteViews(
        IEnumerable<Guid?> routeIds, bool reversible = true)
    {
        ImmutableArray<SignalRouteDirectionalView>.Builder views =
            ImmutableArray.CreateBuilder<SignalRouteDirectionalView>();
        Dictionary<Guid, SignalRoutePlan> routes = definition.SignalInterlockingRoutes
            .Select(SignalPlan)
            .ToDictionary(row => row.Id);
        int budget = MaximumScheduleSearch;
        foreach (Guid? requestedRouteId in routeIds.Distinct())
        {
            Guid routeId;
            // A null id, an unknown id, or a route carrying a refusal reason is rejected.
            if (!requestedRouteId.HasValue || !routes.TryGetValue(
                    routeId = requestedRouteId.Value, out SignalRoutePlan? route)
                || route.RefusalReason is not null)
                throw Invalid("simulation_schedule_reverse_protection_unresolved");
            SignalMastDefinition entrance = ResolveRouteMast(route.EntranceMastId);
            SignalMastDefinition exit = ResolveRouteMast(route.ExitMastId);
            IReadOnlySet<Guid> departures = ScheduleEntranceDepartures(entrance);
            // The entrance mast needs a facing port and exactly one departure edge.
            if (string.IsNullOrWhiteSpace(entrance.FacingPort)
                || departures.Count != 1)
                throw Invalid("simulation_schedule_entrance_unresolved");
            List<ImmutableArray<NativeSimulationTrackSpan>> solutions = [];
            List<NativeSimulationTrackSpan> path = [];
            HashSet<Guid> visited = [entrance.NodeId];
            string? unresolved = null;
            // Depth-first search that spends one unit of budget on each call. A path is a solution
            // when it ends at the exit node, that node is a route block, and the exit mast's
            // facing explicitly opposes the port the last edge arrives through.
            bool Search(Guid current, int count)
            {
                if (--budget < 0 || count > MaximumFootprintEdges) return false;
                if (current == exit.NodeId
                    && route.Blocks.Contains(current)
                    && path.Count > 0
                    && SignalMastFacingResolver.ExplicitlyOpposes(
                        exit.FacingPort, edges[path[^1].EdgeId].TargetNodeId == current
                            ? edges[path[^1].EdgeId].TargetPortName : edges[path[^1].EdgeId].SourcePortName))
                {
                    solutions.Add(path.ToImmutableArray());
                    // A second solution already proves the route ambiguous, so the search stops
                    // there.
                    if (solutions.Count > 1) return true;
                }
                bool accepted = false;
                foreach (RuntimeGraphEdge edge in definition.Edges.Where(edge =>
                    edge.SourceNodeId == current || edge.TargetNodeId == current))
                {
                    Guid next = edge.SourceNodeId == current
                        ? edge.TargetNodeId : edge.SourceNodeId;
                    // A neighbour is skipped if it was already visited, or if it is neither a
                    // block nor a turnout node of this route. The unresolved reason is reported
                    // only when no solution is found.
                    if (visited.Contains(next)
                        || (!blocks.Contains(next) && !route.Turnouts.Keys.Any(point => point.NodeId == next)))
                    {
                        unresolved ??= "simulation_schedule_protection_unresolved";
                        continue;
                    }
                    // Each span is oriented in travel direction: 0→length when leaving the source
                    // node, and length→0 when leaving the target node.
                    path.Add(new NativeSimulationTrackSpan(edge.Id,
                        edge.SourceNodeId == current ? 0 : edge.LengthMm,
                        edge.SourceNodeId == current ? edge.LengthMm : 0));
                    visited.Add(next);
                    accepted |= Search(next, count + 1);
                    // Backtracking undoes the visit and the span so sibling branches see the same
                    // state.
                    visited.Remove(next);
                    path.RemoveAt(path.Count - 1);
                    if (solutions.Count > 1 || budget < 0) return true;
                }
                return accepted;
            }
            Search(entrance.NodeId, 0);
            // Budget exhaustion is reported before ambiguity, and ambiguity before an unresolved
            // corridor.
            if (budget < 0) throw Invalid("simulation_schedule_path_limit");
            if (solutions.Count > 1)
                throw Invalid("simulation_schedule_reverse_path_ambiguous");
            if (solutions.Count == 0)
                throw Invalid(unresolved
                    ?? "simulation_schedule_reverse_path_unresolved");
            ImmutableArray<NativeSimulationTrackSpan> corridor = solutions[0];
            // Reversible corridors may not use any span that touches a turntable node.
            if (reversible && corridor.Any(HostedSpan))
                throw Invalid("simulation_direction_not_allowed");
            // The reverse corridor lists the spans in reverse order with their endpoints swapped.
            ImmutableArray<NativeSimulationTrackSpan> reverse = [.. corridor.Reverse()
                .Select(span => new NativeSimulationTrackSpan(span.EdgeId,
                    span.ToMm, span.FromMm))];
            ImmutableArray<DirectedSignalGate> forwardGates = Gates(corridor);
            ImmutableArray<DirectedSignalGate> reverseGates = reversible
                ? Gates(reverse) : ImmutableArray<DirectedSignalGate>.Empty;
            // The entry node of each reverse span. The first route block among them must exist
            // when the route is reversible.
            Guid[] reverseNodes = [.. reverse.Select(span =>
                {
                    RuntimeGraphEdge edge = edges[span.EdgeId];
                    return span.ToMm > span.FromMm
                        ? edge.SourceNodeId : edge.TargetNodeId;
                })];
            int firstBlock = Array.FindIndex(reverseNodes,
                route.Blocks.Contains);
            // A reversible route also needs a reverse gate at a route block that belongs to a mast
            // other than the entrance or exit mast.
            if (reversible && (firstBlock < 0
                || !reverseGates.Any(row => row.MastId != route.EntranceMastId
                    && row.MastId != route.ExitMastId
                    && route.Blocks.Contains(row.NodeId))))
                throw Invalid("simulation_schedule_reverse_gate_unresolved");
            // The digest covers the route's raw data, the forward corridor and gates, and the
            // definition's masts, edges and nodes.
            string hash = Convert.ToHexStringLower(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(new
                {
                    Route = definition.SignalInterlockingRoutes.Single(
                        row => Guid.TryParse(row.Id, out var id) && id == routeId).Data,
                    ForwardCorridor = corridor,
                    ForwardGates = forwardGates,
                    definition.SignalMasts,
                    definition.Edges,
                    definition.Nodes
                }, AccountProtocol.Json)));
            // The view key's flag is false for the forward view and true for the reverse one. The
            // reverse view lists the ordered blocks backward.
            views.Add(new SignalRouteDirectionalView(
                new SignalRouteViewKey(routeId, false),
                hash, corridor, route.OrderedBlocks.ToImmutableArray(),
                forwardGates)
            {
                TerminalMasts = TerminalMasts(corridor)
            });
            if (!reversible) continue;
            views.Add(new SignalRouteDirectionalView(
                new SignalRouteViewKey(routeId, true), hash, reverse,
                route.OrderedBlocks.Reverse().ToImmutableArray(), reverseGates)
            {
                TerminalMasts = TerminalMasts(reverse)
            });
        }
        return views.ToImmutable();
    }
    /// <summary>A span on track that a turntable carries: an edge ending at a turntable node.</summary>
    private bool HostedSpan(NativeSimulationTrackSpan span) =>
        edges.TryGetValue(span.EdgeId, out var edge)
        && (nodes.GetValueOrDefault(edge.SourceNodeId)?.Kind == RuntimeGraphNodeKind.Turntable
            || nodes.GetValueOrDefault(edge.TargetNodeId)?.Kind == RuntimeGraphNodeKind.Turntable);
    /// <summary>
    /// Matches the token first as a mast id, then as a node id. It is ambiguous when an exact match
    /// shares the token with another mast's node, or when several masts sit at the node with no
    /// exact match. It is unresolved when nothing matches.
    /// </summary>
    private SignalMastDefinition ResolveRouteMast(Guid token)
    {
        SignalMastDefinition? exact = definition.SignalMasts.SingleOrDefault(
            row => row.MastId == token);
        SignalMastDefinition[] byNode = definition.SignalMasts
            .Where(row => row.NodeId == token).ToArray();
        if ((exact is not null && byNode.Any(row => row.MastId != exact.MastId)) ||
            (exact is null && byNode.Length > 1))
            throw Invalid("simulation_schedule_reverse_path_ambiguous");
        return exact ?? (byNode.Length == 1 ? byNode[0] : throw Invalid(
            "simulation_schedule_entrance_unresolved"));
    }
    /// <summary>
    /// Finds the mast at the corridor's end node. A mast qualifies if it departs over another edge,
    /// or if it has no departures and its facing explicitly opposes the arrival port. More than one
    /// match throws, and the result is empty when none qualify.
    /// </summary>
    private ImmutableDictionary<Guid, Guid> TerminalMasts(
        ImmutableArray<NativeSimulationTrackSpan> corridor)
    {
        NativeSimulationTrackSpan final = corridor[^1];
        RuntimeGraphEdge edge = edges[final.EdgeId];
        Guid node = final.ToMm > final.FromMm
            ? edge.TargetNodeId : edge.SourceNodeId;
        SignalMastDefinition[] masts = definition.SignalMasts
            .Where(row => row.NodeId == node).ToArray()
            .Where(mast =>
            {
                IReadOnlySet<Guid> departures = ScheduleEntranceDepartures(mast);
                return departures.Any(id => id != edge.Id)
                    || (departures.Count == 0
                    && SignalMastFacingResolver.ExplicitlyOpposes(mast.FacingPort,
                        edge.SourceNodeId == node ? edge.SourcePortName
                        : edge.TargetPortName));
            }).ToArray();
        if (masts.Length > 1)
            throw Invalid("simulation_schedule_reverse_shared_anchor_unsupported");
        return masts.ToImmutableDictionary(mast => mast.MastId,
            mast => mast.NodeId);
    }
}
