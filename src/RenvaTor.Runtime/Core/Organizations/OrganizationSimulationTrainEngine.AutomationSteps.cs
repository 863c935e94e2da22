/*
 * Runs a shuttle train's turnback between trips and the automation steps that split one train or
 * join two. All entry points hold the gate lock. OccurrenceCleared judges whether a train has left
 * an earlier leg occurrence. PrepareScheduleTurnback checks a train that has arrived, builds a
 * candidate and stores a PreparedTurnback under it in turnbacks. ValidTurnback rechecks that
 * candidate against live state before every later use: the commit, the protection proof, the route
 * ids and the gate list. SeparateStep and JoinStep file a PendingStep in pendingSteps under the
 * action's correlation. The step is then confirmed either at once (auto) or through AnswerStep,
 * and ConfirmLocked performs the split or join and records the step's Ending.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Returns whether the train has fully left leg occurrence legIndex. Shuttle plans use
    /// footprints: for an earlier trip the train must match the shuttle footprint, and within the
    /// current trip it must not overlap the occurrence's spans. Other plans use the distance
    /// travelled since the occurrence.
    /// </summary>
    private static bool OccurrenceCleared(
        Train train, NativeSimulationSchedulePathPlan plan,
        NativeSimulationScheduleTraversalState state, long legIndex)
    {
        var head = state.HeadOccurrence;
        // Only occurrences strictly behind the head and at most 128 behind it can count as
        // cleared. For example, with head 10, legIndex 10 gives false and legIndex 9 is examined.
        if (legIndex >= head || head - legIndex > 128)
        {
            return false;
        }

        if (plan.Shuttle is not null)
        {
            // Dividing by the leg count gives a zero-based trip. With 4 legs, occurrence 9 is trip
            // 2 and head 13 is trip 3, so occurrence 9 belongs to an earlier trip.
            var route = legIndex / plan.Legs.Length;
            var currentRoute = head / plan.Legs.Length;
            if (route < currentRoute)
            {
                // A null shuttle footprint means the occurrence is not cleared.
                var footprint = ShuttleFootprint(
                    train, plan, state);
                return footprint is not null &&
                    SameFootprint(footprint, train.Footprint);
            }

            // Spans and bodies may run in either direction, so each interval is first put in
            // low-to-high order, and the overlap is the smaller upper end minus the larger lower
            // end. Span 100→0 and body 50→200 overlap by 100-50 = 50, which is more than Epsilon,
            // so the occurrence is not cleared.
            var protectedSpans = plan.At(legIndex).Spans;
            return !train.Footprint.Any(body =>
                protectedSpans.Any(span => span.EdgeId == body.EdgeId &&
                    Math.Min(
                        Math.Max(span.FromMm, span.ToMm),
                        Math.Max(body.FromMm, body.ToMm)) -
                    Math.Max(
                        Math.Min(span.FromMm, span.ToMm),
                        Math.Min(body.FromMm, body.ToMm)) > Epsilon));
        }

        // Starts from the distance inside the head occurrence's state and adds the full length of
        // every occurrence strictly between legIndex and head. With legIndex 5 and head 8,
        // occurrences 6 and 7 are added.
        var distance = DistanceInOccurrence(plan, state);
        for (var index = legIndex + 1; index < head; index++)
        {
            distance += plan.At(index).DistanceMm;
        }

        // When the next occurrence protects this occurrence's route but runs a different route,
        // its predecessor protection distance is subtracted, so the train must run that much
        // further before this occurrence counts as cleared. The bounds check keeps At inside the
        // plan.
        var routeId = plan.At(legIndex).Leg.RouteId;
        if (routeId is Guid protectedRoute &&
            legIndex + 1 < plan.OccurrenceCount &&
            plan.At(legIndex + 1)
                .ProtectionRouteIds.Contains(protectedRoute) &&
            plan.At(legIndex + 1).Leg.RouteId != protectedRoute)
        {
            distance -= plan.At(legIndex + 1)
                .PredecessorProtectionDistanceMm;
        }

        // Cleared needs a positive distance of at least the train length, with a 1e-6 tolerance. A
        // 20000 mm train that has run 19999.9999995 mm passes.
        return distance > Epsilon && distance - train.LengthMm >= -1e-6;
    }

    /// <summary>
    /// True only for a shuttle plan with at least one leg, whose first leg's train exists and was
    /// issued this plan. IsDefaultOrEmpty is checked before Legs[0] is read, so the index cannot
    /// fail.
    /// </summary>
    internal bool ValidateScheduleDirectionalPlan(
        NativeSimulationSchedulePathPlan plan)
    {
        lock (gate)
        {
            return plan.Shuttle is not null &&
                !plan.Legs.IsDefaultOrEmpty &&
                this.trains.TryGetValue(plan.Legs[0].TrainId, out var train) &&
                IssuedPlan(train, plan);
        }
    }

    /// <summary>
    /// Checks that a shuttle plan issued to the train is on the given 1-based trip. With an
    /// objective, the run and plan instance must match, and with 4 legs an objective LegIndex of 5
    /// is trip 5/4+1 = 2. Without an objective, the plan's traversal state must report that trip
    /// and match the train.
    /// </summary>
    internal bool ValidateScheduleDirection(
        Guid runId, Guid trainId, NativeSimulationSchedulePathPlan plan,
        long trip)
    {
        lock (gate)
        {
            if (plan.Shuttle is null ||
                !this.trains.TryGetValue(trainId, out var train) ||
                !IssuedPlan(train, plan))
            {
                return false;
            }

            var objective = train.Schedule;
            if (objective is not null)
            {
                return objective.RunId == runId &&
                    ReferenceEquals(objective.Plan, plan) &&
                    objective.LegIndex / plan.Legs.Length + 1 == trip;
            }

            var state = plan.TraversalState;
            return state is not null &&
                state.Shuttle?.CurrentTrip == trip &&
                TraversalMatches(
                    train, plan, state);
        }
    }

    internal NativeSimulationScheduleTurnbackResult
        PrepareScheduleTurnback(
            Guid runId, Guid trainId,
            NativeSimulationSchedulePathPlan plan, long nextTrip)
    {
        lock (gate)
        {
            // Requires an arrived, unpaused objective on this plan, steps of at most 1, and the
            // objective on the last leg of its trip. nextTrip must be exactly the following trip
            // within PlannedTrips. With 4 legs and ObjectiveLegIndex 7: 7%4 = 3 is the last leg
            // and 7/4+2 = 3, so nextTrip must be 3. Every failure here reports the same code.
            if (!this.TryTraversal(runId, trainId, out var train,
                    out var objective) ||
                !ReferenceEquals(plan, objective.Plan) ||
                plan.Shuttle is null ||
                !objective.Arrived || objective.Paused ||
                train.RequestedStep > 1 || train.EffectiveStep > 1 ||
                objective.ObjectiveLegIndex % plan.Legs.Length !=
                    plan.Legs.Length - 1 ||
                nextTrip != objective.ObjectiveLegIndex / plan.Legs.Length + 2 ||
                nextTrip > plan.Shuttle.PlannedTrips)
            {
                return new(false,
                    "simulation_schedule_not_arrived", null);
            }

            // A dispatch point commit in progress gets its own refusal code and is checked only
            // after the plan conditions pass.
            if (this.committingDispatchPoint)
            {
                return new(false,
                    "simulation_dispatch_changing", null);
            }

            // The current footprint, reversed, must equal the next trip's entry footprint.
            // Otherwise the train's shuttle history no longer fits the plan.
            var after = InitialShuttleState(plan, nextTrip);
            var entry = ReverseBody([.. train.Footprint]);
            if (!SameFootprint(entry,
                    plan.Shuttle.Trip(nextTrip).EntryFootprint))
            {
                return new(false,
                    "simulation_schedule_shuttle_history_changed", null);
            }

            // The candidate freezes the traversal state, the post-turnback state and a copy of the
            // footprint. ValidTurnback later compares these with the live train.
            var candidate = new NativeSimulationScheduleTurnbackCandidate(
                runId, trainId, plan,
                TraversalState(objective), after,
                [.. train.Footprint]);
            // The prepared objective starts at the next trip's head. It is marked Arrived at once
            // only when its objective leg stops at destination and no more than Epsilon remains to
            // reach it.
            var prepared = new ScheduleObjective(
                runId, plan, objective.Step,
                after.HeadOccurrence, after.HeadSpanIndex,
                after.HeadOffsetMm, after.HeadOccurrence - 1)
            {
                ObjectiveLegIndex = after.ObjectiveOccurrence,
                Arrived = plan.At(after.ObjectiveOccurrence).Leg.StopAtDestination &&
                    RemainingToObjective(plan, after) <= Epsilon
            };
            // Stores the schedule generation as Control, next to the reversed entry footprint and
            // the prepared objective. ValidTurnback rejects the candidate once the train's
            // generation differs from it.
            this.turnbacks.Add(candidate, new PreparedTurnback(
                train.ScheduleGeneration, [.. entry], prepared));
            return new(true, null, candidate);
        }
    }

    internal bool ValidateScheduleTurnback(
        NativeSimulationScheduleTurnbackCandidate candidate)
    {
        lock (gate)
        {
            // The lock makes this check atomic against other gate holders. ValidTurnback itself
            // takes no lock.
            return this.ValidTurnback(candidate);
        }
    }

    private bool ValidTurnback(
        NativeSimulationScheduleTurnbackCandidate candidate)
    {
        // The caller must hold gate. A null or unprepared candidate fails. The candidate also
        // fails if the train's traversal has moved to another plan or generation, is no longer
        // arrived or is paused, or has a step above 1. It fails if the before state or footprint
        // changed, a dispatch commit or hold is active, an occupied edge's requirements refuse, or
        // the footprint is blocked.
        return candidate is not null &&
            this.turnbacks.TryGetValue(
                candidate, out var preparedTurnback) &&
            this.TryTraversal(
                candidate.RunId, candidate.TrainId, out var train,
                out var current) &&
            ReferenceEquals(candidate.Plan, current.Plan) &&
            train.ScheduleGeneration == preparedTurnback.Control &&
            current.Arrived && !current.Paused &&
            train.RequestedStep <= 1 && train.EffectiveStep <= 1 &&
            candidate.Before == TraversalState(current) &&
            candidate.BeforeFootprint.SequenceEqual(train.Footprint) &&
            !this.committingDispatchPoint &&
            this.dispatchMovement?.HoldReason is null &&
            train.Footprint.All(span => RequirementsAllow(
                this.edges[span.EdgeId], out _)) &&
            !Blocked(train.Id, train.Footprint, train.CurrentBlockId,
                out _);
    }

    internal ScheduleTurnbackCommit EnterScheduleTurnbackCommit(
        NativeSimulationScheduleTurnbackCandidate candidate)
    {
        // On success the monitor stays held when the commit object is returned. Only the null
        // return path releases it here.
        Monitor.Enter(this.gate);
        if (this.ValidTurnback(candidate))
        {
            return new ScheduleTurnbackCommit(this, candidate);
        }

        Monitor.Exit(this.gate);
        return null;
    }

    internal NativeSimulationScheduleProtectionProof CaptureTurnbackProtection(
        NativeSimulationScheduleTurnbackCandidate candidate,
        Guid routeId)
    {
        lock (this.gate)
        {
            // Returns null when the candidate is no longer valid or the route cannot be read.
            if (!this.ValidTurnback(candidate) ||
                this.ReadScheduleRoute(routeId) is not { } route)
            {
                return null;
            }

            var train = this.trains[candidate.TrainId];
            // The proof targets the post-turnback head occurrence and records the current
            // generation, a copy of the footprint and block, and only those occupied blocks that
            // belong to the route. The candidate is attached as Turnback.
            return new(
                this.schedulePlanOwner, candidate.Plan, candidate.RunId,
                train.Id, routeId, candidate.After.HeadOccurrence,
                train.ScheduleGeneration, [..train.Footprint],
                train.CurrentBlockId, this.scope,
                [.. this.Occupied(train).Where(route.Blocks.Contains)],
                false, candidate.After.HeadOccurrence,
                candidate.After.ObjectiveOccurrence)
            {
                Turnback = candidate
            };
        }
    }

    internal ImmutableHashSet<Guid>
        CaptureTurnbackRouteIds(
            NativeSimulationScheduleTurnbackCandidate candidate)
    {
        lock (this.gate)
        {
            // An invalid candidate yields an empty set rather than null.
            if (!this.ValidTurnback(candidate))
            {
                return [];
            }

            var plan = candidate.Plan;
            // Starts from the protection routes of the new head occurrence. It then adds the
            // source route of every shuttle route view whose corridor shares an edge with the
            // footprint before the turnback.
            var ids = plan.At(
                candidate.After.HeadOccurrence).ProtectionRouteIds
                .ToBuilder();
            foreach (var view in plan.Shuttle!.RouteViews)
            {
                if (candidate.BeforeFootprint.Any(body =>
                        view.Corridor.Any(span =>
                            span.EdgeId == body.EdgeId)))
                {
                    ids.Add(view.Key.SourceRouteId);
                }
            }

            return ids.ToImmutable();
        }
    }

    internal ImmutableArray<DirectedSignalGate>?
        CaptureTurnbackGates(
            NativeSimulationScheduleTurnbackCandidate candidate)
    {
        lock (this.gate)
        {
            // Null marks an invalid candidate, so it can be told apart from a valid candidate that
            // needs no gates.
            if (!this.ValidTurnback(candidate))
            {
                return null;
            }

            var builder = ImmutableArray
                .CreateBuilder<DirectedSignalGate>();
            var plan = candidate.Plan;
            // Walks from the post-turnback head to the end of the plan, stopping after the first
            // leg that stops at destination.
            for (var occurrence = candidate.After.HeadOccurrence;
                 occurrence < plan.OccurrenceCount; occurrence++)
            {
                var path = plan.At(occurrence);
                var first = occurrence == candidate.After.HeadOccurrence
                    ? candidate.After.HeadSpanIndex
                    : 0;
                for (var index = first; index < path.Spans.Length;
                     index++)
                {
                    var span = path.Spans[index];
                    var edge = this.edges[span.EdgeId];
                    // The first span starts at the head offset and later spans at their own
                    // FromMm.
                    var offset = occurrence == candidate.After.HeadOccurrence &&
                            index == first
                        ? candidate.After.HeadOffsetMm
                        : span.FromMm;
                    // A span running up the edge enters at offset 0 (the source end), and one
                    // running down enters at the edge length (the target end). Only spans that
                    // start exactly at their entry end pass this check. A span 0→3000 on a 3000 mm
                    // edge passes, while a span 1200→3000 is skipped.
                    var end = span.ToMm > span.FromMm
                        ? 0
                        : edge.LengthMm;
                    if (Math.Abs(offset - end) > Epsilon)
                    {
                        continue;
                    }

                    var node = span.ToMm > span.FromMm
                        ? edge.SourceNodeId
                        : edge.TargetNodeId;
                    // Only route views running in the same direction as the next trip contribute
                    // gates at the entry node for this edge. Distinct removes the same gate found
                    // through several views.
                    foreach (var view in plan.Shuttle!.RouteViews
                        .Where(view =>
                            view.Key.Reversed ==
                            candidate.After.Shuttle!.Reversed))
                    {
                        builder.AddRange(view.Gates.Where(gate =>
                            gate.NodeId == node &&
                            gate.OutgoingEdgeId == edge.Id));
                    }
                }

                if (path.Leg.StopAtDestination)
                {
                    break;
                }
            }

            return [.. builder.Distinct()];
        }
    }

    internal NativeAutomationRuleActionOutcome SeparateStep(
        Guid sessionId, Guid operatorId, NativeAutomationRuleAction action,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(action);
        // A reused RunningCorrelation lets repeated calls resume the same step, and a new one is
        // made when none is given.
        var correlation = action.RunningCorrelation ?? Guid.NewGuid();
        lock (this.gate)
        {
            // A step that has already ended returns its final outcome unchanged.
            if (Ended(correlation) is { } done)
            {
                return done;
            }

            if (!this.trains.TryGetValue(action.TargetId, out var train))
            {
                return Drop(correlation, "automation_step_train_unknown");
            }

            NativeCompositionMakeup makeup;
            // A makeup that cannot be read is handled as an unknown train.
            try
            {
                makeup = Makeup(train);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or
                    KeyNotFoundException)
            {
                return Drop(correlation, "automation_step_train_unknown");
            }

            string refusal = null;
            // A missing boundary, or a null result from SeparateAt, drops the step with
            // SeparateAt's refusal or a default code.
            if (action.SeparateBoundary is not { } boundary ||
                NativeTrainPoints.SeparateAt(
                    makeup.Engines, boundary,
                    action.SeparateCount, out refusal) is not { } separateAt)
            {
                return Drop(correlation,
                    refusal ?? "train_point_boundary_outside_train");
            }

            var vehicles = makeup.Sequence
                .Select(item => item.VehicleId).ToImmutableArray();
            // On a repeat call the step stays running only if the split point and the vehicle
            // order are unchanged. Otherwise it is dropped.
            if (this.pendingSteps.TryGetValue(correlation, out var existing))
            {
                return existing.SeparateAt == separateAt &&
                        existing.Vehicles.SequenceEqual(vehicles)
                    ? Running(correlation, "automation_step_awaiting_operator")
                    : Drop(correlation, "automation_step_composition_changed");
            }

            // A moving train, or one whose direction is still changing, reports Running so the
            // action can be retried later.
            if (!Stopped(train) || train.Forward != train.RequestedForward)
            {
                return Running(correlation, "automation_step_train_moving");
            }

            var makeupRefusal = CompositionRefusal(train, true);
            if (makeupRefusal is not null)
            {
                return Refused(makeupRefusal);
            }

            // DistinctBy keeps the first name for each id, so ToDictionary cannot throw on
            // duplicate roster entries.
            var vehiclesById = this.definition.Roster.Inventory
                .DistinctBy(item => item.Id)
                .ToDictionary(item => item.Id, item => item.Name);
            // An ordinal exact match of Confirmation makes the step auto, so it is confirmed here
            // without an operator.
            var auto = "StretchTest".Equals(action.Confirmation,
                StringComparison.Ordinal);
            var pending = new PendingStep(
                correlation, "uncouple", train.Id, nowUtc)
            {
                SeparateAt = separateAt, Vehicles = vehicles,
                Auto = auto
            };
            // separateAt is the number of vehicles kept. With 5 vehicles and separateAt 2, the
            // ahead vehicle is vehicles[1], the behind vehicle is vehicles[2], 2 vehicles are kept
            // and 3 leave. Ids missing from the roster give null names.
            pending.Observation = new StepConfirmationObservation(
                correlation, "uncouple", train.Id, train.Name, nowUtc)
            {
                AheadVehicleName = vehiclesById.GetValueOrDefault(
                    vehicles[separateAt - 1]),
                BehindVehicleName = vehiclesById.GetValueOrDefault(
                    vehicles[separateAt]),
                KeptVehicles = separateAt,
                LeavingVehicles = vehicles.Length - separateAt
            };

            // The step is stored before an auto confirmation, so ConfirmLocked's Ending is visible
            // to Ended.
            this.pendingSteps[correlation] = pending;
            if (auto)
            {
                var error = this.ConfirmLocked(
                    pending, sessionId, operatorId, nowUtc, out _);
                RuntimeTrace.Write(
                    $"automation step {correlation:D} split train " +
                    $"{train.Id:D} after vehicle {separateAt} in the " +
                    "simulation" + (error == null ? "" : ": " + error));
                // After ConfirmLocked the Ended result is returned when there is one. Otherwise
                // the step is dropped with the error.
                return Ended(correlation) ??
                    Drop(correlation, error ?? "automation_step_confirmation_unknown");
            }

            RuntimeTrace.Write(
                $"automation step {correlation:D} waits for the operator " +
                $"to uncouple train {train.Id:D} after " +
                $"vehicle {separateAt}");
            return Running(correlation, "automation_step_awaiting_operator");
        }
    }

    internal NativeAutomationRuleActionOutcome JoinStep(
        Guid sessionId, Guid operatorId, NativeAutomationRuleAction action,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(action);
        var correlation = action.RunningCorrelation ?? Guid.NewGuid();
        lock (this.gate)
        {
            if (Ended(correlation) is { } done)
            {
                return done;
            }

            // A known correlation means the join was armed earlier, and this call only polls it.
            if (this.pendingSteps.TryGetValue(correlation,
                    out var pending))
            {
                var pair = this.compositionState.PairOf(pending.TrainId);
                // The armed pair must still exist and name the recorded partner.
                if (pair is not { Armed: true } ||
                    !pair.Names(pending.PartnerId!.Value))
                {
                    return Drop(correlation, "automation_step_join_arm_ended");
                }

                // Manual joins wait for AnswerStep.
                if (!pending.Auto)
                {
                    return Running(correlation, "automation_step_awaiting_operator");
                }

                // An auto join needs both trains present, stopped and with settled direction
                // before it tries to couple.
                if (!this.trains.TryGetValue(pending.TrainId, out var one) ||
                    !this.trains.TryGetValue(
                        pending.PartnerId!.Value, out var two) ||
                    !Stopped(one) || one.Forward != one.RequestedForward ||
                    !Stopped(two) || two.Forward != two.RequestedForward)
                {
                    return Running(correlation,
                        "automation_step_awaiting_couplers");
                }

                var confirmError = this.ConfirmLocked(
                    pending, sessionId, operatorId, nowUtc, out _);
                if (confirmError == null)
                {
                    return Ended(correlation) ??
                        Running(correlation,
                            "automation_step_awaiting_couplers");
                }

                // A co-location refusal means the couplers have not met yet, so the step keeps
                // running. Any other error drops it.
                return confirmError == "native_composition_couple_not_co_located"
                    ? Running(correlation, "automation_step_awaiting_couplers")
                    : Drop(correlation, confirmError);
            }

            // Here an unknown train is Refused rather than Dropped.
            if (!this.trains.TryGetValue(action.TargetId, out var train))
            {
                return Refused("automation_step_train_unknown");
            }

            var partner = Partner(train, action);
            if (partner is null)
            {
                return Refused(PartnerRefusal(train, action));
            }

            if (!Stopped(train) || train.Forward != train.RequestedForward)
            {
                return Running(correlation, "automation_step_train_moving");
            }

            // Arms the join on the composition. A refusal stores no pending step.
            var error = this.ChangeComposition(sessionId, operatorId,
                "arm-join", train.Id,
                this.Request() with
                {
                    SecondaryTrainId = partner.Id
                }, nowUtc, out _, out _);
            if (error != null)
            {
                return Refused(error);
            }

            var auto = "StretchTest".Equals(action.Confirmation,
                StringComparison.Ordinal);
            this.pendingSteps[correlation] = new PendingStep(
                correlation, "couple", train.Id, nowUtc)
            {
                PartnerId = partner.Id, Auto = auto,
                Observation = new StepConfirmationObservation(
                    correlation, "couple", train.Id, train.Name, nowUtc)
                {
                    PartnerTrainId = partner.Id, PartnerTrainName = partner.Name
                }
            };
            RuntimeTrace.Write(
                $"automation step {correlation:D} armed the join of train " +
                $"{partner.Id:D} into train {train.Id:D} and waits for " +
                $"{(auto ? "the couplers to meet in the simulation" : "the operator")}");
            return Running(correlation, auto
                ? "automation_step_awaiting_couplers"
                : "automation_step_awaiting_operator");
        }
    }

    internal string AnswerStep(
        Guid sessionId, Guid operatorId, Guid trainId,
        Guid confirmationId, bool confirm, DateTimeOffset nowUtc,
        out TrainCompositionOutcome outcome)
    {
        outcome = null;
        lock (this.gate)
        {
            // Ids that are unknown, already ended or filed under another train are all answered
            // the same way.
            if (!this.pendingSteps.TryGetValue(confirmationId, out var step) ||
                step.Ending is not null || step.TrainId != trainId)
            {
                return "automation_step_confirmation_unknown";
            }

            if (!confirm)
            {
                // Declining a couple step disarms its pair if the pair is still armed. Declining
                // returns null, like a success.
                if (step.Kind == "couple" &&
                    this.compositionState.PairOf(step.TrainId) is { Armed: true } pair)
                {
                    this.EndPair(pair, "native_composition_arm_disarmed");
                }

                step.Ending = "automation_step_declined";
                return null;
            }

            // Auto steps confirm themselves and cannot be confirmed by the operator.
            if (step.Auto)
            {
                return "automation_step_confirmation_unknown";
            }

            return this.ConfirmLocked(step, sessionId, operatorId, nowUtc,
                out outcome);
        }
    }

    /// <summary>
    /// Caller holds gate. Returns null on success or an error string. Terminal failures set
    /// step.Ending directly, and other errors go through Noted.
    /// </summary>
    private string ConfirmLocked(
        PendingStep step, Guid sessionId, Guid operatorId,
        DateTimeOffset nowUtc, out TrainCompositionOutcome outcome)
    {
        outcome = null;
        if (!this.trains.TryGetValue(step.TrainId, out var train))
        {
            return step.Ending = "automation_step_train_unknown";
        }

        string error;
        if (step.Kind == "uncouple")
        {
            try
            {
                // The vehicle order must still match what was recorded when the step was filed. A
                // makeup that cannot be read counts as a changed composition.
                var makeup = Makeup(train);
                if (!makeup.Sequence.Select(item => item.VehicleId)
                        .SequenceEqual(step.Vehicles))
                {
                    return step.Ending = "automation_step_composition_changed";
                }
            }
            catch (Exception exception) when (
                exception is InvalidDataException or
                    KeyNotFoundException)
            {
                return step.Ending = "automation_step_composition_changed";
            }

            var refusal = CompositionRefusal(train, true);
            if (refusal != null)
            {
                return Noted(step, refusal);
            }

            // The objective and generation are captured before Separate, and the train still under
            // train.Id gets them back afterwards. This leaves its schedule as it was before the
            // split.
            var objective = train.Schedule;
            var generation = train.ScheduleGeneration;
            error = this.Separate(sessionId, operatorId, train, this.Request() with
            {
                SeparateAt = step.SeparateAt,
                NewId = Guid.NewGuid()
            }, out outcome);
            if (error == null && this.trains.TryGetValue(
                    train.Id, out var restored))
            {
                restored.Schedule = objective;
                restored.ScheduleGeneration = generation;
            }
        }
        else if (this.compositionState.PairOf(step.TrainId) is not
                 { Armed: true } pair ||
                 !pair.Names(step.PartnerId!.Value))
        {
            return step.Ending = "automation_step_join_arm_ended";
        }
        else
        {
            error = this.ChangeComposition(sessionId, operatorId,
                "join", step.TrainId, this.Request() with
                {
                    SecondaryTrainId = step.PartnerId
                }, nowUtc, out outcome, out _);
        }

        if (error != null)
        {
            return Noted(step, error);
        }

        // Success stores the outcome, marks the step Done and traces the trains that were created
        // or absorbed.
        step.Outcome = outcome;
        step.Ending = Done;
        RuntimeTrace.Write($"automation step {step.Id:D} " +
            $"{(step.Auto ? "made in the simulation" : "confirmed by the operator")}" +
            $": {outcome?.Action} train {outcome?.TrainId:D}" +
            (outcome?.CreatedTrainId is { } created
                ? $" left train {created:D}"
                : "") +
            (outcome?.AbsorbedTrainId is { } absorbed
                ? $" absorbed train {absorbed:D}"
                : ""));
        return null;
    }
}
