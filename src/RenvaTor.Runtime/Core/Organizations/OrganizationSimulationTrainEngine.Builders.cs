/*
 * Rebuilds the runtime train catalog from saved composition state and runs the conductor switching
 * workflow, with the public entry points sharing one lock on `gate`. RestoreComposition adds
 * standing entries for engineless consists, folds them against a snapshot of the starting trains
 * and replaces every changed or created train. BeginConductorSwitching records a stop anchor and a
 * freight permission, ChangeConductorFreight applies orders through ChangeFreightCore while a trip
 * is active, and BeginConductorReturn plans a schedule back to the anchor.
 * FinishConductorSwitching checks that the train is back on the anchor, then starts the next human
 * itinerary and restores the train's fields if that fails.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Returns the composition state, not the folded result. Trains the saved state already lists
    /// keep their saved entries. Other engineless trains with a package get standing entries. The
    /// fold then rewrites the `trains` dictionary.
    /// </summary>
    private NativeCompositionState RestoreComposition(NativeCompositionState? saved, NativeSimulationFormationState? formation)
    {
        var state = saved ?? NativeCompositionState.Empty(definition.LayoutId);
        NativeCompositionState.Validate(state, definition.LayoutId);
        // Both snapshots are taken before `trains` changes, and later `Standing` and `Apply` calls
        // fold against this starting set.
        compositionStarting = trains.Values.Select(StartingTrain).ToArray();
        compositionPowered = trains.Values.SelectMany(train => train.PowerUnits.Select(unit => unit.Id)).ToHashSet();
        // Ordering by id makes the added standing entries come out the same on every restore,
        // whatever the dictionary's iteration order is.
        foreach (var train in trains.Values.OrderBy(candidate => candidate.Id))
        {
            if (state.Trains.Any(bus => bus.TrainId == train.Id))
            {
                continue;
            }

            var consist = train.Package;
            // Only packaged trains without power units that were left by a train or are set become
            // standing entries.
            if (consist is null
                || (!consist.LeftBy.HasValue && !consist.IsSet)
                || train.PowerUnits.Length != 0)
            {
                continue;
            }

            // With no placement the standing entry gets an empty footprint rather than null.
            var footprint = consist.Placement?.Footprint.Select(span => new NativeSimulationTrackSpan(
                span.EdgeId,
                span.FromMm,
                span.ToMm)).ToImmutableArray() ?? ImmutableArray<NativeSimulationTrackSpan>.Empty;
            state = NativeCompositionFold.Standing(
                compositionStarting,
                state,
                train.Id,
                consist.LeftBy,
                footprint);
            // Standing does not take the set flag, so set packages get it patched in afterwards.
            if (!consist.IsSet)
            {
                continue;
            }

            // Single throws unless Standing left exactly one entry for this train. The replacement
            // list is re-sorted by TrainId so entries stay ordered, and it is validated again.
            var set = state.Trains.Single(bus => bus.TrainId == train.Id);
            state = state with
            {
                Trains = state.Trains
                    .Where(bus => bus.TrainId != train.Id)
                    .Append(set with { IsSet = true })
                    .OrderBy(bus => bus.TrainId)
                    .ToImmutableArray()
            };
            NativeCompositionState.Validate(state, definition.LayoutId);
        }
        // An empty state skips the fold, so `trains` keeps only the composition snapshots taken
        // above.
        if (state.IsEmpty)
        {
            return state;
        }

        // ToDictionary throws if the roster inventory holds a duplicate id.
        var inventory = definition.Roster.Inventory.ToDictionary(item => item.Id);
        var folded = NativeCompositionFold.Apply(compositionStarting, state);
        foreach (var retired in folded.Retired)
        {
            trains.Remove(retired);
        }

        // Unchanged trains keep their current objects. Only trains the fold marks as changed or
        // created are rebuilt.
        foreach (var composed in folded.Trains.Values.Where(bus => folded.Changed.Contains(bus.TrainId) || folded.Created.Contains(bus.TrainId)))
        {
            var previous = trains.GetValueOrDefault(composed.TrainId);
            // Car order comes from the saved formation entry first, then from the previous train's
            // non-locomotive equipment, then an empty list for a new train.
            var order = formation?.Trains.FirstOrDefault(train => train.TrainId == composed.TrainId)?.CarIds
                ?? (previous is null
                    ? ImmutableArray<Guid>.Empty
                    : previous.Equipment
                        .Where(item => !item.IsLocomotive)
                        .Select(item => item.RollingStockId)
                        .ToImmutableArray());
            // A previous address is carried over only when it is positive, and otherwise null is
            // passed.
            var replacement = ComposedTrain(
                composed,
                previous?.Address > 0 ? previous.Address : null,
                order,
                null,
                inventory: inventory);
            trains[composed.TrainId] = replacement;
        }

        // The limit is checked after the fold, so a restore that grows the catalog past 4096
        // trains is refused.
        if (trains.Count > 4096)
        {
            throw Invalid("simulation_train_catalog_invalid");
        }
        return state;
    }

    /// <summary>
    /// Returns the equipment array held by the train under the lock, or an empty array for an
    /// unknown train.
    /// </summary>
    internal ImmutableArray<SimulationConductorEquipment> CaptureEquipment(Guid trainId)
    {
        lock (gate)
        {
            return trains.TryGetValue(trainId, out var train)
                ? train.Equipment
                : ImmutableArray<SimulationConductorEquipment>.Empty;
        }
    }

    /// <summary>
    /// Returns null on success or an error code. On success it replaces the train's permission with
    /// the set of cut ids that completed set-outs, or moves leaving a remainder, earned in the
    /// given job.
    /// </summary>
    internal string? RestoreConductorFreightPermissions(
        Guid jobId,
        Guid trainId,
        IReadOnlyList<SimulationConductorFreightProgress>? completedOrders)
    {
        lock (gate)
        {
            // An empty job id, an unknown train, a missing list or more than
            // MaximumFirstTrainCandidates entries is refused before any entry is read.
            if (jobId == Guid.Empty
                || !trains.ContainsKey(trainId)
                || completedOrders is null
                || completedOrders.Count > MaximumFirstTrainCandidates)
            {
                return "simulation_conductor_orders_invalid";
            }

            var cutIds = new HashSet<Guid>();
            foreach (var progress in completedOrders)
            {
                if (progress is null || progress.Order is null)
                {
                    return "simulation_conductor_orders_invalid";
                }

                // Progress without a completed sequence is accepted but adds no cut id.
                if (progress.CompletedMoveSequence is { } completedSequence)
                {
                    // The receipt is looked up by sequence in the recorded freight moves. It must
                    // belong to this train and match the order field by field, otherwise the whole
                    // restore fails and the permission is left unchanged.
                    var receipt = freightState.Moves.FirstOrDefault(move => move.Sequence == completedSequence);
                    if (receipt is null
                        || receipt.TrainId != trainId
                        || !ConductorOrderMatches(progress.Order, receipt))
                    {
                        return "simulation_conductor_order_receipt_changed";
                    }
                    // A pickup counts only when its move left a remainder behind. A set-out with
                    // cut X adds X.
                    if (receipt.Action == "setout-cars" || receipt.Remainder is not null)
                    {
                        cutIds.Add(receipt.CutId);
                    }
                }
            }

            // Any earlier permission for this train, including one from another job, is
            // overwritten.
            conductorFreightPermissions[trainId] = new ConductorFreightPermission(jobId, cutIds);
            return null;
        }
    }

    /// <summary>
    /// Returns null on success or an error code. A saved anchor resumes an interrupted trip.
    /// Without one, the anchor is taken from the train's current head, which must be at the
    /// itinerary origin or at the arrival.
    /// </summary>
    internal string? BeginConductorSwitching(
        Guid jobId,
        Guid trainId,
        ConductorStopAnchor? savedAnchor = null,
        IReadOnlyList<SimulationConductorFreightProgress>? completedOrders = null,
        bool atOrigin = false)
    {
        lock (gate)
        {
            if (jobId == Guid.Empty
                || !trains.TryGetValue(trainId, out var train))
            {
                return "simulation_train_unknown";
            }
            // Steps of 0 or 1 count as stopped, so a train on step 1 is accepted and zeroed
            // further down.
            if (train.RequestedStep > 1 || train.EffectiveStep > 1)
            {
                return "train_must_be_stopped";
            }
            if (committingDispatchPoint || dispatchMovement?.HoldReason is not null)
            {
                return "simulation_dispatch_changing";
            }

            if (train.Footprint.Count == 0)
            {
                return "simulation_placement_required";
            }
            var anchor = savedAnchor;
            if (anchor is null)
            {
                if (atOrigin
                    ? !HumanItineraryAtOrigin(jobId, trainId)
                    : !Human(jobId, trainId, out _, out var objective)
                        || !HumanArrival(train, objective!))
                {
                    return atOrigin
                        ? "simulation_conductor_origin_required"
                        : "simulation_conductor_arrival_required";
                }
                // The last footprint span is the head. For a span from 1200 to 3400 the anchor
                // offset is 3400, with AlongEdge true because 3400 > 1200.
                var span = train.Footprint[^1];
                anchor = new(
                    span.EdgeId,
                    span.ToMm,
                    span.ToMm > span.FromMm,
                    train.Forward,
                    train.CurrentBlockId);
            }
            else if (train.Schedule is not null)
            {
                // A saved anchor is refused while the train still has a schedule. A derived anchor
                // instead clears the schedule below.
                return "simulation_schedule_train_owned";
            }
            if (!ValidConductorAnchor(anchor))
            {
                return "simulation_conductor_stop_changed";
            }
            // The nested call takes `gate` again, which the re-entrant C# lock allows. Its error
            // is returned before any switching state is written.
            if (completedOrders is not null)
            {
                var restored = RestoreConductorFreightPermissions(jobId, trainId, completedOrders);
                if (restored is not null)
                {
                    return restored;
                }
            }

            // A permission for the same job is kept, so cuts restored or earned earlier stay
            // shared. A different job starts with an empty set.
            if (!conductorFreightPermissions.TryGetValue(trainId, out var permission)
                || permission.JobId != jobId)
            {
                conductorFreightPermissions[trainId] = new(jobId, []);
            }

            // Recording the trip, zeroing both steps and clearing the schedule together hand the
            // stopped train over to conductor switching.
            conductorSwitching[trainId] = new(jobId, anchor);
            train.RequestedStep = train.EffectiveStep = 0;
            ClearSchedule(train);
            return null;
        }
    }

    /// <summary>
    /// True only for an outbound human itinerary that has not arrived or departed. Its traversal
    /// must still be at occurrence and span zero, and the train head must match the start edge,
    /// offset (within Epsilon), direction along the edge, travel direction and block.
    /// </summary>
    internal bool HumanItineraryAtOrigin(Guid jobId, Guid trainId)
    {
        lock (gate)
        {
            if (!Human(jobId, trainId, out var train, out var objective)
                || objective!.ConductorReturn
                || objective.Arrived
                || objective.HumanDepartures.Count != 0
                || train!.Footprint.Count == 0)
            {
                return false;
            }

            var state = TraversalState(objective);
            var span = train.Footprint[^1];
            return state.HeadOccurrence == 0
                && state.ObjectiveOccurrence == 0
                && state.HeadSpanIndex == 0
                && Math.Abs(state.HeadOffsetMm - state.StartOffsetMm) <= Epsilon
                && span.EdgeId == state.StartEdgeId
                && Math.Abs(span.ToMm - state.StartOffsetMm) <= Epsilon
                && span.ToMm > span.FromMm == state.StartAlongEdge
                && train.Forward == state.Forward
                && train.CurrentBlockId == state.StartBlockId;
        }
    }

    /// <summary>
    /// Returns the anchor only when the recorded trip belongs to the given job, and null otherwise.
    /// </summary>
    internal ConductorStopAnchor? CaptureConductorStopAnchor(Guid jobId, Guid trainId)
    {
        lock (gate)
        {
            return conductorSwitching.TryGetValue(trainId, out var trip) && trip.JobId == jobId
                ? trip.Anchor
                : null;
        }
    }

    /// <summary>
    /// Needs an active trip that is not returning. The order is checked and converted to a freight
    /// request for ChangeFreightCore, and on success the cut may be added to the train's
    /// permission.
    /// </summary>
    internal string? ChangeConductorFreight(
        Guid sessionId,
        Guid operatorId,
        Guid trainId,
        Guid conductorJobId,
        SimulationConductorFreightOrder order,
        SimulationConductorFreightExecution execution,
        Func<
            SimulationFreightMove,
            ImmutableArray<SimulationConductorEquipment>,
            ImmutableArray<NativeEnginelessTrain>,
            string?>? beforeCommit = null,
        Guid? groundJobId = null)
    {
        lock (gate)
        {
            if (!conductorSwitching.TryGetValue(trainId, out var trip)
                || !trip.Active
                || trip.Returning)
            {
                return "simulation_conductor_switching_required";
            }
            // Car ids must be non-empty, distinct, non-empty guids and at most
            // MaximumDirectPathEdges long. The order and execution must share an order id.
            if (order is null
                || execution is null
                || order.OrderId != execution.OrderId
                || order.CarIds.IsDefaultOrEmpty
                || order.CarIds.Length > MaximumDirectPathEdges
                || order.CarIds.Any(id => id == Guid.Empty)
                || order.CarIds.Distinct().Count() != order.CarIds.Length
                || order.Action is not ("setout-cars" or "pickup-cars"))
            {
                return "simulation_conductor_orders_invalid";
            }

            // A set-out is expressed as a car count and a pickup as the exact car ids. The other
            // field is null in each case.
            var request = new SimulationFreightRequest(
                execution.ExpectedFreightRevision,
                execution.ExpectedFormationRevision,
                order.CutId,
                order.Action == "setout-cars" ? order.CarIds.Length : null,
                execution.CutLengthMm,
                execution.Confirmed)
            {
                PickupCarIds = order.Action == "pickup-cars" ? order.CarIds : null
            };
            var error = ChangeFreightCore(
                sessionId,
                operatorId,
                order.Action,
                trainId,
                request,
                order,
                conductorJobId,
                beforeCommit,
                groundJobId);
            // After a successful change the last recorded move is read to find out whether a
            // pickup left a remainder. The permission entry exists because BeginConductorSwitching
            // stores one before recording the trip.
            if (error is null
                && (order.Action == "setout-cars" || freightState.Moves[^1].Remainder is not null))
            {
                conductorFreightPermissions[trainId].CutIds.Add(order.CutId);
            }
            return error;
        }
    }

    /// <summary>
    /// An anchor is usable only when its edge is known, its offset is finite and within 0 to the
    /// edge length inclusive, and its block is known.
    /// </summary>
    private bool ValidConductorAnchor(ConductorStopAnchor anchor) =>
        anchor.EdgeId != Guid.Empty
        && edges.TryGetValue(anchor.EdgeId, out var edge)
        && double.IsFinite(anchor.OffsetMm)
        && anchor.OffsetMm >= 0
        && anchor.OffsetMm <= edge.LengthMm
        && blocks.Contains(anchor.BlockId);

    /// <summary>
    /// The offset must be finite and within Epsilon of the receipt's, and car ids must match in the
    /// same order.
    /// </summary>
    private static bool ConductorOrderMatches(
        SimulationConductorFreightOrder order,
        SimulationFreightMove receipt) =>
        order.Action == receipt.Action
        && order.CutId == receipt.CutId
        && order.EdgeId == receipt.EdgeId
        && double.IsFinite(order.OffsetMm)
        && Math.Abs(order.OffsetMm - receipt.OffsetMm) <= Epsilon
        && !order.CarIds.IsDefaultOrEmpty
        && order.CarIds.SequenceEqual(receipt.CarIds);

    /// <summary>
    /// A standing cut is shared only when it was left by this train and its id is in the
    /// permission. The job checked is the explicit job id, else the schedule's run id, else the
    /// permission's own job.
    /// </summary>
    private bool ConductorCutSharing(
        Train train,
        Train standing,
        Guid? jobId = null) =>
        LeftBy(standing) == train.Id
        && conductorFreightPermissions.TryGetValue(train.Id, out var permission)
        && permission.CutIds.Contains(standing.Id)
        && (jobId ?? train.Schedule?.RunId ?? permission.JobId) == permission.JobId
        && (train.Schedule is null || train.Schedule.HumanItinerary);

    /// <summary>
    /// Builds a body of the train's length ending at the stop anchor. It then tries both travel
    /// directions to find a path that lands exactly on that body, and installs a conductor-return
    /// schedule along the shortest path found.
    /// </summary>
    internal string? BeginConductorReturn(Guid jobId, Guid trainId)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train)
                || !conductorSwitching.TryGetValue(trainId, out var trip)
                || trip.JobId != jobId
                || !trip.Active)
            {
                return "simulation_conductor_switching_required";
            }
            if (train.RequestedStep > 1 || train.EffectiveStep > 1)
            {
                return "train_must_be_stopped";
            }
            if (train.Schedule is not null)
            {
                return "simulation_schedule_train_owned";
            }
            if (committingDispatchPoint || dispatchMovement?.HoldReason is not null)
            {
                return "simulation_dispatch_changing";
            }
            if (train.Footprint.Count == 0)
            {
                return "simulation_placement_required";
            }

            // A null body means the train does not fit behind the anchor. The builder's own reason
            // is preferred over the generic code.
            var body = BuildFootprint(
                edges[trip.Anchor.EdgeId],
                trip.Anchor.OffsetMm,
                trip.Anchor.AlongEdge,
                train.LengthMm,
                out var bodyFailure);
            if (body is null)
            {
                return bodyFailure ?? "simulation_conductor_return_body_does_not_fit";
            }
            // Occupancy is checked for the target body in the anchor block before any path is
            // searched.
            if (Blocked(
                trainId,
                body,
                trip.Anchor.BlockId,
                out var occupancyReason,
                conductorJobId: jobId))
            {
                return occupancyReason;
            }

            ConductorReturnPath? selected = null;
            string? pathFailure = null;
            // The anchor's direction is tried first, and the comparison below keeps the first
            // candidate on ties.
            foreach (var candidateForward in new[] { trip.Anchor.Forward, !trip.Anchor.Forward })
            {
                // The current footprint and the target body are both flipped as needed so their
                // last spans are the heads for the candidate direction.
                var current = train.Forward == candidateForward
                    ? train.Footprint.ToList()
                    : ReverseFreightBody(train.Footprint);
                var returnBody = candidateForward == trip.Anchor.Forward
                    ? body
                    : ReverseFreightBody(body);
                var path = ConductorReturnPathTo(
                    current[^1],
                    returnBody[^1],
                    out var reason);
                // Only the first path failure is kept, so the reported reason comes from the
                // anchor's direction when both fail.
                pathFailure ??= reason;
                // A path is accepted only if following it with the train's length reproduces the
                // return body span for span.
                if (path is null
                    || !SameFootprint(
                        FollowConductorReturn(current, path.Value, train.LengthMm),
                        returnBody))
                {
                    continue;
                }
                // Paths are compared by the sum of their span lengths. A first path of 5000 mm is
                // replaced by a second of 4800 mm, but not by one of equal length.
                if (selected is null || path.Value.Sum(span => Math.Abs(span.ToMm - span.FromMm))
                    < selected.DistanceMm)
                {
                    selected = new(candidateForward, current, path.Value);
                }
            }
            if (selected is null)
            {
                return pathFailure ?? "simulation_conductor_return_path_required";
            }

            // Step 2 is checked because the return schedule moves the train, while the train
            // itself is left at step 0 below.
            var motionFailure = MotionRefusal(train, 2, selected.Forward);
            if (motionFailure is not null)
            {
                return motionFailure;
            }
            foreach (var span in selected.Body)
            {
                if (!RequirementsAllow(edges[span.EdgeId], out var requirementFailure))
                {
                    return requirementFailure;
                }
            }
            // The normalized current body is checked in the current block, while the earlier check
            // covered the target.
            if (Blocked(
                trainId,
                selected.Body,
                train.CurrentBlockId,
                out occupancyReason,
                conductorJobId: jobId))
            {
                return occupancyReason;
            }

            // The traversal starts at the head of the selected body, with offset 0 and both
            // occurrences at 0.
            var start = selected.Body[^1];
            var state = new NativeSimulationScheduleTraversalState(
                start.EdgeId,
                start.ToMm,
                start.ToMm > start.FromMm,
                train.CurrentBlockId,
                selected.Forward,
                0,
                0,
                start.ToMm);
            // A single leg runs from the current block to the anchor block.
            var leg = new NativeSimulationScheduleLeg(
                null,
                train.CurrentBlockId,
                trip.Anchor.BlockId,
                true,
                false);
            var plan = new NativeSimulationSchedulePathPlan(
                [
                    new(
                        schedulePlanOwner,
                        trainId,
                        train.ScheduleGeneration,
                        leg,
                        train.CurrentBlockId,
                        selected.Spans,
                        selected.Forward)
                ])
            {
                InitialFootprint = [.. selected.Body],
                TraversalState = state
            };
            // The plan is registered before the train's footprint, direction and schedule are
            // switched to it. Travel is committed last.
            traversalPlans.Add(plan, new());
            train.Footprint = selected.Body;
            train.Forward = train.RequestedForward = selected.Forward;
            train.EffectiveStep = train.RequestedStep = 0;
            train.HoldReason = null;
            train.Schedule = new(
                jobId,
                plan,
                0,
                0,
                0,
                start.ToMm,
                0)
            {
                HumanItinerary = true,
                ConductorReturn = true
            };
            // Marking the trip as returning makes ChangeConductorFreight refuse orders until
            // FinishConductorSwitching ends the trip.
            trip.Returning = true;
            CommitScheduleTravel(train, 0);
            return null;
        }
    }

    /// <summary>
    /// Needs a returning trip whose human objective is a conductor return that has arrived. The
    /// train head must sit on the anchor, and the plan is returned only when the next itinerary
    /// begins.
    /// </summary>
    internal string? FinishConductorSwitching(
        Guid jobId,
        Guid trainId,
        IReadOnlyList<NativeSimulationScheduleLeg> legs,
        NativeSimulationScheduleTraversalState? restored,
        out NativeSimulationSchedulePathPlan? plan)
    {
        lock (gate)
        {
            plan = null;
            if (!conductorSwitching.TryGetValue(trainId, out var trip)
                || trip.JobId != jobId
                || !trip.Active
                || !trip.Returning
                || !Human(jobId, trainId, out var train, out var objective)
                || !objective!.ConductorReturn
                || !HumanArrival(train!, objective))
            {
                return "simulation_conductor_return_required";
            }
            // The restored traversal must travel in the anchor's direction, or the stop counts as
            // changed.
            if (restored is null || restored.Forward != trip.Anchor.Forward)
            {
                return "simulation_conductor_stop_changed";
            }
            // The footprint is flipped into the anchor's direction before its head is compared
            // with the anchor edge, offset and along-edge flag.
            var normalized = train!.Forward == trip.Anchor.Forward
                ? train.Footprint.ToList()
                : ReverseFreightBody(train.Footprint);
            var span = normalized[^1];
            if (span.EdgeId != trip.Anchor.EdgeId
                || Math.Abs(span.ToMm - trip.Anchor.OffsetMm) > Epsilon
                || span.ToMm > span.FromMm != trip.Anchor.AlongEdge)
            {
                return "simulation_conductor_return_required";
            }

            // These fields are saved so the finally block can restore them if preflight or
            // BeginHumanItinerary fails or throws.
            var oldSchedule = train.Schedule;
            var oldGeneration = train.ScheduleGeneration;
            var oldFootprint = train.Footprint;
            var oldForward = train.Forward;
            var oldRequestedForward = train.RequestedForward;
            var oldBlockId = train.CurrentBlockId;
            // A cleared schedule and a new generation let preflight plan from the anchor without
            // the old return schedule in the way.
            train.Schedule = null;
            train.ScheduleGeneration = new();
            train.Footprint = normalized;
            train.Forward = train.RequestedForward = trip.Anchor.Forward;
            train.CurrentBlockId = trip.Anchor.BlockId;
            var committed = false;
            try
            {
                var outcome = PreflightScheduleTraversal(trainId, legs, restored, 0);
                var failure = outcome.Success
                    ? BeginHumanItinerary(jobId, trainId, outcome.Plan!)
                    : outcome.Reason;
                if (failure is not null)
                {
                    return failure;
                }
                // The trip stays in conductorSwitching but is no longer active, so later freight
                // orders and returns are refused.
                trip.Active = false;
                trip.Returning = false;
                plan = outcome.Plan;
                committed = true;
                return null;
            }
            finally
            {
                if (!committed)
                {
                    train.Schedule = oldSchedule;
                    train.ScheduleGeneration = oldGeneration;
                    train.Footprint = oldFootprint;
                    train.Forward = oldForward;
                    train.RequestedForward = oldRequestedForward;
                    train.CurrentBlockId = oldBlockId;
                }
            }
        }
    }
}
