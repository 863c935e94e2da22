/*
 * Retires hosted cab sources, turning each virtual address they still hold into a stop obligation,
 * and lets callers join the resulting release work. It also matches obligations and in-flight
 * stops against source and client handles, checks those handles, builds cab projections, and runs
 * emergency stops. The shared maps are hostedSources, hostedAddresses, hostedObligations and
 * hostedInFlightStops. Methods ending in Locked read and change these maps without taking gate, so
 * their callers hold it. A stop obligation is prepared under the lock and its physical stop is
 * awaited outside it. gate is then re-taken to record the outcome, unless a newer attempt has
 * replaced it.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns the release tasks to await and the turnout drain joined for the source identity.
    /// Callers are expected to await these after leaving the lock. A handle that no longer matches
    /// the live row still joins whatever obligations and in-flight stops it owns, so a late retire
    /// can still observe earlier work.
    /// </summary>
    private (List<Task<HostedCabReleaseResult>> Work, HardwareWriteDrain TurnoutDrain)
        RetireHostedSourceWorkLocked(HostedCabSourceHandle source)
    {
        var work = new List<Task<HostedCabReleaseResult>>();
        // A row counts as live only when every epoch matches, both proofs are the same object
        // instances, and runtime and session match this owner.
        if (!hostedSources.TryGetValue(source.Identity, out var row) ||
            source.ConnectionId != row.Handle.ConnectionId ||
            source.ConnectionEpoch != row.Handle.ConnectionEpoch ||
            source.InputEpoch != row.Handle.InputEpoch ||
            !ReferenceEquals(source.ConnectionProof, row.Handle.ConnectionProof) ||
            !ReferenceEquals(source.InputProof, row.Handle.InputProof) ||
            source.RuntimeId != Scope.RuntimeId ||
            source.SessionId != SessionId)
        {
            work.AddRange(JoinRetainedSourceObligationsLocked(source));
            work.AddRange(CaptureMatchingInFlightStopsLocked(source, client: null));
            // Nothing was joined, so the stale handle is explained instead. requireLiveProofs is
            // false here, so a retired proof alone does not add a refusal. A null refusal leaves
            // the work list empty, and CombineHostedReleasesAsync treats an empty list as
            // released.
            if (work.Count == 0)
            {
                var refusal = HostedSourceRefusal(source, requireLiveProofs: false);
                if (refusal is not null)
                    work.Add(Task.FromResult(HostedCabReleaseResult.Refuse(
                        refusal, null, null, "refused")));
            }

            return (
                work,
                JoinRetainedHostedTurnoutDrainsLocked(source.Identity));
        }

        // Closes each client's panel grants into a retained turnout drain and retires its client
        // proof before any obligations start. Handles that kept the old proof then fail the
        // liveness checks in HostedClientRefusal.
        foreach (var client in row.Clients.Values)
        {
            RetainHostedTurnoutDrainLocked(
                source.Identity,
                client.Handle.Identity,
                client.Handle.PanelGrants.Close());
            client.Handle.ClientProof.Retire();
        }

        // ToArray snapshots the matching rows, because the loop removes entries from
        // hostedAddresses and changing a dictionary while enumerating it throws.
        foreach (var address in hostedAddresses.Values
            .Where(item => item.SourceIdentity == source.Identity)
            .ToArray())
        {
            hostedAddresses.Remove(address.VirtualAddress);
            // The client may already be missing from the row. The obligation is then created with
            // a null client handle, which client-based matching can never select.
            row.Clients.TryGetValue(address.ClientIdentity, out var client);
            work.Add(BeginHostedObligationLocked(source, client?.Handle, address));
        }

        // Clients are removed only after their addresses have become obligations, so the lookup in
        // the previous loop still finds them.
        foreach (var clientId in row.Clients.Keys.ToArray())
            RemoveClientLocked(source.Identity, clientId);

        hostedSources.Remove(source.Identity);
        // Drops the reverse index keyed by connection, connection epoch and input epoch, using the
        // row's stored handle rather than the caller's.
        hostedSourceByIdentity.Remove((
            row.Handle.ConnectionId,
            row.Handle.ConnectionEpoch,
            row.Handle.InputEpoch));
        // This also picks up the obligations started above. Any that are still running return the
        // same attempt task, because JoinOrStartObligationLocked never starts a second concurrent
        // attempt.
        work.AddRange(JoinRetainedSourceObligationsLocked(source));
        work.AddRange(CaptureMatchingInFlightStopsLocked(source, client: null));
        return (
            work,
            JoinRetainedHostedTurnoutDrainsLocked(source.Identity));
    }

    /// <summary>
    /// Registers the obligation by its id before starting it, so later joins and blocking checks
    /// can find it even while the attempt is running.
    /// </summary>
    private Task<HostedCabReleaseResult> BeginHostedObligationLocked(
        HostedCabSourceHandle? source,
        HostedCabClientHandle? client,
        HostedAddressRow live)
    {
        var obligation = new HostedObligationRow(live, source, client);
        hostedObligations[obligation.ObligationId] = obligation;
        return JoinOrStartObligationLocked(obligation);
    }

    /// <summary>
    /// Follows a fixed order. A running attempt is shared, a released obligation reports success
    /// again, and a finished failed attempt reports its stored refusal. A new attempt starts only
    /// on the first call or when retry is true.
    /// </summary>
    private Task<HostedCabReleaseResult> JoinOrStartObligationLocked(
        HostedObligationRow obligation,
        bool retry = false)
    {
        if (obligation.Attempt is { IsCompleted: false } active)
            return active;
        // A released obligation returns a fresh accepted result carrying the stored attempt id and
        // stop, and runs no new stop.
        if (obligation.Status == "released")
        {
            return Task.FromResult(new HostedCabReleaseResult(
                true,
                obligation.ObligationId,
                obligation.AttemptId,
                obligation.Status,
                null,
                obligation.Stop));
        }
        if (obligation.Attempt is not null && !retry)
        {
            return Task.FromResult(HostedCabReleaseResult.Refuse(
                obligation.Reason ?? "native_physical_stop_unconfirmed",
                obligation.ObligationId,
                obligation.AttemptId,
                obligation.Status,
                obligation.Stop));
        }

        // Contest is sampled once per attempt. When it is true, no stop context is prepared and
        // the run refuses with the contested reason.
        obligation.ContestedAtStart =
            TrainHasContestLocked(obligation.TrainId);
        // The matching cab assignment is retired before the stop is prepared, whether or not the
        // train is contested.
        MaybeRetireMatchingAssignmentLocked(obligation);
        if (!obligation.ContestedAtStart)
        {
            var prepared = TryPrepareHostedRegistrationStopLocked(
                obligation.RegistrationId,
                obligation.Definition,
                explicitHumanStop: false,
                tenure: new HostedStopTenure(obligation),
                out var preparationRefusal);
            // A failed preparation is stored as a completed refused attempt. Later calls without
            // retry therefore reach the refusal branch above and return this reason without
            // preparing again.
            if (prepared is null)
            {
                obligation.AttemptId = Guid.NewGuid();
                obligation.Status = "refused";
                obligation.Reason = preparationRefusal ??
                                    "hosted_cab_registration_changed";
                obligation.Attempt = Task.FromResult(HostedCabReleaseResult.Refuse(
                    obligation.Reason,
                    obligation.ObligationId,
                    obligation.AttemptId,
                    obligation.Status));
                return obligation.Attempt;
            }
            obligation.StopContext = prepared;
        }
        // A new AttemptId is assigned before the run starts. The run captures it and later
        // compares it to detect that a newer attempt has replaced it.
        obligation.AttemptId = Guid.NewGuid();
        obligation.Status = "pending";
        obligation.Reason = null;
        obligation.Attempt = RunHostedObligationAsync(obligation);
        return obligation.Attempt;
    }

    private async Task<HostedCabReleaseResult> RunHostedObligationAsync(
        HostedObligationRow obligation)
    {
        // Yielding returns control to the caller at once, while it still holds gate. The rest of
        // the method runs later, and its lock below waits until that caller releases gate.
        await Task.Yield();
        var attempt = obligation.AttemptId;
        NativeManualControlResult stop;
        try
        {
            // A contested start or a missing context becomes a refusal result without any hardware
            // stop. Only a prepared context reaches ExecuteHostedRegistrationStopAsync.
            stop = obligation.ContestedAtStart
                ? NativeManualControlResult.Refuse(
                    "physical_cab_real_address_contested")
                : obligation.StopContext is null
                    ? NativeManualControlResult.Refuse(
                        "hosted_cab_registration_changed")
                    : await ExecuteHostedRegistrationStopAsync(obligation.StopContext)
                        .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any exception from the stop becomes this reason. The status branch below maps it to
            // "unresolved" rather than "refused".
            stop = NativeManualControlResult.Refuse("hosted_cab_stop_unresolved");
        }
        lock (gate)
        {
            // A newer attempt owns the obligation row now. This result is reported as superseded
            // and leaves the row's status, reason and stop untouched.
            if (obligation.AttemptId != attempt)
            {
                return HostedCabReleaseResult.Refuse(
                    "hosted_cab_attempt_superseded",
                    obligation.ObligationId,
                    attempt,
                    "refused",
                    stop);
            }
            // The address was registered again under a different custody token while the stop ran.
            // The old obligation is then refused and does not claim the new registration's
            // release.
            if (hostedAddresses.TryGetValue(
                    obligation.VirtualAddress,
                    out var currentAddress) &&
                currentAddress.Token.Identity != obligation.TokenIdentity)
            {
                obligation.Status = "refused";
                obligation.Reason = "hosted_cab_registration_changed";
                obligation.Stop = stop;
                return HostedCabReleaseResult.Refuse(
                    obligation.Reason,
                    obligation.ObligationId,
                    attempt,
                    obligation.Status,
                    stop);
            }

            // Returns a refusal reason when the captured registration no longer holds, or null
            // when it does. The stop result is stored on the row in either case.
            var refreshed = HostedRequireCapturedRegistrationLocked(
                obligation.RegistrationId,
                obligation.Definition);
            obligation.Stop = stop;
            if (refreshed is not null)
            {
                obligation.Status = "refused";
                obligation.Reason = refreshed;
                return HostedCabReleaseResult.Refuse(
                    refreshed,
                    obligation.ObligationId,
                    attempt,
                    obligation.Status,
                    stop);
            }

            // Release needs an accepted, certain stop that had an effect. For example, an accepted
            // stop with EffectUncertain set is recorded as "uncertain", not "released".
            if (stop.Accepted && !stop.EffectUncertain && !HostedStopHasNoEffect(stop))
            {
                obligation.Status = "released";
                obligation.Reason = null;
                return new HostedCabReleaseResult(
                    true,
                    obligation.ObligationId,
                    attempt,
                    obligation.Status,
                    null,
                    stop);
            }
            // "uncertain" and "unresolved" are kept apart from a plain refusal. Together with
            // "pending" they keep the address blocked in HostedBlockingObligationLocked.
            if (stop.EffectUncertain)
                obligation.Status = "uncertain";
            else if (stop.Reason == "hosted_cab_stop_unresolved")
                obligation.Status = "unresolved";
            else
                obligation.Status = "refused";
            obligation.Reason = stop.Reason ?? "native_physical_stop_unconfirmed";
            return HostedCabReleaseResult.Refuse(
                obligation.Reason,
                obligation.ObligationId,
                attempt,
                obligation.Status,
                stop);
        }
    }

    /// <summary>
    /// Awaits every task in list order. It returns the first non-accepted result, or the last
    /// result if all were accepted. For [accepted, refused X, refused Y] the answer is X. An empty
    /// list counts as released. An exception from an awaited task propagates, and later tasks are
    /// not awaited.
    /// </summary>
    private static async Task<HostedCabReleaseResult> CombineHostedReleasesAsync(
        List<Task<HostedCabReleaseResult>> work)
    {
        if (work.Count == 0)
            return new HostedCabReleaseResult(true, null, null, "released", null, null);
        HostedCabReleaseResult? failed = null;
        HostedCabReleaseResult? last = null;
        foreach (var task in work)
        {
            var result = await task.ConfigureAwait(false);
            last = result;
            failed ??= result.Accepted ? null : result;
        }
        return failed ?? last!;
    }

    /// <summary>
    /// Finds the obligation for one custody token. It must belong to this source and client, and
    /// every token field must equal the row's. The runtime and session are checked against this
    /// owner. The match is then joined or started, or null is returned when none exists.
    /// </summary>
    private Task<HostedCabReleaseResult>? JoinMatchingObligationTaskLocked(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        HostedCabCustodyToken custody)
    {
        var obligation = hostedObligations.Values.FirstOrDefault(row =>
            HostedObligationMatchesClient(row, source, client) &&
            row.TokenIdentity == custody.Identity &&
            row.RegistrationId == custody.RegistrationId &&
            row.CustodyGeneration == custody.CustodyGeneration &&
            row.VirtualAddress == custody.VirtualAddress &&
            row.TrainId == custody.TrainId &&
            row.SourceIdentity == custody.SourceIdentity &&
            row.ClientIdentity == custody.ClientIdentity &&
            row.Definition.ConsistId == custody.ConsistId &&
            custody.RuntimeId == Scope.RuntimeId &&
            custody.SessionId == SessionId);
        return obligation is null
            ? null
            : JoinOrStartObligationLocked(obligation);
    }

    /// <summary>
    /// The query is deferred and reads hostedInFlightStops only when enumerated. Callers in this
    /// file enumerate it at once with AddRange while gate is held. A null client selects every
    /// in-flight stop owned by the source.
    /// </summary>
    private IEnumerable<Task<HostedCabReleaseResult>>
        CaptureMatchingInFlightStopsLocked(
            HostedCabSourceHandle? source,
            HostedCabClientHandle? client)
    {
        return hostedInFlightStops.Values
            .Where(row => client is null
                ? HostedInFlightMatchesSource(row, source)
                : HostedInFlightMatchesClient(row, source, client))
            .Select(row => ObserveHostedInFlightStopAsync(row.Completion.Task));
    }

    /// <summary>
    /// Converts an in-flight stop into a release result with no obligation or attempt id. It uses
    /// the same success test as RunHostedObligationAsync: accepted, certain and with an effect.
    /// </summary>
    private static async Task<HostedCabReleaseResult>
        ObserveHostedInFlightStopAsync(
            Task<NativeManualControlResult> stop)
    {
        var result = await stop.ConfigureAwait(false);
        return result.Accepted && !result.EffectUncertain &&
               !HostedStopHasNoEffect(result)
            ? new HostedCabReleaseResult(true, null, null, "released", null, result)
            : HostedCabReleaseResult.Refuse(
                result.Reason ?? "native_physical_stop_unconfirmed",
                null,
                null,
                result.EffectUncertain ? "uncertain" : "refused",
                result);
    }

    /// <summary>
    /// The source must not be null. An empty runtime or session id in the stop's tenure acts as a
    /// wildcard, but the source itself must still match this owner. Both proofs are compared by
    /// reference, so an equal but different proof object does not match.
    /// </summary>
    private bool HostedInFlightMatchesSource(
        HostedRegistrationStopContext row,
        HostedCabSourceHandle? source)
    {
        return source!.RuntimeId == Scope.RuntimeId &&
               source.SessionId == SessionId &&
               (row.Tenure.RuntimeId == Guid.Empty ||
                row.Tenure.RuntimeId == source.RuntimeId) &&
               (row.Tenure.SessionId == Guid.Empty ||
                row.Tenure.SessionId == source.SessionId) &&
               row.Tenure.SourceIdentity == source.Identity &&
               row.Tenure.ConnectionId == source.ConnectionId &&
               row.Tenure.ConnectionEpoch == source.ConnectionEpoch &&
               row.Tenure.InputEpoch == source.InputEpoch &&
               ReferenceEquals(
                   row.Tenure.ConnectionProof,
                   source.ConnectionProof) &&
               ReferenceEquals(
                   row.Tenure.InputProof,
                   source.InputProof);
    }

    /// <summary>
    /// Adds client tenure, hu and proof identity to the source match. A stop recorded under an
    /// earlier tenure of the same client identity therefore does not match.
    /// </summary>
    private bool HostedInFlightMatchesClient(
        HostedRegistrationStopContext row,
        HostedCabSourceHandle? source,
        HostedCabClientHandle client)
    {
        return HostedInFlightMatchesSource(row, source) &&
               client.RuntimeId == Scope.RuntimeId &&
               client.SessionId == SessionId &&
               client.SourceIdentity == source!.Identity &&
               row.Tenure.ClientIdentity == client.Identity &&
               row.Tenure.ClientTenureId == client.ClientTenureId &&
               row.Tenure.Hu == client.Hu &&
               ReferenceEquals(
                   row.Tenure.ClientProof,
                   client.ClientProof);
    }

    /// <summary>
    /// A deferred query like the one above. Each matching obligation is joined or, if it has no
    /// attempt yet, started when the sequence is enumerated.
    /// </summary>
    private IEnumerable<Task<HostedCabReleaseResult>>
        JoinRetainedClientObligationsLocked(
            HostedCabSourceHandle source,
            HostedCabClientHandle client)
    {
        return hostedObligations.Values
            .Where(row => HostedObligationMatchesClient(
                row, source, client))
            .Select(row => JoinOrStartObligationLocked(row));
    }

    private IEnumerable<Task<HostedCabReleaseResult>>
        JoinRetainedSourceObligationsLocked(HostedCabSourceHandle source)
    {
        return hostedObligations.Values
            .Where(row => HostedObligationMatchesSource(row, source))
            .Select(row => JoinOrStartObligationLocked(row));
    }

    /// <summary>
    /// Unlike the in-flight match, the row's ids have no wildcard. The source is still checked
    /// against this owner's runtime and session first.
    /// </summary>
    private bool HostedObligationMatchesSource(
        HostedObligationRow row,
        HostedCabSourceHandle source)
    {
        return source.RuntimeId == Scope.RuntimeId &&
               source.SessionId == SessionId &&
               row.SourceIdentity == source.Identity &&
               row.ConnectionId == source.ConnectionId &&
               row.ConnectionEpoch == source.ConnectionEpoch &&
               row.InputEpoch == source.InputEpoch &&
               ReferenceEquals(
                   row.ConnectionProof,
                   source.ConnectionProof) &&
               ReferenceEquals(row.InputProof, source.InputProof);
    }

    private bool HostedObligationMatchesClient(
        HostedObligationRow row,
        HostedCabSourceHandle source,
        HostedCabClientHandle client)
    {
        return HostedObligationMatchesSource(row, source) &&
               client.RuntimeId == Scope.RuntimeId &&
               client.SessionId == SessionId &&
               client.SourceIdentity == source.Identity &&
               row.ClientIdentity == client.Identity &&
               row.ClientTenureId == client.ClientTenureId &&
               row.Hu == client.Hu &&
               ReferenceEquals(
                   row.ClientProof,
                   client.ClientProof);
    }

    /// <summary>
    /// Only released rows for the address are removed. Rows still pending or failed stay and keep
    /// blocking the address. ToArray prevents changing the dictionary during enumeration.
    /// </summary>
    private void PruneReleasedHostedObligationsLocked(int virtualAddress)
    {
        foreach (var id in hostedObligations
            .Where(row => row.Value.VirtualAddress == virtualAddress &&
                          row.Value.Status == "released")
            .Select(row => row.Key)
            .ToArray())
            hostedObligations.Remove(id);
    }

    /// <summary>
    /// Live addresses and unreleased obligations share one limit. For example, 200 addresses plus
    /// 56 obligations that are not released reach 256 and report full.
    /// </summary>
    private bool HostedObligationReservationFullLocked()
    {
        return hostedAddresses.Count +
               hostedObligations.Values.Count(row =>
                   row.Status != "released") >=
               256;
    }

    /// <summary>
    /// Of the statuses assigned in this file, only "released" leaves the address free.
    /// </summary>
    private HostedObligationRow? HostedBlockingObligationLocked(
        int virtualAddress)
    {
        return hostedObligations.Values.FirstOrDefault(row =>
            row.VirtualAddress == virtualAddress &&
            row.Status is "pending" or "refused" or "uncertain" or "unresolved");
    }

    /// <summary>
    /// Retires the train's live cab assignment only when its connection, epochs, client tenure, cab
    /// id and all three proofs match the obligation. An assignment held by any other cab tenure is
    /// left alone.
    /// </summary>
    private void MaybeRetireMatchingAssignmentLocked(
        HostedObligationRow obligation)
    {
        if (!cabAssignments.TryGetValue(
                obligation.TrainId,
                out var assignment) ||
            assignment.ConnectionId != obligation.ConnectionId ||
            assignment.ConnectionEpoch != obligation.ConnectionEpoch ||
            assignment.InputEpoch != obligation.InputEpoch ||
            assignment.ClientTenureId != obligation.ClientTenureId ||
            assignment.CabId != obligation.Hu ||
            !ReferenceEquals(
                assignment.ConnectionProof,
                obligation.ConnectionProof) ||
            !ReferenceEquals(
                assignment.InputProof,
                obligation.InputProof) ||
            !ReferenceEquals(
                assignment.ClientProof,
                obligation.ClientProof))
        {
            return;
        }
        RetireLiveAssignmentLocked(obligation.TrainId, false);
    }

    /// <summary>
    /// Missing sources or clients are ignored. The client is removed from both the identity map and
    /// the hu map, and the turnout client scope is noted afterwards.
    /// </summary>
    private void RemoveClientLocked(
        Guid sourceIdentity,
        Guid clientIdentity)
    {
        if (!hostedSources.TryGetValue(sourceIdentity, out var source) ||
            !source.Clients.TryGetValue(clientIdentity, out var client))
        {
            return;
        }
        source.Clients.Remove(clientIdentity);
        source.ClientsByHu.Remove(client.Handle.Hu);
        NoteHostedTurnoutClientScopeLocked();
    }

    /// <summary>
    /// Turns an InvalidDataException from the availability and source checks into its message. Any
    /// other exception type still propagates.
    /// </summary>
    private string? HostedOwnerGateRefusal()
    {
        try
        {
            RequireAvailable();
            RequireSource();
            return null;
        }
        catch (InvalidDataException error)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// Checks availability only. The source requirement is not applied here.
    /// </summary>
    private string? HostedOwnerLifetimeRefusal()
    {
        try
        {
            RequireAvailable();
            return null;
        }
        catch (InvalidDataException error)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// Checks run from cheapest to most specific. Empty ids come first, then owner identity, then
    /// presence in hostedSources, then matching epochs and proof instances. Proof validity is
    /// checked last and only when requireLiveProofs is true.
    /// </summary>
    private string? HostedSourceRefusal(
        HostedCabSourceHandle source,
        bool requireLiveProofs)
    {
        if (source is null || source.Identity == Guid.Empty ||
            source.ConnectionId == Guid.Empty ||
            source.ConnectionEpoch == Guid.Empty ||
            source.InputEpoch == Guid.Empty)
        {
            return "hosted_cab_source_identity_invalid";
        }
        if (source.RuntimeId != Scope.RuntimeId || source.SessionId != SessionId)
            return "hosted_cab_owner_identity_mismatch";
        if (!hostedSources.TryGetValue(source.Identity, out var row))
            return "hosted_cab_source_stale";
        if (source.ConnectionId != row.Handle.ConnectionId ||
            source.ConnectionEpoch != row.Handle.ConnectionEpoch ||
            source.InputEpoch != row.Handle.InputEpoch ||
            !ReferenceEquals(source.ConnectionProof, row.Handle.ConnectionProof) ||
            !ReferenceEquals(source.InputProof, row.Handle.InputProof))
        {
            return "hosted_cab_source_stale";
        }
        // A proof that is null or not valid fails here. Matching by reference above does not prove
        // the proof is still valid.
        if (requireLiveProofs &&
            (source.ConnectionProof?.IsValid != true ||
             source.InputProof?.IsValid != true))
        {
            return "hosted_cab_source_proof_invalid";
        }
        return null;
    }

    /// <summary>
    /// Assumes source has already passed its own checks, since source.Identity is read directly.
    /// Stale is reported when the client is missing or when its tenure, hu or proof instance
    /// differs from the stored handle.
    /// </summary>
    private string? HostedClientRefusal(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        bool requireLiveProofs)
    {
        if (client is null || client.Identity == Guid.Empty ||
            client.ClientTenureId == Guid.Empty || string.IsNullOrEmpty(client.Hu))
        {
            return "hosted_cab_client_identity_invalid";
        }
        if (client.RuntimeId != Scope.RuntimeId ||
            client.SessionId != SessionId ||
            client.SourceIdentity != source.Identity)
        {
            return "hosted_cab_owner_identity_mismatch";
        }
        if (!hostedSources.TryGetValue(source.Identity, out var sourceRow) ||
            !sourceRow.Clients.TryGetValue(client.Identity, out var row))
        {
            return "hosted_cab_client_stale";
        }
        if (client.ClientTenureId != row.Handle.ClientTenureId ||
            client.Hu != row.Handle.Hu ||
            !ReferenceEquals(client.ClientProof, row.Handle.ClientProof))
        {
            return "hosted_cab_client_stale";
        }
        return requireLiveProofs && client.ClientProof?.IsValid != true
            ? "hosted_cab_client_proof_invalid"
            : null;
    }

    /// <summary>
    /// Builds a read-only view of one registered virtual address under gate. Refusals come back as
    /// result values rather than exceptions.
    /// </summary>
    public HostedCabProjectionResult CaptureHostedCabProjection(int virtualAddress)
    {
        lock (gate)
        {
            try { RequireAvailable(); RequireSource(); }
            catch (InvalidDataException error)
            {
                return new HostedCabProjectionResult(false, null, error.Message);
            }

            // Every lookup below uses one captured world snapshot, so the consist, definition and
            // registration id stay consistent with one another.
            var world = this.world.Capture();
            // Only lease addresses are looked up. The consist must carry this address and have no
            // control problems, otherwise the address is reported as not registered.
            var loco = ConsistAddressRegistry.IsLease(virtualAddress)
                ? world.Consists.Values.FirstOrDefault(row =>
                    row.Binding.Definition.VirtualAddress == virtualAddress &&
                    row.ControlProblems.IsEmpty)
                : null;
            if (loco is null)
                return new HostedCabProjectionResult(false, null, "virtual_address_not_registered");
            var definition = loco.Binding.Definition;
            var registrationId = loco.Binding.RegistrationId;
            if (registrationId == Guid.Empty)
            {
                return new HostedCabProjectionResult(
                    false,
                    null,
                    "virtual_address_not_registered");
            }
            PhysicalTrainControl? control = null;
            // Live control state is used only when the active control was built for this exact
            // definition. A control left over from an older definition is ignored and treated as
            // absent.
            if (controls.TryGetValue(definition.TrainId, out var activeControl) &&
                activeControl.Definition == definition)
            {
                control = activeControl;
            }

            // With no control, motion is reported as applied 0 and forward, with speed and
            // direction not known and motion not uncertain.
            var motion = control is null
                ? new HostedCabAppliedMotion(0, true, false, false, false)
                : new HostedCabAppliedMotion(
                    control.Applied,
                    control.Forward,
                    control.SpeedKnown,
                    control.DirectionKnown,
                    control.MotionUncertain);

            // Without control edges, the edge list is empty but the shared edge source's stream
            // and latest values are still carried.
            var functionEdges = control?.FunctionEdges?.Capture() ??
                new HostedCabFunctionEdges(
                    functionEdgeSource.Stream,
                    functionEdgeSource.Latest,
                    ImmutableArray<HostedCabFunctionEdge>.Empty);
            var functions = control is null
                ? new HostedCabConfirmedFunctions(0, 0) { Edges = functionEdges }
                : new HostedCabConfirmedFunctions(
                    control.ConfirmedFunctions,
                    control.ConfirmedKnown)
                    { Edges = functionEdges };
            var projection = new HostedCabProjection(
                registrationId,
                definition.TrainId,
                definition.VirtualAddress,
                motion,
                functions,
                LeadDecoderFunctions(definition));
            // A safety notice is exposed only when its Throttle flag is set.
            projection = projection with { SafetyNotice = control?.SafetyNotice is { Throttle: true } notice ? notice : null };
            return new HostedCabProjectionResult(true, projection, null);
        }
    }

    // The power unit at position zero, else the first listed, is the lead. A
    // definition with no power unit has no decoder-function authority.
    internal static Guid? CurrentLeadLocoId(SoftwareConsistDefinition definition)
    {
        // IsDefaultOrEmpty also covers a default ImmutableArray, which would throw if enumerated.
        if (definition.PowerUnits.IsDefaultOrEmpty)
            return null;
        foreach (var powerUnit in definition.PowerUnits)
        {
            if (powerUnit.Position == 0)
                return powerUnit.LocoId;
        }
        return definition.PowerUnits[0].LocoId;
    }

    private HostedCabDecoderFunctions LeadDecoderFunctions(
        SoftwareConsistDefinition definition)
    {
        var leadLocoId = CurrentLeadLocoId(definition);
        // One catalog generation serves every lookup in this projection.
        var catalog = input.Definition.Roster.DecoderCatalog;
        RuntimeDecoderConfiguration? lead = null;
        // With no lead id, or a lead missing from the catalog, lead stays null. Catalog presence
        // and its unavailable reason are still reported.
        if (leadLocoId is { } locoId)
            catalog.TryGet(locoId, out lead);
        return new HostedCabDecoderFunctions(
            leadLocoId,
            catalog.IsPresent,
            catalog.UnavailableReason,
            lead);
    }

    /// <summary>
    /// A function counts as momentary only when the lead decoder exists and declares that function
    /// as momentary. An unknown decoder or function yields false.
    /// </summary>
    private static bool FunctionIsMomentary(
        HostedCabDecoderFunctions decoder,
        int number)
    {
        var lead = decoder.LeadDecoder;
        return lead is not null &&
               lead.TryGetFunction(number, out var declared) &&
               declared.Momentary;
    }

    /// <summary>
    /// Every check and the stop preparation happen under gate. The order is owner lifetime, open
    /// admission, source and client with live proofs, then the registered binding. The stop itself
    /// is awaited after the lock is released.
    /// </summary>
    public async Task<HostedCabStopResult> StopHostedCabEmergencyAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        int virtualAddress)
    {
        HostedRegistrationStopContext? context;
        lock (gate)
        {
            var lifetimeProblem = HostedOwnerLifetimeRefusal();
            if (lifetimeProblem is not null)
                return HostedCabStopResult.Refuse(lifetimeProblem);
            if (!hostedAdmissionOpen)
                return HostedCabStopResult.Refuse("hosted_cab_admission_closed");
            var sourceProblem = HostedSourceRefusal(source, true);
            if (sourceProblem is not null)
                return HostedCabStopResult.Refuse(sourceProblem);
            var clientProblem = HostedClientRefusal(source, client, true);
            if (clientProblem is not null)
                return HostedCabStopResult.Refuse(clientProblem);
            var problem = HostedRegisteredBindingLocked(virtualAddress, out var binding);
            if (problem is not null)
                return HostedCabStopResult.Refuse(problem);
            // explicitHumanStop is true here, and the tenure is built from the caller's source and
            // client rather than from an obligation.
            context = TryPrepareHostedRegistrationStopLocked(
                binding.RegistrationId,
                binding.Definition,
                explicitHumanStop: true,
                tenure: new HostedStopTenure(source, client),
                out var preparationRefusal);
            if (context is null)
            {
                return HostedCabStopResult.Refuse(
                    preparationRefusal ?? "hosted_cab_registration_changed");
            }
        }
        // context is non-null here, because a null preparation already returned a refusal inside
        // the lock.
        return HostedStopOutcome(
            await ExecuteHostedRegistrationStopAsync(context).ConfigureAwait(false));
    }
}
