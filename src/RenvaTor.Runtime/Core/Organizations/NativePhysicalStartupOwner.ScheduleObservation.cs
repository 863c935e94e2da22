/*
 * Advances every physical automatic schedule run by one occupancy pass. Each run that has no
 * engineer job, is not terminal and is not paused moves through a string status: "dwell" or
 * "departure-delay" counts down, "waiting-route" clears locks, paths, reservations and route
 * claims, "moving" or "arriving" evaluates braking against the safety ceiling, and "completing"
 * finishes the leg. Slow or asynchronous steps are never done inline. They go through
 * QueueScheduleWork, and a run with Work, a pending train command or a stopping train is skipped
 * until that settles. A destination is credited only from detector evidence, or for a dark Block
 * only after its rear is proven clear. Any visible change sets scheduleDirty.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// The pass's tick sequence keys detector crediting. Trains whose observation stop begins are
    /// appended to stops. attributed holds accepted detector entries, keyed by train, Block,
    /// runtime epoch and tick.
    /// </summary>
    private void ObserveSchedules(
        DateTimeOffset now,
        BlockOccupancyTick pass,
        List<PhysicalTrainControl> stops,
        IReadOnlyDictionary<(Guid TrainId, Guid BlockId, Guid RuntimeEpoch, long TickSequence), AcceptedDetectorEntry> attributed)
    {
        long tick = pass.TickSequence;
        // The flag is cleared on every control before the gate below, so a stand-by from an
        // earlier pass never survives a pass in which no run reaches the ceiling branch.
        foreach (PhysicalTrainControl control in controls.Values)
        {
            control.StoodByCeiling = false;
        }

        // While control is inactive, ending or held, no run is touched. Because LastTickAt is not
        // updated here either, the first pass after resuming measures elapsed time from the last
        // observed pass, so time spent under the hold still counts against a dwell.
        if (!controlActive || controlEnding || controlHold is not null)
        {
            return;
        }

        // One world image per pass, taken on the first run that needs one.
        NativePhysicalWorldSnapshot? passWorld = null;

        foreach (PhysicalAutomaticRun run in scheduleRuns.Values.Where(row =>
                     row.EngineerJobId is null && !row.Terminal && row.Status != "paused"))
        {
            // The first observation of a run counts as 0 ms. The clamp keeps a clock that steps
            // backwards from adding delay. For example, a prior tick 250 ms ago gives elapsed 250.
            double elapsed = run.LastTickAt is { } prior ? Math.Max(0, (now - prior).TotalMilliseconds) : 0;
            // This is stamped before the busy check. Time that passes while work is queued is
            // therefore never subtracted from a later dwell.
            run.LastTickAt = now;

            if (run.Work is not null || run.Train.Pending is not null || run.Train.Stopping)
            {
                continue;
            }

            if (run.Status is "dwell" or "departure-delay")
            {
                // For example, DelayMs 3000 with elapsed 250 leaves 2750, so the run keeps
                // waiting. DelayMs 200 with elapsed 250 clamps to 0 and falls through.
                run.DelayMs = Math.Max(0, run.DelayMs - elapsed);
                if (run.DelayMs > 0)
                {
                    continue;
                }

                // An expiring dwell turns into a departure delay only once. When the departure
                // delay then expires, the status is "departure-delay", so control falls to the leg
                // advance below.
                if (run.Status == "dwell" && run.Leg.AdditionalStartDelayMs > 0)
                {
                    run.Status = "departure-delay";
                    run.DelayMs = run.Leg.AdditionalStartDelayMs;
                    scheduleDirty = true;
                    continue;
                }

                // Moving to the next leg resets every per-leg flag. It also builds a new braking
                // object, and that matters later: stand-by and arrival-stop bookkeeping is
                // compared by reference to run.Braking, so the new instance voids any ceiling
                // stand-by left from the previous leg.
                run.Index++;
                run.Status = "waiting-route";
                run.Detector = null;
                run.ZeroAt = null;
                run.ZeroReceipt = null;
                run.BrakeReached = false;
                run.AheadTried = false;
                run.AheadBusySince = null;
                run.PlannedBranchRefused = false;
                run.Braking = new NativePhysicalScheduleBraking(
                    controlSpeeds, run.Leg, run.Plan.TrainId, run.Train.Position.LocomotiveId);
                scheduleDirty = true;
            }

            // A run that has just left its dwell reaches this branch in the same pass.
            if (run.Status == "waiting-route")
            {
                if (run.Turning)
                {
                    TurnPhysicalRunTo(run, pass);
                    continue;
                }

                if (run.OwnedRoute is null)
                {
                    // Without an owned route, a block end lock blocks the leg. Reason and the
                    // dirty flag change only when the refusal text differs, so a repeated
                    // identical refusal does not dirty the schedule on every tick.
                    string? held = world.BlockEndLockRefusal(world.LegSlots(run.Leg));
                    if (held is not null)
                    {
                        if (run.Reason == held)
                        {
                            continue;
                        }

                        run.Reason = held;
                        scheduleDirty = true;
                        continue;
                    }
                }

                // For a direct path, the entry gate is checked before alignment is queued. The run
                // moves only once PathAligned is true, and that flag is not set in this method.
                if (run.DirectPath is { })
                {
                    if (!run.PathAligned && PhysicalDirectEntryGate(run))
                    {
                        continue;
                    }

                    if (!run.PathAligned)
                    {
                        QueueScheduleWork(run, () => AlignDirectPathAsync(run));
                        continue;
                    }

                    run.Status = "moving";
                    run.Reason = null;
                    scheduleDirty = true;
                }
                else
                {
                    // Branch choice applies only after the first leg and before a route is owned.
                    // A non-null result means the pick was refused.
                    if (run.GraphPath is not null && run.Index > 0 && run.OwnedRoute is null &&
                        ChoosePhysicalBranch(run, pass) is not null)
                    {
                        // A refused diamond pick is already structured; retrying every tick only
                        // reversed points back and forth and logged a conflict per try.
                        continue;
                    }

                    if (run.OwnedRoute is null && PhysicalEntryGate(run))
                    {
                        continue;
                    }

                    // The first leg reserves its start once. When its source needs no reservation,
                    // StartReserved is set directly so the check is not repeated.
                    if (run.Index == 0 && !run.StartReserved)
                    {
                        if (NeedsStartReservation(ScheduleSource(run)))
                        {
                            QueueScheduleWork(run, () => ReservePhysicalStartAsync(run));
                            continue;
                        }

                        run.StartReserved = true;
                    }

                    // A Found send takes at most the head leg per wait; the next leg is not
                    // reserved until this one's owned send is authored.
                    if (IsFoundLeg(run, run.Index) && !FoundLegReady(run, run.Index))
                    {
                        QueueScheduleWork(run, () => TakeFoundLegAsync(run));
                        continue;
                    }

                    // A route reserved earlier as an ahead route is taken out of AheadRoutes the
                    // first time its leg comes up. It becomes the owned route only if its claim
                    // still holds resources, is not pending release, and names this consist by its
                    // "D"-formatted id.
                    if (run.Leg.RouteId is { } waitedRoute &&
                        run.OwnedRoute is null && run.AheadRoutes.Contains(waitedRoute))
                    {
                        run.AheadRoutes.Remove(waitedRoute);
                        // A junction leg claims the fork route before this reservation exists; credit
                        // a still-owned claim so the arrival doesn't compose it again.
                        RouteClaimState? pulled =
                            dispatchRoutes.Snapshot().Claims.GetValueOrDefault(waitedRoute);
                        if (pulled is not null &&
                            pulled.Phase != SignalRoutePhase.ReleasePending &&
                            RouteClaimPolicy.ClaimsResources(pulled.Phase) &&
                            pulled.TrainId == run.Plan.ConsistId.ToString("D"))
                        {
                            run.OwnedRoute = waitedRoute;
                        }

                        scheduleDirty = true;
                    }

                    if (run.Leg.RouteId is { } leg)
                    {
                        InterlockingRouteSnapshot routes = dispatchRoutes.Snapshot();
                        // Proceeding needs all of the following: the owned route, claimed by this
                        // consist, in an Active or OutputActuating phase, free of any
                        // operating-rule restriction, with a tenure whose output is complete and
                        // whose points are confirmed.
                        if (run.OwnedRoute == leg &&
                            routes.Claims.TryGetValue(leg, out RouteClaimState? owner) &&
                            owner.TrainId == run.Plan.ConsistId.ToString("D") &&
                            owner.Phase is SignalRoutePhase.Active or SignalRoutePhase.OutputActuating &&
                            !routes.OperatingRuleRestrictedRoutes.Contains(leg) &&
                            owner.TenureId is { } tenure &&
                            !dispatchRoutes.HasIncompleteOutput(tenure) &&
                            dispatchRoutes.RoutePointsConfirmed(leg))
                        {
                            // Owned and confirmed: proceed below.
                        }
                        else if (run.OwnedRoute is null)
                        {
                            // Acquire the next leg's programmable route when the train asks for it.
                            QueueScheduleWork(run, () => AcquireScheduleRouteAsync(run));
                            continue;
                        }
                        else
                        {
                            // An owned route that is not yet usable only refreshes Reason, and
                            // scheduleDirty is not set. A restriction reason comes first. Next is
                            // "route_points_moving" when the claim is active but the points are
                            // unconfirmed. Otherwise the generic waiting reason is used.
                            run.Reason = routes.OperatingRuleRestrictionReasons.GetValueOrDefault(leg)
                                ?? (routes.Claims.TryGetValue(leg, out RouteClaimState? holding) &&
                                    holding.Phase is SignalRoutePhase.Active or SignalRoutePhase.OutputActuating &&
                                    !dispatchRoutes.RoutePointsConfirmed(leg)
                                        ? "route_points_moving"
                                        : "native_physical_schedule_route_waiting");
                            continue;
                        }
                    }

                    // This check applies only to legs with no route and no Found send. As with the
                    // lock refusal, the dirty flag is set only when the wait text changes.
                    if (run.Leg.RouteId is null && !IsFoundLeg(run, run.Index) &&
                        DepartureBlockRefusal(run, pass) is { } blocked)
                    {
                        string wait = BlockConditionProtocol.Physical(blocked) is { } code
                            ? WaitReason(run, blocked)
                            : "native_physical_schedule_run_to_blocked_ahead";
                        if (run.Reason == wait)
                        {
                            continue;
                        }

                        run.Reason = wait;
                        scheduleDirty = true;
                        continue;
                    }

                    // The ahead reservation is tried at most once per leg, since the leg advance
                    // clears AheadTried.
                    if (!run.AheadTried)
                    {
                        QueueScheduleWork(run, () => ReservePhysicalAheadAsync(run));
                        continue;
                    }

                    // The through path is composed before the run is marked moving. After that,
                    // the moving branch below does not compose it again.
                    ComposeThrough(run, pass);
                    run.Status = "moving";
                    run.Reason = null;
                    scheduleDirty = true;
                }
            }

            // A run still completing queues its finish work again on each pass. It is skipped
            // above whenever Work is already set.
            if (run.Status == "completing")
            {
                QueueScheduleWork(run, () => FinishScheduleLegAsync(run));
            }
            else if (run.Status is "moving" or "arriving")
            {
                // The direct-path route to "moving" does not compose a through path, so it is
                // composed here on the first moving pass.
                if (run.Status == "moving" && run.Through is null)
                {
                    ComposeThrough(run, pass);
                }

                // This capture belongs to this run and is separate from the shared image used by
                // the ceiling below.
                NativePhysicalWorldSnapshot state = world.Capture(pass);
                BlockOccupancyState target = state.Blocks[run.Leg.DestinationBlockId];
                // owner is the plan's train id only when this consist is among the destination
                // Block's physical occupants. Otherwise it is null, and UncreditedDestination then
                // checks nothing.
                Guid? owner = BlockTrains.Holds(state.PhysicalOccupants.GetValueOrDefault(target.BlockId), run.Plan.ConsistId) ? run.Plan.TrainId : null;
                // A stand-by already found inside the marker-room budget stays at that mark:
                // the destination is not searched again.
                bool roomStandby = run.ZeroAt is { } zeroUtc && zeroUtc <= now;
                RefreshTrainMotion(run.Train, state);
                string? uncredited = UncreditedDestination(run, state, target, owner, now, tick, ComposedBlock(target.BlockId), pass.RuntimeEpoch, attributed);
                // A destination that reads occupied by this train but cannot be credited pauses
                // the train's schedules and stops it.
                if (uncredited is not null)
                {
                    PausePhysicalSchedules(run.Plan.TrainId, uncredited, false);
                    QueueScheduleWork(run, () => StopScheduleTrainAsync(run));
                    continue;
                }

                bool darkDestination = DarkTerritory.Contains(target.BlockId);
                // A Committed target is the holder's own dark Block; its presence is the
                // runtime's proof.
                bool darkHeld = darkDestination &&
                                dispatchRoutes is not null &&
                                dispatchRoutes.CaptureDarkHolds().GetValueOrDefault(target.BlockId) is
                                    { Committed: true } hold &&
                                hold.TrainId == run.Plan.ConsistId.ToString("D");
                double? darkEntry = darkDestination && darkHeld
                    ? controlEstimator!.DistancePastEntry(
                        run.Train.Position, target.BlockId, ControlPointPositions())
                    : null;
                // The rear stall watch runs only when a dark entry distance exists, that is, for a
                // held dark destination.
                if (darkEntry is { } && DarkRearStall(run, state, now) is { } darkRearStalled)
                {
                    PausePhysicalSchedules(run.Plan.TrainId, darkRearStalled, false);
                    QueueScheduleWork(run, () => StopScheduleTrainAsync(run));
                    continue;
                }

                string? heldReason = run.Reason;
                bool composedDestination = !darkDestination && ComposedBlock(target.BlockId);
                bool unknownLengthDestination = !darkDestination && !composedDestination && UnknownLengthBlock(target.BlockId);
                // The tick's world image, captured once and shared by every run that needs
                // the ceiling.
                NativePhysicalWorldSnapshot sceneImage =
                    passWorld ?? (passWorld = CeilingPassWorldLocked(pass));
                NativePhysicalControlEvaluation ceiling = ScheduleSafetyCeilingLocked(run, pass, sceneImage);
                int ceilingStep = ceiling.AllowedStep;
                // Blocked marker room caps the speed ladder at the steps that still fit the
                // room to the boundary. Absent readings keep the stage speeds.
                int roomStep = ceiling.Safety.MarkerRoomSpeedMph is { } roomMph
                    ? Math.Min(run.Cruise, MarkerRoomStepLocked(run, roomMph))
                    : run.Cruise;
                NativePhysicalScheduleBrakeInput brakeInput = new(
                    now,
                    run.Train.Position,
                    roomStep,
                    run.Train.Applied,
                    run.Train.Forward,
                    target,
                    owner,
                    run.Detector)
                {
                    SafetyCeilingStep = ceilingStep,
                    AcceptedZeroDispatchId = roomStandby ? run.ZeroReceipt : null,
                    AcceptedZeroAtUtc = roomStandby ? run.ZeroAt : null,
                    Motion = run.Train.MotionContext,
                    Consist = run.Train.Definition,
                    DarkDestination = darkDestination,
                    DarkHeld = darkHeld,
                    DarkEntryMm = darkEntry,
                    DarkTick = pass.TickSequence,
                    ComposedDestination = composedDestination,
                };
                // Every input is gathered before this single Evaluate call. The outcome decides
                // the rest of the pass: a stop, an arrival, a change of status or a speed command.
                NativePhysicalScheduleBrakeProgress progress = run.Braking.Evaluate(brakeInput);
                if (progress.Braking)
                {
                    run.BrakeReached = true;
                }

                // For a measured-less destination, once braking latches with a known gap, the
                // train is inside the target, and a search or marker room exists, the position
                // estimate is moved on by that gap.
                if (unknownLengthDestination && progress.Latched && progress.Reason is null &&
                    progress.RemainingToStopMm is { } knownGap &&
                    run.Train.Position.BlockId == target.BlockId &&
                    (run.Braking.SearchMm is { } || run.MarkerRoom is { }))
                {
                    run.Train.Position = controlEstimator!.RoomByRun(run.Train.Position, knownGap);
                }

                // The detector transition is offered to braking only once. Reason always takes the
                // evaluation's verdict, so a cleared verdict also clears an earlier reason.
                run.Detector = null;
                run.Reason = progress.Reason;
                if (progress.Reason is not null)
                {
                    PausePhysicalSchedules(run.Plan.TrainId, progress.Reason, false);
                    QueueScheduleWork(run, () => StopScheduleTrainAsync(run));
                    continue;
                }

                // A dark destination is accepted only once the rear of the train is proven clear.
                if (progress.ArrivalEligible && darkDestination && !DarkArrived(run, state, target.BlockId, now))
                {
                    // Reason is rewritten on every pass, but the dirty flag is set only on the
                    // pass where it first becomes DarkRearUnproven.
                    if (heldReason != DarkRearUnproven)
                    {
                        scheduleDirty = true;
                    }

                    run.Reason = DarkRearUnproven;
                    continue;
                }

                if (progress.ArrivalEligible)
                {
                    // The arrival records the braking entry's tick and observation time. A
                    // dead-reckoning position is included only when the train has no Block
                    // placement.
                    run.Arrival = new PhysicalScheduleArrival(
                        target.BlockId,
                        progress.Entry!.TickSequence,
                        progress.Entry.ObservedAtUtc,
                        true,
                        run.Train.Position.BlockId is null
                            ? new PhysicalControlPosition(
                                run.Train.Position.EdgeId,
                                run.Train.Position.OffsetMm,
                                run.Train.Position.ForwardAlongEdge,
                                "dead-reckoning-estimate",
                                now)
                            : null);
                    run.Status = "completing";
                    scheduleDirty = true;
                    QueueScheduleWork(run, () => FinishScheduleLegAsync(run));
                }
                else
                {
                    // A latched brake moves the status to "arriving" once. While the status stays
                    // "arriving", the dirty flag is not set again.
                    if (progress.Latched && run.Status != "arriving")
                    {
                        run.Status = "arriving";
                        scheduleDirty = true;
                    }

                    // An arrival stop on a composed destination begins once per leg. The helper
                    // declines when the train is already crawling, already stopped there, or
                    // already stopping.
                    if (progress.Latched && composedDestination && run.MarkerRoom is null &&
                        StopOnComposedEntryLocked(run, stops))
                    {
                        scheduleDirty = true;
                    }
                    else if (progress.Latched && progress.Braking && unknownLengthDestination && run.MarkerRoom is null &&
                             ceilingStep <= 1 &&
                             progress.Braking &&
                             run.Braking.SearchMm is null &&
                             StopOnUnknownLengthEntryLocked(run, stops))
                    {
                        scheduleDirty = true;
                    }
                    else
                    {
                    // A ceiling of step 0 or 1 without active braking records a stand-by against
                    // the current braking instance. The reason is the ceiling's own, then the
                    // boundary reason, then a fixed fallback. A record made earlier for this same
                    // braking object is kept, so CeilingStoodZero is not reset.
                    if (!progress.Braking && ceilingStep <= 1)
                    {
                        if (!ReferenceEquals(run.CeilingStoodBraking, run.Braking) ||
                            run.CeilingStoodReason is null)
                        {
                            run.CeilingStoodReason = ceiling.Reason
                                ?? ceiling.Safety.BoundaryReason
                                ?? "native_physical_manual_braking_boundary";
                            run.CeilingStoodBraking = run.Braking;
                            run.CeilingStoodZero = false;
                        }
                    }

                    // A stand-by recorded under an earlier braking object, such as a previous
                    // leg's, is ignored.
                    string? stoodReason =
                        ReferenceEquals(run.CeilingStoodBraking, run.Braking) ? run.CeilingStoodReason : null;
                    run.Train.StoodByCeiling = stoodReason is not null;
                    if (stoodReason is not null && !progress.Braking)
                    {
                        // With the applied step at 1 or less after a stand-by zero, the run is
                        // treated as stalled. Its schedules are paused without queuing a stop.
                        if (run.Train.Applied <= 1 && run.CeilingStoodZero)
                        {
                            string stalled = PhysicalStallReason(run.Train) ?? stoodReason;
                            run.Reason = stalled;
                            scheduleDirty = true;
                            NoteMarkerRoomShortLocked(run.Train);
                            PausePhysicalSchedules(run.Plan.TrainId, stalled, false);
                            continue;
                        }

                        // A stand-by without braking forces the desired step to 0.
                        progress = progress with { DesiredSpeedStep = 0 };
                    }

                    // Holds are shrunk to what the train still covers, by direct path when there
                    // is one, otherwise by Found legs.
                    if (run.DirectPath is { } standingPath)
                    {
                        ShrinkDirectPathHold(run, standingPath, state);
                    }
                    else if (!run.FoundLegs.IsDefaultOrEmpty)
                    {
                        ShrinkFoundLegHold(run, state);
                    }

                    int desired = progress.DesiredSpeedStep;
                    // The speed command is skipped when the desired step equals the applied step,
                    // except in two cases. A latched zero that has no receipt yet is still sent. A
                    // stand-by whose zero has not been recorded is also still sent.
                    if (desired == run.Train.Applied && !(progress.Latched && desired == 0 && run.ZeroReceipt is null) &&
                        !(stoodReason is not null && !progress.Braking && !run.CeilingStoodZero))
                    {
                        continue;
                    }

                    QueueScheduleWork(run, () => DriveScheduleTrainAsync(run, desired));
                    }
                }
            }
        }
    }

    /// <summary>
    /// This declines when the applied step is 0 or 1, or when the train already stopped on composed
    /// entry or is stopping. Otherwise it records the braking object as the composed stop, marks a
    /// service stop, ties the arrival stop to the run and begins the observation stop.
    /// </summary>
    private bool StopOnComposedEntryLocked(PhysicalAutomaticRun run, List<PhysicalTrainControl> stops)
    {
        if (run.Train.Applied <= 1 || run.StoppedOnComposedEntry || run.Train.Stopping)
        {
            return false;
        }

        run.ComposedStop = run.Braking;
        run.Train.SafetyStopKind = NativeSafetyStopKind.Service;
        run.Train.ArrivalStop = run;
        BeginObservationStopLocked(run.Train, "native_physical_schedule_composed_arrival", stops);
        return true;
    }

    /// <summary>
    /// The same steps apply for a destination Block whose length is not measured. The stop is keyed
    /// to UnknownLengthStop and carries its own reason text.
    /// </summary>
    private bool StopOnUnknownLengthEntryLocked(PhysicalAutomaticRun run, List<PhysicalTrainControl> stops)
    {
        if (run.Train.Applied <= 1 || run.StoppedOnUnknownLengthEntry || run.Train.Stopping)
        {
            return false;
        }

        run.UnknownLengthStop = run.Braking;
        run.Train.SafetyStopKind = NativeSafetyStopKind.Service;
        run.Train.ArrivalStop = run;
        BeginObservationStopLocked(run.Train, "native_physical_schedule_unknown_length_arrival", stops);
        return true;
    }

    /// <summary>
    /// A Block absent from the control spans does not count as unknown-length.
    /// </summary>
    private bool UnknownLengthBlock(Guid blockId) =>
        controlBlocks.Blocks.TryGetValue(blockId, out NativePhysicalBlockSpan? span) && !span.Measured;

    /// <summary>The highest ladder step, under the ceiling, whose estimated speed does not
    /// overrun the measured room to the scene boundary. Estimated speed grows with the step
    /// number only monotonically, not strictly: step two may resolve to zero. Falls back to
    /// step two when nothing fits.</summary>
    private int MarkerRoomStepLocked(PhysicalAutomaticRun run, double mph)
    {
        Guid owner = run.Train.Position.LocomotiveId;
        double scale = controlSpeeds?.GetScaleRatioForLoco(owner) ?? 0;
        // With no speed table, a scale below 1, or a negative or non-finite limit, the fallback is
        // step 2.
        if (controlSpeeds is null || scale < 1 || !double.IsFinite(mph) || mph < 0)
        {
            return 2;
        }

        // 1 mph is 447.04 mm/s. Dividing by the scale ratio gives the model limit. For example, 30
        // mph at ratio 87 gives 13411.2 / 87, about 154.15 mm/s.
        double limit = mph * 447.04 / scale;
        // The search walks down from the lower of cruise and 128 to step 3. The first step that
        // resolves at or under the limit wins, with a 1e-9 tolerance. Unresolved steps are
        // skipped, and step 2 is the fallback.
        for (int step = Math.Min(128, run.Cruise); step > 2; step -= 1)
        {
            SpeedResolution resolution = controlSpeeds.ResolveSpeed(owner, step, run.Leg.Forward, "");
            if (resolution.IsResolved && resolution.MillimetresPerSecond <= limit + 1e-9)
            {
                return step;
            }
        }

        return 2;
    }

    /// <summary>
    /// This returns null when there is nothing to credit or when crediting succeeds. In the success
    /// case it sets run.Detector as a side effect. It returns DestinationUncredited when an
    /// occupied reading has no acceptable evidence.
    /// </summary>
    private static string? UncreditedDestination(
        PhysicalAutomaticRun run,
        NativePhysicalWorldSnapshot state,
        BlockOccupancyState target,
        Guid? owner,
        DateTimeOffset now,
        long tickSequence,
        bool composed,
        Guid runtimeEpoch,
        IReadOnlyDictionary<
            (Guid TrainId, Guid BlockId, Guid RuntimeEpoch, long TickSequence),
            AcceptedDetectorEntry> attributed)
    {
        // Checking stops unless all of the following hold: no transition is pending, braking has
        // no entry yet, this train owns the target, its placement is in the target, and the
        // detector reads occupied.
        if (run.Detector is not null || run.Braking.HasEntry ||
            owner != run.Plan.TrainId ||
            state.Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement.CurrentBlockId !=
            target.BlockId ||
            !target.DetectorReadsOccupied)
        {
            return null;
        }

        // A composed Block without an input epoch gets a fresh Guid. A plain Block without one is
        // not credited on this tick, and neither is a tick sequence of 0 or less.
        Guid? epoch = target.InputEpoch ?? (composed ? Guid.NewGuid() : default(Guid?));
        if (epoch is not { } observed || tickSequence <= 0)
        {
            return null;
        }

        // For a plain Block, an attributed entry for this exact train, Block, runtime epoch and
        // tick must match the observed epoch. It must have a UTC observation at or before now and
        // at most 10 s old, and a latency from 0 to 10 s. A mismatch is uncredited, with no
        // fallback.
        if (!composed &&
            attributed.TryGetValue(
                (run.Plan.TrainId, target.BlockId, runtimeEpoch, tickSequence),
                out AcceptedDetectorEntry? oracle))
        {
            bool composedEvidence =
                observed != Guid.Empty &&
                oracle.InputEpoch == observed &&
                oracle.ObservedAtUtc != default &&
                oracle.ObservedAtUtc.Offset == TimeSpan.Zero &&
                oracle.ObservedAtUtc <= now &&
                now - oracle.ObservedAtUtc <= TimeSpan.FromSeconds(10) &&
                oracle.Latency >= TimeSpan.Zero &&
                oracle.Latency <= TimeSpan.FromSeconds(10);
            if (!composedEvidence)
            {
                return DestinationUncredited;
            }

            run.Detector = new NativePhysicalScheduleDetectorTransition(
                target.BlockId,
                observed,
                tickSequence,
                oracle.ObservedAtUtc,
                oracle.Latency);
            return null;
        }

        // Without an attributed entry, the target's last state change serves as evidence. It must
        // be UTC, not in the future and at most 10 s old. It is credited with zero latency.
        if (target.LastStateChange > now || target.LastStateChange.Offset != TimeSpan.Zero ||
            now - target.LastStateChange > TimeSpan.FromSeconds(10))
        {
            return DestinationUncredited;
        }

        run.Detector = new NativePhysicalScheduleDetectorTransition(
            target.BlockId, observed, tickSequence, target.LastStateChange, TimeSpan.Zero);
        return null;
    }

    /// <summary>
    /// A Block is composed only when the definition lists it with IsComposed. Unknown ids count as
    /// not composed.
    /// </summary>
    private bool ComposedBlock(Guid blockId) =>
        input.Definition.Blocks.Any(row => row.BlockId == blockId && row.IsComposed);

    /// <summary>A composed Block that is nonetheless measured.</summary>
    private bool EntersAtUnknownDepth(Guid blockId) =>
        ComposedBlock(blockId) &&
        controlBlocks.Blocks.TryGetValue(blockId, out NativePhysicalBlockSpan? span) &&
        span.Measured;

    /// <summary>
    /// The test hook reads under the gate lock. An unknown train returns false.
    /// </summary>
    internal bool EnteredAtUnknownDepthForTest(Guid trainId)
    {
        lock (gate)
        {
            return controls.TryGetValue(trainId, out PhysicalTrainControl? control) &&
                   control.Position.EnteredAtUnknownDepth;
        }
    }

    /// <summary>The stall verdict for a dark terminal Block whose rear is still unproven. The rear
    /// is proven once the Block the train came from reads clear; the run stalls once the watch,
    /// twice the train's travel time over its own measured length, has run out.</summary>
    private string? DarkRearStall(PhysicalAutomaticRun run, NativePhysicalWorldSnapshot state, DateTimeOffset now)
    {
        // One record is kept per leg index. It is created on first use for the leg, with the
        // train's current Block as its origin.
        PhysicalDarkArrival? record = run.DarkArrival;
        if (record is null || record.LegIndex != run.Index)
        {
            Guid dark = state.Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement.CurrentBlockId ?? Guid.Empty;
            double? lengthMm = NativePhysicalOperatingEquipment.MeasuredLengthMm(
                input.Definition, state, run.Plan.TrainId);
            SpeedResolution current = controlSpeeds!.ResolveSpeed(
                run.Train.Position.LocomotiveId, run.Train.Position.EstimatedSpeedStep, run.Leg.Forward, "");
            // The watch is twice the time to travel the train's measured length at its current
            // estimated speed. For example, 600 mm at 100 mm/s gives now plus 12 s. An unknown
            // length or an unresolved or zero speed leaves no deadline, so the run never stalls
            // here.
            DateTimeOffset? watchUntil = lengthMm is { } length && current.IsResolved && current.MillimetresPerSecond > 0
                ? now + TimeSpan.FromSeconds(2.0 * length / current.MillimetresPerSecond)
                : null;
            run.DarkArrival = record = new PhysicalDarkArrival(run.Index, dark, watchUntil);
        }

        if (record.RearClear)
        {
            return null;
        }

        // Once the origin reads clear, RearClear latches and the record stops checking.
        BlockOccupancyState? origin = state.Blocks.GetValueOrDefault(record.Origin);
        if (origin is not null && origin.DetectorReadsClear)
        {
            record.RearClear = true;
            return null;
        }

        // This is a stall only after the recorded deadline has passed while the rear is still
        // unproven.
        if (record.Deadline is { } deadline && now > deadline)
        {
            return DarkRearStalled;
        }

        return null;
    }

    /// <summary>Accepts the destination arrival for a dark terminal Block once its rear is proven
    /// clear: the train is already placed in the dark Block, or it is anchored into it by estimate.
    /// Nothing here credits a Reading that was not observed.</summary>
    private bool DarkArrived(PhysicalAutomaticRun run, NativePhysicalWorldSnapshot state, Guid darkBlockId, DateTimeOffset now)
    {
        // A record missing, for another leg, or with the rear not yet cleared never accepts an
        // arrival.
        PhysicalDarkArrival? record = run.DarkArrival;
        if (record is null || !record.RearClear || record.LegIndex != run.Index)
        {
            return false;
        }

        if (state.Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement.CurrentBlockId == darkBlockId)
        {
            return true;
        }

        PhysicalTrainControl train = run.Train;
        // When the train is not yet placed in the dark Block, an anchor estimate inside it is
        // required, and the world must accept the move from the recorded origin. Without both, no
        // arrival is accepted.
        NativePhysicalPositionEstimate? estimate = controlEstimator!.AnchorInEntered(
            train.Position, darkBlockId, ControlPointPositions(), now);
        if (estimate is null || !world.EnterDarkBlock(run.Plan.TrainId, record.Origin, darkBlockId, now))
        {
            return false;
        }

        // The old anchor proof is retired before a new one replaces it. Only then do the estimate
        // and the "dead-reckoning-estimate" source take effect.
        train.AnchorProof.Retire();
        train.AnchorProof = new SourceTenureProof();
        train.Position = estimate;
        train.AnchorSource = "dead-reckoning-estimate";
        RuntimeTrace.Write(
            $"physical train {run.Plan.TrainId:D} arrived by estimate in dark block {darkBlockId:D}, from {record.Origin:D}");
        return true;
    }
}
