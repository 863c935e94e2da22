using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner
{
    private void RevokeAllCabLiveLocked()
    {
        // The keys are copied first so that retiring an assignment can change cabAssignments
        // without breaking this loop. retainWaiting: false drops waiting state as well.
        foreach (var trainId in cabAssignments.Keys.ToArray())
        {
            RetireLiveAssignmentLocked(trainId, requestStop: false);
        }
    }

    private (bool Accepted, string? Reason) CabAuthorityLocked(NativePhysicalCabIntention intention, CabLiveAssignment? live, PhysicalTrainControl? train, Dictionary<Guid, HardwareThrottleInputSource> sources, PhysicalCabAssignmentRequest? request)
    {
        // The checks run in a fixed order and the first one that fails supplies the reason. A
        // missing, replaced or revoked assignment is reported as awaiting confirmation before any
        // control, hold or hardware state is looked at.
        if (live is null || train is null || !ReferenceEquals(live.Train, train) || Volatile.Read(ref live.Revoked) != 0)
        {
            return (false, "awaiting_confirmation");
        }

        if (!controlActive || controlEnding)
        {
            return (false, "native_physical_control_inactive");
        }

        if (HardwareCommandFence.ReadNativeManualAuthorization(live.Authorization) is { } authorizationProblem)
        {
            return (false, authorizationProblem);
        }

        if (train.Actor != live.Actor)
        {
            return (false, "native_physical_control_claim_required");
        }

        if (controlHold is { } hold)
        {
            return (false, hold);
        }

        if (hardware.CaptureManualControlRefusal(lease) is { } manualControlProblem)
        {
            return (false, manualControlProblem);
        }

        if (!sources.TryGetValue(intention.SourceConnectionId, out var source) || !source.Connected)
        {
            return (false, "cab_throttle_bus_not_connected");
        }

        // The full chain, under this lock: the connection's proof, the input epoch's proof and
        // the client's proof must all still hold.
        if (live.ConnectionProof is not { IsValid: true }
            || live.InputProof is not { IsValid: true }
            || live.ClientProof is not { IsValid: true })
        {
            return (false, "loconet_input_changed");
        }

        if (TrainHasContestLocked(intention.TrainId))
        {
            // Defense in depth behind the emission gate: contested decoders are never proposed.
            return (false, "physical_cab_real_address_contested");
        }

        // With no request, the assignment's own job request is rebuilt under the current startup
        // scope. With a request, its engineer and hostler job fields are carried into a fresh
        // control request for this train.
        var jobRequest = request is null ? live.JobRequest(StartupScope()) : Jobbed(request, intention.TrainId);
        var jobProblem = AdmitPhysicalJobIdentity(jobRequest, train, live.Actor, default);
        return jobProblem is null ? (true, null) : (false, jobProblem);
    }

    private static ImmutableArray<PhysicalCabConsist> ProjectCabConsists(NativePhysicalWorldSnapshot worldState)
    {
        // Only LEASE addresses with an owning train are projected here, and only consists
        // without control problems.
        var builder = ImmutableArray.CreateBuilder<PhysicalCabConsist>();
        // Ordering by virtual address keeps the projected list stable from one snapshot to the
        // next.
        foreach (var consist in worldState.Consists.Values.OrderBy(row => row.Binding.Definition.VirtualAddress))
        {
            if (!consist.ControlProblems.IsEmpty)
            {
                continue;
            }

            var definition = consist.Binding.Definition;
            if (!ConsistAddressRegistry.IsLease(definition.VirtualAddress) || definition.TrainId == Guid.Empty)
            {
                continue;
            }

            builder.Add(new PhysicalCabConsist(definition.TrainId, definition.ConsistId, CabTrainName(definition.TrainId, null, worldState), definition.VirtualAddress));
        }

        return builder.ToImmutable();
    }

    private static string CabTrainName(Guid trainId, PhysicalTrainControl? train, NativePhysicalWorldSnapshot worldState)
    {
        if (train is not null)
        {
            return Name(train.Definition.Name);
        }

        // The name is looked up in a fixed order: the live control, then a consist bound to the
        // train, then known trains, then the local placement. Name(null) is the last resort.
        var lease = worldState.Consists.Values.FirstOrDefault(row => row.Binding.Definition.TrainId == trainId);
        if (lease is not null)
        {
            return Name(lease.Binding.Definition.Name);
        }

        return worldState.KnownTrains.TryGetValue(trainId, out var known)
            ? Name(known.Name)
            : worldState.Trains.TryGetValue(trainId, out var local) ? Name(local.Placement.DisplayName) : Name(null);
    }

    private PhysicalControlRequest Jobbed(PhysicalCabAssignmentRequest request, Guid trainId) =>
        new(request.Startup, trainId, null, null, true, false)
        {
            EngineerJobId = request.EngineerJobId,
            EngineerAssignmentGeneration = request.EngineerAssignmentGeneration,
            HostlerJobId = request.HostlerJobId,
            HostlerAssignmentGeneration = request.HostlerAssignmentGeneration
        };

    private void CabReceipt(string action, Guid actor, Guid? trainId, string status, string? reason)
    {
        cabReceipt = new(Guid.NewGuid(), action, actor, trainId, status, reason);
        // A receipt changes both the assignment revision and the general cab revision, so
        // observers of either see it.
        cabAssignmentRevision++;
        cabRevision++;
    }

    private PhysicalCabAssignmentResult CabRefused(string error) =>
        new(false, CabSnapshot(null), error);

    private void StopContestedTrainLocked(Guid trainId)
    {
        if (!controls.TryGetValue(trainId, out var train))
        {
            return;
        }

        // One owner per adjudication: the alarm is a fact about the consist, so repeats key off
        // the train and its captured definition — not the dial that happened to read. A stop in
        // flight is never abandoned; when it lands, adjudication re-reads the CURRENT evidence.
        if (ContestStopCurrentLocked(train) && train.ContestStop is { IsCompleted: false })
        {
            return;
        }

        // The generation line alone: no line release, no held release. Connections come from
        // the definition's power units, falling back to its output connection.
        StopTrainLocked(train, "decoder_contested", stopping: false, retireCabAssociation: false);
        train.MotionUncertain = true;
        // Only units that have a connection and a positive real address are stopped. A unit whose
        // connection is Guid.Empty uses the definition's output connection, and duplicates
        // collapse in the set built below.
        var connections = train.Definition.PowerUnits
            .Where(unit => !unit.WithoutConnection && unit.RealDccAddress > 0)
            .Select(unit => unit.ConnectionId == Guid.Empty ? train.Definition.OutputConnectionId : unit.ConnectionId)
            .ToArray();
        var content = files.CaptureRuntimeSourceTenureForStopObservation(input);
        // The identity captures generation, definition and the source tenure. Completion code
        // publishes only while this exact identity is still current.
        var identity = new ContestStopIdentity(train.Generation, train.Definition, content, content?.Proof);
        // A fresh stop opens with NO prior answer: receipt down for honest observers, and any
        // stand held for the OLD operation is void — none of its units is a new observation.
        train.ContestStopReceipt = null;
        train.ContestStand = null;
        var operation = StopContestedUnitsAsync(train, connections.ToHashSet(), identity);
        train.ContestStop = operation;
        // The task and its owner are stored together so that later checks can tie a completion to
        // the stop that produced it.
        train.ContestStopOwner = new(identity, operation);
    }

    private async Task<NativeCabContestStopObservation> StopContestedUnitsAsync(
        PhysicalTrainControl train, IReadOnlySet<Guid> connections, ContestStopIdentity identity)
    {
        ImmutableArray<NativeEndStopUnit> units;
        try
        {
            await ControlDispatchHeldForTestsAsync(CancellationToken.None).ConfigureAwait(false);
            units = await hardware.EndStopTrainAsync(lease, train.Definition, train.Forward, connections, explicitHumanStop: false).ConfigureAwait(false);
        }
        catch (Exception fault)
        {
            // An exception is a failed observation, never an authorization; the trace carries
            // only the exception type.
            Trace.TraceError("Contested train stop fault. Train {0}; exception {1}.", train.Definition.TrainId, fault.GetType().Name);
            // The observation keeps the full type name and message. Only the trace is limited to
            // the short type name.
            var failed = new NativeCabContestStopObservation(ImmutableArray<NativeEndStopUnit>.Empty, fault.GetType().FullName, fault.Message);
            lock (gate)
            {
                // A stop overtaken by a newer identity publishes nothing here, so it cannot
                // overwrite the newer stop's receipt or status.
                if (ContestStopIdentityCurrentLocked(train, identity))
                {
                    // Published BEFORE the control state follows: adjudication reads received
                    // units, never implied safety from a stop the end never saw.
                    train.ContestStopReceipt = failed;
                    train.Status = "refused";
                    train.Reason = "native_physical_stop_unconfirmed";
                    controlRevision++;
                }
            }

            return failed;
        }

        var observation = new NativeCabContestStopObservation(units, null, null);
        lock (gate)
        {
            if (ContestStopIdentityCurrentLocked(train, identity))
            {
                // One atomic publication: the receipt and the stand it answers land together,
                // so an adjudication that proceeds can never estimate against a unit set that
                // is not the one its stop received.
                train.ContestStopReceipt = observation;
                // Only Stopped and AlreadyStopped units enter the stand. Unconfirmed or other
                // outcomes never count as stopped.
                train.ContestStand = new(identity, units.Where(row => row.Outcome is NativeEndStopOutcome.Stopped or NativeEndStopOutcome.AlreadyStopped)
                    .Select(row => (row.Target.ConnectionId, row.Target.Address, row.Target.LocomotiveId))
                    .ToImmutableHashSet());
                // The first unconfirmed unit decides the refusal reason. If that unit has no
                // reason, the generic unconfirmed-stop reason is used.
                var unconfirmed = units.FirstOrDefault(row => row.Outcome == NativeEndStopOutcome.Unconfirmed);
                if (unconfirmed is not null)
                {
                    train.Status = "refused";
                    train.Reason = unconfirmed.Reason ?? "native_physical_stop_unconfirmed";
                }
                controlRevision++;
            }
        }

        return observation;
    }

    internal Task<NativeCabContestStopObservation>? ContestStopForTests(Guid trainId)
    {
        lock (gate)
        {
            return controls.GetValueOrDefault(trainId)?.ContestStop;
        }
    }

    private static bool CustodyMatches(CabInputEvent reported, LocoNetDecoderCustody custody) =>
        custody.ConnectionEpoch == reported.ConnectionEpoch
        && custody.InputEpoch == reported.InputEpoch
        && custody.Address == reported.Address;

    private void RecordContestEvidenceLocked(CabInputEvent reported, Guid trainId)
    {
        // Evidence is kept per connection, address and train, so one address claimed against two
        // trains holds two separate entries.
        var key = (reported.ConnectionId, reported.Address, trainId);
        if (!cabContestEvidence.TryGetValue(key, out var evidence))
        {
            evidence = new();
            cabContestEvidence[key] = evidence;
        }

        var custody = reported.DecoderCustody;
        // A custody counts only when its connection epoch, input epoch and address all match the
        // report. A custody from another epoch is treated the same as having none.
        if (custody is not null && CustodyMatches(reported, custody))
        {
            evidence.Custodies[custody.Id] = custody;
            return;
        }

        // Turned on something we cannot account for: no removal on this dial earns clearance.
        evidence.Unresolved = true;
    }

    private void ClearContestAfterTakeoverLocked(Guid trainId, Guid connectionId, int address)
    {
        var key = (connectionId, address, trainId);
        cabContestEvidence.Remove(key);
        // If the key was not marked contested, this returns before publishing routes and without
        // bumping cabRevision.
        if (!cabContested.Remove(key))
        {
            return;
        }

        PublishContestedRoutesLocked();
        // The assignment is reset only when no other unit of the train remains contested.
        if (!TrainHasContestLocked(trainId) && cabAssignments.TryGetValue(trainId, out var live))
        {
            live.Desired?.Revoke();
            live.Desired = null;
            // History was proved against old evidence; hardware history must not satisfy the
            // cleared dial, and the next tick PROPOSES the current desire afresh rather than
            // re-proposing the speed it believed before the contest.
            live.LastAdmittedSpeed = null;
            live.LastAdmittedForward = null;
            // Freeze everything older than this clearance: events decoded before it never earn
            // continuity, so a true read stream proposes only after the NEXT report passes.
            live.CompletedOutputSpeed = null;
            live.CompletedOutputForward = null;
            DropCabPositiveLocked(trainId);
            Interlocked.Exchange(ref live.Contested, 0);
            live.CommandStatus = null;
            live.CommandReason = null;
        }
        cabRevision++;
    }

    private void PruneReleasedCabContestsLocked(CabInputBatch batch)
    {
        // Evidence comes only from valid connection and input proofs: without them the off-bus
        // input may have missed decoder removals, so this batch clears nothing.
        if (batch.ConnectionProof is not { IsValid: true } || batch.InputProof is not { IsValid: true })
        {
            return;
        }

        var changed = false;
        var cleared = new HashSet<Guid>();
        // The rows are snapshotted because entries may be removed from cabContestEvidence during
        // the loop.
        foreach (var (key, evidence) in cabContestEvidence.Where(row => row.Key.Item1 == batch.ConnectionId).ToArray())
        {
            if (cabTakeoversInProgress.Contains(key))
            {
                // A takeover in progress keeps owning this key until it settles.
                continue;
            }

            // Only custodies held in this batch's connection and input epochs, released at or
            // before the batch's latest sequence, may clear.
            foreach (var (custodyId, custody) in evidence.Custodies.Where(row => row.Value.ConnectionEpoch == batch.ConnectionEpoch
                && row.Value.InputEpoch == batch.InputEpoch
                && row.Value.ReleasedAtSequence > 0
                && row.Value.ReleasedAtSequence <= batch.LatestSequence).ToArray())
            {
                evidence.Custodies.Remove(custodyId);
                changed = true;
            }

            if (evidence.Unresolved || evidence.Custodies.Count > 0)
            {
                // Keep the projection naming a cab that still holds custody.
                var representative = evidence.Custodies.Values.FirstOrDefault();
                if (representative is not null && cabContested.TryGetValue(key, out var row))
                {
                    cabContested[key] = row with { CabId = representative.CabId };
                }
                continue;
            }

            cabContestEvidence.Remove(key);
            cabContested.Remove(key);
            cleared.Add(key.Item3);
        }

        // changed is set only by custody removals. When nothing was removed, routes are not
        // republished and cabRevision is not bumped.
        if (!changed)
        {
            return;
        }

        PublishContestedRoutesLocked();
        // A train clears only once none of its units stays contested.
        foreach (var trainId in cleared)
        {
            if (TrainHasContestLocked(trainId) || !cabAssignments.TryGetValue(trainId, out var live))
            {
                continue;
            }

            live.Desired?.Revoke();
            live.Desired = null;
            live.LastAdmittedSpeed = null;
            live.LastAdmittedForward = null;
            live.CompletedOutputSpeed = null;
            live.CompletedOutputForward = null;
            // The cursor moves only when the assignment listens on the same connection and the
            // same two epochs as this batch. Otherwise the cursor would not mean the same thing.
            if (live.ConnectionId == batch.ConnectionId
                && live.ConnectionEpoch == batch.ConnectionEpoch
                && live.InputEpoch == batch.InputEpoch)
            {
                // Positives on this epoch stay dead; the next tick proposes the current dial afresh.
                live.Cursor = batch.Cursor;
            }
            DropCabPositiveLocked(trainId);
            Interlocked.Exchange(ref live.Contested, 0);
            live.CommandStatus = null;
            live.CommandReason = null;
        }

        cabRevision++;
    }

    internal Func<bool>? CabInputFaultForTests { get; set; }

    internal long CabInputPassesForTests => Interlocked.Read(ref cabInputPasses);

    private async Task CollectCabInputAsync()
    {
        // The pass runs about every 50 ms. Each tick is awaited, so passes never overlap.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        try
        {
            while (await timer.WaitForNextTickAsync(cabStop.Token).ConfigureAwait(false))
            {
                try
                {
                    // A throwing overridable seam belongs to the consumed-input pass, never the
                    // ticker: only the token ends it.
                    if (CabInputFaultForTests?.Invoke() == true)
                    {
                        throw new InvalidOperationException("cab input fault injected by a replay");
                    }

                    ConsumeCabInput();
                    // Any successful pass resets the streak, so the hold needs that many
                    // consecutive failures.
                    cabInputFailures = 0;
                    Interlocked.Increment(ref cabInputPasses);
                }
                catch (Exception fault) when (fault is not OperationCanceledException)
                {
                    // A throw leaves the cursor unadmitted; one per streak reaches the runtime
                    // trace (no 50 ms spam), and a short streak is a transport hiccup. Only a
                    // SUSTAINED failure holds the route.
                    cabInputFailures++;
                    if (cabInputFailures == 1)
                    {
                        RuntimeTrace.Write("physical cab input pass failed: " + RuntimeTrace.Fault(fault));
                    }

                    // The test is equality, not greater-or-equal, so a single long streak requests
                    // the hold only once.
                    if (cabInputFailures == CabInputFailuresBeforeHold)
                    {
                        try
                        {
                            await HoldControlAsync(CabInputFailedHold).ConfigureAwait(false);
                        }
                        catch (Exception holdFault) when (holdFault is not OperationCanceledException)
                        {
                            // Logged here: the ticker is the caller, so nothing propagates.
                            RuntimeTrace.Write("physical cab input hold failed: " + RuntimeTrace.Fault(holdFault));
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cabStop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// One cab input pass: every throttle input source is read from its cursor outside the gate,
    /// and the batch is applied under the gate. Dialed virtual addresses become observations and,
    /// for an associated cab, actuation; reports on a registered consist's real decoder address
    /// from a foreign cab become contest evidence.
    /// </summary>
    private void ConsumeCabInput()
    {
        var sources = hardware.ListThrottleInputSources();
        lock (gate)
        {
            if (released) return;
            // A source that is no longer listed lost its input tenure with everything read under it.
            foreach (var connectionId in cabCursors.Keys.Where(id => sources.All(row => row.ConnectionId != id)).ToArray())
            {
                RetireCabSourceLocked(connectionId, CabInputBatch.Unavailable);
            }
        }
        foreach (var source in sources)
        {
            CabInputCursor? cursor;
            lock (gate)
            {
                if (released) return;
                if (!source.Connected)
                {
                    if (cabCursors.ContainsKey(source.ConnectionId))
                        RetireCabSourceLocked(source.ConnectionId, CabInputBatch.Unavailable);
                    continue;
                }
                cursor = cabCursors.GetValueOrDefault(source.ConnectionId);
            }
            // A null cursor asks from no position; the hardware call never runs under the gate.
            var batch = hardware.ReadCabInput(source.ConnectionId, cursor!);
            lock (gate)
            {
                if (released) return;
                // The cursor may have been dropped or replaced while the gate was not held.
                if (!Equals(cabCursors.GetValueOrDefault(source.ConnectionId), cursor)) continue;
                if (!batch.Success)
                {
                    // A changed tenure, an invalid cursor or a history gap means events were missed:
                    // everything read under the old cursor is retired and the next pass starts fresh.
                    if (batch.Reason is CabInputBatch.Changed or CabInputBatch.CursorInvalid or CabInputBatch.HistoryGap)
                        RetireCabSourceLocked(source.ConnectionId, batch.Reason);
                    continue;
                }
                if (cursor is not null
                    && (cursor.ConnectionEpoch != batch.ConnectionEpoch || cursor.InputEpoch != batch.InputEpoch))
                {
                    RetireCabSourceLocked(source.ConnectionId, CabInputBatch.Changed);
                }
                ApplyCabInputBatchLocked(source, batch);
                cabCursors[source.ConnectionId] = batch.Cursor;
            }
        }
    }

    private void ApplyCabInputBatchLocked(HardwareThrottleInputSource source, CabInputBatch batch)
    {
        var now = OwnerNow();
        var consists = world.Capture().Consists.Values
            .Where(row => row.ControlProblems.IsEmpty && row.Binding.Definition.TrainId != Guid.Empty)
            .Select(row => row.Binding.Definition)
            .ToArray();
        foreach (var reported in batch.Events.OrderBy(row => row.Sequence))
        {
            if (!CabEventIsCurrent(batch, reported)) continue;
            RetireStaleCabClientLocked(reported);
            // A cab dialing a registered virtual address is observed and, when associated, drives.
            var dialed = reported.Attribution == CabInputAttribution.Attributed && reported.CabId is not null
                ? consists.FirstOrDefault(row => ConsistAddressRegistry.IsLease(row.VirtualAddress)
                    && row.VirtualAddress == reported.Address)
                : null;
            if (dialed is not null)
            {
                RecordCabObservationLocked(source, batch, reported, reported.Address, dialed.TrainId, now);
                ConsiderCabActuationLocked(dialed.TrainId, source, batch, reported);
                continue;
            }
            // A report on a real decoder address of a registered consist, on that unit's
            // connection, is the same decoder the train drives.
            var owners = consists
                .Where(row => row.PowerUnits.Any(unit => !unit.WithoutConnection
                    && unit.RealDccAddress == reported.Address
                    && (unit.ConnectionId == Guid.Empty ? row.OutputConnectionId : unit.ConnectionId) == source.ConnectionId))
                .Select(row => row.TrainId)
                .Distinct()
                .ToList();
            if (owners.Count > 0)
            {
                NoteForeignDecoderReportLocked(owners, reported);
                // Only a cab's own report or motion the owner did not write is foreign; the owner's
                // own writes come back unattributed and without foreign motion.
                if (reported.Attribution == CabInputAttribution.Attributed || reported.ForeignMotion)
                {
                    foreach (var trainId in owners)
                        MarkContestedLocked(reported, trainId);
                }
                continue;
            }
            if (reported.Attribution == CabInputAttribution.Attributed && reported.CabId is not null
                && reported.Address is >= 1 and <= 9_983)
            {
                RecordCabObservationLocked(source, batch, reported, reported.Address, null, now);
            }
        }
        PruneReleasedCabContestsLocked(batch);
    }

    private void NoteForeignDecoderReportLocked(List<Guid> trains, CabInputEvent reported)
    {
        if (brakingCapture is null || brakingCapture.IsTerminal || brakingCapture.IsCompleted)
        {
            return;
        }

        // Only speed step 1, the DCC emergency stop, on a train in an open braking capture taints
        // that capture. Other steps and other trains are ignored.
        if (reported.SpeedStep is not { } step || step != 1 || !trains.Contains(brakingCapture.TrainId))
        {
            return;
        }

        // An emergency-stop report on the captured train means the braking evidence is not pure.
        brakingCaptureOutOfBand = true;
    }

    private void MarkContestedLocked(CabInputEvent reported, Guid trainId)
    {
        RecordContestEvidenceLocked(reported, trainId);
        var connectionId = reported.ConnectionId;
        var address = reported.Address;
        // The cab holding decoder custody is named in preference to the cab that sent the report.
        var cabId = reported.DecoderCustody?.CabId ?? reported.CabId;
        // Freshness must be read before the row is overwritten just below. Otherwise no contest
        // would ever look fresh and the train would never be stopped.
        var freshContest = !cabContested.ContainsKey((connectionId, address, trainId));
        cabContested[(connectionId, address, trainId)] = new PhysicalCabContestedUnit(
            connectionId,
            cabId,
            address,
            trainId,
            "physical_cab_real_address_contested");
        if (freshContest)
        {
            // A consist just lost real decoders to an outsider: it is stopped once; later events
            // on the same key arm nothing new.
            StopContestedTrainLocked(trainId);
        }
        PublishContestedRoutesLocked();
        if (cabAssignments.TryGetValue(trainId, out var live))
        {
            Interlocked.Exchange(ref live.Contested, 1);
            // Unlike a clearance, Desired is revoked but left in place, and the train's schedules
            // are paused as well.
            live.Desired?.Revoke();
            live.CommandStatus = "refused";
            live.CommandReason = "physical_cab_real_address_contested";
        }

        DropCabPositiveLocked(trainId);
        PausePhysicalSchedules(trainId, "physical_cab_real_address_contested", false);
        cabRevision++;
    }

    private void PublishRegisteredPhysicalRoutes()
    {
        var routes = ImmutableArray.CreateBuilder<(Guid ConnectionId, int Address)>();
        foreach (var consist in world.Capture().Consists.Values)
        {
            var definition = consist.Binding.Definition;
            foreach (var unit in definition.PowerUnits)
            {
                // Units without a connection, or whose real address is not a locomotive address,
                // publish no route.
                if (unit.WithoutConnection || !LocoNetSlotReceiver.IsLocoAddress(unit.RealDccAddress))
                {
                    continue;
                }

                // This uses the same fallback as the contest stop, but a route whose connection is
                // still Guid.Empty is skipped here.
                var connectionId = unit.ConnectionId == Guid.Empty ? definition.OutputConnectionId : unit.ConnectionId;
                if (connectionId != Guid.Empty)
                {
                    routes.Add((connectionId, unit.RealDccAddress));
                }
            }
        }

        hardware.PublishPhysicalDecoderRoutes(routes.ToImmutable());
    }

    private void PublishContestedRoutesLocked() => hardware.PublishContestedDecoderRoutes(
        cabContested.Keys.Select(row => (row.Item1, row.Item2)).Distinct().ToArray().ToImmutableArray());

    /// <summary>
    /// This is a linear scan over all contested rows and is called once per train check.
    /// </summary>
    private bool TrainHasContestLocked(Guid trainId) =>
        cabContested.Values.Any(row => row.TrainId == trainId);

    private void RecordCabObservationLocked(HardwareThrottleInputSource source, CabInputBatch batch, CabInputEvent reported, int address, Guid? matchingTrainId, DateTimeOffset now)
    {
        // Older dials for this cab are retired before the lookup, so the match below sees only
        // what remains.
        RetireCabDialLocked(source.ConnectionId, reported.CabId, address, reported.ClientTenureId);
        // A record is reused only when all six of connection, cab, address, both epochs and client
        // tenure match. A change in any of them starts a new observation.
        var record = cabObservations.Values.FirstOrDefault(row =>
            row.ConnectionId == source.ConnectionId
            && row.CabId == reported.CabId
            && row.VirtualAddress == address
            && row.ConnectionEpoch == batch.ConnectionEpoch
            && row.InputEpoch == batch.InputEpoch
            && row.ClientTenureId == reported.ClientTenureId);
        if (record is null)
        {
            // Refuse a NEW observation past the cap rather than evicting: evicting a dial that never
            // reaches session-ready would STRAND it, refusing the whole route forever for want of one
            // forgotten row. This bounds memory without trading one lock for a wedged route.
            if (cabObservations.Count >= 500)
            {
                return;
            }
            record = new(Guid.NewGuid(), source.ConnectionId, batch.ConnectionEpoch, batch.InputEpoch, reported.ClientTenureId, reported.Sequence, reported.CabId, source.DisplayName, address, now);
            cabObservations[record.ObservationId] = record;
        }

        // These fields are written for new and reused records alike, so a reused record always
        // carries the latest sequence, time and proofs.
        record.Sequence = reported.Sequence;
        record.ObservedAtUtc = now;
        record.MatchingTrainId = matchingTrainId;
        record.ConnectionProof = reported.ConnectionProof;
        record.InputProof = reported.InputProof;
        record.ClientProof = reported.ClientProof;
        cabRevision++;
    }
}
