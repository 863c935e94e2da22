/*
 * Manages the association of physical throttle cabs with trains. It builds snapshots of cab
 * intentions, observations, contested decoders and consists, checks and activates a live cab
 * assignment, takes over contested decoders one target at a time, and retires or clears live
 * assignments. The shared dictionaries are touched under gate, and the shown callers invoke the
 * methods named ...Locked from inside lock (gate). PerformTakeoversAsync releases gate around each
 * awaited hardware call and rechecks the live assignment afterwards. A braking command seam,
 * swapped atomically, lets callers await admission and dispatch stages while one is armed.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// A null expectedRevision skips the check. For example, an expected value of 5 against an
    /// actual value of 6 throws braking_capture_revision_conflict.
    /// </summary>
    static void RequireExpectedBrakingRevision(long? expectedRevision, long actual)
    {
        if (expectedRevision is long expected && expected != actual)
            throw Invalid("braking_capture_revision_conflict");
    }

    /// <summary>
    /// Installs a fresh seam and disposes whichever seam it replaces, so at most one seam stays
    /// armed; the caller owns the returned seam.
    /// </summary>
    internal NativeBrakingCommandSeam ArmBrakingCommandSeam()
    {
        var seam = new NativeBrakingCommandSeam(this);
        Interlocked.Exchange(ref brakingCommandSeam, seam)?.Dispose();
        return seam;
    }

    /// <summary>
    /// Clears the slot only while it still holds this exact seam, so a late disarm of an older seam
    /// leaves a newer armed seam in place.
    /// </summary>
    internal void DisarmBrakingCommandSeam(NativeBrakingCommandSeam seam)
    {
        Interlocked.CompareExchange(ref brakingCommandSeam, null, seam);
    }

    /// <summary>
    /// With no seam armed this returns an already completed task, so the caller continues at once;
    /// Volatile.Read observes the latest Interlocked exchange.
    /// </summary>
    Task AwaitBrakingAdmissionSeamAsync(CancellationToken cancellation)
    {
        var seam = Volatile.Read(in brakingCommandSeam);
        return seam is null ? Task.CompletedTask : seam.AwaitAdmissionAsync(cancellation);
    }

    /// <summary>
    /// Mirrors the admission wait, but for the dispatch stage of the armed seam.
    /// </summary>
    Task AwaitBrakingDispatchSeamAsync(CancellationToken cancellation)
    {
        var seam = Volatile.Read(in brakingCommandSeam);
        return seam is null ? Task.CompletedTask : seam.AwaitDispatchAsync(cancellation);
    }

    /// <summary>
    /// Holds gate for the whole projection so that assignments, observations, contested units and
    /// revisions come from one consistent state; request is only passed through to the authority
    /// calculation.
    /// </summary>
    internal PhysicalCabAssignmentSnapshot CabSnapshot(PhysicalCabAssignmentRequest? request = null)
    {
        lock (gate)
        {
            // Expired observations are pruned first, so the snapshot never lists one that
            // validation would already reject.
            PruneCabObservationsLocked(OwnerNow());
            // ToDictionary needs each input source to carry a distinct ConnectionId.
            var sources = hardware.ListThrottleInputSources().ToDictionary(row => row.ConnectionId);
            var worldState = world.Capture();
            var assignments = world.CaptureCabIntentions()
                .Select(row =>
                {
                    // The live association and the train's control decide the state and authority;
                    // the registered binding supplies the name and registration when no control exists.
                    var live = cabAssignments.GetValueOrDefault(row.TrainId);
                    var train = controls.GetValueOrDefault(row.TrainId);
                    var binding = worldState.Consists.Values
                        .FirstOrDefault(entry => entry.Binding.Definition.TrainId == row.TrainId)?.Binding;
                    // The definition comes from the live control when there is one, and otherwise
                    // from the registered binding; if neither exists, LeadDccAddress stays null.
                    var definition = train?.Definition ?? binding?.Definition;
                    var authority = CabAuthorityLocked(row, live, train, sources, request);
                    // State is "awaiting-confirmation" until a live assignment exists. The source
                    // name prefers the currently listed input source over the recorded name.
                    // Registration falls back from the live assignment to the binding and then to
                    // Guid.Empty.
                    return new PhysicalCabAssignment(row.TrainId, CabTrainName(row.TrainId, train, worldState),
                        row.VirtualAddress, row.SourceConnectionId,
                        sources.TryGetValue(row.SourceConnectionId, out var source) ? source.DisplayName : row.SourceConnectionName,
                        row.CabId, live is null ? "awaiting-confirmation" : "active", authority.Accepted, authority.Reason,
                        live?.CommandStatus ?? "none", live?.CommandReason, live?.RegistrationId ?? binding?.RegistrationId ?? Guid.Empty)
                    {
                        LeadDccAddress = definition is null ? null : CurrentLeadDccAddress(definition),
                    };
                })
                .OrderBy(row => row.TrainName, StringComparer.Ordinal).ThenBy(row => row.TrainId).ToImmutableArray();
            // Ordinal ordering on name, cab and address keeps the output deterministic between
            // snapshots of the same state.
            var observations = cabObservations.Values
                .OrderBy(row => row.ConnectionName, StringComparer.Ordinal).ThenBy(row => row.CabId, StringComparer.Ordinal).ThenBy(row => row.VirtualAddress).Select(row => row.ToContract()).ToImmutableArray();
            // A contested unit with no TrainId sorts as Guid.Empty, so it comes ahead of
            // train-bound units at the same address and connection.
            var contested = cabContested.Values.OrderBy(row => row.RealDccAddress).ThenBy(row => row.ConnectionId).ThenBy(row => row.TrainId ?? Guid.Empty).ToImmutableArray();
            var consists = ProjectCabConsists(worldState);
            var snapshot = new PhysicalCabAssignmentSnapshot(Scope.MountId, Scope.OrganizationId, Scope.LayoutId,
                Scope.CatalogRevision, Scope.DefinitionRevision, Scope.RuntimeId, SessionId, cabRevision, cabAssignmentRevision,
                assignments, observations, contested, cabReceipt, null)
            {
                Consists = consists,
            };
            // Contract arrays are intentionally bounded independently of durable catalog capacity. An over-limit
            // snapshot is emptied instead of exceeding PhysicalCabAssignmentSnapshot's wire limits.
            return assignments.Length <= 500 && observations.Length <= 500 && contested.Length <= 500 && consists.Length <= 500
                ? snapshot
                : snapshot with { Assignments = ImmutableArray<PhysicalCabAssignment>.Empty,
                    Observations = ImmutableArray<PhysicalCabObservation>.Empty,
                    Contested = ImmutableArray<PhysicalCabContestedUnit>.Empty,
                    Consists = ImmutableArray<PhysicalCabConsist>.Empty,
                    Reason = "physical_cab_catalog_capacity" };
        }
    }

    /// <summary>
    /// Checks run in a fixed order: control active, then authorization, then the actor's claim on
    /// the train, then the job identity. The first refusal is returned, and null means the takeover
    /// may proceed.
    /// </summary>
    string? TakeoverRefusalLocked(PhysicalCabAssignmentRequest request, Guid trainId, Guid actor, Func<string?> authorization)
    {
        if (!controlActive || controlEnding) return "native_physical_control_inactive";
        var refusal = authorization();
        if (refusal is not null) return refusal;
        if (!controls.TryGetValue(trainId, out var train) || train.Actor != actor) return "native_physical_control_claim_required";
        return AdmitPhysicalJobIdentity(Jobbed(request, trainId), train, actor);
    }

    /// <summary>
    /// Targets are handled one after another, and the loop stops at the first unaccepted
    /// transition. Exclusive is an AND across all transitions, so one shared transition yields
    /// decoder_takeover_shared_possible. An empty target list returns accepted and exclusive.
    /// </summary>
    async Task<(bool Accepted, string Reason)> PerformTakeoversAsync(Guid trainId, ImmutableArray<PhysicalCabContestedUnit> targets, CancellationToken cancellation)
    {
        var exclusive = true;
        foreach (var target in targets)
        {
            var key = (target.ConnectionId, target.RealDccAddress, trainId);
            // The key marks this takeover as running. The finally block removes it on success,
            // refusal, exception or cancellation.
            lock (gate) cabTakeoversInProgress.Add(key);
            try
            {
                // Awaited outside gate, so other callers may change cabAssignments while the
                // decoder transition is in progress.
                var transition = await hardware.TakeoverDecoderAsync(lease!, trainId, target.ConnectionId,
                    target.RealDccAddress, cancellation).ConfigureAwait(false);
                if (!transition.Accepted)
                    return (false, transition.Reason ?? "decoder_takeover_not_confirmed");
                exclusive &= transition.Exclusive;
                // The live association may have been retired during the network transition; the identity input read also
                // requires trusted ownership evidence before atomic rebind.
                Guid? liveConnection;
                CabInputCursor? liveCursor;
                // Only the connection and cursor are copied under the lock, because the input read
                // on the next step happens outside gate.
                lock (gate)
                {
                    liveConnection = cabAssignments.GetValueOrDefault(trainId)?.ConnectionId;
                    liveCursor = cabAssignments.GetValueOrDefault(trainId)?.Cursor;
                }
                // Stays null when no live assignment existed, and in that case a live assignment
                // found afterwards is retired.
                var freshProgram = liveConnection is { } connection && liveCursor is { } cursor ? hardware.ReadCabInput(connection, cursor) : null;
                lock (gate)
                {
                    // The batch is compared with whatever assignment is live now. A failed read, a
                    // different connection or epoch, or an invalid proof retires it without a
                    // stop; otherwise only its cursor advances.
                    if (cabAssignments.TryGetValue(trainId, out var live))
                    {
                        if (freshProgram is not { Success: true } batch || batch.ConnectionId != live.ConnectionId
                            || batch.ConnectionEpoch != live.ConnectionEpoch || batch.InputEpoch != live.InputEpoch
                            || batch.ConnectionProof?.IsValid != true || batch.InputProof?.IsValid != true)
                            RetireLiveAssignmentLocked(trainId, false);
                        else live.Cursor = batch.Cursor;
                    }
                    // Runs whether or not a live assignment survived, so the contest entry is
                    // always cleared for an accepted target.
                    ClearContestAfterTakeoverLocked(trainId, target.ConnectionId, target.RealDccAddress);
                    RecordTakenTrainStoppedLocked(trainId, ImmutableArray.Create(target));
                }
            }
            finally
            {
                lock (gate) cabTakeoversInProgress.Remove(key);
            }
        }
        return (true, exclusive ? "decoder_takeover_exclusive" : "decoder_takeover_shared_possible");
    }

    /// <summary>
    /// Builds the set of units that have stood: units from the current stand that are no longer
    /// contested, plus power units matching each taken target by address and by effective
    /// connection. It stops the train and fully settles it only when every ended unit is both
    /// uncontested and stood.
    /// </summary>
    void RecordTakenTrainStoppedLocked(Guid trainId, ImmutableArray<PhysicalCabContestedUnit> taken)
    {
        if (!controls.TryGetValue(trainId, out var train)) return;
        var present = CurrentContestStandLocked(train);
        // A stand unit counts only if its (connection, address, train) entry is absent from
        // cabContested.
        var stood = present?.Units.Where(unit => !cabContested.ContainsKey((unit.Item1, unit.Item2, trainId)))
            .ToImmutableHashSet() ?? [];
        // The source tenure is captured before the stop, so the stand identity is bound to that
        // tenure.
        var source = files.CaptureRuntimeSourceTenureForStopObservation(input);
        foreach (var target in taken)
            foreach (var unit in train.Definition.PowerUnits.Where(unit => !unit.WithoutConnection
                && unit.RealDccAddress == target.RealDccAddress
                && (unit.ConnectionId == Guid.Empty ? train.Definition.OutputConnectionId : unit.ConnectionId) == target.ConnectionId))
                stood = stood.Add((target.ConnectionId, target.RealDccAddress, unit.LocoId));
        StopTrainLocked(train, "decoder_takeover", false, false);
        var identity = new ContestStopIdentity(train.Generation, train.Definition, source, source?.Proof);
        train.ContestStand = new ContestUnitStand(identity, stood);
        // Keeps the owner stop's identity in step with the new stand, so both refer to the same
        // generation, definition and source.
        if (train.ContestStopOwner is { } ownerStop) train.ContestStopOwner = ownerStop with { Identity = identity };
        // The method returns early, keeping the stand, if there is no source, if Targets returns
        // non-null, or if any ended unit is still contested or has not stood.
        if (source is null || NativeManualSpeedPlanner.Targets(train.Definition, out var ended) != null
            || !ended.All(unit => !cabContested.ContainsKey((unit.ConnectionId, unit.Address, trainId))
                && stood.Contains((unit.ConnectionId, unit.Address, unit.LocomotiveId))))
            return;
        // From here the train counts as known stopped: the contest state is dropped, Applied is 0,
        // the speed is known, and controlRevision moves.
        train.ContestStand = null;
        train.ContestStopOwner = null;
        train.ContestStopReceipt = null;
        train.Stopping = false;
        train.Applied = 0;
        train.MotionUncertain = false;
        train.SpeedKnown = true;
        SettleStoppedEstimate(train);
        controlRevision++;
    }

    /// <summary>
    /// Every path returns Accepted true with a fresh snapshot. A failed check changes only the
    /// receipt reason and skips activation.
    /// </summary>
    PhysicalCabAssignmentResult ActivateAfterDurableLocked(PhysicalCabAssignmentRequest request,
        NativePhysicalCabIntention next, Guid actor, Func<string?> authorization, Guid expectedRegistration,
        CabInputBatch? latest, string? takeoverVerdict = null)
    {
        if (authorization() is not null)
        {
            CabReceipt("associate", actor, next.TrainId, "accepted", "auth_account_changed");
            return new PhysicalCabAssignmentResult(true, CabSnapshot(request), null);
        }
        // Repeats the full association checks. In addition, the registration must still equal
        // expectedRegistration, and the observed connection and cab must match the intention.
        if (!ValidateAssociationLocked(request with { ExpectedAssignmentRevision = cabAssignmentRevision }, actor, authorization,
            out var observed, out var train, out var refusal)
            || world.Capture().Trains.GetValueOrDefault(next.TrainId)?.RegistrationId != expectedRegistration
            || observed!.ConnectionId != next.SourceConnectionId || observed.CabId != next.CabId)
        {
            CabReceipt("associate", actor, next.TrainId, "accepted", refusal ?? "physical_cab_assignment_changed");
            return new PhysicalCabAssignmentResult(true, CabSnapshot(request), null);
        }
        // A latest batch is optional. When given, it must have succeeded, match the observation's
        // epochs, carry valid proofs, and show no newer client tenure.
        if (latest != null && (!latest.Success || latest.ConnectionEpoch != observed.ConnectionEpoch
            || latest.InputEpoch != observed.InputEpoch || latest.ConnectionProof?.IsValid != true
            || latest.InputProof?.IsValid != true || observed.ClientProof?.IsValid != true
            || observed.ClientTenureId == Guid.Empty || CabClientTenureMoved(latest, observed)))
        {
            CabReceipt("associate", actor, next.TrainId, "accepted", latest.Reason ?? "loconet_input_changed");
            return new PhysicalCabAssignmentResult(true, CabSnapshot(request), null);
        }
        // Sequence and proofs come from the latest batch when there is one, and otherwise from the
        // observation itself.
        ActivateAssociationLocked(next, observed, train!, actor, authorization, expectedRegistration,
            latest?.LatestSequence ?? observed.Sequence, latest?.ConnectionProof ?? observed.ConnectionProof,
            latest?.InputProof ?? observed.InputProof, observed.ClientTenureId, observed.ClientProof, request);
        // The receipt reason is the takeover verdict, which may be null.
        CabReceipt("associate", actor, train!.Definition.TrainId, "accepted", takeoverVerdict);
        return new PhysicalCabAssignmentResult(true, CabSnapshot(request), null);
    }

    /// <summary>
    /// Picks the highest-sequence current, attributed event for the observed cab and virtual
    /// address. For example, events at sequence 3 with tenure A and sequence 7 with tenure B,
    /// against an observed tenure A, return true. An empty batch or no matching event returns
    /// false.
    /// </summary>
    static bool CabClientTenureMoved(CabInputBatch batch, NativePhysicalStartupOwner.CabObservationRecord observed)
    {
        if (batch.Events.IsDefaultOrEmpty) return false;
        CabInputEvent? current = null;
        foreach (var batchEvent in batch.Events)
        {
            if (!CabEventIsCurrent(batch, batchEvent) || batchEvent.Attribution != CabInputAttribution.Attributed
                || batchEvent.CabId != observed.CabId || batchEvent.Address != observed.VirtualAddress) continue;
            if (current is null || batchEvent.Sequence > current.Sequence) current = batchEvent;
        }
        return current is not null && current.ClientTenureId != observed.ClientTenureId;
    }

    /// <summary>
    /// All out values start as null. The first failing check sets refusal and returns false.
    /// ObservationId and TrainId must be present, since they are dereferenced with !.
    /// </summary>
    bool ValidateAssociationLocked(PhysicalCabAssignmentRequest request, Guid actor, Func<string?> authorization,
        out CabObservationRecord? observed, out PhysicalTrainControl? train, out string? refusal)
    {
        observed = null; train = null; refusal = null;
        if (!controlActive || controlEnding) { refusal = "native_physical_control_inactive"; return false; }
        refusal = authorization();
        if (refusal is not null) return false;
        // An observation older than CabObservationTtl is treated as not observed at all.
        if (!cabObservations.TryGetValue(request.ObservationId!.Value, out observed)
            || OwnerNow() - observed.ObservedAtUtc > CabObservationTtl) { refusal = "cab_not_observed_at_virtual_address"; return false; }
        if (observed.ConnectionProof?.IsValid != true || observed.InputProof?.IsValid != true || observed.ClientProof?.IsValid != true
            || observed.ClientTenureId == Guid.Empty) { refusal = "loconet_input_changed"; return false; }
        if (!controls.TryGetValue(request.TrainId!.Value, out train) || train.Actor != actor)
        { refusal = "native_physical_control_claim_required"; return false; }
        if (TrainDrivability.Refusal(train.Definition) is { } driveRefusal) { refusal = driveRefusal; return false; }
        if (!PhysicalCabAssignmentProtocol.ValidCabId(observed.CabId)) { refusal = "cab_identity_required"; return false; }
        if (observed.VirtualAddress != train.Definition.VirtualAddress) { refusal = "cab_not_observed_at_virtual_address"; return false; }
        if (world.Capture().Trains.GetValueOrDefault(train.Definition.TrainId)?.RegistrationId is not { } currentRegistration || currentRegistration == Guid.Empty)
        { refusal = "virtual_address_not_registered"; return false; }
        if (AdmitPhysicalJobIdentity(Jobbed(request, train.Definition.TrainId), train, actor) is { } jobRefusal)
        { refusal = jobRefusal; return false; }
        // Copies are needed because out parameters cannot be captured by the lambdas below.
        var currentObservation = observed;
        var currentTrain = train;
        // A ThrottleBusConnectionId of Guid.Empty accepts a cab on any bus.
        if (currentTrain.Definition.ThrottleBusConnectionId != Guid.Empty
            && currentTrain.Definition.ThrottleBusConnectionId != currentObservation.ConnectionId)
        { refusal = "consist_listens_on_another_bus"; return false; }
        if (!hardware.ListThrottleInputSources().Any(row => row.ConnectionId == currentObservation.ConnectionId && row.Connected))
        { refusal = "cab_throttle_bus_not_connected"; return false; }
        var intentions = world.CaptureCabIntentions();
        // A train may hold an intention for only one cab and connection.
        if (intentions.Any(row => row.TrainId == currentTrain.Definition.TrainId
            && (row.CabId != currentObservation.CabId || row.SourceConnectionId != currentObservation.ConnectionId)))
        { refusal = "consist_already_bound_to_another_cab"; return false; }
        // A cab on a given connection may be bound to only one train.
        if (intentions.Any(row => row.TrainId != currentTrain.Definition.TrainId && row.CabId == currentObservation.CabId
            && row.SourceConnectionId == currentObservation.ConnectionId))
        { refusal = "virtual_address_bound_to_another_cab"; return false; }
        return true;
    }

    /// <summary>
    /// Any existing assignment for the train is retired first, without a stop. The new assignment
    /// gets a fresh id and the incremented cabAssignmentRevision, and its cursor is positioned at
    /// latestSequence.
    /// </summary>
    void ActivateAssociationLocked(NativePhysicalCabIntention intention, CabObservationRecord observed, PhysicalTrainControl train,
        Guid actor, Func<string?> authorization, Guid registration, long latestSequence, SourceTenureProof? connectionProof,
        SourceTenureProof? inputProof, Guid clientTenureId, SourceTenureProof? clientProof, PhysicalCabAssignmentRequest request)
    {
        RetireLiveAssignmentLocked(train.Definition.TrainId, false);
        var assignment = new CabLiveAssignment(train, Guid.NewGuid(), ++cabAssignmentRevision, registration,
            observed.ConnectionId, observed.CabId, observed.ConnectionEpoch, observed.InputEpoch, clientTenureId, actor, authorization,
            connectionProof, inputProof, clientProof, request.EngineerJobId, request.EngineerAssignmentGeneration,
            request.HostlerJobId, request.HostlerAssignmentGeneration)
        {
            Cursor = new CabInputCursor(observed.ConnectionId, observed.ConnectionEpoch, observed.InputEpoch, latestSequence),
        };
        cabAssignments[train.Definition.TrainId] = assignment;
        EnsureCabExecutor(train.Definition.TrainId);
        cabRevision++;
    }

    /// <summary>
    /// Does nothing, and changes no revision, when the train has no live assignment. Revoked is set
    /// atomically, so code still holding the assignment can see it has ended. The optional guarded
    /// stop uses the assignment that was removed.
    /// </summary>
    void RetireLiveAssignmentLocked(Guid trainId, bool requestStop)
    {
        if (!cabAssignments.TryGetValue(trainId, out var assignment)) return;
        Interlocked.Exchange(ref assignment.Revoked, 1); assignment.Desired?.Revoke(); DropCabPositiveLocked(trainId);
        cabAssignments.Remove(trainId);
        if (requestStop) RequestGuardedAutomaticStop(assignment);
        cabRevision++;
    }

    /// <summary>
    /// Either retires the association completely, or keeps it while revoking the desired command
    /// and resetting admitted and completed outputs to null.
    /// </summary>
    void ClearCabDesiredLocked(Guid trainId, bool retireAssociation)
    {
        if (retireAssociation) { RetireLiveAssignmentLocked(trainId, false); return; }
        if (!cabAssignments.TryGetValue(trainId, out var assignment)) return;
        assignment.Desired?.Revoke(); assignment.Desired = null;
        assignment.LastAdmittedSpeed = null; assignment.LastAdmittedForward = null;
        assignment.CompletedOutputSpeed = null; assignment.CompletedOutputForward = null; DropCabPositiveLocked(trainId);
        cabRevision++;
    }

}
