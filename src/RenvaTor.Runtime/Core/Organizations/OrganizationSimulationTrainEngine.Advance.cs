/*
 * Moves one train by one fixed clock period. Advance runs a chain of refusal checks, looks ahead
 * up to 64 edges to admit track spans, and caps the speed step through signal, civil, turnout,
 * hostler, mechanic and restricted-speed rules. It then slides the footprint along the admitted
 * spans and commits the result. Every refusal goes through Hold, which zeroes the effective step
 * and records a reason, and every refusal returns before the footprint is moved. ResolveMotion
 * turns a speed step into a consist speed and stopping distance, cached per train, and both the
 * step caps and CanStopWithin depend on it; the field totalFootprintEdges counts footprint spans
 * across all trains and is corrected whenever a footprint is replaced or trimmed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations
{
    internal sealed partial class OrganizationSimulationTrainEngine
    {
        /// <summary>
        /// Returns the lowest ceiling among the mechanic's conditions that carry a MaximumSpeedMph
        /// and name either the train's locomotive or a car in its equipment, or positive infinity
        /// when none apply. Each ceiling is MaximumSpeedMph times 447.04 divided by that unit's
        /// ScaleRatio, and Advance compares it with ResolveMotion speeds, which come from
        /// GetEffectiveSpeedMmPerSec. Example: 30 with a ScaleRatio of 100 gives 30 × 447.04 / 100
        /// = 134.11.
        /// </summary>
        private double MechanicModelSpeedLimit(Train train)
        {
            var limit = double.PositiveInfinity;
            foreach (var condition in mechanicOwner.Conditions.Where(
                candidate => candidate.MaximumSpeedMph.HasValue
                    && (candidate.LocomotiveId == train.LocomotiveId
                        || train.Equipment.Any(car => car.RollingStockId == candidate.LocomotiveId))))
            {
                // First throws if no roster unit is the condition's locomotive, so every speed
                // condition must name a unit that is in the inventory.
                var worst = definition.Roster.Inventory.First(
                    unit => unit.Id == condition.LocomotiveId);
                // A non-positive ScaleRatio returns 0 at once, ignoring later conditions; Advance
                // then lowers the step until its resolved speed is within Epsilon of 0.
                if (worst.ScaleRatio <= 0)
                {
                    return 0;
                }

                limit = Math.Min(limit, condition.MaximumSpeedMph.Value * 447.04 / worst.ScaleRatio);
            }

            return limit;
        }

        /// <summary>
        /// One tick for one train: each check either holds and returns or lets the tick continue,
        /// and the speed-rule evaluations after the early checks share a single rule budget.
        /// </summary>
        private void Advance(Train train, DateTimeOffset operatingUtc)
        {
            // Cleared first so that an early Hold leaves neither value from the previous tick on
            // the train.
            train.TurnoutDecision = null;
            train.CallOnSignalId = null;
            var moveRefusal = TrainMovementRefusal(train);
            if (moveRefusal is not null)
            {
                Hold(train, moveRefusal);
                return;
            }

            var hostlerRefusal = HostlerMovementRefusal(train);
            if (hostlerRefusal is not null)
            {
                // Unlike the plain movement refusal above, a hostler refusal also zeroes
                // RequestedStep, so the request does not outlast this hold.
                train.RequestedStep = 0;
                Hold(train, hostlerRefusal);
                return;
            }

            // Applies only to scheduled trains not on a conductor return; an unscheduled train
            // fails the pattern and skips the inspection check.
            if (train.Schedule is { ConductorReturn: false }
                && InspectionDepartureRefusal(train) is { } inspectionRefusal)
            {
                Hold(train, inspectionRefusal);
                return;
            }

            // dispatchMovement is one field of the engine, not a per-train value, so while it
            // carries a HoldReason every train reaching this point is held and has its request
            // zeroed.
            if (dispatchMovement?.HoldReason is { } dispatchHold)
            {
                train.RequestedStep = 0;
                Hold(train, dispatchHold);
                return;
            }

            // An empty footprint returns without Hold, leaving step and hold reason as they were;
            // the check is also needed because the head lookup below indexes the last span.
            if (train.Footprint.Count == 0)
            {
                return;
            }

            // A train is held when any block it occupies has been withdrawn from its dispatcher
            // assignment.
            if (dispatchMovement is { WithdrawnDispatcherBlocks.Count: > 0 } withdrawn
                && Occupied(train).Overlaps(withdrawn.WithdrawnDispatcherBlocks))
            {
                Hold(train, "dispatcher_assignment_changed");
                return;
            }

            // Paused or arrived schedules return quietly, without setting a hold reason.
            if (train.Schedule is { Paused: true } || train.Schedule is { Arrived: true })
            {
                return;
            }

            // A schedule whose permitted leg stops short of its objective leg holds until
            // permission reaches it.
            if (train.Schedule is { PermittedThroughLegIndex: var permitted,
                ObjectiveLegIndex: var objective } && permitted < objective)
            {
                Hold(train, "simulation_schedule_permission_required");
                return;
            }

            // Direction changes only at standstill (EffectiveStep 0 or 1): spans are reversed and
            // each span's ends swapped, so the old rear becomes the head. Example: [(A, 0→500),
            // (B, 0→300)] becomes [(B, 300→0), (A, 500→0)], and the head is now A ending at 0.
            if (train.EffectiveStep <= 1 && train.Forward != train.RequestedForward)
            {
                train.Footprint = [..train.Footprint.AsEnumerable().Reverse()
                    .Select(span => new NativeSimulationTrackSpan(span.EdgeId, span.ToMm, span.FromMm))];
                train.Forward = train.RequestedForward;
                train.CurrentBlockId = FindCurrentBlock(train.Footprint, train.CurrentBlockId);
            }
            // Direction on the head edge comes from the head span's orientation, not from
            // train.Forward; a zero-length head span reads as backward.
            var head = train.Footprint[^1];
            var edge = edges[head.EdgeId];
            var forward = head.ToMm > head.FromMm;
            // The freight approach cut takes precedence; otherwise a train in a composition pair
            // passes its own id and any other train passes null.
            var approachCut = FreightApproachCut(train);
            var blockedByCompositionCoupling = false;
            var eventSpeed = EvaluateMovementSpeed(
                train,
                approachCut
                    ?? (compositionState.PairOf(train.Id) is null ? null : (Guid?)train.Id),
                operatingUtc);
            if (eventSpeed.Reason is { } eventHold)
            {
                Hold(train, eventHold);
                return;
            }

            // One budget is shared by every speed-rule evaluation in this call, so all the rule
            // checks below draw from the same allowance.
            var speedRuleBudget = new NativeRuleEvaluationBudget(1_000_000);
            var civilOperatingDecision = EvaluateCivilEvents(train, operatingUtc, speedRuleBudget);
            train.CivilDecision = civilOperatingDecision;
            // An unresolved civil rule blocks only a moving request (step above 1); a stop request
            // still proceeds.
            if (train.RequestedStep > 1
                && civilOperatingDecision is { Matched: null } unresolvedOperatingCivil)
            {
                Hold(train, unresolvedOperatingCivil.Reason
                    ?? "civil_speed_rule_unresolved");
                return;
            }

            if (EvaluateMovementRejectionWithBudget(
                train,
                train.RequestedStep,
                train.RequestedForward,
                operatingUtc,
                speedRuleBudget) is { } rejected)
            {
                Hold(train, rejected);
                return;
            }

            var requestedTrainLimit = EvaluateTrainSpeedLimits(
                train,
                train.RequestedStep,
                train.RequestedForward,
                operatingUtc,
                speedRuleBudget);
            // Unlike the civil check, an unresolved train speed limit holds whatever step is
            // requested.
            if (requestedTrainLimit is { Matched: null })
            {
                Hold(train, requestedTrainLimit.Reason
                    ?? "train_speed_limit_rule_unresolved");
                return;
            }
            // The restricted-speed state opened here is threaded through the lookahead and speed
            // caps and closed by CommitRestrictedTick, either after an entry signal refusal or at
            // the end of the tick.
            var restricted = BeginRestrictedTick(train, operatingUtc, speedRuleBudget);
            if (restricted.Refusal is { } restrictedRefusal)
            {
                Hold(train, restrictedRefusal);
                return;
            }

            // Backward travel needs a bidirectional head edge.
            if (!forward && !edge.IsBidirectional)
            {
                Hold(train, "simulation_direction_not_allowed");
                return;
            }

            // Lookahead state: admitted holds spans in travel order, each with the signal passage
            // preceding it; admittedMm totals their length; seen catches loops; dispatchSpans is
            // counted by DispatchSignal and later picks the cruise step; stopping marks a planned
            // stop at the end of what was admitted.
            var admitted = new List<AdmittedRouteSegment>();
            var admittedMm = 0d;
            var seen = new HashSet<Guid>();
            var dispatchSpans = 0;
            var stopping = false;
            string? reason = null;
            var currentEntry = head.ToMm;
            var legIndex = train.Schedule?.LegIndex ?? 0;
            var spanIndex = train.Schedule?.SpanIndex ?? 0;
            var observedSignals = new List<NativeSimulationGoverningSignalSpeed>();
            var signalEncounters = new List<SignalEncounter>();
            NativeSimulationGoverningSignalSpeed? pendingPassage = null;
            // When the head sits exactly at the entry end of its edge (0 going forward, LengthMm
            // going backward), that node's signal must clear before any span is admitted;
            // otherwise the restricted tick is committed with nothing moved and the train is held.
            if (Math.Abs(currentEntry - (forward ? 0 : edge.LengthMm)) <= Epsilon
                && !DispatchSignal(
                forward ? edge.SourceNodeId : edge.TargetNodeId,
                edge.Id,
                ref dispatchSpans,
                out reason,
                observedSignals,
                out pendingPassage,
                signalEncounters,
                admittedMm,
                train,
                restricted,
                operatingUtc,
                speedRuleBudget))
            {
                CommitRestrictedTick(train, restricted, 0, [], null, 0);
                Hold(train, reason!);
                return;
            }
            // Each pass admits at most one span, from currentEntry to a stop boundary on the
            // current edge, then steps to the next edge; every break leaves the reason the
            // lookahead ended in reason.
            for (var visited = 0; visited < 64; visited++)
            {
                if (hostlerOwners.TryGetValue(train.Id, out var terminalHostler)
                    && !terminalHostler.EdgeIds.Contains(edge.Id))
                {
                    reason = "simulation_hostler_terminal_boundary";
                    break;
                }

                // Meeting an edge twice means the route loops, which is reported as a lookahead
                // limit.
                if (!seen.Add(edge.Id))
                {
                    reason = "simulation_lookahead_limit";
                    break;
                }

                // An edge other than the head edge that the footprint already covers would run the
                // train into its own body.
                if (edge.Id != head.EdgeId
                    && train.Footprint.Any(span => span.EdgeId == edge.Id))
                {
                    reason = "simulation_train_collision_boundary";
                    break;
                }

                if (RequiresBlockLength(edge))
                {
                    reason = "simulation_edge_length_required";
                    break;
                }

                // The head edge is checked from the head span's position; later edges are checked
                // whole.
                if (edge.Id == head.EdgeId
                    ? !HeadRequirementsAllow(head, out reason)
                    : !RequirementsAllow(edge, out reason))
                {
                    break;
                }

                if (ObserveRestrictedTurnouts(
                    train,
                    restricted,
                    edge,
                    admittedMm,
                    operatingUtc,
                    speedRuleBudget) is { } misincident)
                {
                    reason = misincident;
                    break;
                }

                // A planned stop applies only on or after the objective leg and on the final span
                // of the current leg.
                var plannedBoundary = train.Schedule is { } plannedSchedule
                    && legIndex >= plannedSchedule.ObjectiveLegIndex
                    && spanIndex == plannedSchedule.Plan.At(legIndex).Spans.Length - 1
                        ? plannedSchedule.Plan.At(legIndex).StopTarget
                        : null;
                var conductorReturnBoundary = train.Schedule is { ConductorReturn: true }
                    && spanIndex == train.Schedule.Plan.At(legIndex).Spans.Length - 1;
                // The boundary is the planned stop offset if any, else the end of the leg's last
                // span on a conductor return, else the far end of the edge in travel direction.
                // Example: entering a 2000 mm edge forward at 0 with no schedule gives the span
                // 0→2000.
                var stopBoundary = plannedBoundary is null
                    ? conductorReturnBoundary
                        ? train.Schedule!.Plan.At(legIndex).Spans[^1].ToMm
                        : forward ? edge.LengthMm : 0
                    : plannedBoundary.StopOffsetMm;
                // A freight or partner coupling point can pull the boundary closer; when both
                // apply the partner offset wins and the freight flag is cleared, so only the
                // partner reason is reported.
                var freightBoundary = FreightBoundary(
                    train.Id,
                    edge.Id,
                    currentEntry,
                    stopBoundary,
                    forward,
                    out var freightOffset,
                    out var freightCut);
                if (freightBoundary)
                {
                    stopBoundary = freightOffset;
                }
                var partnerBoundary = PartnerBoundary(
                    train,
                    edge.Id,
                    currentEntry,
                    stopBoundary,
                    forward,
                    out var partnerOffset);
                if (partnerBoundary)
                {
                    stopBoundary = partnerOffset;
                    freightBoundary = false;
                }
                var span = new NativeSimulationTrackSpan(
                    edge.Id, currentEntry, stopBoundary);
                // Only the new span is tested here; the whole moved footprint is tested again
                // before it is committed.
                if (Blocked(
                    train.Id,
                    [span],
                    train.CurrentBlockId,
                    out reason,
                    allowFreightSharing: true,
                    freightTarget: approachCut))
                {
                    break;
                }

                if (RunToUnheld(train, span) is { } run)
                {
                    reason = run;
                    break;
                }

                // A pending signal passage attaches to the first span after its signal and is then
                // cleared so no later span repeats it.
                admitted.Add(new AdmittedRouteSegment(span, pendingPassage));
                pendingPassage = null;
                // Example: entering at 2000 backward with a boundary of 500 adds 1500.
                admittedMm += Math.Abs(stopBoundary - currentEntry);

                // Coupling and stop boundaries end the lookahead after their span is admitted, so
                // the train can still close up to them; blockedByCompositionCoupling is set for
                // freight only when the cut reached is the approach cut.
                if (freightBoundary)
                {
                    blockedByCompositionCoupling =
                        freightCut == approachCut;
                    reason = "simulation_freight_coupling_boundary";
                    break;
                }

                if (partnerBoundary)
                {
                    blockedByCompositionCoupling = true;
                    reason = "native_composition_coupling_boundary";
                    break;
                }

                // stopping lets available run to the full admitted distance instead of keeping the
                // 1 mm margin.
                if (plannedBoundary is not null)
                {
                    stopping = true;
                    reason = "simulation_schedule_marker_destination";
                    break;
                }

                if (conductorReturnBoundary)
                {
                    stopping = true;
                    reason = "simulation_conductor_return_stop";
                    break;
                }

                var leaveNodeId = forward ? edge.TargetNodeId : edge.SourceNodeId;
                // Without a schedule NextEdge picks the continuation; with one, ScheduleNextEdge
                // follows the plan, advancing legIndex and spanIndex by ref and overwriting
                // stopping.
                var next = train.Schedule is null
                    ? NextEdge(edge.Id, leaveNodeId, false, out reason)
                    : ScheduleNextEdge(
                        train,
                        edge.Id,
                        leaveNodeId,
                        ref legIndex,
                        ref spanIndex,
                        out stopping,
                        out reason);
                if (next is null)
                {
                    break;
                }
                // Each node crossed is checked for restricted-block incidents and then for its
                // signal before the next edge is entered; a passage from DispatchSignal waits in
                // pendingPassage for the next span.
                if (ObserveRestrictedBlock(
                    train,
                    restricted,
                    leaveNodeId,
                    next.Id,
                    admittedMm,
                    operatingUtc,
                    speedRuleBudget,
                    false) is { } misincidentBlock)
                {
                    reason = misincidentBlock;
                    break;
                }
                if (!DispatchSignal(
                    leaveNodeId,
                    next.Id,
                    ref dispatchSpans,
                    out reason,
                    observedSignals,
                    out pendingPassage,
                    signalEncounters,
                    admittedMm,
                    train,
                    restricted,
                    operatingUtc,
                    speedRuleBudget))
                {
                    break;
                }

                edge = next;
                // The next edge runs forward when it starts at the node just left, and entry is
                // taken at that end.
                forward = edge.SourceNodeId == leaveNodeId;
                currentEntry = forward ? 0 : edge.LengthMm;
                // Exhausting all 64 passes reports the lookahead limit rather than whatever the
                // last successful signal check left in reason.
                if (visited == 63)
                {
                    reason = "simulation_lookahead_limit";
                }
            }

            // Observation calls during the lookahead can set this refusal even when the loop ended
            // for another reason.
            if (restricted.Refusal is { } incidentRefusal)
            {
                Hold(train, incidentRefusal);
                return;
            }

            // Binding may replace the admitted list, so every later step uses the returned one.
            if (!TryBindSignalSemantics(
                admitted,
                signalEncounters,
                out admitted,
                out var semanticRefusal))
            {
                Hold(train, semanticRefusal!);
                return;
            }
            if (!TryRefreshTurnoutRestrictions(train, admitted, out semanticRefusal))
            {
                Hold(train, semanticRefusal!);
                return;
            }

            // A 1 mm margin is kept short of the admitted end unless it is a planned stop, and the
            // result never falls below 0. Example: admittedMm 1500 without stopping gives 1499.
            var available = Math.Max(
                0,
                admittedMm - (stopping ? 0 : 1));
            if (!TryPreparedStopDistance(
                train.GoverningSpeed,
                signalEncounters,
                out var preparedStop,
                out semanticRefusal))
            {
                Hold(train, semanticRefusal!);
                return;
            }
            // A prepared stop distance from the governing speed and signal encounters can shorten
            // it further, also keeping 1 mm. Example: 1499 with a stop distance of 800 gives 799.
            if (preparedStop is { } stopDistance)
            {
                available = Math.Min(
                    available,
                    Math.Max(0, stopDistance - 1));
            }
            var civilScopes = CivilScopes(train, admitted);
            var civilDecision = EvaluateCivilAdmission(
                train,
                civilScopes,
                train.RequestedStep,
                train.RequestedForward,
                NativeCivilProjectionPhase.Requested,
                operatingUtc,
                speedRuleBudget);
            // The route-wide civil admission is intersected with the operating decision taken
            // before the lookahead, and the combined decision replaces the one stored earlier on
            // the train.
            if (civilOperatingDecision is not null)
            {
                civilDecision = civilDecision is null
                    ? civilOperatingDecision
                    : NativeCivilSpeedDecision.Intersect(
                        civilDecision,
                        civilOperatingDecision);
            }
            train.CivilDecision = civilDecision;
            if (train.RequestedStep > 1 && civilDecision is { Matched: null })
            {
                Hold(train, civilDecision.Reason ?? "civil_speed_rule_unresolved");
                return;
            }
            var turnoutScopes = TurnoutSpeedScopes(
                train,
                admitted,
                out var turnoutRefusal);
            if (turnoutRefusal is not null)
            {
                Hold(train, turnoutRefusal);
                return;
            }
            var turnoutDecision = EvaluateTurnoutSpeed(
                train,
                turnoutScopes,
                train.RequestedStep,
                NativeTurnoutSpeedProjectionPhase.Requested,
                operatingUtc,
                speedRuleBudget);
            train.TurnoutDecision = turnoutDecision;
            if (train.RequestedStep > 1 && turnoutDecision is { Matched: null })
            {
                Hold(train, turnoutDecision.Reason
                    ?? "turnout_speed_rule_unresolved");
                return;
            }
            // A pending reversal asks for step 0 so the train brakes to the standstill where the
            // footprint gets flipped.
            var desired = train.Forward == train.RequestedForward
                ? train.RequestedStep
                : 0;
            // hostlerForward is true when the lead unit faces the direction of travel; if the lead
            // unit is not among PowerUnits, the comparison with null is false.
            var forwardFacingUnit = train.PowerUnits
                .FirstOrDefault(unit => unit.Id == train.LocomotiveId)
                ?.FacingForward;
            var hostlerForward = forwardFacingUnit == train.Forward;
            // The cap starts at the cruise step for the counted dispatch spans when one is
            // returned, else at 128.
            var maximumStep = dispatchSpans > 0 && speeds.ComputeCruiseSpeedStep(
                    train.LocomotiveId,
                    dispatchSpans,
                    hostlerForward)
                is { } cruiseStep
                    ? cruiseStep
                    : 128;
            // Each cap below takes the current maximum and returns a new one, in order: civil,
            // turnout, governing signals with turnout restrictions, event speed, requested train
            // limit, then restricted speed.
            maximumStep = ApplyMovementSpeed(
                train,
                maximumStep,
                civilDecision?.MaximumSpeedMph is { } civilSpeed
                    ? (double)civilSpeed
                    : null);
            maximumStep = ApplyMovementSpeed(
                train,
                maximumStep,
                turnoutDecision?.MaximumSpeedMph is { } turnoutSpeed
                    ? (double)turnoutSpeed
                    : null);
            // A turnout limit of zero records a reason but does not hold; the step caps carry the
            // stop.
            if (turnoutDecision?.MaximumSpeedMph == 0)
            {
                reason = "turnout_speed_rule_stopped";
            }
            maximumStep = ApplyGoverningSteps(
                train,
                maximumStep,
                train.GoverningSpeed,
                observedSignals,
                train.TurnoutSpeedRestrictions);
            maximumStep = ApplyMovementSpeed(
                train,
                maximumStep,
                eventSpeed.MaximumSpeedMph);
            maximumStep = ApplyRequestedTrainSpeedLimit(
                train,
                maximumStep,
                requestedTrainLimit);
            maximumStep = RestrictedSpeedCap(
                train,
                restricted,
                maximumStep,
                available,
                signalEncounters,
                out var restrictedReason);
            // The restricted reason is kept only when it drove the cap to zero.
            if (restrictedReason is not null && maximumStep == 0)
            {
                reason = restrictedReason;
            }
            // For a hostler move the step is lowered until its resolved speed is within the
            // hostler's limit plus Epsilon; step 1 has no motion in ResolveMotion, so reaching it
            // means 0.
            if (hostlerOwners.TryGetValue(
                    train.Id,
                    out var activeHostler))
            {
                while (maximumStep > 1
                    && ResolveMotion(train, maximumStep, train.Forward).Speed
                        > activeHostler.MaximumSpeedMmPerSecond + Epsilon)
                {
                    maximumStep--;
                }

                if (maximumStep == 1)
                {
                    maximumStep = 0;
                }
            }

            // The same lowering against the mechanic ceiling; with no applicable condition the
            // ceiling is infinite and nothing changes.
            var mechanicSpeedLimit = MechanicModelSpeedLimit(train);
            while (maximumStep > 1
                && ResolveMotion(train, maximumStep, train.Forward).Speed
                    > mechanicSpeedLimit + Epsilon)
            {
                maximumStep--;
            }
            if (maximumStep == 1)
            {
                maximumStep = 0;
            }

            // Only a moving request is shaped: clamp to the cap, apply the turnout candidate,
            // limit to step 2 past the authored brake arm, then lower until CanStopWithin allows
            // it.
            if (desired > 1)
            {
                desired = Math.Min(desired, maximumStep);
                desired = ApplyTurnoutSpeedCandidate(
                    train,
                    desired,
                    ref turnoutDecision,
                    turnoutScopes,
                    operatingUtc,
                    speedRuleBudget,
                    evaluate: true,
                    out var turnoutCommitReason);
                if (turnoutCommitReason is not null)
                {
                    Hold(train, turnoutCommitReason);
                    return;
                }
                if (train.Schedule is { } approachingAuthoredBrake
                    && PastAuthoredBrakeArm(approachingAuthoredBrake))
                {
                    desired = Math.Min(desired, 2);
                }
                while (desired > 1 && !CanStopWithin(train, desired, available))
                {
                    desired--;
                }
                if (desired == 1)
                {
                    desired = 0;
                }
                // When a stop or coupling boundary lies ahead with room left but braking gave 0
                // from standstill, step 2 lets the train creep up to it instead of stopping short,
                // provided the cap allows step 2.
                if ((stopping || blockedByCompositionCoupling)
                    && available > Epsilon
                    && desired == 0
                    && train.EffectiveStep <= 1
                    && maximumStep >= 2)
                {
                    desired = 2;
                }
            }

            // AdvanceSpeedStep takes the effective and desired steps and returns this tick's step,
            // which the cap then bounds.
            var candidate = speeds.AdvanceSpeedStep(
                train.LocomotiveId,
                train.EffectiveStep,
                desired);
            candidate = Math.Min(candidate, maximumStep);
            int beforeRestriction;
            // Each restriction may lower the candidate and change what the others decide, so the
            // pass repeats until one leaves the candidate unchanged or it drops to 1 or below;
            // train-limit, civil and turnout blocks hold at once, while a restricted block only
            // records a reason.
            do
            {
                beforeRestriction = candidate;
                candidate = ApplyCandidateTrainSpeedLimit(
                    train,
                    candidate,
                    requestedTrainLimit,
                    operatingUtc,
                    speedRuleBudget,
                    out var blockedLimit);
                if (blockedLimit is not null)
                {
                    Hold(train, blockedLimit);
                    return;
                }

                candidate = ApplyCivilCandidate(
                    train,
                    candidate,
                    ref civilDecision,
                    civilScopes,
                    operatingUtc,
                    speedRuleBudget,
                    out var blockedCivil);
                if (blockedCivil is not null)
                {
                    Hold(train, blockedCivil);
                    return;
                }
                candidate = ApplyTurnoutSpeedCandidate(
                    train,
                    candidate,
                    ref turnoutDecision,
                    turnoutScopes,
                    operatingUtc,
                    speedRuleBudget,
                    evaluate: false,
                    out var blockedTurnout);
                if (blockedTurnout is not null)
                {
                    Hold(train, blockedTurnout);
                    return;
                }
                candidate = ApplyRestrictedCandidate(
                    train,
                    restricted,
                    candidate,
                    available,
                    signalEncounters,
                    operatingUtc,
                    speedRuleBudget,
                    out var blocked);
                if (blocked is not null)
                {
                    reason = blocked;
                }
            } while (candidate > 1 && candidate < beforeRestriction);
            if (restricted.Refusal is { } laterRefusal)
            {
                Hold(train, laterRefusal);
                return;
            }
            // requested is the distance covered in one clock period at the candidate's speed.
            var motion = ResolveMotion(train, candidate, train.Forward);
            var speed = motion.Speed;
            var requested = speed * FixedStepClock.Period.TotalSeconds;
            // An invalid motion (non-finite, negative, or zero speed for a moving step, as
            // ResolveMotionCore gives when a unit has no usable step) holds the train.
            if (!double.IsFinite(speed)
                || speed < 0
                || (candidate > 1 && speed == 0))
            {
                Hold(train, DriveRefusal(train)
                    ?? "simulation_speed_profile_unresolved");
                return;
            }
            // Movement rejection was checked for the requested step and direction; a changed
            // candidate or a pending reversal is checked again.
            if (candidate != train.RequestedStep || train.Forward != train.RequestedForward)
            {
                if (EvaluateMovementRejectionWithBudget(
                    train,
                    candidate,
                    train.Forward,
                    operatingUtc,
                    speedRuleBudget) is { } candidateRejected)
                {
                    Hold(train, candidateRejected);
                    return;
                }
            }
            // If one period would overrun the available distance, the train moves only to its end
            // and its step drops to 0.
            if (requested > available)
            {
                requested = available;
                candidate = 0;
            }

            var moved = 0d;
            var consumedObservations = new List<
                NativeSimulationGoverningSignalSpeed>();
            var consumedRoute = new List<NativeSimulationTrackSpan>();
            // Everything up to the commits works on a copy of the footprint, so a hold here leaves
            // the train untouched. Distance is spent span by span; a span continuing the head span
            // on the same edge extends it, otherwise a new span is added. Example: head (E,
            // 0→400), admitted (E, 400→2000), requested 300 gives head (E, 0→700).
            if (requested > Epsilon)
            {
                var footprint = train.Footprint.ToList();
                foreach (var candidateSpan in admitted)
                {
                    var span = candidateSpan.Span;
                    var distance = Math.Min(
                        requested,
                        Math.Abs(span.ToMm - span.FromMm));
                    if (distance <= Epsilon)
                    {
                        continue;
                    }
                    var toMm = span.FromMm
                        + Math.Sign(span.ToMm - span.FromMm) * distance;
                    if (footprint[^1].EdgeId == span.EdgeId
                        && Math.Abs(footprint[^1].ToMm - span.FromMm) < Epsilon)
                    {
                        footprint[^1] = footprint[^1] with { ToMm = toMm };
                    }
                    else
                    {
                        footprint.Add(new NativeSimulationTrackSpan(
                            span.EdgeId, span.FromMm, toMm));
                    }
                    consumedRoute.Add(new NativeSimulationTrackSpan(
                        span.EdgeId, span.FromMm, toMm));
                    requested -= distance;
                    moved += distance;
                    // Each passage is recorded once, compared by reference.
                    var passage = candidateSpan.Passage;
                    if (passage is not null
                        && !consumedObservations.Any(
                            row => ReferenceEquals(row, passage)))
                    {
                        consumedObservations.Add(passage);
                    }
                    if (requested <= Epsilon)
                    {
                        break;
                    }
                }
                // TrimRear cuts the rear of the copy by train.LengthMm before the limits are
                // checked.
                TrimRear(footprint, train.LengthMm);
                if (footprint.Count > MaximumFootprintEdges)
                {
                    Hold(train, "simulation_footprint_limit");
                    return;
                }
                // totalFootprintEdges counts spans across all trains; the check swaps this train's
                // old count for its new one.
                if (totalFootprintEdges
                    - train.Footprint.Count
                    + footprint.Count > 4096)
                {
                    Hold(train, "simulation_world_footprint_limit");
                    return;
                }
                var movingBlock = FindCurrentBlock(
                    footprint, train.CurrentBlockId);
                // The hostler boundary is checked again over the whole new footprint, rear
                // included.
                if (hostlerOwners.TryGetValue(train.Id, out var movingHostler)
                    && footprint.Any(
                        span => !movingHostler.EdgeIds.Contains(span.EdgeId)))
                {
                    Hold(train, "simulation_hostler_terminal_boundary");
                    return;
                }
                if (Blocked(
                    train.Id,
                    footprint,
                    movingBlock,
                    out var blocked,
                    allowFreightSharing: true,
                    freightTarget: approachCut))
                {
                    Hold(train, blocked);
                    return;
                }
                // Usage is prepared before any commit and committed only after footprint, block,
                // turnout restrictions and governing speed are set, so a usage refusal changes
                // nothing.
                var usageRefusal = PrepareUsageMovement(
                    train,
                    moved,
                    out var usagePreparation);
                if (usageRefusal is not null)
                {
                    Hold(train, usageRefusal);
                    return;
                }

                totalFootprintEdges += footprint.Count - train.Footprint.Count;
                train.Footprint = footprint;
                train.CurrentBlockId = movingBlock;
                CommitTurnoutRestrictions(
                    train,
                    consumedObservations,
                    consumedRoute);
                if (consumedObservations.Count > 0)
                {
                    // The last signal passage consumed becomes the governing speed.
                    train.GoverningSpeed = consumedObservations[^1];
                }
                CommitUsageMovement(usagePreparation);
                advancedMovements++;
            }

            // Reached whenever no hold returned earlier, including when nothing moved.
            CommitRestrictedTick(
                train, restricted, moved, consumedObservations, consumedRoute, candidate);
            train.EffectiveStep = candidate;
            // A hold reason is recorded only when a moving request ends at step 0, defaulting to
            // the braking boundary.
            train.HoldReason = train.RequestedStep > 1 && candidate == 0
                ? reason ?? "simulation_braking_boundary"
                : null;
            // When schedule travel marks arrival, the head is set to the schedule's head offset,
            // the rear trimmed, the world span count corrected, and the train brought to rest with
            // no hold reason.
            if (train.Schedule is { } schedule)
            {
                CommitScheduleTravel(train, moved);
                if (schedule.Arrived)
                {
                    var span = train.Footprint[^1];
                    train.Footprint[^1] = span with
                    {
                        ToMm = schedule.HeadOffsetMm,
                    };
                    var beforeTrim = train.Footprint.Count;
                    TrimRear(train.Footprint, train.LengthMm);
                    totalFootprintEdges
                        += train.Footprint.Count - beforeTrim;
                    train.RequestedStep = 0;
                    train.EffectiveStep = 0;
                    train.HoldReason = null;
                }
            }
        }

        /// <summary>
        /// True when the stopping distance at this step plus one period of travel fits in
        /// available; invalid or zero-speed motion never fits. Example: stopping 800 mm at 300 mm/s
        /// with a 0.1 s period needs 830 mm, so available 1000 passes and 820 fails.
        /// </summary>
        private bool CanStopWithin(
            Train train,
            int step,
            double available)
        {
            var motion = ResolveMotion(train, step, train.Forward);
            var stopping = motion.Stopping;
            var speed = motion.Speed;
            return double.IsFinite(stopping)
                && stopping >= 0
                && speed > 0
                && stopping
                    + speed * FixedStepClock.Period.TotalSeconds
                    <= available;
        }

        /// <summary>
        /// Hold leaves RequestedStep alone; callers that want the request dropped zero it
        /// themselves.
        /// </summary>
        private static void Hold(Train train, string reason)
        {
            train.EffectiveStep = 0;
            train.HoldReason = reason;
        }

        /// <summary>
        /// Steps 0 and 1 have no motion and are never cached; other results are cached on the train
        /// by step and direction, and remember false still reads the cache but stores nothing new.
        /// </summary>
        private Motion ResolveMotion(
            Train train,
            int step,
            bool forward,
            bool remember = true)
        {
            if (step <= 1)
            {
                return new Motion(0, 0);
            }

            if (train.ResolvedMotion.TryGetValue((step, forward), out var cached))
            {
                return cached;
            }

            return ResolveMotionCore(
                train,
                step,
                forward,
                remember ? train.ResolvedMotion : null);
        }

        /// <summary>
        /// The lead unit's rated speed at the step sets a target; every power unit then picks its
        /// highest step from 2 to 128 whose speed does not exceed that target, with a 1e-9 relative
        /// tolerance, and the consist takes the lowest such speed and the longest stopping distance
        /// at those steps. Example: lead rated 500, a second unit at 480 on step 18 and 510 on step
        /// 19 picks 18, so speed is 480.
        /// </summary>
        private Motion ResolveMotionCore(
            Train train,
            int step,
            bool forward,
            Dictionary<(int Step, bool Forward), Motion>? cache)
        {
            const int maximumRetainedStep = 128;
            // The invalid result pairs zero speed with the largest stopping distance, which
            // CanStopWithin rejects and Advance holds for a moving step; failures before the unit
            // loop return it uncached, failures inside the loop cache it.
            var invalid = new Motion(0, double.MaxValue);
            var locomotive = train.PowerUnits.FirstOrDefault(unit =>
                unit.Id == train.LocomotiveId);
            if (locomotive is null)
            {
                return invalid;
            }

            var rated = speeds.GetEffectiveSpeedMmPerSec(
                locomotive.Id,
                step,
                locomotive.FacingForward == forward);
            if (!double.IsFinite(rated) || rated <= 0)
            {
                return invalid;
            }

            var speed = rated;
            var stopping = 0d;

            foreach (var unit in train.PowerUnits)
            {
                var estimateStep = 0;
                var estimateRated = 0d;
                for (var index = 2; index <= maximumRetainedStep; index++)
                {
                    var candidate = speeds.GetEffectiveSpeedMmPerSec(
                        unit.Id,
                        index,
                        unit.FacingForward == forward);
                    // Strict greater-than keeps the lower step when two steps give equal speeds.
                    if (double.IsFinite(candidate)
                        && candidate > estimateRated
                        && candidate <= rated + 1e-9 * Math.Max(1, rated))
                    {
                        estimateRated = candidate;
                        estimateStep = index;
                    }
                }

                if (estimateStep == 0)
                {
                    if (cache is not null)
                    {
                        cache[(step, forward)] = invalid;
                    }
                    return invalid;
                }

                var estimate = speeds.GetStoppingDistanceMm(
                    unit.Id,
                    estimateStep,
                    unit.FacingForward == forward);
                if (!double.IsFinite(estimate) || estimate == double.MaxValue)
                {
                    if (cache is not null)
                    {
                        cache[(step, forward)] = invalid;
                    }
                    return invalid;
                }

                speed = Math.Min(speed, estimateRated);
                stopping = Math.Max(stopping, estimate);
            }

            var result = new Motion(speed, stopping);
            if (cache is not null)
            {
                cache[(step, forward)] = result;
            }
            return result;
        }
    }
}
