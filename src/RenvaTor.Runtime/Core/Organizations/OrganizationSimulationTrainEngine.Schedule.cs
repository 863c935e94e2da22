/*
 * Plans, starts, advances and proves schedule traversals for simulated trains. Preflight turns a
 * schedule's legs into track spans and registers the plan, and later calls accept only registered
 * plans for the same train and schedule generation. StartScheduleTraversal binds a plan to the
 * train as a ScheduleObjective, and CommitScheduleTravel moves that objective's head along the
 * spans. The head stops at stop targets, at leg ends or at the edge of the permitted window.
 * Protection and clearance proofs snapshot the train's run, footprint and occurrences under the
 * gate lock, and their validators capture them again and compare them field by field.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace RenvaTor.Runtime.Core.Organizations;

sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Rebuilds the footprint a shuttle train should occupy now. It starts from the current trip's
    /// entry footprint, lays down each span from the trip's entry point to the head, extends the
    /// last span when the next one continues on the same edge, and trims the rear to the train's
    /// length. Returns null when the head's leg lies before the trip's entry leg or the footprint
    /// grows past MaximumFootprintEdges.
    /// </summary>
    private static List<NativeSimulationTrackSpan>? ShuttleFootprint(Train train, NativeSimulationSchedulePathPlan plan, NativeSimulationScheduleTraversalState state)
    {
        NativeSimulationScheduleTripTemplate current = plan.Shuttle!.Trip(state.Shuttle!.CurrentTrip);
        List<NativeSimulationTrackSpan> path = current.EntryFootprint.ToList();
        // The head occurrence counts legs across trips, so its remainder by the leg count gives
        // the leg within the trip; for example, occurrence 5 of a 2-leg plan is leg 1.
        int currentLeg = unchecked((int)(state.HeadOccurrence % plan.Legs.Length));
        if (currentLeg < current.EntryLegIndex) { return null; }
        for (int legIndex = current.EntryLegIndex; legIndex <= currentLeg; legIndex++)
        {
            ImmutableArray<NativeSimulationTrackSpan> spans = current.Legs[legIndex].Spans;
            // Only the entry leg starts part way, at the entry span; later legs start from their
            // first span, and only the head's leg ends early, at the head span.
            int firstSpan = legIndex == current.EntryLegIndex ? current.EntrySpanIndex : 0;
            int lastSpan = legIndex == currentLeg ? state.HeadSpanIndex : spans.Length - 1;
            for (int spanIndex = firstSpan; spanIndex <= lastSpan; spanIndex++)
            {
                NativeSimulationTrackSpan span = spans[spanIndex];
                // The very first piece starts at the entry offset and the very last ends at the
                // head offset; every other span is taken whole.
                double from = legIndex == current.EntryLegIndex && spanIndex == firstSpan ? current.EntryOffsetMm : span.FromMm;
                double to = legIndex == currentLeg && spanIndex == lastSpan ? state.HeadOffsetMm : span.ToMm;
                // Zero-length pieces, such as a head standing at its span's start, add nothing and
                // are skipped so they cannot split a merged span.
                if (Math.Abs(to - from) <= Epsilon) { continue; }
                // A piece that carries on from the end of the last span on the same edge lengthens
                // that span instead of adding one, keeping one span per continuous run of an edge.
                if (path[^1].EdgeId == span.EdgeId && Math.Abs(path[^1].ToMm - from) <= Epsilon) { path[^1] = path[^1] with { ToMm = to }; } else { path.Add(new NativeSimulationTrackSpan(span.EdgeId, from, to)); }
                // Trimming after each piece keeps the list to the train's length, so the edge
                // limit below is checked against the real footprint.
                TrimRear(path, train.LengthMm);
                if (path.Count > MaximumFootprintEdges) { return null; }
            }
        }
        return path;
    }
    /// <summary>
    /// Binds the execution scope: a valid scope for this layout is accepted, binding the same scope
    /// again passes, and any other scope after the first refuses with simulation_scope_replaced.
    /// </summary>
    internal void BindScheduleExecutionScope(SimulationExecutionScope executionScope)
    {
        lock (gate)
        {
            if (!executionScope.IsValid || executionScope.LayoutId != definition.LayoutId || scope is not null && scope != executionScope) { throw Invalid("simulation_scope_replaced"); }
            scope = executionScope;
        }
    }
    /// <summary>
    /// Plans a full traversal from the train's current or restored position, with a stopped train,
    /// no partial first leg, no cycle and no reroute.
    /// </summary>
    internal NativeSimulationSchedulePathResult PreflightScheduleTraversal(Guid trainId, IReadOnlyList<NativeSimulationScheduleLeg> legs, NativeSimulationScheduleTraversalState? restored = null, int firstRetainedLegIndex = 0)
        => PreflightSchedulePathCore(trainId, legs, false, true, restored, firstRetainedLegIndex, null, null, 0);
    /// <summary>
    /// Hands a preflighted plan to the train as its schedule objective. Each check returns a
    /// refusal reason and leaves the train unchanged; null means the objective is set and the train
    /// has been asked to move.
    /// </summary>
    internal string? StartScheduleTraversal(Guid runId, Guid trainId, NativeSimulationSchedulePathPlan plan, int speedStep, long permittedThroughLegIndex)
    {
        ArgumentNullException.ThrowIfNull(plan);
        lock (gate)
        {
            if (runId == Guid.Empty || !trains.TryGetValue(trainId, out Train? train)) { return "simulation_schedule_train_invalid"; }
            string? presenceReason = HostlerOwnershipRefusal(trainId);
            if (presenceReason is not null) { return presenceReason; }
            NativeSimulationScheduleTraversalState? state;
            // The plan must be one this engine issued for the train's current generation, and the
            // train's footprint must still match the plan's recorded state, so a train moved since
            // preflight is refused.
            if (!IssuedPlan(train, plan) || (state = plan.TraversalState) is null || !TraversalMatches(train, plan, state)) { return "simulation_schedule_path_changed"; }
            if (train.Schedule is not null) { return "simulation_schedule_train_owned"; }
            if (train.RequestedStep > 1 || train.EffectiveStep > 1) { return "train_must_be_stopped"; }
            // Valid schedule speeds run from 2 up to the top speed step, 128, inclusive.
            if (speedStep is < 2 or > 128) { return "simulation_speed_step_invalid"; }
            // The permission window must reach at least the objective occurrence and stay inside
            // the plan; with the objective at occurrence 2 in a 6-occurrence plan, values 2
            // through 5 pass.
            if (permittedThroughLegIndex < state.ObjectiveOccurrence || permittedThroughLegIndex >= plan.OccurrenceCount) { return "simulation_schedule_permission_required"; }
            if (committingDispatchPoint) { return "simulation_dispatch_changing"; }
            if (dispatchMovement?.HoldReason is { } changingReason) { return changingReason; }
            // Motion authority is checked at the requested step and again at step 2, so the start
            // is refused if either is refused.
            string? authorityReason = MotionRefusal(train, speedStep, train.Forward) ?? MotionRefusal(train, 2, train.Forward);
            if (authorityReason is not null) { return authorityReason; }
            // Every edge under the train must meet its requirements, and the footprint must not be
            // blocked, before the train is claimed.
            foreach (NativeSimulationTrackSpan span in train.Footprint)
            {
                if (!RequirementsAllow(edges[span.EdgeId], out string? requirementReason)) { return requirementReason; }
            }
            if (Blocked(trainId, train.Footprint, train.CurrentBlockId, out string? blockReason)) { return blockReason; }
            // The objective starts at the state's head occurrence, span and offset, so travel
            // continues from exactly where the footprint was checked.
            ScheduleObjective objective = new (runId, plan, speedStep, state.HeadOccurrence, state.HeadSpanIndex, state.HeadOffsetMm, permittedThroughLegIndex);
            train.Schedule = objective;
            train.RequestedForward = train.Forward;
            train.HoldReason = null;
            // Committing zero distance settles the start: a head already on its stop target marks
            // the objective arrived without moving.
            CommitScheduleTravel(train, 0);
            // An arrived objective requests no speed; EffectiveStep starts at 0 so the train
            // builds speed from rest.
            train.RequestedStep = objective.Arrived ? 0 : speedStep;
            train.EffectiveStep = 0;
            return null;
        }
    }
    /// <summary>
    /// Moves the permission limit of a running objective and returns a refusal reason or null. The
    /// limit may drop as low as one below the head's leg and must stay inside the plan.
    /// </summary>
    internal string? SetScheduleTraversalWindow(Guid runId, Guid trainId, long permittedThroughLegIndex)
    {
        lock (gate)
        {
            if (!TryTraversal(runId, trainId, out Train? train, out ScheduleObjective? objective)) { return "simulation_schedule_objective_changed"; }
            if (permittedThroughLegIndex < objective!.LegIndex - 1 || permittedThroughLegIndex >= objective.Plan.OccurrenceCount) { return "simulation_schedule_permission_required"; }
            if (dispatchMovement?.HoldReason is { } holdReason) { return holdReason; }
            objective.PermittedThroughLegIndex = permittedThroughLegIndex;
            // When the new limit no longer reaches the objective leg, the train is stopped at once
            // and held with the permission reason.
            if (permittedThroughLegIndex < objective.ObjectiveLegIndex)
            {
                train!.EffectiveStep = 0;
                train.HoldReason = "simulation_schedule_permission_required";
            }
            // A moving objective gets its requested step back; arrived or paused objectives keep
            // theirs.
            if (!objective.Arrived && !objective.Paused) { train!.RequestedStep = objective.Step; }
            return null;
        }
    }
    /// <summary>
    /// Releases an arrived, stopped objective toward its next occurrence. It refuses while the
    /// train moves, while paused, or when the objective is the plan's last occurrence.
    /// </summary>
    internal string? ContinueScheduleTraversal(Guid runId, Guid trainId, long permittedThroughLegIndex)
    {
        lock (gate)
        {
            if (!TryTraversal(runId, trainId, out Train? train, out ScheduleObjective? objective)) { return "simulation_schedule_objective_changed"; }
            if (!objective!.Arrived || objective.Paused || train!.RequestedStep > 1 || train.EffectiveStep > 1 || objective.ObjectiveLegIndex + 1 >= objective.Plan.OccurrenceCount) { return "simulation_schedule_not_arrived"; }
            // On a shuttle, a next occurrence that is a multiple of the leg count starts a new
            // trip and needs a turnback instead; with 3 legs, moving from objective 2 to 3 is
            // refused here.
            if (objective.Plan.Shuttle is not null && (objective.ObjectiveLegIndex + 1) % objective.Plan.Legs.Length == 0) { return "simulation_schedule_turnback_required"; }
            // The new window must include at least the next occurrence.
            if (permittedThroughLegIndex <= objective.ObjectiveLegIndex || permittedThroughLegIndex >= objective.Plan.OccurrenceCount) { return "simulation_schedule_permission_required"; }
            if (dispatchMovement?.HoldReason is { } holdReason) { return holdReason; }
            if (committingDispatchPoint) { return "simulation_dispatch_changing"; }
            // The footprint's requirements and blocking are checked again, as at start, because
            // conditions may have changed while the train stood.
            foreach (NativeSimulationTrackSpan span in train.Footprint)
            {
                if (!RequirementsAllow(edges[span.EdgeId], out string? requirementReason)) { return requirementReason; }
            }
            if (Blocked(trainId, train.Footprint, train.CurrentBlockId, out string? blockReason)) { return blockReason; }
            // The objective advances before zero travel is committed, so the commit resolves the
            // new objective and a head already at its next stop arrives at once.
            objective.ObjectiveLegIndex++;
            objective.PermittedThroughLegIndex = permittedThroughLegIndex;
            objective.Arrived = false;
            CommitScheduleTravel(train, 0);
            train.RequestedStep = objective.Arrived ? 0 : objective.Step;
            return null;
        }
    }
    /// <summary>
    /// Snapshots the objective's traversal state, remaining distance, arrival, pause and brake-arm
    /// flags, or returns null when the run no longer owns the train.
    /// </summary>
    internal NativeSimulationScheduleTraversalProgress? CaptureScheduleTraversal(Guid runId, Guid trainId)
    {
        lock (gate)
        {
            if (!TryTraversal(runId, trainId, out Train? train, out ScheduleObjective? objective)) { return null; }
            return new NativeSimulationScheduleTraversalProgress(TraversalState(objective!), ScheduleRemaining(train!), objective!.Arrived, objective.Paused, PastAuthoredBrakeArm(objective));
        }
    }
    /// <summary>
    /// Yields the train's objective only when it belongs to the given run and its plan still passes
    /// IssuedPlan for that train.
    /// </summary>
    private bool TryTraversal(Guid runId, Guid trainId, out Train? train, out ScheduleObjective? objective)
    {
        train = null; objective = null;
        if (!trains.TryGetValue(trainId, out Train? current) || current.Schedule is not { } active || active.RunId != runId || !IssuedPlan(current, active.Plan)) { return false; }
        train = current; objective = active;
        return true;
    }
    /// <summary>
    /// Accepts a plan only if preflight registered it and each of its legs, at most 64, carries
    /// this engine's owner token, this train and the train's current schedule generation, so a
    /// generation change voids earlier plans. Legs must run in the train's direction unless the
    /// plan is a shuttle.
    /// </summary>
    private bool IssuedPlan(Train train, NativeSimulationSchedulePathPlan plan)
        => traversalPlans.TryGetValue(plan, out _)
            && !plan.Legs.IsDefaultOrEmpty
            && plan.Legs.Length <= 64
            && plan.Legs.All(leg => ReferenceEquals(leg.Owner, schedulePlanOwner) && leg.TrainId == train.Id && leg.ControlGeneration == train.ScheduleGeneration && (plan.Shuttle is not null || leg.Forward == train.Forward));
    /// <summary>
    /// Checks a traversal state on its own: non-empty start ids, finite non-negative offsets, and
    /// head leg and span indexes from 0 to 63.
    /// </summary>
    private static bool ValidTraversalState(NativeSimulationScheduleTraversalState state)
        => state.StartEdgeId != Guid.Empty && state.StartBlockId != Guid.Empty && double.IsFinite(state.StartOffsetMm) && state.StartOffsetMm >= 0
            && state.HeadLegIndex is >= 0 and < 64 && state.HeadSpanIndex is >= 0 and < 64 && double.IsFinite(state.HeadOffsetMm) && state.HeadOffsetMm >= 0;
    /// <summary>
    /// Expresses an objective's progress as a traversal state.
    /// </summary>
    private static NativeSimulationScheduleTraversalState TraversalState(ScheduleObjective objective)
    {
        if (objective.Plan.Shuttle is not null)
        {
            // Shuttle progress is given by trip, counted from 1: with 2 legs per trip, occurrence
            // 5 lies in trip 5 / 2 + 1 = 3.
            return ShuttleState(objective.Plan, objective.LegIndex / objective.Plan.Legs.Length + 1, objective.LegIndex, objective.SpanIndex, objective.HeadOffsetMm, objective.ObjectiveLegIndex);
        }
        // Without a recorded start, the start comes from the first span of the first leg, with the
        // head at leg 0, span 0, at that span's start.
        NativeSimulationScheduleTraversalState initial = objective.Plan.TraversalState ?? new (
            objective.Plan.Legs[0].Spans[0].EdgeId,
            objective.Plan.Legs[0].Spans[0].FromMm,
            objective.Plan.Legs[0].Spans[0].ToMm > objective.Plan.Legs[0].Spans[0].FromMm,
            objective.Plan.Legs[0].StartBlockId,
            objective.Plan.Legs[0].Forward,
            0,
            0,
            objective.Plan.Legs[0].Spans[0].FromMm);
        // The head's leg wraps by the leg count, so on a 3-leg cycle occurrence 7 is leg 1; the
        // marker and cycle parts are filled only when the plan has stop geometry or a cycle.
        NativeSimulationScheduleTraversalState state = initial with
        {
            HeadLegIndex = unchecked((int)(objective.LegIndex % objective.Plan.Legs.Length)),
            HeadSpanIndex = objective.SpanIndex,
            HeadOffsetMm = objective.HeadOffsetMm,
            Marker = objective.Plan.GeometrySha256 is { } markerSha256
                ? new NativeSimulationScheduleMarkerState(markerSha256, unchecked((int)(objective.ObjectiveLegIndex % objective.Plan.Legs.Length)), objective.Plan.At(objective.ObjectiveLegIndex).StopTarget?.BindingId)
                : null,
            Cycle = objective.Plan.Cycle is { } cycle ? new NativeSimulationScheduleCycleMovement(cycle.GeometrySha256, objective.LegIndex, objective.ObjectiveLegIndex) : null
        };
        return state;
    }
    /// <summary>
    /// Decides whether the train's footprint is exactly what the plan and state imply. Once the
    /// state and its cycle, shuttle and marker parts pass, and the head lies on its span within
    /// Epsilon, the expected footprint is rebuilt and compared span by span.
    /// </summary>
    private bool TraversalMatches(Train train, NativeSimulationSchedulePathPlan plan, NativeSimulationScheduleTraversalState state)
    {
        if (!ValidTraversalState(state) || !ValidCycleMovement(plan, state) || !ValidShuttleMovement(plan, state) || !ValidMarkerState(plan, state) || state.HeadOccurrence >= plan.OccurrenceCount || state.HeadSpanIndex >= plan.At(state.HeadOccurrence).Spans.Length || plan.Cycle is null && plan.InitialFootprint.IsDefaultOrEmpty || plan.InitialFootprint.Length > MaximumFootprintEdges || train.Footprint.Count == 0 || state.Forward != train.Forward) { return false; }
        NativeSimulationTrackSpan headSpan = plan.At(state.HeadOccurrence).Spans[state.HeadSpanIndex];
        if (state.HeadOffsetMm < Math.Min(headSpan.FromMm, headSpan.ToMm) - Epsilon || state.HeadOffsetMm > Math.Max(headSpan.FromMm, headSpan.ToMm) + Epsilon) { return false; }
        if (plan.Cycle is not null)
        {
            List<NativeSimulationTrackSpan>? cyclePath = CycleFootprint(train, plan, state);
            return cyclePath is not null && SameFootprint(cyclePath, train.Footprint);
        }
        if (plan.Shuttle is not null)
        {
            List<NativeSimulationTrackSpan>? shuttlePath = ShuttleFootprint(train, plan, state);
            return shuttlePath is not null && SameFootprint(shuttlePath, train.Footprint);
        }
        // For a plain plan the rebuild starts from the footprint recorded at preflight and replays
        // every span from leg 0 to the head, merging and trimming as ShuttleFootprint does.
        List<NativeSimulationTrackSpan> path = plan.InitialFootprint.ToList();
        for (int legIndex = 0; legIndex <= state.HeadLegIndex; legIndex++)
        {
            NativeSimulationScheduleLegPath leg = plan.At(legIndex);
            int lastSpan = legIndex == state.HeadLegIndex ? state.HeadSpanIndex : leg.Spans.Length - 1;
            for (int spanIndex = 0; spanIndex <= lastSpan; spanIndex++)
            {
                NativeSimulationTrackSpan span = leg.Spans[spanIndex];
                // Only the head span is cut short, at the head offset; earlier spans are laid
                // whole from their start.
                double to = legIndex == state.HeadLegIndex && spanIndex == state.HeadSpanIndex ? state.HeadOffsetMm : span.ToMm;
                if (Math.Abs(to - span.FromMm) <= Epsilon) { continue; }
                if (path[^1].EdgeId == span.EdgeId && Math.Abs(path[^1].ToMm - span.FromMm) <= Epsilon) { path[^1] = path[^1] with { ToMm = to }; }
                else { path.Add(span with { ToMm = to }); }
                TrimRear(path, train.LengthMm);
                if (path.Count > MaximumFootprintEdges) { return false; }
            }
        }
        return SameFootprint(path, train.Footprint);
    }
    /// <summary>
    /// Compares footprints in order: equal counts and, per span, the same edge with both ends
    /// within Epsilon. The same spans in another order do not match.
    /// </summary>
    private static bool SameFootprint(IReadOnlyList<NativeSimulationTrackSpan> left, IReadOnlyList<NativeSimulationTrackSpan> right)
        => left.Count == right.Count && left.Zip(right).All(pair => pair.First.EdgeId == pair.Second.EdgeId && Math.Abs(pair.First.FromMm - pair.Second.FromMm) <= Epsilon && Math.Abs(pair.First.ToMm - pair.Second.ToMm) <= Epsilon);
    /// <summary>
    /// Moves the objective's head forward by distance, crossing spans and legs until the distance
    /// runs out or something stops it: a stop target, a stopping destination, the plan's last
    /// occurrence, or the permission window. Distance left over at a stop is dropped.
    /// </summary>
    private void CommitScheduleTravel(Train train, double distance)
    {
        ScheduleObjective objective = train.Schedule!;
        // The loop is bounded; passing 4097 rounds throws simulation_schedule_path_limit.
        for (int guard = 0; guard <= 4096; guard++)
        {
            NativeSimulationTrackSpan span = objective.Path.Spans[objective.SpanIndex];
            // A stop target applies only on the last span of a leg at or beyond the objective leg,
            // so stops on earlier legs are driven past.
            var destinationTarget = objective.LegIndex >= objective.ObjectiveLegIndex && objective.SpanIndex == objective.Path.Spans.Length - 1 ? objective.Path.StopTarget : null;
            double stop = destinationTarget?.StopOffsetMm ?? span.ToMm;
            double remaining = Math.Abs(stop - objective.HeadOffsetMm);
            // For human itineraries, each round that moves the head records the leg being
            // departed, the larger of head leg and objective leg.
            if (objective.HumanItinerary && distance > Epsilon && remaining > Epsilon) { objective.HumanDepartures.Add(unchecked((int)Math.Max(objective.LegIndex, objective.ObjectiveLegIndex))); }
            // Short of the stop, the head moves in the span's direction: on a span from 500 to 0
            // with the head at 400, 100 mm brings it to 300.
            if (distance < remaining - Epsilon)
            {
                objective.HeadOffsetMm += Math.Sign(span.ToMm - span.FromMm) * distance;
                return;
            }
            // Otherwise the head lands on the stop and the rest carries on: with 300 mm to the
            // stop and 450 to travel, 150 remain.
            objective.HeadOffsetMm = stop;
            distance = Math.Max(0, distance - remaining);
            if (destinationTarget is not null)
            {
                train.CurrentBlockId = destinationTarget.BlockId;
                objective.ObjectiveLegIndex = objective.LegIndex;
                objective.Arrived = true;
                return;
            }
            // The head moves to the next span only with distance left, so a head landing exactly
            // on a span end stays on that span.
            if (objective.SpanIndex + 1 < objective.Path.Spans.Length)
            {
                if (distance <= Epsilon) { return; }
                objective.SpanIndex++;
                objective.HeadOffsetMm = objective.Path.Spans[objective.SpanIndex].FromMm;
                continue;
            }
            train.CurrentBlockId = objective.Path.Leg.DestinationBlockId;
            // A leg end counts as arrival when the leg stops at its destination and is at or
            // beyond the objective leg, or when it is the plan's last occurrence; the && binds
            // before the ||.
            if (objective.Path.Leg.StopAtDestination && objective.LegIndex >= objective.ObjectiveLegIndex || objective.LegIndex == objective.Plan.OccurrenceCount - 1)
            {
                objective.Arrived = true;
                return;
            }
            // Past the permission window the head waits at the leg end, not arrived, until the
            // window widens.
            if (objective.LegIndex + 1 > objective.PermittedThroughLegIndex) { return; }
            objective.LegIndex++;
            objective.SpanIndex = 0;
            objective.HeadOffsetMm = objective.Path.Spans[0].FromMm;
            // Entering a leg beyond the objective raises the objective to that leg.
            objective.ObjectiveLegIndex = Math.Max(objective.ObjectiveLegIndex, objective.LegIndex);
            if (distance <= Epsilon) { return; }
        }
        throw new InvalidOperationException("simulation_schedule_path_limit");
    }
    /// <summary>
    /// Builds a proof that one leg occurrence's route may be protected for this train now, or
    /// returns null. It fixes which route blocks the train may already occupy, and each of those
    /// must have known occupancy held by this train alone.
    /// </summary>
    internal NativeSimulationScheduleProtectionProof? CaptureScheduleProtection(Guid runId, Guid trainId, NativeSimulationSchedulePathPlan plan, long legIndex, int ahead = 1)
    {
        // At least one occurrence beyond the objective can be proved.
        ahead = Math.Max(1, ahead);
        lock (gate)
        {
            if (!ProofTrain(runId, trainId, plan, legIndex, out Train? train, out NativeSimulationScheduleTraversalState? state) || plan.At(legIndex).Leg.RouteId is not { } routeId) { return null; }
            SignalRoutePlan? route = ReadScheduleRoute(routeId);
            if (route is null) { return null; }
            HashSet<Guid> occupied = Occupied(train!);
            long horizon = state!.ObjectiveOccurrence;
            // An existing claim means the train already runs an objective reaching this
            // occurrence.
            bool existingClaim = train!.Schedule is not null && legIndex <= horizon;
            ImmutableHashSet<Guid> allowed;
            // For such claims, and for a recovery plan not yet started, any route block under the
            // train is allowed, for occurrences from the first retained one up to horizon plus
            // ahead; with objective 3 and ahead 1, up to occurrence 4.
            if (plan.IsRecovery && train.Schedule is null && legIndex <= horizon || existingClaim)
            {
                if (legIndex < plan.FirstRetainedOccurrence || legIndex > horizon + ahead) { return null; }
                allowed = occupied.Where(route.Blocks.Contains).ToImmutableHashSet();
            }
            else
            {
                // A fresh claim must lie between the head and horizon plus ahead, and may overlap
                // the train only at the leg's origin block.
                if (legIndex < state.HeadOccurrence || legIndex > horizon + ahead) { return null; }
                Guid origin = plan.At(legIndex).Leg.OriginBlockId;
                allowed = occupied.Contains(origin) && route.Blocks.Contains(origin) ? ImmutableHashSet.Create(origin) : ImmutableHashSet<Guid>.Empty;
            }
            // Each allowed block needs a placement record with known occupancy naming this train
            // alone; an unknown or shared block refuses the proof.
            var placement = CaptureDispatchOccupancy();
            if (allowed.Any(block =>
            {
                var record = placement.GetValueOrDefault(block);
                return record is null || !record.OccupancyKnown || !BlockTrains.Alone(record.OccupyingTrainIds, trainId);
            }))
            {
                return null;
            }
            return new NativeSimulationScheduleProtectionProof(schedulePlanOwner, plan, runId, trainId, routeId, legIndex, train.ScheduleGeneration, train.Footprint.ToImmutableArray(), train.CurrentBlockId, scope, allowed, existingClaim, state.HeadOccurrence, state.ObjectiveOccurrence) { Ahead = ahead };
        }
    }
    /// <summary>
    /// Checks that a protection proof still holds by capturing it again and comparing, so a change
    /// to generation, scope, footprint, occurrences or allowed blocks voids it.
    /// </summary>
    internal bool ValidateScheduleProtection(NativeSimulationScheduleProtectionProof proof, Guid runId, Guid trainId, Guid routeId)
    {
        if (proof is null) { return false; }
        lock (gate)
        {
            if (proof.Turnback is { } candidate)
            {
                // Turnback uses the exact proof and lease for its lower
                // replacement route. Do not let the ordinary train-plan
                // revalidator prematurely accept the higher live objective.
                NativeSimulationScheduleProtectionProof? replacement = CaptureTurnbackProtection(candidate, routeId);
                return replacement is not null && runId == replacement.RunId && trainId == replacement.TrainId && ReferenceEquals(proof.Owner, replacement.Owner) && proof.Generation == replacement.Generation && proof.ExecutionScope == replacement.ExecutionScope && proof.RouteId == replacement.RouteId
                    && proof.HeadOccurrence == replacement.HeadOccurrence && proof.ObjectiveOccurrence == replacement.ObjectiveOccurrence && proof.Footprint.SequenceEqual(replacement.Footprint)
                    && proof.AllowedOccupiedBlocks.SetEquals(replacement.AllowedOccupiedBlocks);
            }
            // The ordinary path captures again with the proof's own plan, leg and ahead count, and
            // also requires the arguments, owner token, current block and claim flag to match.
            if (CaptureScheduleProtection(runId, trainId, proof.Plan, proof.LegIndex, proof.Ahead) is not { } current) { return false; }
            return proof.RunId == runId && proof.TrainId == trainId && proof.RouteId == routeId && ReferenceEquals(proof.Owner, schedulePlanOwner) && current.Generation == proof.Generation && proof.ExecutionScope == scope
                && proof.CurrentBlock == current.CurrentBlock && proof.HeadOccurrence == current.HeadOccurrence && proof.ObjectiveOccurrence == current.ObjectiveOccurrence
                && proof.Footprint.SequenceEqual(current.Footprint) && proof.AllowedOccupiedBlocks.SetEquals(current.AllowedOccupiedBlocks) && proof.RequiresExistingClaim == current.RequiresExistingClaim;
        }
    }
    /// <summary>
    /// Builds a proof that the train has cleared a leg occurrence, or returns null. The route may
    /// be released only when the train occupies none of its blocks and no footprint edge ends at
    /// one of its turnout nodes.
    /// </summary>
    internal NativeSimulationScheduleClearanceProof? CaptureScheduleClearance(Guid runId, Guid trainId, NativeSimulationSchedulePathPlan plan, long legIndex)
    {
        lock (gate)
        {
            if (!ProofTrain(runId, trainId, plan, legIndex, out Train? train, out NativeSimulationScheduleTraversalState? state) || plan.At(legIndex).Leg.RouteId is not { } routeId) { return null; }
            SignalRoutePlan? route = ReadScheduleRoute(routeId);
            if (route is null || !OccurrenceCleared(train!, plan, state!, legIndex)) { return null; }
            bool canRelease = !Occupied(train!).Overlaps(route.Blocks) && !train!.Footprint.Any(span => route.Turnouts.Keys.Any(point => edges[span.EdgeId].SourceNodeId == point.NodeId || edges[span.EdgeId].TargetNodeId == point.NodeId));
            return new NativeSimulationScheduleClearanceProof(schedulePlanOwner, plan, runId, trainId, routeId, legIndex, train.ScheduleGeneration, train.Footprint.ToImmutableArray(), train.CurrentBlockId, scope, canRelease, state!.HeadOccurrence, state.ObjectiveOccurrence);
        }
    }
    /// <summary>
    /// Captures the clearance again and accepts the old proof only when run, route, owner,
    /// generation, scope, block, occurrences, footprint and release flag are all unchanged.
    /// </summary>
    internal bool ValidateScheduleClearance(NativeSimulationScheduleClearanceProof proof, Guid runId, Guid trainId, Guid routeId)
    {
        if (proof is null) { return false; }
        lock (gate)
        {
            return CaptureScheduleClearance(runId, trainId, proof.Plan, proof.LegIndex) is { } current && proof.RunId == runId && proof.TrainId == trainId && proof.RouteId == routeId && ReferenceEquals(proof.Owner, schedulePlanOwner) && current.Generation == proof.Generation && proof.ExecutionScope == scope
                && proof.CurrentBlock == current.CurrentBlock && proof.HeadOccurrence == current.HeadOccurrence && proof.ObjectiveOccurrence == current.ObjectiveOccurrence && proof.Footprint.SequenceEqual(current.Footprint) && proof.CanReleaseRoute == current.CanReleaseRoute;
        }
    }
    /// <summary>
    /// Shared check for proofs: resolves the train and a traversal state for an issued plan and an
    /// in-range leg, and refuses while dispatch movement holds.
    /// </summary>
    private bool ProofTrain(Guid runId, Guid trainId, NativeSimulationSchedulePathPlan plan, long legIndex, out Train? train, out NativeSimulationScheduleTraversalState? state)
    {
        train = null; state = null;
        if (runId == Guid.Empty || plan is null || !trains.TryGetValue(trainId, out Train? current) || !IssuedPlan(current, plan) || legIndex < 0 || legIndex >= plan.OccurrenceCount || dispatchMovement?.HoldReason is not null) { return false; }
        // A running objective must belong to this run and this plan object, and the footprint's
        // last span must end on the objective's head edge at the head offset.
        if (current.Schedule is { } objective)
        {
            if (objective.RunId != runId || !ReferenceEquals(objective.Plan, plan)) { return false; }
            state = TraversalState(objective);
            NativeSimulationTrackSpan span = objective.Path.Spans[objective.SpanIndex];
            NativeSimulationTrackSpan? last = current.Footprint.LastOrDefault();
            if (last is null || last.EdgeId != span.EdgeId || Math.Abs(last.ToMm - state.HeadOffsetMm) > Epsilon) { return false; }
        }
        else if (current.RequestedStep > 1 || current.EffectiveStep > 1 || (state = plan.TraversalState) is null) { return false; }
        // An unscheduled train must be stopped, and the plan's recorded state must still match its
        // footprint.
        if (current.Schedule is null && !TraversalMatches(current, plan, state!)) { return false; }
        train = current; return true;
    }
    /// <summary>
    /// Plans a schedule's legs without moving the train, reserving nothing and publishing
    /// nothing. Legs run on from where the train's head stands (or from a restored traversal
    /// start): a leg on a signal route follows the route's blocks through its entrance, a found leg
    /// follows its found edges, and any other leg runs to the next block. Each destination's stop
    /// geometry is placed where the leg stops. A traversal plan also carries its movement state and
    /// the train's footprint; a cycle plan repeats its legs after additionalRestarts; a reroute may
    /// plan for a train its own objective owns and that is already moving.
    /// </summary>
    private NativeSimulationSchedulePathResult PreflightSchedulePathCore(
        Guid trainId,
        IReadOnlyList<NativeSimulationScheduleLeg> legs,
        bool allowPartialFirstLeg,
        bool traversal,
        NativeSimulationScheduleTraversalState? restored = null,
        long firstRetained = 0,
        int? additionalRestarts = null,
        ScheduleObjective? reroute = null,
        long fromLeg = 0)
    {
        ArgumentNullException.ThrowIfNull(legs);
        // Refusals thrown as InvalidDataException inside the lock become refusal results through
        // the catch below; other refusals return directly.
        lock (gate) try
        {
            if (!trains.TryGetValue(trainId, out var train)) return SchedulePathResult("simulation_train_unknown");
            if (train.Footprint.Count == 0) return SchedulePathResult("simulation_placement_required");
            // At most 64 legs, the same limit IssuedPlan enforces; a restart count, when given,
            // must be at least 1.
            if (legs.Count is < 1 or > 64 || additionalRestarts is < 1 || firstRetained < 0)
                return SchedulePathResult("simulation_schedule_path_limit");
            // A new plan needs an unowned train, stopped unless a partial first leg is allowed; a
            // reroute must name the train's own objective.
            if (reroute is null)
            {
                if (train.Schedule is not null) return SchedulePathResult("simulation_schedule_train_owned");
                if (!allowPartialFirstLeg && (train.RequestedStep > 1 || train.EffectiveStep > 1))
                    return SchedulePathResult("train_must_be_stopped");
            }
            else if (!ReferenceEquals(train.Schedule, reroute) || fromLeg < 0)
            {
                return SchedulePathResult("simulation_schedule_objective_changed");
            }
            if (committingDispatchPoint) throw Invalid("simulation_dispatch_changing");
            if (dispatchMovement?.HoldReason is { } dispatchHold) throw Invalid(dispatchHold);
            // The start is the restored traversal start when given, otherwise the front of the
            // footprint: its edge, its end offset and its direction along the edge.
            var head = train.Footprint[^1];
            var edgeId = restored?.StartEdgeId ?? head.EdgeId;
            var offset = restored?.StartOffsetMm ?? head.ToMm;
            var along = restored?.StartAlongEdge ?? head.ToMm > head.FromMm;
            var forward = restored?.Forward ?? train.Forward;
            var startBlock = restored?.StartBlockId ?? train.CurrentBlockId;
            // The first leg must begin in the block the start lies in.
            if (!edges.ContainsKey(edgeId) || legs[0].OriginBlockId != startBlock)
                return SchedulePathResult("simulation_schedule_path_changed");
            // One search budget is shared by every leg and by the cycle's wrap leg.
            int budget = MaximumScheduleSearch;
            var paths = ImmutableArray.CreateBuilder<NativeSimulationScheduleLegPath>(legs.Count);
            for (var index = 0; index < legs.Count; index++)
            {
                var leg = legs[index];
                // Legs must chain, each starting in the block where the one before ends.
                if (index > 0 && legs[index - 1].DestinationBlockId != leg.OriginBlockId)
                    throw Invalid("simulation_schedule_leg_invalid");
                ImmutableArray<NativeSimulationTrackSpan>? spans;
                string? reason;
                if (leg.DirectPath is { } direct)
                {
                    spans = DirectLegSpans(direct, edgeId, offset, along, out reason);
                }
                else
                {
                    SignalRoutePlan? route = null;
                    Guid? entranceNode = null;
                    IReadOnlySet<Guid>? departures = null;
                    // A routed leg walks the origin, the route's entrance node if different, then
                    // the route's blocks in order without repeats, then the destination if it is
                    // not already last.
                    List<Guid> ordered = [leg.OriginBlockId];
                    if (leg.RouteId is { } routeId)
                    {
                        route = ReadScheduleRoute(routeId) ?? throw Invalid("simulation_schedule_route_unresolved");
                        var entrance = ResolveRouteMast(route.EntranceMastId);
                        entranceNode = entrance.NodeId;
                        departures = ScheduleEntranceDepartures(entrance);
                        if (entrance.NodeId != leg.OriginBlockId) ordered.Add(entrance.NodeId);
                        ordered.AddRange(route.OrderedBlocks.Where(block => !ordered.Contains(block)));
                    }
                    if (ordered[^1] != leg.DestinationBlockId) ordered.Add(leg.DestinationBlockId);
                    spans = ResolveScheduleLeg(edgeId, offset, along, [.. ordered], route, entranceNode, departures,
                        ref budget, out reason);
                }
                if (spans is not { IsDefaultOrEmpty: false } legSpans)
                    return SchedulePathResult(reason ?? "simulation_schedule_path_unresolved");
                var destination = legSpans[^1];
                var destinationAlong = destination.ToMm > destination.FromMm;
                // Stop geometry is looked up only when the layout has a catalog, for the
                // destination block on the leg's last edge and direction; a geometry refusal
                // aborts the plan.
                var geometry = definition.BlockStopGeometry is { } catalog
                    ? OrganizationBlockStopGeometry.Resolve(catalog, leg.DestinationBlockId, destination.EdgeId, destinationAlong)
                    : null;
                if (geometry?.Reason is { } stopReason) throw Invalid(stopReason);
                // A stopping leg into a block that has markers but no resolved geometry cannot
                // place its stop.
                if (geometry is null && leg.StopAtDestination && BlockMarkerSources.HasMarkers(definition, leg.DestinationBlockId))
                    throw Invalid("simulation_schedule_stop_geometry_unresolved");
                // Only stopping legs take a stop target; an explicit stop point is placed against
                // it and may refuse the plan, and the final target must lie on the leg's spans.
                var target = leg.StopAtDestination ? geometry?.Target : null;
                if (leg.StopPoint is { } point)
                {
                    target = PlaceStopPoint(train, target, point, leg, legSpans, out var pointRefusal);
                    if (pointRefusal is not null) return SchedulePathResult(pointRefusal);
                }
                if (target is not null && !MarkerOnPath(target, leg, legSpans))
                    throw Invalid("simulation_schedule_stop_geometry_unresolved");
                paths.Add(new NativeSimulationScheduleLegPath(schedulePlanOwner, train.Id, train.ScheduleGeneration,
                    leg, leg.OriginBlockId, legSpans, forward) { StopTarget = target });
                // The next leg starts where this one stops: at its stop target, or at the end of
                // its last span.
                edgeId = destination.EdgeId;
                offset = target?.StopOffsetMm ?? destination.ToMm;
                along = destinationAlong;
            }
            var legPaths = paths.MoveToImmutable();
            // The geometry hash is recorded only when some leg stops at a target.
            var stopped = legPaths.Any(row => row.StopTarget is not null);
            // The first retained occurrence is also kept as a leg index: occurrence 7 in a 3-leg
            // plan is leg 1.
            var plan = new NativeSimulationSchedulePathPlan(legPaths)
            {
                GeometrySha256 = stopped ? definition.BlockStopGeometry?.GeometrySha256 : null,
                IsRecovery = restored is not null,
                FirstRetainedOccurrence = firstRetained,
                FirstRetainedLegIndex = (int)(firstRetained % legs.Count)
            };
            if (additionalRestarts is { } restarts)
            {
                // A cycle must close on itself: its last leg ends where its first began, so the
                // first leg of every later lap starts from the last leg's stop.
                if (legs[^1].DestinationBlockId != legs[0].OriginBlockId)
                    throw Invalid("simulation_schedule_cycle_unclosed");
                // The wrap leg stands in for the first leg on later laps: it runs from the last
                // leg's stop to the first leg's destination and keeps the first leg's stop target.
                var last = legPaths[^1];
                var lastSpan = last.Spans[^1];
                var wrapSpans = ResolveScheduleLeg(lastSpan.EdgeId, last.StopTarget?.StopOffsetMm ?? lastSpan.ToMm,
                    lastSpan.ToMm > lastSpan.FromMm,
                    [legs[0].OriginBlockId, legs[0].DestinationBlockId],
                    legs[0].RouteId is { } wrapRoute ? ReadScheduleRoute(wrapRoute) : null, null, null, ref budget,
                    out var wrapReason);
                if (wrapSpans is not { IsDefaultOrEmpty: false } wrapLeg)
                    return SchedulePathResult(wrapReason ?? "simulation_schedule_path_unresolved");
                var wrap = new NativeSimulationScheduleLegPath(schedulePlanOwner, train.Id, train.ScheduleGeneration,
                    legs[0], legs[0].OriginBlockId, wrapLeg, forward) { StopTarget = legPaths[0].StopTarget };
                // The cycle carries restarts plus one, and a lap distance of legs 1 onward plus
                // the wrap leg, since later laps run the wrap in place of leg 0.
                plan = plan with
                {
                    Cycle = new NativeSimulationScheduleCyclePlan(wrap, restarts + 1L,
                        legPaths.Skip(1).Append(wrap).Sum(row => row.DistanceMm), CycleGeometry(legPaths, wrap))
                };
            }
            if (traversal)
            {
                // A fresh traversal starts at the footprint's front, with the head at leg 0, span
                // 0.
                var state = restored ?? new NativeSimulationScheduleTraversalState(head.EdgeId, head.ToMm,
                    head.ToMm > head.FromMm, train.CurrentBlockId, train.Forward, 0, 0, head.ToMm);
                // A restored plan without a reroute rebuilds the footprint it began with;
                // otherwise the train's current footprint is taken.
                plan = plan with { TraversalState = state, InitialFootprint = restored is null || reroute is not null ? [.. train.Footprint] : FootprintAtStart(train, plan, restored) };
                // A fresh plan is checked against the footprint at once, so only a consistent plan
                // gets registered.
                if (reroute is null && restored is null && !TraversalMatches(train, plan, state))
                    throw Invalid("simulation_schedule_path_changed");
                // Registering the plan is what lets IssuedPlan accept it later.
                traversalPlans.Add(plan, new object());
            }
            return new(true, null, plan);
        }
        catch (InvalidDataException exception) { return SchedulePathResult(exception.Message); }
    }

    /// <summary>
    /// The footprint a restored traversal began with: the train's footprint less the distance its
    /// head has run since the traversal's start, or only the start point where it has run its
    /// whole length or more.
    /// </summary>
    private static ImmutableArray<NativeSimulationTrackSpan> FootprintAtStart(Train train,
        NativeSimulationSchedulePathPlan plan, NativeSimulationScheduleTraversalState state)
    {
        // The distance run is the head's progress in its occurrence plus the full length of every
        // earlier occurrence.
        var run = DistanceInOccurrence(plan, state);
        for (long index = 0; index < state.HeadOccurrence; index++) run += plan.At(index).DistanceMm;
        List<NativeSimulationTrackSpan> body = [.. train.Footprint];
        // Spans are removed or shortened from the front end: a footprint of 0→300 and 0→400 on two
        // edges, with 500 run, drops the 400 span and cuts the other to 0→200.
        while (run > Epsilon && body.Count > 0)
        {
            var span = body[^1];
            var length = Math.Abs(span.ToMm - span.FromMm);
            if (run >= length - Epsilon) body.RemoveAt(body.Count - 1);
            else body[^1] = span with { ToMm = span.ToMm - Math.Sign(span.ToMm - span.FromMm) * run };
            run -= length;
        }
        // A fully consumed footprint collapses to a zero-length span at the traversal start.
        return body.Count > 0 ? [.. body] : [new NativeSimulationTrackSpan(state.StartEdgeId, state.StartOffsetMm, state.StartOffsetMm)];
    }

    /// <summary>
    /// The spans of a found leg: its edges walked in order from the given position, each taken
    /// whole after the first. The walk must join edge to edge at shared nodes.
    /// </summary>
    private ImmutableArray<NativeSimulationTrackSpan>? DirectLegSpans(RunToPath path, Guid edgeId, double offset,
        bool along, out string? reason)
    {
        reason = null;
        // The walk picks up at the current edge's place in the found path, and the edges from
        // there must not exceed MaximumDirectPathEdges.
        var index = path.Edges.IndexOf(edgeId);
        if (index < 0 || path.Edges.Length - index > MaximumDirectPathEdges)
        {
            reason = "simulation_schedule_path_changed";
            return null;
        }
        var first = edges[edgeId];
        var spans = ImmutableArray.CreateBuilder<NativeSimulationTrackSpan>();
        // The first span runs from the offset to the edge's end in the travel direction, either
        // the edge length or 0.
        spans.Add(new NativeSimulationTrackSpan(edgeId, offset, along ? first.LengthMm : 0d));
        var node = along ? first.TargetNodeId : first.SourceNodeId;
        foreach (var next in path.Edges.Skip(index + 1))
        {
            // Each next edge must touch the node just reached, and an edge entered at its target
            // end must be bidirectional.
            if (!edges.TryGetValue(next, out var edge) || edge.SourceNodeId != node && edge.TargetNodeId != node
                || edge.SourceNodeId != node && !edge.IsBidirectional)
            {
                reason = "simulation_schedule_path_unresolved";
                return null;
            }
            var source = edge.SourceNodeId == node;
            // An edge entered at its source runs 0 to length, otherwise length to 0, and the node
            // reached is its far end.
            spans.Add(new NativeSimulationTrackSpan(edge.Id, source ? 0d : edge.LengthMm, source ? edge.LengthMm : 0d));
            node = source ? edge.TargetNodeId : edge.SourceNodeId;
        }
        return spans.ToImmutable();
    }

    private SignalRoutePlan? ReadScheduleRoute(Guid routeId)
    {
        // Finds the authored route whose id parses to routeId; SingleOrDefault throws if more than
        // one matches, and a route whose read gives a refusal reason counts as unresolved.
        if (definition.SignalInterlockingRoutes.SingleOrDefault(route => Guid.TryParse(route.Id, out Guid candidate) && candidate == routeId) is not { } authored) { return null; }
        SignalRoutePlan route = SignalRoutePlan.Read(authored, blocks);
        return route.RefusalReason is null ? route : null;
    }
}
