/*
 * Runs one control observation pass per block-occupancy tick and provides the helpers that pass
 * uses. The pass first handles stops by another device, automation reconciliation and the route
 * sweep, taking the gate only between awaits. It then loops: it captures the control fields under
 * the gate, probes hardware outside it, and rechecks that nothing changed, restarting if anything
 * did. Still under the gate, it ticks the signal engine, correlates detectors, advances each
 * train's position estimate and judges retained movement. This queues safety stops and speed-limit
 * reductions. After it leaves the gate, signal outputs are published, and then either a global
 * hold is applied or the queued reductions and stops are carried out.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NCrontab;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns true only when the train's newly crossed blocks all belong to the cut's declared
    /// blocks and each of those blocks is known occupied with no other occupant and no route row
    /// refusing this train. Crossed blocks are those that are declared and not in occupiedBlockIds.
    /// Example: if crossings reach declared blocks A and B and the cut declares A, B and C, with
    /// both occupied and unclaimed, the result is true; if the cut declares only A, it is false.
    /// </summary>
    private bool CouplingDetectorException(
        PhysicalTrainControl train,
        NativePhysicalWorldSnapshot state,
        NativePhysicalFreightMovementInput freight,
        Guid couplingCut,
        IReadOnlyCollection<Guid>? occupiedBlockIds)
    {
        var cut = freight.Cuts.FirstOrDefault(row => row.TrainId == couplingCut);
        if (cut is null) return false;
        var cutBlocks = CutDeclaredBlocks(cut);
        // A null occupiedBlockIds excludes nothing, because the null-conditional Contains yields
        // null, which is not equal to true.
        var blocks = train.Position.Crossings
            .Where(row =>
                input.Definition.Blocks.Any(block => block.BlockId == row.NodeId) &&
                occupiedBlockIds?.Contains(row.NodeId) != true)
            .Select(row => row.NodeId)
            .Distinct()
            .ToArray();
        // With no candidate blocks the exception is refused, since All over an empty array would
        // otherwise grant it.
        if (blocks.Length == 0 || !blocks.All(cutBlocks.Contains)) return false;
        var route = PhysicalRouteBlocks(train.Definition.TrainId, state);
        foreach (var block in blocks)
        {
            // Any one failure rejects the exception: the block is missing from the snapshot, its
            // occupancy is unknown or clear, another train occupies it, or a route row on it does
            // not permit this train.
            if (!state.Blocks.TryGetValue(block, out var occupancy)
                || !occupancy.Known || !occupancy.Occupied
                || OtherOccupant(state, block, train.Definition.TrainId)
                || route.Any(row =>
                    row.BlockId == block && !row.PermitsTrain(train.Definition.TrainId)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The outputs start as the current position and anchor source, so a false return leaves the
    /// caller with unchanged values. Geometry turns the incoming edge, block and measured body
    /// length into a rear edge and offset, and the estimator re-anchors from that rear point.
    /// </summary>
    private bool TryDeriveFrontFromRear(
        PhysicalTrainControl train,
        RuntimeGraphEdge incoming,
        Guid block,
        NativePhysicalWorldSnapshot state,
        DateTimeOffset now,
        out NativePhysicalPositionEstimate front,
        out string source)
    {
        front = train.Position;
        source = train.AnchorSource;
        var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(
            input.Definition, state, train.Definition.TrainId);
        // Without a measured train length or a position estimator there is nothing to derive the
        // front from.
        if (length is not { } body || controlEstimator is null) return false;
        var derived = new NativePhysicalFreightGeometry(input.Definition).FrontFromRear(
            incoming, block, body, ControlPointPositions());
        if (derived is null) return false;
        var estimate = train.Position;
        try
        {
            // The direction flag is true when the first rear span runs toward a lower offset. The
            // with-expression copies the previous estimate's speed step and direction onto the
            // anchored result, so re-anchoring moves only the position.
            front = controlEstimator.Anchor(
                    estimate.TrainId, estimate.LocomotiveId, derived.RearEdgeId,
                    derived.RearOffsetMm, derived.Spans[0].ToMm < derived.Spans[0].FromMm,
                    now) with
            {
                EstimatedSpeedStep = estimate.EstimatedSpeedStep,
                EstimatedForward = estimate.EstimatedForward,
            };
            source = "detector-derived-estimate";
            return true;
        }
        catch (InvalidDataException)
        {
            // A report the estimator cannot anchor on is refused.
            return false;
        }
    }

    /// <summary>
    /// Collects the declared blocks a cut touches: its current block plus the source and target
    /// nodes of each footprint edge, keeping only IDs that are declared blocks. Footprint edges not
    /// found in the definition are skipped. Example: current block X is declared, and footprint
    /// edge E runs from declared A to undeclared B; the result is {X, A}.
    /// </summary>
    private HashSet<Guid> CutDeclaredBlocks(NativeEnginelessTrain cut)
    {
        var declared = input.Definition.Blocks.Select(row => row.BlockId).ToHashSet();
        HashSet<Guid> mapped = [];
        if (declared.Contains(cut.CurrentBlockId)) mapped.Add(cut.CurrentBlockId);
        foreach (var span in cut.Footprint)
        {
            var edge = input.Definition.Edges.FirstOrDefault(row => row.Id == span.EdgeId);
            if (edge is null) continue;
            if (declared.Contains(edge.SourceNodeId)) mapped.Add(edge.SourceNodeId);
            if (declared.Contains(edge.TargetNodeId)) mapped.Add(edge.TargetNodeId);
        }
        return mapped;
    }

    /// <summary>
    /// Every await here happens outside the gate, because C# forbids awaiting inside a lock
    /// statement. State read before an await is therefore either rechecked afterwards or applied
    /// under a fresh lock.
    /// </summary>
    private async Task ObserveControlAsync(BlockOccupancyTick tick, DateTimeOffset now)
    {
        var timing = PassTimingSeam;
        // Stamps are allocated only when a timing seam is set; otherwise a null array is passed to
        // every PassStamp call.
        var stamps = timing is null ? null : new long[NativePhysicalPassTiming.StampCount];
        PassStamp(stamps, 0);
        List<PhysicalTrainControl> stops = [];
        SignalEvaluationTick? observedSignals = null;
        InterlockingRouteRuntime? observedRoutes;
        // Stops by another device, automation reconciliation, momentary release and output
        // draining all run before the gate is taken for the first time.
        await ObserveStopByAnotherDeviceAsync().ConfigureAwait(false);
        await AwaitAnotherDeviceStopCheckSeamAsync(observationStop.Token)
            .ConfigureAwait(false);
        await ReconcilePhysicalAutomationActionsAsync(tick).ConfigureAwait(false);
        DrainPhysicalAutomationActions();
        await ReleaseAbandonedMomentariesAsync(tick).ConfigureAwait(false);
        DrainPhysicalControlOutputs();
        List<RetainedSpeedLimitReduction> reductions = [];
        string? globalHold = null;
        lock (gate)
        {
            // The routes are captured here so the sweep below can decide whether to run after the
            // lock is released.
            observedRoutes = dispatchRoutes;
            // When there is no signal engine, the pass ends here, with no timing report, no signal
            // publication and no stops.
            if (controlSignals is null)
            {
                // Without a signal engine only coupling pairs, occupancy and speed
                // warnings are maintained.
                world.MaintainCouplingPairs(now);
                ObserveCivilOccupancy(tick, now);
                ObserveSpeedWarnings(now, tick);
                return;
            }

            ObservePhysicalDispatcherDuty();
            // The turnout prover advances after the dispatcher duty and before the
            // route sweep.
            world.ManualTurnouts.Advance(Scope.RuntimeId);
        }
        PassStamp(stamps, 1);
        if (observedRoutes is not null)
        {
            // The sweep is awaited outside the gate, and its result is applied under a new lock.
            var sweepReason = await SweepPhysicalRoutesObservedAsync(
                    observationStop.Token)
                .ConfigureAwait(false);
            lock (gate)
            {
                // A null sweep reason leaves the previous dispatch reason in place rather than
                // clearing it.
                if (sweepReason is not null) dispatchReason = sweepReason;
                SyncDispatchRequests();
                // A capture the pass could not trust is not reality, so nothing may
                // activate against it; the next pass activates against truth.
                if (sweepReason is null) ActivateReadyPhysicalRoutes();
            }
            // Passed clearances are released only on passes where dispatch routes were present.
            await ReleasePassedClearancesAsync(tick).ConfigureAwait(false);
        }
        PassStamp(stamps, 2);

        // Each iteration captures the control fields, probes, and then verifies the capture; only
        // a verified capture reaches the break at the end.
        while (true)
        {
            observationStop.Token.ThrowIfCancellationRequested();
            bool capturedActive;
            bool capturedEnding;
            string? capturedHold;
            SimulationExecutionScope? capturedScope;
            SignalEvaluationEngine? capturedEngine;
            Func<string?>? capturedAuthorization;
            string? authorizationHold;
            bool probeHardware;
            IReadOnlySet<Guid> observationFamilies;
            lock (gate)
            {
                if (released) return;
                if (controlSignals is null)
                {
                    ObserveCivilOccupancy(tick, now);
                    ObserveSpeedWarnings(now, tick);
                    return;
                }
                capturedActive = controlActive;
                capturedEnding = controlEnding;
                capturedHold = controlHold;
                capturedScope = controlScope;
                capturedEngine = controlSignals;
                capturedAuthorization = controlAuthorization;
                // The authorization callback is consulted only while control is active, not ending
                // and not held, and hardware is probed only if it also returns null.
                authorizationHold = capturedActive && !capturedEnding && capturedHold is null
                    ? capturedAuthorization?.Invoke()
                    : null;
                probeHardware = capturedActive && !capturedEnding
                    && capturedHold is null && authorizationHold is null;
                // Only trains not stopped by a unit contest and not known to be standing
                // contribute their buses to the hardware probe.
                observationFamilies = controls.Values
                    .Where(train => !ContestOwnedUnitsStoppedLocked(train)
                        && ObservationNotKnownStanding(
                            train.Applied, train.MotionUncertain, train.Position))
                    .SelectMany(train => NativeTrainBuses.Of(train.Definition))
                    .ToHashSet();
            }
            var observationHold = null as string;
            var observationHoldOnlyPower = false;
            if (probeHardware)
            {
                // The hardware probe runs outside the gate. It reports a refusal text and whether
                // that refusal concerns only power.
                observationHold = hardware.CaptureManualControlRefusal(
                    lease, out observationHoldOnlyPower, observationFamilies);
                if (observationHold is not null)
                {
                    bool railHeld;
                    lock (gate)
                    {
                        railHeld = ObservationRailHoldLocked(
                            observationHold, observationHoldOnlyPower) is not null;
                    }
                    // A refusal that maps to a rail hold triggers another check for a stop made by
                    // another device before the pass continues.
                    if (railHeld)
                    {
                        await ObserveStopByAnotherDeviceAsync().ConfigureAwait(false);
                    }
                }
            }
            await AwaitControlObservationProbeSeamAsync(
                    new NativePhysicalControlObservationCapture(
                        tick.TickSequence, probeHardware, authorizationHold is not null),
                    observationStop.Token)
                .ConfigureAwait(false);
            lock (gate)
            {
                // If the runtime was released or the signal engine removed during the awaits, the
                // pass ends without publishing anything.
                if (released || controlSignals is null) return;
                var stateReused = ObserveControlProbeCurrent(
                    capturedActive, capturedEnding, capturedHold,
                    capturedScope, capturedEngine, capturedAuthorization);
                if (!stateReused)
                {
                    // The probe cannot be held across its awaits, so a state change
                    // while it ran restarts the pass.
                    continue;
                }
                var observedAuthorization = controlAuthorization?.Invoke();
                // An authorization hold that has cleared since the capture restarts the loop, so
                // the hardware probe skipped because of it is taken on the retry.
                if (authorizationHold is not null && observedAuthorization is null)
                    continue;
                // An authorization refusal takes precedence over the hardware hold. The result
                // becomes a global hold only while control is active, not ending and not otherwise
                // held.
                var observedHardwareHold = observedAuthorization
                    ?? ObservationRailHoldLocked(
                        observationHold, observationHoldOnlyPower);
                globalHold = controlActive && !controlEnding && controlHold is null
                    ? observedHardwareHold
                    : null;
                // The signal tick is a single step with the fixed clock period, and it stays valid
                // only while the runtime is not released.
                var observationAttempt = new SimulationTickContext(
                    tick.TickSequence, tick.TickSequence, 1, FixedStepClock.Period,
                    TimeSpan.Zero, Stopwatch.GetTimestamp(), now, controlScope,
                    observationStop.Token, () => !released);
                // The evidence carries the global hold, or the control hold when there is no
                // global hold, so signals reflect whichever hold applies.
                observedSignals = controlSignals.TickCurrentFeedback(
                    observationAttempt, dispatchRoutes,
                    snapshot => new SignalPhaseEvidence(
                        Scope.RuntimeId,
                        controlScope!,
                        tick.TickSequence,
                        [],
                        [],
                        [],
                        controlProtection.HeldSignalIds,
                        globalHold ?? controlHold,
                        world.CapturePhysicalAutomation(tick.TickSequence),
                        null,
                        snapshot,
                        null,
                        null));
                // The limits are refreshed before the estimator loop because signal passages
                // captured below read controlSignalLimits.
                controlSignalLimits = CaptureControlSignals(now);
                // Aspects are recorded only when the signal inputs changed.
                if (controlSignals.CaptureAspectInputs().Revision != recordedAspectRevision)
                    RecordPhysicalSignalAspects();
                PassStamp(stamps, 3);
                // The whole estimator pass reads one wall clock and one monotonic stamp.
                var passMonotonic = Stopwatch.GetTimestamp();
                // A UTC offset is reused as is; any other offset is converted, so every
                // correlation in the pass compares UTC times.
                var passUtc = now.Offset == TimeSpan.Zero ? now : now.ToUniversalTime();
                // Accepted detector passes are shared by both schedule correlations and by
                // ObserveSchedules within this pass.
                Dictionary<(Guid Train, Guid Locomotive, Guid Block, long Crossing), AcceptedDetectorEntry> acceptedPasses = [];
                ForgetEndedForeignReportsLocked(tick);
                List<DetectorEntry> entries = DetectorEntries(tick, now);
                // Schedule detectors are correlated here before positions advance, and again
                // further down when control is active and unheld.
                CorrelateScheduleDetectors(entries, tick, now, passMonotonic, passUtc, acceptedPasses);
                ObserveSensorCalibrationLocked(tick);
                PassStamp(stamps, 4);
                var positions = ControlPointPositions();
                var worldSnapshot = this.world.Capture(tick);
                foreach (var train in controls.Values)
                {
                    StartMotionClockLocked(train, now);
                    var elapsed = now - train.Position.EstimatedAtUtc;
                    // Beyond the estimator's maximum advance, the position is carried across the
                    // gap rather than integrated. If the gap withholds a fresh estimate, the gap
                    // reason becomes the global hold.
                    if (elapsed > NativePhysicalPositionEstimator.MaximumAdvance)
                    {
                        // Past the integration window the estimate is carried across
                        // the gap without advancing.
                        var withheldFresh = ObservationGapHolds(train.Applied, train.Position);
                        train.Position = NativePhysicalPositionEstimator.CarryAcrossGap(
                            train.Position, now, train.Forward, withheldFresh);
                        if (withheldFresh)
                            globalHold = "native_physical_observation_gap";
                    }
                    else
                    {
                        RefreshTrainMotion(train, this.world.Capture(tick));
                        var advancedFrom = train.Position;
                        // The detector wait uses worldSnapshot, taken once before the loop, while
                        // the motion refresh just above captures the world again.
                        train.Position = controlEstimator.Advance(
                            advancedFrom, train.Applied, train.Forward, elapsed, positions,
                            train.MotionContext, train.Definition, AwaitDetector(train, worldSnapshot),
                            UnmeasuredLegLocked(train));
                        TrackStallTime(train, elapsed);
                        AccumulateReach(train, advancedFrom, elapsed);
                        // The pre-advance position is passed so that only the crossings added by
                        // this advance are treated as signal passages.
                        CaptureSignalPassages(train, advancedFrom, train.Position, positions, tick);
                    }
                }
                ObserveCouplingPairsLocked(now, tick);
                ObserveBrakingCaptureLocked(tick);
                PassStamp(stamps, 5);
                // Civil occupancy and speed warnings are still maintained while held or inactive;
                // when control is active and unheld, they run inside the block below instead.
                if (globalHold is not null || !controlActive || controlEnding || controlHold is not null)
                {
                    ObserveCivilOccupancy(tick, now);
                    ObserveSpeedWarnings(now, tick);
                }
                // The control revision advances on every verified pass without a global hold, even
                // when control is inactive.
                if (globalHold is null)
                {
                    if (controlActive && !controlEnding && controlHold is null)
                    {
                        CorrelateScheduleDetectors(entries, tick, now, passMonotonic, passUtc, acceptedPasses);
                        CorrelateControlDetectors(entries, tick, now, passMonotonic, passUtc, acceptedPasses);
                        RefreshTurnoutFoulingLocked(tick);
                        ProveDarkTerritory(this.world.Capture(tick));
                        ObserveSpeedWarnings(now, tick);
                        ObserveCivilOccupancy(tick, now);
                        ObserveMarkerActivationsLocked(tick, now);
                        ObserveActionMarkersLocked(tick);
                        PassStamp(stamps, 6);
                        ObserveSchedules(now, tick, stops, acceptedPasses);
                        ObservePhysicalJobs(now, tick);
                        PassStamp(stamps, 7);
                        foreach (var train in controls.Values)
                        {
                            PhysicalDutyHoldReason(train.Definition.TrainId);
                            CaptureRestricted(train, train.Forward, this.world.Capture(tick));
                            CaptureCivilEvents(train, this.world.Capture(tick));
                            CaptureTurnoutSpeed(
                                train,
                                this.world.Capture(tick),
                                train.Forward,
                                null,
                                NativeTurnoutSpeedProjectionPhase.Retained);
                        }
                        PassStamp(stamps, 8);
                        RevokeCabOnJobChangeLocked();
                        var judged = new Dictionary<PhysicalTrainControl, NativePhysicalControlEvaluation>();
                        // Trains that are stopping, stopped by a contest, queued for cab
                        // re-evaluation, or at applied step 1 or below are not judged here. A
                        // completed stop leaves Applied at 0 or 1.
                        foreach (var train in controls.Values.Where(row => !row.Stopping))
                        {
                            if (ContestOwnedUnitsStoppedLocked(train)) continue;
                            if (QueueCabReevaluationLocked(train, tick)) continue;
                            if (train.Applied <= 1) continue;
                            var judgement = EvaluateRetainedMovement(train, tick);
                            judged[train] = judgement;
                            if (RetainedMovementPermitted(train, judgement)) continue;
                            // A speed-limit reduction already under way for this train
                            // is not treated as an obstruction of its own.
                            if (IsOnlyTrainSpeedLimitReduction(train, judgement)
                                && train.SpeedLimitReductionTask is { IsCompleted: false }
                                && train.LiveAdmission is { } active
                                && (active.CandidatePlan ?? active.RequestPlan).RequestedSpeedStep
                                    <= judgement.AllowedStep)
                            {
                                continue;
                            }
                            // A captured reduction is queued and started only after the lock is
                            // released, and only if no global hold ends the pass first.
                            var cause = CaptureSpeedLimitReduction(train, judgement);
                            if (cause is not null)
                            {
                                reductions.Add(cause);
                                continue;
                            }
                            train.LatestRequestMovement = judgement.RequestMovement;
                            train.LatestCandidateMovement = judgement.CandidateMovement;
                            var holdReason = judgement.MovementReason
                                ?? judgement.Reason
                                ?? "native_physical_manual_safety_stop";
                            // The stops list is carried out through ExecuteSafetyStopAsync after
                            // the lock is released, unless a global hold ends the pass first.
                            BeginObservationStopLocked(train, holdReason, stops);
                            RecordSafetyStopForTests(train, judgement);
                            var kind = ClassifySafetyStopLocked(
                                train, holdReason, "runtime-observation", false,
                                judgement.AllowedStep, judgement.CurrentBlockId, tick);
                            train.SafetyStopKind = kind.Kind;
                            PublishSafetyStopNoticeLocked(
                                train, kind, holdReason, judgement.CurrentBlockId, tick);
                            NoteMarkerRoomShortLocked(train);
                            PausePhysicalSchedules(train.Definition.TrainId, holdReason, false);
                        }
                        foreach (var train in controls.Values)
                        {
                            // Every train gets an observation record; trains not judged above are
                            // recorded with a null judgement.
                            RecordObservationLocked(
                                train,
                                tick,
                                now,
                                judged.GetValueOrDefault(train));
                        }
                        // Moving trains skipped by the retained-movement loop are evaluated along
                        // the directed path after recording, so the look-ahead holds see a
                        // judgement for each of them.
                        foreach (var train in controls.Values.Where(row =>
                            row.Applied > 1
                            && !row.Stopping
                            && !judged.ContainsKey(row)
                            && !ContestOwnedUnitsStoppedLocked(row)))
                        {
                            judged[train] = EvaluateControl(
                                train, train.Applied, train.Forward, tick, false,
                                NativePhysicalMovementRead.DirectedPath, null, 0, null);
                        }
                        ObserveLookAheadHoldsLocked(tick, judged);
                        PassStamp(stamps, 9);
                    }
                    controlRevision++;
                }
            }
            break;
        }
        // Signal outputs are published outside the gate, and the world then follows the settled
        // result.
        if (observedSignals is not null && dispatchOutputs is not null)
        {
            var settled = await dispatchOutputs.PublishAsync(
                    observedSignals, observationStop.Token)
                .ConfigureAwait(false);
            world.FollowSignalOutputs(settled);
        }
        // A global hold replaces the queued reductions and stops: none of them runs, and no timing
        // report is made.
        if (globalHold is not null)
        {
            await HoldControlAsync(globalHold).ConfigureAwait(false);
            return;
        }
        foreach (var reduction in reductions)
        {
            StartSpeedLimitReduction(reduction);
        }
        // Stops are carried out one at a time, in the order the evaluation loop queued them.
        foreach (var train in stops) await ExecuteSafetyStopAsync(train).ConfigureAwait(false);
        if (stamps is not null)
        {
            // The final stamp goes in the last slot before the timing seam receives the whole
            // array.
            PassStamp(stamps, NativePhysicalPassTiming.StampCount - 1);
            timing!(new NativePhysicalPassTiming(tick.TickSequence, stamps));
        }
    }

    /// <summary>
    /// A service kind uses the service stop in the train's direction; every other kind uses the
    /// plain stop. The outcome is applied under the gate, which escalates the kind, resolves any
    /// arrival stop, and sets the status, applied step and Stopping flag.
    /// </summary>
    private async Task<NativeManualControlResult> ExecuteSafetyStopAsync(PhysicalTrainControl train)
    {
        var service = train.SafetyStopKind == NativeSafetyStopKind.Service;
        var result = service
            ? await hardware.ServiceStopManualTrainAsync(
                    lease,
                    train.Definition,
                    train.Forward,
                    default)
                .ConfigureAwait(false)
            : await hardware.StopManualTrainAsync(
                    lease, train.Definition)
                .ConfigureAwait(false);
        lock (gate)
        {
            ApplyControlStops(result, train);
            // A service stop that reported safety stops is raised to emergency.
            var serviceEscalated = service && !result.Stops.IsDefaultOrEmpty;
            if (serviceEscalated)
                train.SafetyStopKind = NativeSafetyStopKind.Emergency;
            // A completed stop ends its automatic run. A refused stop, or one whose
            // effect could not be confirmed, remains paused for operator inspection.
            var terminalArrivalStop = train.ArrivalStop;
            train.ArrivalStop = null;
            // An arrival stop counts as completed only if it was accepted, its effect is certain,
            // and it was not escalated.
            var arrivalStopCompleted = terminalArrivalStop is not null
                                       && result.Accepted
                                       && !result.EffectUncertain
                                       && !serviceEscalated;
            // A non-terminal arrival stop that did not complete pauses the train's schedules with
            // the stop's reason.
            if (terminalArrivalStop is not null
                && !arrivalStopCompleted
                && !terminalArrivalStop.Terminal)
            {
                PausePhysicalSchedules(
                    train.Definition.TrainId,
                    result.Reason ?? "native_physical_stop_unconfirmed",
                    false);
            }
            // Example: an accepted service stop with no reported stops and no arrival stop gets
            // the service status and applied step 1; an uncertain effect overrides acceptance.
            if (result.EffectUncertain) train.Status = "uncertain";
            else if (result.Accepted)
            {
                train.Status = arrivalStopCompleted
                    ? "accepted"
                    : SafetyStopStatus(train.SafetyStopKind);
                // Any non-default stop kind leaves the applied step at 1; the default kind leaves
                // it at 0.
                train.Applied = train.SafetyStopKind != default
                    ? 1
                    : 0;
                train.MotionUncertain = false;
                train.SpeedKnown = true;
                if (train.SafetyStopKind == NativeSafetyStopKind.Emergency)
                    SettleStoppedEstimate(train);
            }
            else
            {
                train.Status = "refused";
                train.Reason = result.Reason ?? "native_physical_stop_unconfirmed";
            }
            observationStopsForTests[train.Definition.TrainId] = train.Status;
            // Stopping is cleared whatever the outcome, so later passes can judge the train again.
            train.Stopping = false;
            controlRevision++;
        }
        return result;
    }

    /// <summary>
    /// Value fields are compared by equality, but the scope, engine and authorization callback are
    /// compared by reference, so replacing any of them with an equal object still restarts the
    /// pass.
    /// </summary>
    private bool ObserveControlProbeCurrent(
        bool active,
        bool ending,
        string? hold,
        SimulationExecutionScope? scope,
        SignalEvaluationEngine? engine,
        Func<string?>? authorization)
        => !released
           && controlActive == active
           && controlEnding == ending
           && controlHold == hold
           && ReferenceEquals(controlScope, scope)
           && ReferenceEquals(controlSignals, engine)
           && ReferenceEquals(controlAuthorization, authorization);

    /// <summary>
    /// This dereferences controlSignals without a check, so it is called only after a non-null
    /// check under the gate.
    /// </summary>
    private System.Collections.Immutable.ImmutableArray<NativePhysicalManualSignal>
        CaptureControlSignals(DateTimeOffset operatingTimeUtc)
        => controlSignalSpeedProjection.Capture(
            controlSignals!.Snapshot(), PhysicalOperatingTime(operatingTimeUtc));

    /// <summary>
    /// Only crossings appended since the previous estimate are applied. Example: with 3 previous
    /// crossings and 5 current ones, crossings 4 and 5 are applied. A changed anchor or a shorter
    /// crossing list makes the two lists incomparable, so nothing is applied.
    /// </summary>
    private void CaptureSignalPassages(
        PhysicalTrainControl train,
        NativePhysicalPositionEstimate previous,
        NativePhysicalPositionEstimate current,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        BlockOccupancyTick pass)
    {
        if (controlSignalAuthorityTracker is null
            || current.AnchorId != previous.AnchorId
            || current.Crossings.Length < previous.Crossings.Length) return;
        ApplyPhysicalSignalCrossings(
            train, current.Crossings.Skip(previous.Crossings.Length), points, pass);
        RetireClearedSignalAuthorities(train, points, pass);
    }

    private void ApplyPhysicalSignalCrossings(
        PhysicalTrainControl train,
        IEnumerable<NativePhysicalPositionCrossing> crossings,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        BlockOccupancyTick pass)
    {
        var tracker = controlSignalAuthorityTracker;
        if (tracker is null) return;
        var newCrossings = crossings.ToArray();
        CaptureTurnoutCrossings(train, newCrossings);
        CommitRestrictedCrossings(train, newCrossings);
        // Each crossing first advances the governing authority and every retained turnout
        // authority; only signal nodes then capture a new governing authority.
        foreach (var crossing in newCrossings)
        {
            var frozen = train.GoverningSignalAuthority;
            if (frozen is not null)
                train.GoverningSignalAuthority =
                    tracker.Advance(frozen, [crossing]);
            for (int index = 0; index < train.TurnoutSignalAuthorities.Count; index++)
                train.TurnoutSignalAuthorities[index] =
                    tracker.Advance(train.TurnoutSignalAuthorities[index], [crossing]);
            if (!tracker.IsSignalNode(crossing.NodeId)) continue;
            var captured = tracker.Capture(crossing, controlSignalLimits, points);
            train.GoverningSignalAuthority = captured;
            // Only authorities whose decision goes through a turnout are kept in the retained
            // list.
            if (captured.Decision?.ThroughTurnout != true) continue;
            // At 256 retained authorities, the governing authority is marked with an overflow
            // reason, and the remaining crossings and the retirement step are skipped.
            if (train.TurnoutSignalAuthorities.Count >= 256)
            {
                train.GoverningSignalAuthority = captured with
                {
                    Reason = "native_physical_manual_signal_authority_overflow"
                };
                return;
            }
            // The retained copy keeps the decision for its lifetime and drops the prepared-stop
            // identifiers.
            train.TurnoutSignalAuthorities.Add(captured with
            {
                Decision = captured.Decision.ForLifetime(true),
                PreparedStopSignalNodeId = null,
                PreparedStopIncomingEdgeId = null,
                PreparedStopOutgoingEdgeId = null,
            });
        }
        RetireClearedSignalAuthorities(train, points, pass);
    }

    /// <summary>
    /// The anchor proof is replaced before validation, so even a refused entry starts a new tenure.
    /// A reverse entry, or one not valid at offset 0 of the entry edge, keeps the old position with
    /// a reason, revokes freight coupling and returns false.
    /// </summary>
    private bool AnchorBlockEntryLocked(
        PhysicalTrainControl train,
        Guid block,
        Guid entryEdgeId,
        bool forward,
        DateTimeOffset now,
        TimeSpan latency,
        BlockOccupancyTick pass)
    {
        train.AnchorProof.Retire();
        train.AnchorProof = new SourceTenureProof();
        var retainedAnchor = train.Position;
        if (!forward || !controlBlocks.ValidPosition(block, entryEdgeId, 0))
        {
            // A reverse entry always gets the freight front-anchor reason; a forward mismatch uses
            // the block's own reason or the default.
            var reason = forward
                ? controlBlocks.Reason(block) ?? "native_physical_manual_anchor_block_mismatch"
                : "native_physical_freight_front_anchor_required";
            train.Position = retainedAnchor with { Reason = reason };
            train.Reason = reason;
            RevokeFreightCoupling(train.Definition.TrainId);
            return false;
        }
        train.Position = controlEstimator.AnchorDetectedBlock(
            retainedAnchor, block, entryEdgeId, train.Applied, now,
            latency, train.MotionContext, train.Definition,
            EntersAtUnknownDepth(block));
        train.AnchorSource = "detector-anchor";
        // Foreign occupancy ahead is noted only for blocks that are not measured.
        if (!controlBlocks.Blocks[block].Measured)
            NoteOccupiedAheadForeignLocked(train, pass);
        // The pre-anchor position is passed so restricted passage is reconciled against where the
        // train was before this anchor.
        ReconcileRestrictedDetectorPassage(
            train, retainedAnchor, block, entryEdgeId, ControlPointPositions(), pass);
        return true;
    }
}
