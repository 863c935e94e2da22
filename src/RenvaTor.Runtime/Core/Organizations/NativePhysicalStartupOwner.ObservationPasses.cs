/*
 * Builds movement probes for controlled trains by feeding a world snapshot through the control
 * safety service, and works out session-wide and crew-duty hold reasons. It also runs the
 * observation-pass bookkeeping that the observation loop and its waiters share: completed passes
 * bump a counter under gate and swap a TaskCompletionSource, which wakes anyone waiting for a pass
 * count. In manual mode, passes are driven by semaphore releases instead of timer ticks. The
 * remaining helpers record per-pass observations onto trains, report how stale they are, and
 * serialize owner and train state for tests under the same gate.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private TrainMovementProbe? ProbeMovementLocked(PhysicalTrainControl train, NativePhysicalWorldSnapshot state)
    {
        // A null result means no probe could be made, because a control service is not set up or
        // the train has no placement in the snapshot. It is not a clear probe; a clear probe is a
        // non-null probe whose refusal is null.
        if (controlSafety is not { } cs || controlProtection is not { } cp || controlPoints is not { } pr) return null;
        var trainId = train.Definition.TrainId;
        var here = state.Trains.GetValueOrDefault(trainId)?.Placement;
        if (here is null) return null;
        var hostler = ActiveHostler(trainId);
        // The tuple from the protection service gives the safety input its first and third values,
        // and Item2 is the protection speed cap, which may be null.
        var step = cp.ForTrain(train.Definition, CurrentCarIds(trainId, state), hostler?.State.HostlerJobId);
        // A hostler's plan caps the protection speed limit.
        var cap = step.Item2;
        // With a hostler, the cap is the lower of the protection cap and the plan maximum, or the
        // plan maximum alone when protection gives none. For example, protection 25 and plan 15
        // gives 15, and protection null with plan 15 also gives 15. Without a hostler, the
        // protection value passes through unchanged, including null.
        if (hostler is not null) cap = Math.Min(cap ?? hostler.State.Plan.MaximumSpeedMph, hostler.State.Plan.MaximumSpeedMph);
        var owners = PhysicalProtectionOwners(state, trainId);
        var partner = CouplingPartnerFor(trainId);
        var composition = PhysicalComposition(train.Definition, state);
        // The operating mode prefers Hostler over FreightTransfer, so a train with both an active
        // hostler and a coupling partner is evaluated as Hostler.
        var decision = cs.Evaluate(new NativePhysicalManualSafetyInput(
            trainId,
            train.Position.LocomotiveId,
            2,
            train.Forward,
            train.Applied,
            train.Forward,
            train.Position,
            hostler is not null ? RuntimeOperatingMode.Hostler : partner is not null ? RuntimeOperatingMode.FreightTransfer : RuntimeOperatingMode.Model,
            here.OccupiedBlockIds,
            new(Scope.LayoutId, Scope.RuntimeId, state.LastCompletedTick, state.Blocks)
            {
                TrackWorkProtection = state.TrackWorkProtection,
                FreightProtection = state.FreightProtection
            },
            owners,
            ControlPointPositions(),
            controlSignalLimits,
            PhysicalRouteBlocks(),
            step.Item1,
            step.Item3,
            cap)
        {
            Freight = new(StandingBeside(state, trainId), NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, state, trainId)),
            CouplingPartner = partner,
            TerminalEnvelopeEdgeIds = HostlerEnvelope(trainId),
            Motion = train.MotionContext,
            Consist = train.Definition,
            TrainType = composition.Type,
            TopSpeed = composition.Speed,
            RunningOrder = composition.Equipment,
            OwnDarkBlockIds = OwnDarkBlocks(trainId),
            UnmeasuredSearchMm = UnmeasuredSearchForSafetyLocked(train),
            OperatingTimeUtc = PhysicalOperatingTime(OwnerNow()),
            CurrentBlockId = here.CurrentBlockId,
            CivilBudget = new(1_000_000),
            CivilScope = RestrictedScope,
            CivilPhase = NativeCivilProjectionPhase.Requested,
            GoverningSignalSpeed = train.GoverningSignalAuthority?.Decision,
            GoverningSignalAuthority = train.GoverningSignalAuthority,
            TurnoutSignalAuthorities = [.. train.TurnoutSignalAuthorities]
        });
        // An allowed step of 0 or 1 counts as an immediate refusal, where the evaluation's own
        // Reason wins over BoundaryReason. Above 1, only the boundary reason refuses. For example,
        // AllowedStep 5 with Reason set but no BoundaryReason yields a clear probe.
        var immediate = decision.AllowedStep <= 1;
        var refusal = immediate ? decision.Reason ?? decision.BoundaryReason : decision.BoundaryReason;
        // A clear probe still carries the call-on signal id from the decision.
        if (refusal is null) return new(refusal) { CallOnSignalId = decision.CallOnSignalId };
        var boundary = decision.BoundaryNodeId;
        // A boundary node is treated as a signal only when a control signal limit row sits on that
        // node; otherwise it is reported as a block id.
        var atSignal = boundary is { } at && controlSignalLimits.Any(row => row.NodeId == at);
        // The generic unconfirmed-point refusal becomes PointReportMissing only when the points
        // snapshot shows an unconfirmed position at the boundary node whose reason is a missing
        // turnout report.
        if (refusal == "native_physical_manual_point_unconfirmed" && boundary is { } points
            && pr.Snapshot().Positions.Values.Any(row => row.Id.NodeId == points && !row.Confirmed && row.Reason == "turnout_position_report_missing"))
            refusal = PointReportMissing;
        // OtherTrainId is set only when the boundary is not a signal and exactly one protection
        // owner other than this train holds that node. Zero or two or more other owners leave it
        // null.
        return new(refusal)
        {
            BlockId = atSignal ? null : boundary, SignalId = atSignal ? boundary : null,
            CallOnSignalId = decision.CallOnSignalId, Immediate = immediate,
            OtherTrainId = !atSignal && boundary is { } node && owners.TryGetValue(node, out var holders)
                ? holders.Where(owner => owner != trainId).ToArray() is [var other] ? other : null : null
        };
    }

    /// <summary>Hold reason of the physical session as a whole: startup hold reasons and failed phases
    /// ahead of control state and the pending episode save.</summary>
    private string? SessionHoldLocked(NativePhysicalWorldSnapshot state)
    {
        // The checks run in priority order, so the first startup hold reason hides every later
        // cause. With a null reason, phase reset_failed yields
        // native_physical_startup_reset_failed.
        if (!state.StartupHoldReasons.IsEmpty) return state.StartupHoldReasons[0];
        if (phase is "observation_failed" or "reset_failed" or "state_save_failed" or "resetting") return reason ?? "native_physical_startup_" + phase;
        if (controlEnding) return "native_physical_control_ending";
        if (!controlActive) return "native_physical_control_inactive";
        // When another device stopped control, the stored hold string itself is returned as the
        // reason.
        if (StoppedByAnotherDevice(controlHold)) return controlHold;
        return world.EpisodeSavePending ? "episode_context_save_required" : null;
    }
    // The latest live rest or fault record of a movement role in the active session decides.
    private string? DutyHoldFromLedgerLocked(Guid trainId)
    {
        // This applies only to an active operating session with a known id. LastOrDefault takes
        // the last matching row in ledger order.
        if (operatingStatus is not "active" || operatingSessionId is not { } session) return null;
        var latest = physicalDutyLedger.LastOrDefault(row => row.SessionId == session && row.TrainId == trainId
            && PhysicalMovementRole(row.Role) && PhysicalDutyAssignmentLive(row)
            && (row.Status == "Rest" || row.Fault is not null));
        if (latest is null) return null;
        // The expiry reason is preferred over the fault reason, and the result, possibly null,
        // goes through DutyToken.
        var token = latest.Expiry?.Reason ?? latest.Fault?.Reason;
        return DutyToken(token);
    }
    // A crew-authority movement token passes as it is, anything else becomes crew_duty_expired.
    private static string DutyToken(string? reason) => RenvaTor.Runtime.Contracts.TrainMovementProtocol.IsToken(reason)
        && TrainMovementCauseCatalog.Classify(reason) == "crew_authority"
        ? reason! : "crew_duty_expired";
    /// <summary>
    /// Both the clock and the current time come from the observation options, so every owner
    /// timestamp shares one TimeProvider.
    /// </summary>
    private TimeProvider OwnerClock => observationOptions.Clock;
    private DateTimeOffset OwnerNow() => observationOptions.Clock.GetUtcNow();
    /// <summary>
    /// The delay is stored as raw ticks through Interlocked, so the 64-bit value is read and
    /// written atomically; negative values are clamped to zero.
    /// </summary>
    internal static TimeSpan SlowObservationPassForTests
    {
        get { var ticks = Interlocked.Read(ref slowObservationPassTicks); return TimeSpan.FromTicks(ticks); }
        set => Interlocked.Exchange(ref slowObservationPassTicks, Math.Max(0, value.Ticks));
    }
    private static async Task SlowObservationPassAsync(CancellationToken cancellation)
    {
        var delay = SlowObservationPassForTests;
        // A zero delay returns without awaiting. Cancellation during the delay surfaces as an
        // exception from Task.Delay.
        if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellation);
    }
    internal long ObservationPasses => Interlocked.Read(ref observationPasses);
    internal long ObservationPassesBegun => Interlocked.Read(ref observationPassesBegun);
    /// <summary>
    /// The begun count is incremented without the gate, while the completed count is only changed
    /// under it.
    /// </summary>
    private void ObservationPassBegun() => Interlocked.Increment(ref observationPassesBegun);
    /// <summary>
    /// The TaskCompletionSource is swapped inside the gate and the old one is completed outside it.
    /// Waiters holding the old task wake, recheck the count, and pick up the new task.
    /// Continuations run asynchronously, so none of them run inline here.
    /// </summary>
    private void ObservationPassCompleted()
    {
        TaskCompletionSource old;
        lock (gate)
        {
            observationPasses++;
            old = observationPassed;
            observationPassed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        old.TrySetResult();
    }
    /// <summary>
    /// The target is the begun count plus count. For example, with 7 begun, 6 completed and count
    /// 2, this waits for 9 completions, which are the two passes that begin after the call.
    /// </summary>
    internal async Task WaitForFreshObservationPassesAsync(int count, CancellationToken cancellation = default)
        => await WaitForObservationPassesAsync(ObservationPassesBegun + count, cancellation);
    internal async Task WaitForObservationPassesAsync(long count, CancellationToken cancellation = default)
    {
        // Each completion only signals that one pass finished, so the loop rechecks the count
        // under the gate after every wake-up.
        while (true)
        {
            Task waiting;
            lock (gate)
            {
                if (observationPasses >= count) return;
                // The count is checked before the ended state, so a target already reached still
                // returns normally after observation has ended.
                if (observationEnded is { } ended) throw new InvalidOperationException(ended);
                waiting = observationPassed.Task;
            }
            await waiting.WaitAsync(cancellation).ConfigureAwait(false);
        }
    }
    // Manual mode only: request pass N, then wait until pass N is fully complete.
    internal async Task AdvanceObservationPassAsync(CancellationToken cancellation = default)
    {
        if (Volatile.Read(ref manualPasses) == 0)
            throw new InvalidOperationException("native_physical_observation_not_manual");
        // Each request adds one semaphore permit, which lets NextObservationPassAsync start
        // exactly one pass. The caller then waits until the completed count reaches the requested
        // number.
        var requested = Interlocked.Increment(ref requestedPasses);
        passRequests.Release();
        await WaitForObservationPassesAsync(requested, cancellation).ConfigureAwait(false);
    }
    internal void RunObservationFreelyForTests()
    {
        // Leaving manual mode releases one permit, but only if manual mode was on. This wakes a
        // loop blocked on the semaphore, and from then on it waits on timer ticks.
        if (Interlocked.Exchange(ref manualPasses, 0) != 0) passRequests.Release();
    }
    /// <summary>
    /// This returns true for a manual request, and the timer's own result otherwise, which is false
    /// once the timer is disposed. Cancelling observationStop throws instead of returning.
    /// </summary>
    private async Task<bool> NextObservationPassAsync(PeriodicTimer timer)
    {
        // Manual mode waits for a requested pass instead of the timer tick.
        if (Volatile.Read(ref manualPasses) != 0)
        {
            await passRequests.WaitAsync(observationStop.Token).ConfigureAwait(false);
            return true;
        }
        return await timer.WaitForNextTickAsync(observationStop.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// The ??= keeps the first end reason. The current TaskCompletionSource is completed but not
    /// replaced, so present waiters wake, see the reason, and throw.
    /// </summary>
    private void ObservationEnded(string reason)
    {
        TaskCompletionSource old;
        lock (gate)
        {
            observationEnded ??= reason;
            old = observationPassed;
        }
        old.TrySetResult();
    }
    internal async Task<IDisposable> PauseObservationForTestsAsync(CancellationToken cancellation = default)
    {
        // This takes the worldObservation semaphore and hands it to an ObservationPause, so
        // anything else waiting on that semaphore stays blocked while it is held.
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        return new ObservationPause(worldObservation);
    }
    internal static NativePhysicalStartupOwner? LastCreatedForTests
    {
        // A weak reference is used, so the lookup returns null once the owner has been collected.
        get => lastCreated is { } weak && weak.TryGetTarget(out var owner) ? owner : null;
    }
    private void CreatedForTests() => lastCreated = new(this);
    /// <summary>
    /// Job and run data are copied under the gate, and the snapshot and per-train descriptions are
    /// taken afterwards. Ids are cut to their last 8 hex characters of the N format, and blocks are
    /// listed in id order as occupied, clear or unknown.
    /// </summary>
    internal string DescribeForTests()
    {
        Guid[] exactIds;
        string exactOperating, runAndZero;
        lock (gate)
        {
            exactIds = [.. controls.Keys];
            runAndZero = string.Join("; ", scheduleRuns.Values.Select(run => System.Text.Json.JsonSerializer.Serialize(new
            {
                run.Status,
                run.Reason,
                Braking = run.Braking?.DescribeForTests()
            })));
            exactOperating = string.Join("; ", physicalJobs.Values.Select(job => System.Text.Json.JsonSerializer.Serialize(new
            {
                job.State.Stage,
                job.State.Reason,
                job.State.LegIndex,
                Run = job.Run?.Status,
                RunReason = job.Run?.Reason,
                job.Run?.ZeroAt,
                Progress = job.Run?.Progress is { } p ? new { p.DesiredSpeedStep, p.Latched, p.Braking, p.Settled, p.ArrivalEligible, p.RemainingToStopMm, p.Reason } : null,
                Timing = job.Run?.Work is not null,
                Pending = job.Run?.Train.Pending is not null,
                job.Run?.LastTickAt,
                Braking = job.Run?.Braking?.DescribeForTests()
            })));
        }
        var state = Snapshot();
        return $"owner {state.Phase}, {ObservationPasses} passes; trains: "
            + string.Join("; ", exactIds.Select(DescribeTrainForTests))
            + "; blocks: " + string.Join(", ", state.World.Blocks.Values.OrderBy(row => row.BlockId).Select(row => row.BlockId.ToString("N")[24..] + (row.Known ? row.Occupied ? " occupied" : " clear" : " unknown")))
            + "; jobs: " + (exactOperating.Length is 0 ? "none" : exactOperating)
            + "; runs: " + (runAndZero.Length is 0 ? "none" : runAndZero)
            + "; placements: " + string.Join(", ", state.World.Trains.Values.Select(row => row.Placement.TrainId.ToString("N")[24..] + " in " + string.Join("+", row.Placement.OccupiedBlockIds.Select(id => id.ToString("N")[24..]))));
    }
    internal IDisposable HoldControlDispatchForTests()
    {
        var hold = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the newest hold is installed. Disposing it clears the field only if that hold is
        // still current, then releases its waiters, so a newer hold stays in place.
        Volatile.Write(ref dispatchHoldForTests, hold);
        return new DispatchHold(() => { Interlocked.CompareExchange(ref dispatchHoldForTests, null, hold); hold.TrySetResult(); });
    }
    private Task ControlDispatchHeldForTestsAsync(CancellationToken cancellation)
        => Volatile.Read(ref dispatchHoldForTests) is { } hold ? hold.Task.WaitAsync(cancellation) : Task.CompletedTask;
    internal void RequestObservationSaveForTests() { lock (gate) scheduleDirty = true; }
    internal Action? ObservationWaitSeam { get; set; }
    internal Action? OccupancyTickSeam { get; set; }
    internal Action? InsidePassSeam { get; set; }
    internal bool CommandInFlightForTests(Guid trainId)
    { lock (gate) return controls.TryGetValue(trainId, out var train) && train.Pending is not null; }
    internal bool TrainWorkOutstandingForTests(Guid trainId)
    {
        // Because && binds tighter than ||, this is true for a pending command or for any schedule
        // run of the train that still has work.
        lock (gate) return controls.TryGetValue(trainId, out var train) && train.Pending is not null
            || scheduleRuns.Values.Any(run => run.Plan.TrainId == trainId && run.Work is not null);
    }
    internal bool TrainStoppedForTests(Guid trainId)
    {
        lock (gate) return controls.TryGetValue(trainId, out var train) && PhysicalTrainStopped(train);
    }
    internal ImmutableArray<NativePhysicalTrainForTests> TrainsForTests()
    {
        lock (gate)
        {
            // Placements come from a fresh world capture, so the current block is null for a
            // controlled train that has no placement.
            var placed = world.Capture().Trains;
            return [.. controls.Values.Select(train =>
            {
            return new NativePhysicalTrainForTests(train.Definition.TrainId, train.Applied, train.Position.EdgeId, train.Position.OffsetMm, train.Position.AwaitingBlockEntry, train.Position.HeldBlockId,
                placed.GetValueOrDefault(train.Definition.TrainId)?.Placement.CurrentBlockId, train.Status, train.Reason);
            })];
        }
    }
    internal string DescribeTrainForTests(Guid trainId)
    {
        lock (gate)
        {
            // An unknown id returns a message instead of throwing.
            if (!controls.TryGetValue(trainId, out var controlled)) return "no controlled train " + trainId;
            var position = controlled.Position;
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                controlled.Applied,
                controlled.Requested,
                controlled.Forward,
                HasPending = controlled.Pending is not null,
                controlled.Stopping,
                controlled.Generation,
                controlled.IntentId,
                RetainedStep = controlled.RetainedRequestPlan?.RequestedSpeedStep,
                RetainedForward = controlled.RetainedRequestPlan?.RequestedForward,
                controlled.MotionUncertain,
                Stopped = PhysicalTrainStopped(controlled),
                controlled.Status,
                controlled.Reason,
                ForeignAtStart = controlled.ForeignAtStart.Select(id => id.ToString("N")[24..]).ToArray(),
                position = new { position.EdgeId, position.OffsetMm, position.EstimatedSpeedStep, position.EstimatedForward, position.EstimatedAtUtc, position.Reason, position.BlockId, position.DistanceSinceAnchorMm, position.TransitionTravelMm, position.AwaitingBlockEntry, UnmeasuredRoomMm = position.UnmeasuredRoom?.RoomMm, UnmeasuredAtTransition = position.UnmeasuredRoom?.AtTransitionMm, MarkerIndex = position.UnmeasuredRoom?.MarkerIndex },
                MotionContext = controlled.MotionContext is { } motion ? new { motion.Forward, motion.Refusal, Anchors = motion.Anchors.Length } : null,
                SafetyStop = safetyStopsForTests.GetValueOrDefault(trainId),
                scheduleStop = observationStopsForTests.GetValueOrDefault(trainId)
            }, new System.Text.Json.JsonSerializerOptions());
        }
    }
    // The latest safety evaluation of a train and its train state.
    private void RecordSafetyStopForTests(PhysicalTrainControl train, NativePhysicalControlEvaluation evaluated)
    {
        var safety = evaluated.Safety;
        // Each call overwrites the train's entry, so only the latest evaluation is kept.
        safetyStopsForTests[train.Definition.TrainId] = System.Text.Json.JsonSerializer.Serialize(new
        {
            At = OwnerNow(),
            Pass = observationPasses,
            train.Applied,
            safety.RequestedStep,
            safety.AllowedStep,
            safety.RequiresStop,
            safety.Reason,
            safety.ProjectedStoppingMm,
            safety.AvailableDistanceMm,
            safety.BoundaryReason,
            safety.BoundaryNodeId,
            safety.CouplingDistanceMm,
            OccupiedBlockId = evaluated.CurrentBlockId,
            train.Position.OffsetMm,
            train.Position.EstimatedSpeedStep,
            train.Position.EstimatedAtUtc
        }, new System.Text.Json.JsonSerializerOptions());
    }
    private void RecordObservationLocked(
        PhysicalTrainControl train,
        BlockOccupancyTick pass,
        DateTimeOffset now,
        NativePhysicalControlEvaluation? judged)
    {
        var state = world.Capture(pass);
        // The retained request plan's step overrides Requested. Movement is judged only above step
        // 1 with a safety service present, so a retained step of 0 leaves movement null even when
        // an evaluation was passed in.
        var requestedStep = train.RetainedRequestPlan?.RequestedSpeedStep ?? train.Requested;
        var movement = requestedStep > 1 && controlSafety is not null
            ? judged ?? EvaluateControl(
                train,
                requestedStep,
                train.RetainedRequestPlan?.RequestedForward ?? train.Forward,
                pass,
                false,
                NativePhysicalMovementRead.RetainedCommand)
            : null;
        train.ObservedByPass = new(
            pass.TickSequence,
            now,
            CaptureCivilObservation(train, state, movement),
            CaptureTurnoutSpeedObservation(train, state, movement),
            RestrictedSnapshots(train));
    }
    private (NativePhysicalTrainObservation? Observed, double? AgeMilliseconds, bool Stale) ObservedForBoardLocked(PhysicalTrainControl? train)
    {
        var observed = train?.ObservedByPass;
        if (observed is null) return (null, default, false);
        // Age is clamped at zero for timestamps ahead of the clock. An observation is stale past
        // three fixed-step periods; with a 100 ms period, that means older than 300 ms.
        var age = Math.Max(0, (OwnerNow() - observed.AtUtc).TotalMilliseconds);
        return (observed, age, age > 3 * FixedStepClock.Period.TotalMilliseconds);
    }
    /// <summary>
    /// A job owns the train only in an active session with the OperatingSession profile, while one
    /// of its jobs for that train is not in a terminal stage.
    /// </summary>
    private bool PhysicalJobOwnsTrain(Guid trainId) => operatingStatus is "active" && operatingProfile is "OperatingSession"
        && physicalJobs.Values.Any(job => job.State.Plan.TrainId == trainId && !JobTerminal(job.State.Stage));
}
