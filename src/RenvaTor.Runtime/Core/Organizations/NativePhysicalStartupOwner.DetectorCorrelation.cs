using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private SpeedController? controlSpeeds;

    private void RetireClearedSignalAuthorities(PhysicalTrainControl train,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points, BlockOccupancyTick pass)
    {
        if (train.TurnoutSignalAuthorities.Count == 0) return;
        // The captured world and the graph ahead are both taken for this pass, so the rear-foul
        // test and the reconstructed body describe the same tick.
        var world = this.world.Capture(pass);
        // Without a measured length the body cannot be rebuilt. All authorities are then kept,
        // because removing one needs proof that the rear is clear.
        if (NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, world, train.Definition.TrainId) is not { } length) return;
        NativePhysicalFreightBody body;
        try
        {
            body = new NativePhysicalFreightGeometry(input.Definition).Reconstruct(train.Position.EdgeId,
                train.Position.OffsetMm, train.Position.ForwardAlongEdge, length, points);
        }
        catch (InvalidDataException)
        {
            // Geometry that cannot be reconstructed leaves every authority in place, on the same
            // rule as an unmeasured length.
            return;
        }

        // Iterates backwards because RemoveAt shifts every later index down by one, so a forward
        // loop would skip the entry after each removal.
        for (var index = train.TurnoutSignalAuthorities.Count - 1; index >= 0; index--)
        {
            var authority = train.TurnoutSignalAuthorities[index];
            if (authority.RearMayStillFoul(body, controlEstimator!.Graph.AheadOfTrain(train.Position))) continue;
            train.TurnoutSignalAuthorities.RemoveAt(index);
            // When the retired authority is also the governing one, only its decision survives,
            // narrowed by ForLifetime(false), with an empty turnout path, no entered index and the
            // exit flag reset. If no decision is left, the governing authority is cleared
            // entirely.
            if (train.GoverningSignalAuthority is { } governing && SameSignalAuthority(governing, authority))
                train.GoverningSignalAuthority = governing.Decision?.ForLifetime(false) is { } retained
                    ? governing with
                    {
                        Decision = retained,
                        TurnoutPath = [],
                        LastEnteredTurnoutPathIndex = -1,
                        HeadExitedFinalTurnoutPath = false
                    }
                    : null;
        }
    }

    /// <summary>
    /// Two authorities are the same only if they share the signal node, both edges, the decision
    /// time and the catalog digest. Two authorities without a decision compare equal on the last
    /// two terms.
    /// </summary>
    private static bool SameSignalAuthority(NativePhysicalSignalAuthority left, NativePhysicalSignalAuthority right) =>
        left.SignalNodeId == right.SignalNodeId
        && left.IncomingEdgeId == right.IncomingEdgeId
        && left.OutgoingEdgeId == right.OutgoingEdgeId
        && left.Decision?.OperatingTimeUtc == right.Decision?.OperatingTimeUtc
        && left.Decision?.Provenance.SelectedCatalogDigest == right.Decision?.Provenance.SelectedCatalogDigest;

    // fresh occupied reports merge into the edge tick as a second
    // attributed stream; one entry per (runtime epoch, block) keeps
    // a detector appearing on both streams single under correlation
    // (design §Delay vs stop contradiction; editions/
    // native_physical_owner.md)
    private List<DetectorEntry> DetectorEntries(BlockOccupancyTick tick, DateTimeOffset now)
    {
        // Only rising edges count: the block is now known and occupied, and it was not already
        // known and occupied. Latency is one fixed period per aged tick plus one, plus the wall
        // time since the last state change, clamped to zero if that change lies ahead of now. With
        // a 20 ms period, age 2 and a change 15 ms ago, the latency is 3 × 20 + 15 = 75 ms.
        var entries = tick.Changes
            .Where(row => row.After.Known && row.After.Occupied
                && row.Before is not { Known: true, Occupied: true })
            .Select(row => new DetectorEntry(row.After.BlockId, row.After.InputEpoch,
                FixedStepClock.Period * (world.DetectorEntryAgeTicks(row.After) + 1)
                + (now > row.After.LastStateChange ? now - row.After.LastStateChange : TimeSpan.Zero),
                Fresh: false))
            .ToList();
        // Fresh reports are appended even when the same block already came from a change row.
        // Their latency counts ticks only, so SeenTicks 0 gives exactly one period.
        entries.AddRange(world.CaptureFreshOccupiedReports(tick).Select(report =>
            new DetectorEntry(report.BlockId, report.InputEpoch,
                FixedStepClock.Period * (report.SeenTicks + 1), Fresh: true)));
        return entries;
    }

    // every directed movement while propulsion is present accumulates the
    // fastest directly commanded speed step this train was ever stepped
    // to; leaving the rear anchor (crossing, detector, own movement edit)
    // starts a fresh budget. The fixed-step decay alone is wrong whenever
    // the owner's assumed drive runs ahead of the real motor: coupling,
    // permissives and restricted starts are propulsion without any new
    // order, so a drive the owner never saw moves the train -- the
    // '3' ghost like-detector sequences
    // (evidence/native_runtime_physical_owner_20260519_233558.json,
    // native_physical_position.md). Pre-owned retarget steps float the
    // reach to the faster ceiling immediately: the speed-change physics
    // this move honours (native_physical_shared_authority.md, design
    // §Authority through signal-governed movement) runs, so nothing
    // meanders at an unearned alert estimate around curves.
    private void AccumulateReach(PhysicalTrainControl train, NativePhysicalPositionEstimate previous, TimeSpan elapsed)
    {
        // A new anchor restarts the budget at zero before this step's distance is added, so reach
        // never carries over from a different anchor.
        if (train.ReachAnchorId != previous.AnchorId)
        {
            train.ReachAnchorId = previous.AnchorId;
            train.ReachMm = 0d;
        }

        // pre-owned retarget steps must float the reach like own drives
        // do: the governed envelope below settles at restricted among
        // other signals, and float motion does not slow below the
        // commanded ceiling (native_physical_shared_authority.md
        // §Zero-axis physical worlds) -- a slower envelope must never
        // age an invisible mover's reach off the evidence it is
        // crossing (evidence/
        // native_runtime_physical_owner_20260521_150052.json)
        if (train.Applied <= 1
            && previous.EstimatedSpeedStep <= 1 && train.Position.EstimatedSpeedStep <= 1) return;
        // Without speed settings the ceiling is unbounded, so one nonzero interval makes every
        // reachable detector plausible. With a ceiling of 300 mm/s and 0.25 s elapsed, reach grows
        // by 75 mm.
        var ceiling = controlSpeeds is null
            ? double.PositiveInfinity
            : NativePhysicalSpeedPlausibility.CeilingMmPerSecond(controlSpeeds, train.Definition);
        train.ReachMm += ceiling * elapsed.TotalSeconds;
    }

    // design editions/native_physical_world.md §Unowned motion begins
    // at the departure's physical start: the settle clock stays
    // frozen from Stop until that start is observed; it starts only
    // from a zero rate the estimator observed standing still, and the
    // settle interval runs from the physical start
    private void StartedFromStandLocked(PhysicalTrainControl train)
    {
        // stamp-at-clock: a wait loop delayed past "stopped" skews the
        // anchor clock in the worst possible direction (19:23:34
        // relay: an 11 s stop freighter skewed 18:52 mm of reach);
        // this train reads the fixed-step clock every other consumer
        // shares (editions/native_physical_operator_epoch.md §The
        // operator epoch);
        train.StartedFromStandAt = OwnerNow();
        // design §Authority through signal-governed movement: the
        // train already standing on an occupied block is the zero-axis
        // movement's occupied start; reports of its own are never
        // foreign
        var world = this.world.Capture();
        // A train missing from the world has no own blocks, so every occupied block counts as
        // foreign at start.
        var own = world.Trains.TryGetValue(train.Definition.TrainId, out var standing)
            ? standing.Placement.OccupiedBlockIds
            : ImmutableArray<Guid>.Empty;
        // This replaces the whole set. The later note only adds to it, and only the forget pass
        // ever removes entries.
        train.ForeignAtStart = world.Blocks.Values.Where(row => row.Known && row.Occupied).Select(row => row.BlockId)
            .Concat(this.world.CaptureFreshOccupiedReports().Select(row => row.BlockId))
            .Where(block => !own.Contains(block))
            .ToHashSet();
    }

    // design §Stop: a block already occupied ahead at start may only
    // be observed newly emptying, never failed against the untraveled
    // start -- the occupied start is observed again at every detection
    private void NoteOccupiedAheadForeignLocked(PhysicalTrainControl train, BlockOccupancyTick pass)
    {
        var world = this.world.Capture(pass);
        var own = world.Trains.TryGetValue(train.Definition.TrainId, out var standing)
            ? standing.Placement.OccupiedBlockIds
            : ImmutableArray<Guid>.Empty;
        // This is a union, so a block seen foreign once stays foreign until the forget pass clears
        // it.
        train.ForeignAtStart.UnionWith(world.Blocks.Values.Where(row => row.Known && row.Occupied).Select(row => row.BlockId)
            .Concat(this.world.CaptureFreshOccupiedReports(pass).Select(row => row.BlockId))
            .Where(id => !own.Contains(id)));
    }

    // design editions/native_physical_operator_epoch.md §The
    // interval: motion starts at the earlier of the recorded
    // stand-stop and the operator epoch, and every meter the train
    // provably traveled before the epoch is discharged
    private static void StartMotionClockLocked(PhysicalTrainControl train, DateTimeOffset now)
    {
        if (train.StartedFromStandAt is not { } stop) return;
        train.StartedFromStandAt = null;
        // Motion starts at the earlier of the stand-stop stamp and now, so a stamp that lies ahead
        // of now cannot push the start later.
        var start = stop < now ? stop : now;
        train.ReachAnchorId = train.Position.AnchorId;
        train.ReachMm = 0d;
        // The estimate time only moves forward. The sub-tick remainder is cleared because it
        // belonged to the old timestamp.
        if (start <= train.Position.EstimatedAtUtc) return;
        train.Position = train.Position with
        {
            EstimatedAtUtc = start,
            SubTickSeconds = 0d
        };
    }

    // design editions/native_physical_detection.md §When 'no longer
    // seen' is provable: replacing a block's foreign report with
    // another asserts 'two objects', so a report is forgotten only on
    // the other side of the blind interval -- a trusted unknown after
    // an open or declared motion read (unless a fresh report re-saw
    // it), never while the watchdog still reads and believes the bus
    private void ForgetEndedForeignReportsLocked(BlockOccupancyTick pass)
    {
        // This cheap exit avoids capturing the world when no train holds a foreign block.
        if (controls.Values.All(row => row.ForeignAtStart.Count == 0)) return;
        var state = world.Capture(pass);
        var fresh = world.CaptureFreshOccupiedReports(pass).Select(row => row.BlockId).ToHashSet();
        // A block is forgotten only when it is known, unoccupied and not re-seen in a fresh
        // report. Unknown or missing blocks stay foreign.
        foreach (var train in controls.Values)
            train.ForeignAtStart.RemoveWhere(block => state.Blocks.TryGetValue(block, out var row)
                && row.Known && !row.Occupied && !fresh.Contains(block));
    }

    // plausibility so far: the settled anchor past the detector, or a
    // directed path whose distance to the detector block has been
    // travelled on accumulated reach -- an edit measured today says
    // nothing about a switch that was not crossed (16:23 side evidence,
    // native_physical_position.md)
    private bool PlausiblyReached(PhysicalTrainControl train, Guid block,
        IReadOnlyList<NativePhysicalManualPathSegment> path)
    {
        // A crossing or a held block is proof on its own, whatever the reach is.
        if (train.Position.Crossings.Any(row => row.NodeId == block)) return true;
        if (train.Position.HeldBlockId == block) return true;
        // Reach counts only while it still belongs to the current anchor; otherwise the budget is
        // zero.
        var reach = train.ReachAnchorId == train.Position.AnchorId ? train.ReachMm : 0d;
        var travelled = 0d;
        foreach (var segment in path)
        {
            travelled += Math.Abs(segment.ToMm - segment.FromMm);
            // Distance accumulates up to the first segment that ends at the block, with a small
            // tolerance for rounding. Segments of 400 mm and 250 mm need a reach of at least 650
            // mm.
            if (segment.EndNodeId == block) return travelled <= reach + 1e-6;
        }

        return false;
    }

    private void CorrelateControlDetectors(List<DetectorEntry> entries, BlockOccupancyTick tick,
        DateTimeOffset now, long batchTicks, DateTimeOffset batchUtc,
        Dictionary<(Guid Train, Guid Block, Guid Epoch, long Sequence), AcceptedDetectorEntry> attributed)
    {
        var blocks = input.Definition.Blocks.Select(row => row.BlockId).ToHashSet();
        var world = this.world.Capture(tick);
        var reserved = CaptureReservationsLocked(world);
        foreach (var detected in entries)
        {
            var block = detected.BlockId;
            // A block that already has a physical occupant is never attributed to a controlled
            // train.
            if (world.PhysicalOccupants.ContainsKey(block)) continue;
            var arriving = ArrivalForLocked(block, world, reserved);
            var candidates = new List<(PhysicalTrainControl Train, Guid EdgeId)>();
            // Only trains commanded above step 1 compete, and never for a block they hold as
            // foreign. A reserving arrival restricts the candidates to that train; otherwise
            // trains are excluded from blocks reserved for another.
            foreach (var control in controls.Values.Where(row => row.Applied > 1 && !row.ForeignAtStart.Contains(block)
                         && (arriving is { } reserver ? row.Definition.TrainId == reserver
                             : !ReservedForOther(reserved, block, row.Definition.TrainId))))
            {
                // A held block with a known entry edge wins immediately and skips the crossing and
                // path tests.
                if (control.Position.HeldBlockId == block && control.Position.HeldEntryEdgeId is { } entry)
                {
                    candidates.Add((control, entry));
                    continue;
                }

                var occupied = world.Trains.TryGetValue(control.Definition.TrainId, out var placed)
                    ? placed.Placement.OccupiedBlockIds
                    : ImmutableArray<Guid>.Empty;
                // The first crossing into a real block that is unoccupied and not dark decides the
                // outcome. If it names another block, this train drops out rather than falling
                // back to its path.
                if (control.Position.Crossings.FirstOrDefault(row => blocks.Contains(row.NodeId)
                        && !occupied.Contains(row.NodeId) && !DarkTerritory.Contains(row.NodeId)) is { } crossed)
                {
                    if (crossed.NodeId == block) candidates.Add((control, crossed.IncomingEdgeId));
                    continue;
                }

                var directed = EvaluateControl(control, control.Applied, control.Forward, tick, false,
                    NativePhysicalMovementRead.DirectedPath).Path;
                // Likewise, the first such node on the directed path must be this block. Unless a
                // reservation marks the arrival, the accumulated reach must also cover the
                // distance to it.
                if (directed.FirstOrDefault(row => row.EndNodeId is { } node
                        && blocks.Contains(node) && !occupied.Contains(node) && !DarkTerritory.Contains(node))
                    is { EndNodeId: not null } finalSegment && finalSegment.EndNodeId == block
                    && (arriving is not null || PlausiblyReached(control, block, directed)))
                    candidates.Add((control, finalSegment.EdgeId));
            }

            // Zero or several candidates leave the detector unattributed; an ambiguous match never
            // moves a train.
            if (candidates.Count != 1) continue;
            var (train, edgeId) = candidates[0];
            // A detector inside the declared blocks of a live coupling's cut is attributed to the
            // cut, not to the train.
            if (LiveCoupling(train, tick, out var coupling)
                && world.Engineless.FirstOrDefault(row => row.TrainId == coupling.CutId)
                    is { } cut && CutDeclaredBlocks(cut).Contains(block)) continue;
            if (!this.world.ObserveControlDetector(train.Definition.TrainId, block, train.Forward, now, tick)) continue;
            // a lap stream yields every (epoch, sequence) fed to it,
            // held passes and stale world copies included; the batch-
            // relative effects below run once per detector event, not
            // once per feed (an 84-ticks-wide replay charged one
            // block's calibration observation 85 times)
            ObserveLapEntryLocked(train.Definition.TrainId, block, edgeId, train.Forward, tick);
            // The key includes epoch and sequence, so a replayed feed charges calibration only
            // once per detector event.
            if (attributed.TryAdd((train.Definition.TrainId, block, tick.RuntimeEpoch,
                    tick.TickSequence), new AcceptedDetectorEntry(detected.InputEpoch, now, detected.Latency)))
                ObserveDynamicCalibration(train, block, batchTicks, batchUtc, tick);
            var edge = input.Definition.Edges.Single(row => row.Id == edgeId);
            var previous = train.Position;
            // A train already anchored to a block, or one entering at unknown depth, is
            // re-anchored by block entry instead of by edge geometry.
            if (previous.BlockId is not null || EntersAtUnknownDepth(block))
            {
                // unknown depth also anchors Held: hanging in space
                // on the observed edge was the defect, not a proof
                AnchorBlockEntryLocked(train, block, edge.Id, train.Forward, now,
                    detected.Latency, tick);
                // The world is captured again after each anchor change so that later entries in
                // this batch see the updated placements.
                world = this.world.Capture(tick);
                continue;
            }

            train.AnchorProof.Retire();
            train.AnchorProof = new SourceTenureProof();
            // A reversing train's estimate is its front, but the detector sees its rear. The front
            // is derived instead, and freight coupling is revoked whether or not that succeeds.
            if (!train.Forward)
            {
                // control freight's estimate is its front (design
                // §Forward facing and display names): the carrying
                // block is observed at its rear, so the anchor moves
                // to the front per directed topology; ambiguous,
                // disconnected or unmeasured equipment does not anchor
                if (TryDeriveFrontFromRear(train, edge, block, world, now, out var frontAnchor, out var anchorSource))
                {
                    train.Position = frontAnchor;
                    train.AnchorSource = anchorSource;
                    RevokeFreightCoupling(train.Definition.TrainId);
                }
                else
                {
                    train.Position = train.Position with
                    {
                        Reason = "native_physical_freight_front_anchor_required"
                    };
                    train.Reason = "native_physical_freight_front_anchor_required";
                    RevokeFreightCoupling(train.Definition.TrainId);
                }

                world = this.world.Capture(tick);
                continue;
            }

            // Entering at the edge's target puts the anchor at the full edge length; otherwise it
            // sits at offset zero. The speed estimate is carried across the re-anchor.
            var trailing = edge.TargetNodeId == block;
            train.Position = controlEstimator!.Anchor(previous.TrainId, previous.LocomotiveId,
                edge.Id, trailing ? edge.LengthMm : 0d, train.Forward == trailing, now) with
            {
                EstimatedSpeedStep = previous.EstimatedSpeedStep,
                EstimatedForward = previous.EstimatedForward
            };
            train.AnchorSource = "detector-anchor";
            ReconcileRestrictedDetectorPassage(train, previous, block, edge.Id, ControlPointPositions(), tick);
            world = this.world.Capture(tick);
        }
    }

    // hold-to-stop: predetermined entry actions -> measured
    // Stopping -> immutable hold. Each stop is the typed
    // operating-axis stop; a displayed speed-0 edit goes out only when
    // the world is floated (design editions/native_physical_world.md
    // §Authority after ownerless motion), and speeds return only from a
    // fresh replace.
    private async Task HoldControlAsync(string hold)
    {
        using var passes = NativePhysicalPassScope.Live("a layout hold stops every train, as a command");
        // measured rolling states refusing a stop is not failure:
        // the retained hold confirms axis-zero shutdown when the
        // axis records express it (design §Safety states and failure
        // classes, editions/native_physical_world.md §Authority after
        // ownerless motion)
        lock (gate)
        {
            // A repeated request for the same hold, or a hold with no active control, changes
            // nothing and sends no stop.
            if (!controlActive || controlHold == hold) return;
            EnterLayoutHoldLocked(hold, LayoutHoldKind.Authority, controls.Values,
                "authority_changed");
            phase = "manual_control_held";
            revision++;
            controlRevision++;
        }

        RuntimeTrace.Write("physical control held: " + hold);
        await CompleteLayoutHoldAsync(hold).ConfigureAwait(false);
        // The hardware stop-all goes out only after the hold has completed.
        var result = await hardware.StopAllManualTrainsAsync(lease).ConfigureAwait(false);
        // runtime-owned dispatch holds wait only for the world-driver
        // axis-zero proof (design §Stop), never a repaint step
        await HoldDispatchAsync(hold, false).ConfigureAwait(false);
        lock (gate)
        {
            ApplyControlStops(result, null);
            foreach (var train in controls.Values)
            {
                // Only an accepted stop resets the commanded step and settles the estimate. A
                // refused or uncertain stop leaves the train's motion state as it was.
                if (result.Accepted)
                {
                    train.Applied = 1;
                    train.MotionUncertain = false;
                    SettleStoppedEstimate(train);
                }

                // Uncertain outranks accepted, so an accepted stop whose effect is unknown still
                // reads as uncertain.
                train.Status = result.EffectUncertain ? "uncertain" : result.Accepted ? "accepted" : "refused";
                train.Reason = result.Reason ?? hold;
            }

            controlRevision++;
        }
    }

    // design editions/native_physical_world.md §End: 'end means end';
    // design editions/native_physical_session_record.md: the stops
    // confirmed, the owner state closes whole (world, Held expiry,
    // roster, hold, clock, attendance) under one gate pass and the
    // generation retires with it, then the save packages leave open to
    // close order; a token save signal re-records live interval spans
    // into the command record, and a save that cannot complete
    // returns an explicit refusal, never a success whose save did not
    // happen. Returns whether a session was actually closed.
    private async Task<bool> EndControlForReleaseAsync()
    {
        bool hadWork;
        // The flags are read under the gate, but the stop is awaited outside it so the gate is not
        // held across I/O.
        lock (gate) hadWork = controlActive || controlEnding
            || (physicalSessionOpened && liveSessionSave is null);
        if (!hadWork) return false;
        var request = new PhysicalControlRequest(
            new PhysicalStartupRequest(
                Scope.MountId, Scope.LayoutId, Scope.CatalogRevision, Scope.DefinitionRevision, Scope.RuntimeId,
                SessionId),
            null, null, null, true, false);
        var result = await StopControlAsync(request, "/api/v1/organization-files/physical-control/end").ConfigureAwait(false);
        // Failure throws with the stop error rather than returning false. False only means there
        // was nothing to close.
        return result.Success
            ? true
            : throw Invalid(result.ErrorMessage ?? "native_physical_stop_unconfirmed");
    }

    // design §Stop: the train's own axis-zero proof, measured or
    // declared; the generation guard lets a newer command supersede an
    // older stop confirmation without erasing its own progress.
    private void BeginObservationStopLocked(PhysicalTrainControl train, string reason,
        List<PhysicalTrainControl> stops)
    {
        DrainSensorCalibrationAdmitted(train, "sensor_calibration_command_changed");
        // the retained command record drops with the attempt it
        // belonged to (design §The released protocol): no capture
        // proceeds on a record its driver already forgot
        InvalidateUnfinishedBraking(train, "braking_capture_command_changed", true);
        RetireStaleCommandAttempt(train);
        // The generation is bumped before cancelling, so a completion from the older stop can
        // recognise that it was superseded.
        train.Generation++;
        train.Stop?.Cancel();
        train.Stopping = true;
        // an automatic schedule's phases own their requests; the
        // schedule waiter observes the measurement instead
        if (train.IntentId == Guid.Empty) train.Requested = 0;
        // The request step is zeroed only for manual control; schedule-owned trains keep theirs.
        train.Reason = reason;
        stops.Add(train);
    }

    /// <summary>
    /// Retained movement needs no positive block. The allowed step must either cover the applied
    /// step, or cover a smaller retained request above 1. In that case there must be a pending
    /// command, or no required stop together with an active proof retry, either manual or from a
    /// live moving or arriving schedule run.
    /// </summary>
    private bool RetainedMovementPermitted(PhysicalTrainControl train,
        NativePhysicalControlEvaluation evaluated) =>
        !evaluated.BlocksPositive
        && (evaluated.AllowedStep >= train.Applied
            || (train.RetainedRequestPlan?.RequestedSpeedStep ?? train.Requested) is > 1 and var retained
                && retained < train.Applied
                && evaluated.AllowedStep >= retained
                && (train.Pending is not null
                    || evaluated.Safety is not { RequiresStop: true }
                    && (train.ManualProofRetry
                        || scheduleRuns.Values.Any(run => ReferenceEquals(run.Train, train)
                            && run.DriveProofRetry && !run.Terminal
                            && run.Status is "moving" or "arriving"))));

    internal NativePhysicalControlObservationSeam ArmControlObservationProbeSeam()
    {
        var seam = new NativePhysicalControlObservationSeam(this);
        // Swapping in the new seam disposes the one it replaces, so at most one seam is armed.
        Interlocked.Exchange(ref controlObservationSeam, seam)?.Dispose();
        return seam;
    }

    internal async Task<NativePhysicalControlObservationSeam> ArmControlObservationProbeSeamBetweenPhasesAsync(
        Action configure, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(configure);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, observationStop.Token);
        // Arming happens between observation phases: the observation semaphore is held while
        // configure runs.
        await worldObservation.WaitAsync(linked.Token).ConfigureAwait(false);
        var observing = true;
        NativePhysicalControlObservationSeam? seam = null;
        try
        {
            seam = ArmControlObservationProbeSeam();
            configure();
            // The local is cleared so that finally disposes the seam only when configure threw.
            var armed = seam;
            seam = null;
            return armed;
        }
        finally
        {
            seam?.Dispose();
            if (observing) worldObservation.Release();
        }
    }

    /// <summary>
    /// The seam is cleared only if it is still the armed one, so a stale disarm cannot remove a
    /// newer seam.
    /// </summary>
    internal void DisarmControlObservationProbeSeam(NativePhysicalControlObservationSeam seam) =>
        Interlocked.CompareExchange(ref controlObservationSeam, null, seam);

    private Task AwaitControlObservationProbeSeamAsync(NativePhysicalControlObservationCapture capture,
        CancellationToken cancellation) =>
        Volatile.Read(in controlObservationSeam) is { } seam
            ? seam.AwaitAsync(capture, cancellation)
            : Task.CompletedTask;

    // every entry retains its controller's latest binding decision:
    // idling resets the reason, refusals classify persistently;
    // 'hold-to-stop' -- no cancellation path closes this column
    private string? SetPhysicalControl(PhysicalDispatchRequest request)
    {
        // An empty identifier is rejected just like one that cannot be parsed.
        if (!Guid.TryParse(request.ResourceId, out var controlId) || controlId == Guid.Empty)
            return "physical_dispatch_command_invalid";
        var refusal = world.CommandControl(controlId, request.Position);
        // the held outputs drain on the issuing request: the controller
        // bindings a held handle drives take effect before the keymap
        // answers, and the reversal interlock reads post-bind levers
        // (command_ownership.md §Cab controls)
        if (refusal is null) DrainPhysicalControlOutputs();
        return refusal;
    }

    // only the readiness roster behind a full stop (design editions/
    // native_physical_automation.md §Control detectors: armed again)
    private string? ResetPhysicalFlagman(PhysicalDispatchRequest request)
    {
        if (!Guid.TryParse(request.ResourceId, out var controlId) || controlId == Guid.Empty)
            return "physical_dispatch_command_invalid";
        return world.ResetFlagman(controlId);
    }

    private void DrainPhysicalControlOutputs()
    {
        // works are enqueued as they happen (design §Control
        // detectors: the beam is the press), in ascending
        // bind-command order even across controllers; overflow fails
        // loud at 4096, never a silent drop
        var drained = world.DrainControlOutputs();
        lock (gate)
        {
            // A default (uninitialised) array is treated as empty rather than enumerated.
            foreach (var request in drained.IsDefault
                         ? ImmutableArray<NativePhysicalAutomationRuntime.ControlOutputRequest>.Empty
                         : drained)
            {
                // Past 4096 queued items each extra request is recorded as a queue-full result
                // instead of being dropped silently.
                if (controlOutputWork.Count >= 4096)
                {
                    world.RecordControlOutput(request.ControlId, ControlOutputQueueFull);
                    continue;
                }

                controlOutputWork.Enqueue(request);
            }

            // A worker starts only when work exists, no hold applies and no worker is already
            // running.
            if (controlOutputWork.Count > 0 && ControlOutputHold() is null && controlOutputWorker is null)
                controlOutputWorker = Task.Run(RunPhysicalControlOutputsAsync);
        }
    }

    /// <summary>
    /// When control is inactive or ending, the waiting state acts as the hold.
    /// </summary>
    private string? ControlOutputHold() =>
        controlActive && !controlEnding ? controlHold : ControlOutputWaiting;
}
