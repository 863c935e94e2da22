/*
 * Resolves a train's locomotive equipment for mechanic work and decides whether a mechanic action
 * may change a train, based on control state, authorization, manual-control refusals and whether
 * its locomotives are stopped. It also evaluates movement requests by building rule worlds from a
 * world snapshot, folding movement-rule decisions, and walking a candidate speed step downward
 * until turnout, civil, restricted-encounter, speed-limit and movement rules all admit it, or
 * stopping the train instead. Evaluations are written onto the shared PhysicalTrainControl state
 * by BindDriveIntent, and RetainedCause later compares that stored state with a fresh snapshot.
 * RetireMovementIntent clears the stored state, after which retained re-evaluation is refused for
 * lack of movement authority.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations
{
    internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
    {
        /// <summary>
        /// Reads and writes go through Volatile, so a value set on one thread is seen by readers on
        /// other threads without a lock.
        /// </summary>
        internal Action<string>? FirstRunObserver
        {
            get { return Volatile.Read(ref firstRun); }
            set { Volatile.Write(ref firstRun, value); }
        }
        private void AttachFirstRunObservation()
        {
            // Plain assignment replaces any handler already on DetectorAdvanced, and every
            // detector advance reports the same first-run tag.
            world.DetectorAdvanced = _ => ReportFirstRun("first_physical_movement");
        }

        /// <summary>
        /// Resolution runs in a fixed order: an unknown train is refused outright, captured
        /// formation equipment is preferred, and the consist's power units are the fallback. A
        /// failed formation reason takes precedence over the generic unresolved reason. When no
        /// snapshot is passed, a fresh one is captured.
        /// </summary>
        private NativeMechanicTrainContext MechanicTrain(Guid trainId, NativePhysicalWorldSnapshot? state = null)
        {
            state ??= world.Capture();
            // A train counts as known if the snapshot lists it or any consist binding names it, so
            // a consist-only train is still resolved.
            if (!state.KnownTrains.ContainsKey(trainId) && !state.Consists.Values.Any(row => row.Binding.Definition.TrainId == trainId))
                return new NativeMechanicTrainContext(trainId, ImmutableArray<SimulationConductorEquipment>.Empty, "simulation_train_unknown");
            var formation = NativePhysicalOperatingEquipment.Capture(input.Definition, state, trainId);
            if (formation.Reason is null && !formation.Equipment.IsDefaultOrEmpty)
                return new NativeMechanicTrainContext(trainId, formation.Equipment, null);
            // SingleOrDefault throws InvalidOperationException if more than one consist binds the
            // same train id.
            var consist = state.Consists.Values.Select(row => row.Binding.Definition)
                .SingleOrDefault(row => row.TrainId == trainId);
            if (consist is null || consist.PowerUnits.IsDefaultOrEmpty)
                return new NativeMechanicTrainContext(
                    trainId,
                    ImmutableArray<SimulationConductorEquipment>.Empty,
                    formation.Reason ?? "simulation_conductor_consist_unresolved");
            var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
            // Units are ordered by Position, and any unit whose LocoId is missing from the roster
            // or is not a locomotive is dropped. For example, units at positions 3, 1 and 2, where
            // position 2 is a freight car, yield locomotives at positions 1 and 3 in that order.
            var equipment = consist.PowerUnits.OrderBy(row => row.Position)
                .Where(unit => inventory.TryGetValue(unit.LocoId, out var stock) && stock.IsLocomotive)
                .Select(unit => new SimulationConductorEquipment(
                    inventory[unit.LocoId].Id,
                    inventory[unit.LocoId].Name,
                    inventory[unit.LocoId].RoadName,
                    inventory[unit.LocoId].RoadNumber,
                    inventory[unit.LocoId].RollingStockType,
                    inventory[unit.LocoId].IsLocomotive,
                    unit.Position)).ToImmutableArray();
            return equipment.IsDefaultOrEmpty
                ? new NativeMechanicTrainContext(
                    trainId,
                    ImmutableArray<SimulationConductorEquipment>.Empty,
                    formation.Reason ?? "simulation_conductor_consist_unresolved")
                : new NativeMechanicTrainContext(trainId, equipment, null);
        }

        /// <summary>
        /// Returns the first refusal reason found, or null to permit the action. Cheap owner-state
        /// checks come before the train snapshot and hardware queries. Only unsafe actions reach
        /// the manual-control and stopped-locomotive checks.
        /// </summary>
        private string? MechanicMutationRefusal(Guid trainId, SimulationMechanicCommand command)
        {
            if (released) return "native_physical_startup_released";
            if (!controlActive || controlEnding) return "native_physical_control_inactive";
            if (resetTask is { IsCompleted: false }) return "device_reset_in_progress";
            // A nonzero safety operation count means control is still being wound down, even if
            // controlActive and controlEnding look permissive.
            if (controlSafetyOperations != 0) return "native_physical_control_ending";
            var authorizationRefusal = controlAuthorization?.Invoke();
            if (authorizationRefusal is not null) return authorizationRefusal;
            var context = MechanicTrain(trainId);
            // Only an unknown train blocks the action here; a known train whose equipment could
            // not be resolved is still allowed through.
            if (context.UnresolvedReason == "simulation_train_unknown") return "simulation_train_unknown";
            if (UnsafeMechanicAction(command.Action))
            {
                var manualRefusal = hardware.CaptureManualControlRefusal(lease);
                if (manualRefusal is not null) return manualRefusal;
                // A null work order is looked up as Guid.Empty; if no locomotive is found, the
                // stop check is skipped.
                var setId = world.MechanicLocomotiveId(command.WorkOrderId ?? Guid.Empty);
                if (setId is { } owned)
                {
                    var refusal = MechanicStopRefusal(owned);
                    if (refusal is not null) return refusal;
                }
            }
            return null;
        }

        /// <summary>
        /// A unit counts as stopped exactly when MechanicStopRefusal finds no reason to refuse.
        /// </summary>
        private bool MechanicUnitStopped(Guid unitId)
        {
            return MechanicStopRefusal(unitId) is null;
        }

        /// <summary>
        /// Checks every train that contains the locomotive and has a control entry; trains without
        /// one are skipped, so a locomotive with no controlled trains passes. Within each train, a
        /// pending or stopping command is reported before uncertain motion, and uncertain motion
        /// before a non-stopped state.
        /// </summary>
        private string? MechanicStopRefusal(Guid locomotiveId)
        {
            foreach (var trainId in world.TrainsContainingLocomotive(locomotiveId))
            {
                if (!controls.TryGetValue(trainId, out var train)) continue;
                if (train.Pending is not null || train.Stopping)
                    return "native_manual_train_command_pending";
                if (train.MotionUncertain)
                    return "native_physical_stop_confirmation_required";
                // Requested steps 0 and 1 count as not moving here, matching the "> 1" threshold
                // used by the candidate loop below.
                if (!PhysicalTrainStopped(train) || train.Requested > 1)
                    return "train_must_be_stopped";
            }
            return null;
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any other action string is treated as safe.
        /// </summary>
        private static bool UnsafeMechanicAction(string action)
        {
            return action is "protect" or "diagnose" or "record-repair" or "test" or "release-to-service";
        }

        /// <summary>
        /// While a stop command or contested stop is pending, the train is re-read at its applied
        /// step as a stop observation. Otherwise the retained plan's step and direction are
        /// re-evaluated, falling back to Requested and Forward when no plan is retained.
        /// </summary>
        private NativePhysicalControlEvaluation EvaluateRetainedMovement(
            PhysicalTrainControl train,
            BlockOccupancyTick pass)
        {
            if (PendingStopCommandCurrentLocked(train) || ContestStopPendingLocked(train))
            {
                return EvaluateControl(
                    train,
                    train.Applied,
                    train.Forward,
                    pass,
                    false,
                    NativePhysicalMovementRead.StopObservation);
            }
            var retained = train.RetainedRequestPlan?.RequestedSpeedStep ?? train.Requested;
            var forward = train.RetainedRequestPlan?.RequestedForward ?? train.Forward;
            // A retained step of 0 or 1 is replaced with the applied step so that re-evaluation
            // still checks the motion actually in effect. For example, with no plan, Requested 1
            // and Applied 5, step 5 is evaluated.
            if (retained <= 1) retained = train.Applied;
            return EvaluateControl(
                train,
                retained,
                forward,
                pass,
                false,
                NativePhysicalMovementRead.RetainedCommand);
        }

        /// <summary>
        /// Evaluates the request as posed, then searches downward from the highest step that safety
        /// and the request speed limit allow. Each step is re-checked against turnout and civil
        /// speeds, braking and restricted encounters, the intersected speed limit and the movement
        /// rules. The first step that passes all of them is kept. A hard refusal, or running out of
        /// steps, turns the decision into a stop.
        /// </summary>
        private NativePhysicalControlEvaluation EvaluateMovementControl(
            PhysicalTrainControl train,
            int requested,
            bool forward,
            NativePhysicalWorldSnapshot state,
            SourceTenureProof worldProof,
            Func<int, bool, NativePhysicalManualSafetyDecision> evaluateSafety,
            NativePhysicalMovementRead read,
            long attemptGeneration)
        {
            // Retained re-evaluation needs both a live intent and a retained plan; without them
            // the result is a stop that carries no plans or worlds.
            if (read == NativePhysicalMovementRead.RetainedCommand
                && (train.IntentId == Guid.Empty || train.RetainedRequestPlan is null))
            {
                return PathEvaluation(
                    MovementStop(
                        evaluateSafety(requested, false),
                        "native_physical_movement_authority_required"),
                    worldProof) with
                {
                    MovementAuthorityRefusal = "native_physical_movement_authority_required"
                };
            }
            // The motion model is ensured before binding, and the bound context is stored on the
            // train so later calls see the same motion.
            EnsureMotionModel(train, state);
            // Retained reads reuse the stored plan unchanged, while live requests are planned
            // fresh from the requested step and direction.
            var requestPlan = read == NativePhysicalMovementRead.RetainedCommand
                ? train.RetainedRequestPlan!
                : NativeManualSpeedPlanner.Plan(train.Definition, requested, forward, controlSpeeds);
            train.MotionContext = BindTrainMotion(train, state, train.Position, forward);
            var phase = read == NativePhysicalMovementRead.RetainedCommand
                ? NativeTrainMovementEvaluationPhase.Reevaluation
                : NativeTrainMovementEvaluationPhase.LiveRequest;
            var cause = read == NativePhysicalMovementRead.RetainedCommand
                ? RetainedCause(train, state)
                : null;
            var at = PhysicalOperatingTime(OwnerNow());
            // For the request, the same plan is passed as both the request plan and the evaluated
            // plan.
            var requestWorlds = CaptureMovementWorlds(
                train,
                state,
                requestPlan,
                requestPlan,
                phase,
                cause,
                attemptGeneration,
                at);
            CaptureRestrictedMovementRules(train, requestWorlds, at, false);
            // One budget is shared by every rule evaluation in this call, including every
            // iteration of the candidate loop.
            var budget = new NativeRuleEvaluationBudget(1000000);
            var request = FoldMovement(requestWorlds, at, budget);
            var requestSpeed = trainSpeedLimitRules.EvaluateWorlds(requestWorlds, at, budget);
            var trainOccupancy = state.Trains.GetValueOrDefault(train.Definition.TrainId)?.Placement;
            var occupiedBlockIds = trainOccupancy?.OccupiedBlockIds ?? ImmutableArray<Guid>.Empty;
            var currentBlockId = trainOccupancy?.CurrentBlockId;
            var formationGeneration = NativePhysicalOperatingEquipment.FormationRevision(
                input.Definition,
                state);
            // "is not false" catches both rejected (true) and unresolved (null) decisions, so
            // either one stops the train before any candidate is tried.
            if (request.Rejected is not false || requestSpeed.Matched is null)
            {
                return new NativePhysicalControlEvaluation(
                    MovementStop(evaluateSafety(requested, false), request.Reason ?? requestSpeed.Reason),
                    requestPlan,
                    null,
                    request,
                    null,
                    requestWorlds,
                    ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)>.Empty,
                    worldProof,
                    currentBlockId,
                    occupiedBlockIds,
                    formationGeneration,
                    attemptGeneration)
                { RequestSpeedLimit = requestSpeed };
            }
            var safety = evaluateSafety(requested, false);
            var turnoutSpeed = safety.TurnoutSpeed;
            var turnoutAdmission = safety.TurnoutAdmission;
            var physicalTurnoutSpeedScopes = turnoutAdmission?.Scopes
                ?? ImmutableArray<NativePhysicalTurnoutSpeedScope>.Empty;
            var civilSpeed = safety.CivilSpeed;
            var physicalCivilSpeedScopes = safety.CivilScopes;
            var physicalCivilEvents = CaptureCivilEvents(train, state);
            var candidatePlan = null as NativeManualSpeedPlan;
            var candidateWorlds = ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)>.Empty;
            var candidate = null as NativeTrainMovementDecision;
            var candidateSpeed = null as NativeTrainSpeedLimitDecision;
            // Starts from the lower of the safety step and the speed-limit step. For example, a
            // safety step of 20 and a limit step of 14 give 14; a null limit step leaves 20.
            var candidateStep = Math.Min(safety.AllowedStep, requestSpeed.MaximumStep ?? safety.AllowedStep);
            // A reason is recorded only when safety has already lowered the step below the
            // request.
            var rejection = safety.AllowedStep < requested ? safety.Reason : null;
            // Any zero-mph ceiling sets the step to 0, so the loop is skipped and the check after
            // it converts the result into a stop.
            if (requestSpeed.MaximumSpeedMph == 0 ||
                civilSpeed?.MaximumSpeedMph == 0 ||
                turnoutSpeed?.MaximumSpeedMph == 0)
                candidateStep = 0;
            // Steps 0 and 1 never enter the loop. Each iteration re-plans at the candidate step in
            // the direction safety allows.
            while (candidateStep > 1)
            {
                candidatePlan = NativeManualSpeedPlanner.Plan(train.Definition, candidateStep, safety.AllowedForward, controlSpeeds);
                candidateWorlds = CaptureMovementWorlds(
                    train,
                    state,
                    requestPlan,
                    candidatePlan,
                    phase,
                    cause,
                    attemptGeneration,
                    at);
                CaptureRestrictedMovementRules(train, candidateWorlds, at, true);
                var candidateSafety = evaluateSafety(candidateStep, true);
                // Turnout limits are intersected across iterations rather than replaced, so a
                // limit seen at a higher step still constrains lower ones. Scopes from every step
                // tried are appended to the list.
                turnoutSpeed = turnoutSpeed is null
                    ? candidateSafety.TurnoutSpeed
                    : candidateSafety.TurnoutSpeed is null
                        ? turnoutSpeed
                        : NativeTurnoutSpeedDecision.Intersect(turnoutSpeed, candidateSafety.TurnoutSpeed);
                physicalTurnoutSpeedScopes = physicalTurnoutSpeedScopes.AddRange(
                    candidateSafety.TurnoutAdmission?.Scopes
                        ?? ImmutableArray<NativePhysicalTurnoutSpeedScope>.Empty);
                var turnoutRefusal = turnoutSpeed?.CandidateRefusal(
                    candidateStep,
                    candidateWorlds.IsDefaultOrEmpty
                        ? null
                        : candidateWorlds[0].Facts.ProjectedSpeedMph);
                // An exceeded turnout speed only lowers the step; any other turnout refusal ends
                // the search with a stop.
                if (turnoutRefusal == "turnout_speed_rule_speed_exceeded")
                {
                    candidateStep--;
                    continue;
                }
                if (turnoutRefusal is not null)
                {
                    safety = MovementStop(safety, turnoutRefusal);
                    break;
                }
                // Civil limits follow the same pattern as turnout limits: intersected across
                // iterations, with exceeded speed lowering the step and any other refusal stopping
                // the train.
                civilSpeed = civilSpeed is null
                    ? candidateSafety.CivilSpeed
                    : candidateSafety.CivilSpeed is null
                        ? civilSpeed
                        : NativeCivilSpeedDecision.Intersect(civilSpeed, candidateSafety.CivilSpeed);
                physicalCivilSpeedScopes = physicalCivilSpeedScopes.AddRange(candidateSafety.CivilScopes);
                var civilRefusal = civilSpeed?.CandidateRefusal(
                    candidateStep,
                    candidateWorlds.IsDefaultOrEmpty
                        ? null
                        : candidateWorlds[0].Facts.ProjectedSpeedMph);
                if (civilRefusal == "civil_speed_rule_speed_exceeded")
                {
                    candidateStep--;
                    continue;
                }
                if (civilRefusal is not null)
                {
                    safety = MovementStop(safety, civilRefusal);
                    break;
                }
                // When safety cannot hold this step, the first such reason is kept and control
                // falls through to the decrement at the end of the loop.
                if (candidateSafety.AllowedStep < candidateStep)
                {
                    rejection ??= candidateSafety.Reason;
                }
                else
                {
                    // A step without a projected stopping distance cannot be checked against
                    // restricted encounters, so it stops the train rather than stepping down.
                    if (candidateSafety.ProjectedStoppingMm is not { } candidateProjected)
                    {
                        safety = MovementStop(safety, "native_physical_manual_braking_unresolved");
                        break;
                    }
                    // Only encounters whose trigger is TrainSpeedChanged are checked against the
                    // projected stopping distance.
                    var restrictedEvaluations = CaptureRestricted(train, safety.AllowedForward, state)
                        .Where(row => restrictedEncounters[row.EncounterId].State.TriggerType
                            == "TrainSpeedChanged")
                        .ToArray()
                        .Select(row => row.Check(candidateProjected))
                        .ToArray();
                    if (restrictedEvaluations.Any(row => row.Permitted is false))
                    {
                        safety = MovementStop(
                            safety,
                            restrictedEvaluations.First(row => row.Permitted is false).Reason);
                        break;
                    }
                    var projectedRestricted = candidateWorlds.IsDefaultOrEmpty
                        ? (decimal?)null
                        : candidateWorlds[0].Facts.ProjectedSpeedMph;
                    // If any restricted row caps the step or the speed below this candidate, the
                    // step is lowered. For example, a row with MaximumStep 8 sends candidate 10
                    // down to 9. A missing projected speed counts as exceeding any speed cap.
                    if (!restrictedEvaluations.Any(row => (
                        row.MaximumStep is { } maximumStep
                        && candidateStep > maximumStep)
                        || (
                            row.MaximumSpeedMph is { } maximumSpeed
                            && (projectedRestricted is null || projectedRestricted > maximumSpeed))))
                    {
                        // The candidate's safety is adopted, but RequestedStep keeps the original
                        // request so the result still reports what was asked.
                        safety = candidateSafety with
                        {
                            RequestedStep = requested,
                            Reason = candidateSafety.Reason ?? rejection,
                            Restricted = CaptureRestricted(train, candidateSafety.AllowedForward, state)
                        };
                        candidateSpeed = trainSpeedLimitRules.EvaluateWorlds(
                            candidateWorlds,
                            at,
                            budget);
                        // The candidate limit is intersected with the request limit, so both must
                        // match.
                        var candidateSpeedDecision = NativeTrainSpeedLimitDecision.Intersect(
                            requestSpeed,
                            candidateSpeed);
                        if (candidateSpeedDecision.Matched is null || !candidatePlan.CanDispatch)
                        {
                            safety = MovementStop(
                                safety,
                                candidateSpeedDecision.Reason ?? candidatePlan.Reason);
                            break;
                        }
                        var candidateRefusal = candidateSpeedDecision.CandidateRefusal(
                            candidateStep,
                            candidateWorlds.IsDefaultOrEmpty
                                ? null
                                : candidateWorlds[0].Facts.ProjectedSpeedMph);
                        // A missing projection stops the train; any other non-null refusal falls
                        // through and tries the next lower step.
                        if (candidateRefusal == "train_speed_limit_rule_projection_required")
                        {
                            safety = MovementStop(safety, candidateRefusal);
                            break;
                        }
                        if (candidateRefusal is null)
                        {
                            // Every check has passed, so movement rules are folded for the
                            // candidate worlds; a rejected or unresolved decision stops the train.
                            candidate = FoldMovement(candidateWorlds, at, budget);
                            if (candidate.Rejected is not false)
                            {
                                safety = MovementStop(safety, candidate.Reason);
                                break;
                            }
                            // safety.AllowedStep here comes from candidateSafety and is at least
                            // the candidate step. When a limit pushed the step lower, the reason
                            // names the speed limit.
                            safety = safety with
                            {
                                AllowedStep = candidateStep,
                                Reason = candidateStep < safety.AllowedStep
                                    ? "train_speed_limit_rule_applied"
                                    : safety.Reason
                            };
                            break;
                        }
                    }
                }
                candidateStep--;
            }
            // Stops that were applied inside the loop already have AllowedStep 0 and are left
            // alone. Only an exhausted search, or a zero ceiling that skipped the loop, reaches
            // this branch with movement still allowed.
            if (candidateStep <= 1 && safety.AllowedStep >= 2)
                safety = MovementStop(safety, "train_speed_limit_rule_stopped");
            // The turnout admission keeps its original fields and only swaps in the scopes
            // gathered from every step tried; when the first safety check had none, it stays null.
            var evaluationValue = new NativePhysicalControlEvaluation(
                safety,
                requestPlan,
                candidatePlan,
                request,
                candidate,
                requestWorlds,
                candidateWorlds,
                worldProof,
                currentBlockId,
                occupiedBlockIds,
                formationGeneration,
                attemptGeneration)
            {
                RequestSpeedLimit = requestSpeed,
                CandidateSpeedLimit = candidateSpeed,
                CivilSpeed = civilSpeed,
                CivilAdmission = physicalCivilEvents with { Scopes = physicalCivilSpeedScopes },
                TurnoutSpeed = turnoutSpeed,
                TurnoutAdmission = turnoutAdmission is null
                    ? null
                    : turnoutAdmission with { Scopes = physicalTurnoutSpeedScopes }
            };
            return evaluationValue;
        }

        /// <summary>
        /// Builds an evaluation with no plans, worlds, block data or generations; BindDriveIntent
        /// ignores it because RequestPlan is null.
        /// </summary>
        private static NativePhysicalControlEvaluation PathEvaluation(
            NativePhysicalManualSafetyDecision safety,
            SourceTenureProof worldProof)
        {
            return new NativePhysicalControlEvaluation(
                safety,
                null,
                null,
                null,
                null,
                ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)>.Empty,
                ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)>.Empty,
                worldProof,
                null,
                default,
                default,
                0);
        }

        /// <summary>
        /// Keeps every other safety field and forces step 0 with RequiresStop. A null reason falls
        /// back to the movement rules' generic rejection reason.
        /// </summary>
        private static NativePhysicalManualSafetyDecision MovementStop(
            NativePhysicalManualSafetyDecision safety,
            string? reason)
        {
            return safety with
            {
                AllowedStep = 0,
                Reason = reason ?? NativeTrainMovementRules.Hook.Reason("rejected"),
                RequiresStop = true
            };
        }

        /// <summary>
        /// The snapshot's consist wins over the defined one. A train without an intent gets a new
        /// Guid on every call, so its request worlds and candidate worlds carry different intent
        /// ids. The applied speed is passed only when it is known, and motion is bound in the
        /// evaluated plan's direction.
        /// </summary>
        private ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> CaptureMovementWorlds(
            PhysicalTrainControl train,
            NativePhysicalWorldSnapshot state,
            NativeManualSpeedPlan requestPlan,
            NativeManualSpeedPlan evaluatedPlan,
            NativeTrainMovementEvaluationPhase phase,
            string? reevaluationCause,
            long attemptGeneration,
            DateTimeOffset at)
        {
            var consist = state.Trains.GetValueOrDefault(train.Definition.TrainId)?.ConsistId
                ?? train.Definition.ConsistId;
            var formationGeneration = NativePhysicalOperatingEquipment.FormationRevision(input.Definition, state);
            var actor = train.ActorOrigin;
            var sourceTenure = train.SourceTenure;
            var catalog = trainMovementRules.Provenance.SelectedCatalogDigest;
            return NativeTrainMovementFactsBuilder.Worlds(
                phase,
                state,
                input.Definition,
                input.OrganizationId,
                new PhysicalTrainFacts(train.Definition.TrainId, consist, formationGeneration),
                evaluatedPlan,
                attemptGeneration,
                controlProfileGeneration,
                train.IntentId == Guid.Empty ? Guid.NewGuid() : train.IntentId,
                Scope.RuntimeId,
                SessionId,
                train.Actor,
                actor,
                sourceTenure,
                catalog,
                routeOperatingRules.RequestBuilder,
                DateOnly.FromDateTime(at.UtcDateTime),
                train.SpeedKnown ? train.Applied : null,
                reevaluationCause,
                requestPlan,
                BindTrainMotion(train, state, train.Position, evaluatedPlan.RequestedForward));
        }

        /// <summary>
        /// Rejected outranks unresolved, which outranks matched, and within each kind the first
        /// world wins. For example, decisions of matched, unresolved and matched return the
        /// unresolved one. With no worlds at all, a non-rejected empty decision is returned.
        /// </summary>
        private NativeTrainMovementDecision FoldMovement(
            ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> worlds,
            DateTimeOffset at,
            NativeRuleEvaluationBudget budget)
        {
            NativeTrainMovementDecision? matched = null;
            NativeTrainMovementDecision? rejected = null;
            NativeTrainMovementDecision? unresolved = null;
            foreach (var world in worlds)
            {
                var decision = trainMovementRules.Evaluate(
                    world.Facts,
                    at,
                    world.Scope,
                    budget);
                if (decision.Rejected is true) rejected ??= decision;
                else if (decision.Rejected is null) unresolved ??= decision;
                else matched ??= decision;
            }
            return rejected ?? unresolved ?? matched ?? new NativeTrainMovementDecision(false, null, trainMovementRules.Provenance, null, at, [], [], null, 0);
        }

        /// <summary>
        /// Reports the first difference found between stored and current state, checked in a fixed
        /// order: current block, occupied blocks, formation length and source, then motion
        /// calibration. When nothing differs, the cause is "operating-time". The block checks are
        /// skipped when the snapshot has no placement for the train.
        /// </summary>
        private string? RetainedCause(PhysicalTrainControl train, NativePhysicalWorldSnapshot state)
        {
            var trainPlacement = state.Trains.GetValueOrDefault(train.Definition.TrainId)?.Placement;
            if (trainPlacement is not null
                && train.RetainedCurrentBlockId is { } retainedBlockId
                && retainedBlockId != trainPlacement.CurrentBlockId)
                return "current-block-changed";
            if (trainPlacement is not null
                && train.RetainedOccupiedBlockIds is { } retainedBlocks
                && !retainedBlocks.SequenceEqual(trainPlacement.OccupiedBlockIds))
                return "occupied-block-changed";
            var capturedLength = NativePhysicalOperatingEquipment.CaptureLength(
                input.Definition,
                state,
                train.Definition.TrainId);
            if (capturedLength.LengthMm != train.RetainedLengthMm
                || capturedLength.Source != train.RetainedLengthSource)
                return "formation-changed";
            if (train.RetainedMotionGeneration != train.MotionContextGeneration)
                return "dynamic-calibration-changed";
            return "operating-time";
        }

        /// <summary>
        /// Stores the evaluation's plans, decisions and block, formation and length data on the
        /// train; RetainedCause compares these values later. Evaluations without a request plan
        /// leave the stored state untouched.
        /// </summary>
        private void BindDriveIntent(PhysicalTrainControl train, NativePhysicalControlEvaluation evaluation)
        {
            if (evaluation.RequestPlan is null) return;
            train.RetainedRequestPlan = evaluation.RequestPlan;
            train.RetainedCandidatePlan = evaluation.CandidatePlan;
            train.LatestRequestMovement = evaluation.RequestMovement;
            train.LatestCandidateMovement = evaluation.CandidateMovement;
            train.RetainedCurrentBlockId = evaluation.CurrentBlockId;
            // A default occupied-block array is stored as null, so RetainedCause skips the
            // occupied-block comparison.
            train.RetainedOccupiedBlockIds = evaluation.OccupiedBlockIds.IsDefault
                ? null
                : evaluation.OccupiedBlockIds;
            train.RetainedFormationGeneration = evaluation.FormationGeneration;
            // Length facts come from the first request world only.
            var facts = evaluation.RequestWorlds.IsDefaultOrEmpty ? null : evaluation.RequestWorlds[0].Facts;
            train.RetainedLengthMm = facts?.LengthMm;
            train.RetainedLengthSource = facts?.LengthSource;
            train.RetainedMotionGeneration = train.MotionContextGeneration;
        }

        /// <summary>
        /// Both proofs are retired before being replaced with fresh ones. With IntentId set to
        /// Guid.Empty and the retained plan cleared, any later retained re-evaluation is refused
        /// for lack of movement authority.
        /// </summary>
        private void RetireMovementIntent(PhysicalTrainControl train)
        {
            train.IntentProof.Retire();
            train.CommandProof.Retire();
            train.IntentProof = new SourceTenureProof();
            train.CommandProof = new SourceTenureProof();
            train.IntentId = Guid.Empty;
            train.RetainedDriveRequest = null;
            train.RetainedScheduleRun = null;
            train.RetainedCommandProtection = null;
            train.RetainedOrigin = null;
            train.RetainedRequestPlan = null;
            train.RetainedCandidatePlan = null;
            train.ActorOrigin = null;
            train.SourceTenure = null;
            train.RetainedCurrentBlockId = null;
            train.RetainedOccupiedBlockIds = null;
            train.RetainedLengthMm = null;
            train.RetainedLengthSource = null;
            train.LiveAdmission = null;
            train.RetainedMotionGeneration = 0;
        }

        /// <summary>
        /// Observed motion takes precedence: while the position reading is not stationary, the
        /// estimated direction is returned. Only a stationary train falls back to the commanded
        /// direction.
        /// </summary>
        internal static bool TravelForward(
            int appliedStep,
            NativePhysicalPositionEstimate position,
            bool commandedForward)
        {
            if (NativeObservedMotion.Read(0, position) != NativeObservedMotion.Reading.Stationary)
                return position.EstimatedForward;
            return commandedForward;
        }

        /// <summary>
        /// An explicit evaluated direction overrides the one derived from observed motion. The
        /// motion model is ensured before the context is rebound from the train's current position.
        /// </summary>
        private void RefreshTrainMotion(
            PhysicalTrainControl train,
            NativePhysicalWorldSnapshot state,
            bool? evaluatedForward = null)
        {
            EnsureMotionModel(train, state);
            var forward = evaluatedForward
                ?? TravelForward(train.Applied, train.Position, train.Forward);
            train.MotionContext = BindTrainMotion(train, state, train.Position, forward);
        }
    }
}
