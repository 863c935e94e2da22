/*
 * Tracks hosted cab custody for one owner: clients are opened under a source, an address is
 * acquired and held by one or more dial keys, and dials or whole addresses are released, clients
 * and sources retired, and all admission drained. Every entry point takes the gate lock, runs its
 * refusal checks and changes the shared maps hostedSources, hostedAddresses and hostedObligations
 * there. Work that must be waited on (release obligations, in-flight stops, turnout drains) is
 * captured as tasks inside the lock and awaited only after the lock is left. A held address stays
 * in hostedAddresses until its last dial is released or the address is released whole; it then
 * becomes an obligation started by BeginHostedObligationLocked, which blocks new acquisition of
 * that address until it settles.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.Threading.Tasks;

sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// The checks run in a fixed order (owner gate, admission flag, source with live proofs, then a
    /// non-empty hu), and the first one that fails supplies the refusal reason.
    /// </summary>
    public HostedCabClientOpenResult OpenHostedCabClient(
        HostedCabSourceHandle source,
        string hu)
    {
        lock (gate)
        {
            var ownerRefused = HostedOwnerGateRefusal();
            if (ownerRefused is not null) return HostedCabClientOpenResult.Refuse(ownerRefused);
            if (!hostedAdmissionOpen) return HostedCabClientOpenResult.Refuse("hosted_cab_admission_closed");
            var sourceRefused = HostedSourceRefusal(source, requireLiveProofs: true);
            if (sourceRefused is not null) return HostedCabClientOpenResult.Refuse(sourceRefused);
            if (string.IsNullOrEmpty(hu)) return HostedCabClientOpenResult.Refuse("hosted_cab_hu_required");

            // The indexer throws on a missing key, so this line depends on the source check above
            // having refused any source that has no row.
            var sourceRow = hostedSources[source.Identity];
            // An hu may be open only once per source; a second open is refused rather than
            // replacing the first, which keeps ClientsByHu and Clients in step.
            if (sourceRow.ClientsByHu.ContainsKey(hu))
                return HostedCabClientOpenResult.Refuse("hosted_cab_client_duplicate");
            // Capacity is 64 clients per source: with 63 open the next open succeeds, and with 64
            // open it is refused.
            if (sourceRow.Clients.Count >= 64)
                return HostedCabClientOpenResult.Refuse("hosted_cab_client_capacity");

            // Fresh Guids for the client's identity fields mean a client reopened with the same hu
            // gets a handle that differs from its earlier one.
            var client = new HostedCabClientHandle(
                Guid.NewGuid(),
                Scope.RuntimeId,
                SessionId,
                source.Identity,
                Guid.NewGuid(),
                hu,
                new SourceTenureProof());
            // Both client maps are written together so the lookup by hu and the lookup by identity
            // always describe the same set.
            sourceRow.Clients[client.Identity] = new HostedClientRow(client);
            sourceRow.ClientsByHu[hu] = client.Identity;
            // This runs only after the client is fully registered in both maps.
            NoteHostedTurnoutClientScopeLocked();
            return new HostedCabClientOpenResult(true, client, null);
        }
    }

    /// <summary>
    /// The refusal order matches OpenHostedCabClient, with client validity and a non-empty dial key
    /// added; after that come the registered binding, any blocking release obligation, an existing
    /// hold, and then the capacity checks.
    /// </summary>
    public HostedCabAcquireResult AcquireHostedCab(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        int virtualAddress,
        string dialKey)
    {
        lock (gate)
        {
            var ownerRefused = HostedOwnerGateRefusal();
            if (ownerRefused is not null)
                return HostedCabAcquireResult.Refuse(ownerRefused, false, null);
            if (!hostedAdmissionOpen)
                return HostedCabAcquireResult.Refuse("hosted_cab_admission_closed", false, null);
            var sourceRefused = HostedSourceRefusal(source, requireLiveProofs: true);
            if (sourceRefused is not null)
                return HostedCabAcquireResult.Refuse(sourceRefused, false, null);
            var clientRefused = HostedClientRefusal(source, client, requireLiveProofs: true);
            if (clientRefused is not null)
                return HostedCabAcquireResult.Refuse(clientRefused, false, null);
            if (string.IsNullOrEmpty(dialKey))
                return HostedCabAcquireResult.Refuse("hosted_cab_dial_invalid", false, null);

            var bindingRefused = HostedRegisteredBindingLocked(
                virtualAddress,
                out var binding);
            if (bindingRefused is not null)
                return HostedCabAcquireResult.Refuse(bindingRefused, false, null);
            var definition = binding.Definition;
            var registrationId = binding.RegistrationId;
            // An unsettled release obligation on this address blocks acquisition: status "pending"
            // maps to hosted_cab_release_pending and any other status to
            // hosted_cab_release_refused, and the obligation's holder is reported.
            var hostedObligationSnapshot = HostedBlockingObligationLocked(virtualAddress);
            if (hostedObligationSnapshot is not null)
            {
                return HostedCabAcquireResult.Refuse(
                    hostedObligationSnapshot.Status == "pending"
                        ? "hosted_cab_release_pending"
                        : "hosted_cab_release_refused",
                    false,
                    hostedObligationSnapshot.Holder);
            }

            // A row that matches on registration, client and source is a re-acquire by the same
            // holder. Example: with dial "a" held, acquiring "a" again returns the same token
            // unchanged, and acquiring "b" adds it unless the row already has
            // MaximumHostedDialsPerAddress dials.
            if (hostedAddresses.TryGetValue(virtualAddress, out var hostedExisting))
            {
                if (hostedExisting.RegistrationId != registrationId
                    || hostedExisting.ClientIdentity != client.Identity
                    || hostedExisting.SourceIdentity != source.Identity)
                {
                    // This is the only refusal here that passes true with a holder, marking the
                    // address as held by someone else rather than blocked for another reason.
                    return HostedCabAcquireResult.Refuse("hosted_cab_held", true, hostedExisting.Holder());
                }
                if (hostedExisting.Dials.Contains(dialKey))
                    return new HostedCabAcquireResult(true, hostedExisting.Token);
                if (hostedExisting.Dials.Count >= MaximumHostedDialsPerAddress)
                    return HostedCabAcquireResult.Refuse("hosted_cab_dial_capacity", false, null);
                hostedExisting.Dials.Add(dialKey);
                return new HostedCabAcquireResult(true, hostedExisting.Token);
            }
            // The per-client limit of 64 addresses is counted by scanning every held row, so its
            // cost grows with the total number of held addresses.
            if (hostedAddresses.Values.Count(row => row.ClientIdentity == client.Identity)
                >= 64)
            {
                return HostedCabAcquireResult.Refuse("hosted_cab_address_capacity", false, null);
            }
            // Released obligations for this address are pruned before the reservation check so
            // finished ones do not count against obligation capacity.
            PruneReleasedHostedObligationsLocked(virtualAddress);
            if (HostedObligationReservationFullLocked())
                return HostedCabAcquireResult.Refuse("hosted_cab_obligation_capacity", false, null);

            // The pre-increment gives each new token a generation above every earlier one on this
            // owner. Example: acquire gives generation 1; after a release, a re-acquire gives 2,
            // so a leftover token carrying 1 no longer matches the row in
            // ReleaseHostedCustodyLocked.
            var token = new HostedCabCustodyToken(
                Guid.NewGuid(),
                Scope.RuntimeId,
                SessionId,
                registrationId,
                definition.ConsistId,
                definition.TrainId,
                virtualAddress,
                ++hostedCustodyGeneration,
                source.Identity,
                client.Identity);
            var row = new HostedAddressRow(
                token,
                definition,
                client.ClientTenureId,
                client.Hu);
            // The first dial is recorded so the address stays held until this dial, and any dial
            // added later, has been released.
            row.Dials.Add(dialKey);
            hostedAddresses[virtualAddress] = row;
            return new HostedCabAcquireResult(true, token);
        }
    }

    public async Task<HostedCabAcquireResult> TakeOverHostedCabAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        int virtualAddress,
        string dialKey)
    {
        // A takeover releases the current holder's obligation first (AcquireHostedCabAsync,
        // NativePhysicalStartupOwner.CabTakeover.cs) and then acquires under the lock as a separate step.
        return await AcquireHostedCabAsync(source, client, virtualAddress, dialKey).ConfigureAwait(false);
    }

    /// <summary>
    /// The checks and the custody change happen under the lock, and the returned obligation task is
    /// awaited only after the lock is left, because C# does not allow an await inside a lock. Here
    /// the dial key is checked before the source and client.
    /// </summary>
    public async Task<HostedCabReleaseResult> ReleaseHostedCabDialAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        HostedCabCustodyToken custody,
        string dialKey)
    {
        Task<HostedCabReleaseResult>? startedHostedObligation;
        HostedCabReleaseResult? immediateHosted;
        lock (gate)
        {
            var ownerRefused = HostedOwnerGateRefusal();
            if (ownerRefused is not null)
                return HostedCabReleaseResult.Refuse(ownerRefused);
            if (string.IsNullOrEmpty(dialKey))
                return HostedCabReleaseResult.Refuse("hosted_cab_dial_invalid");
            var sourceRefused = HostedSourceRefusal(source, requireLiveProofs: true);
            if (sourceRefused is not null)
                return HostedCabReleaseResult.Refuse(sourceRefused);
            var clientRefused = HostedClientRefusal(source, client, requireLiveProofs: true);
            if (clientRefused is not null)
                return HostedCabReleaseResult.Refuse(clientRefused);
            (immediateHosted, startedHostedObligation) =
                ReleaseHostedCustodyLocked(source, client, custody, dialKey);
        }

        // ReleaseHostedCustodyLocked returns exactly one non-null member on each of its paths, so
        // when there is no immediate result the started task is present.
        if (immediateHosted is not null) return immediateHosted;
        return await startedHostedObligation!.ConfigureAwait(false);
    }

    /// <summary>
    /// Passing a null dial key makes ReleaseHostedCustodyLocked clear every dial and release the
    /// address at once.
    /// </summary>
    public async Task<HostedCabReleaseResult> ReleaseHostedCabAddressAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        HostedCabCustodyToken custody)
    {
        Task<HostedCabReleaseResult>? startedHostedObligation;
        HostedCabReleaseResult? immediateHosted;
        lock (gate)
        {
            var ownerRefused = HostedOwnerGateRefusal();
            if (ownerRefused is not null)
                return HostedCabReleaseResult.Refuse(ownerRefused);
            var sourceRefused = HostedSourceRefusal(source, requireLiveProofs: true);
            if (sourceRefused is not null)
                return HostedCabReleaseResult.Refuse(sourceRefused);
            var clientRefused = HostedClientRefusal(source, client, requireLiveProofs: true);
            if (clientRefused is not null)
                return HostedCabReleaseResult.Refuse(clientRefused);
            (immediateHosted, startedHostedObligation) =
                ReleaseHostedCustodyLocked(source, client, custody, null);
        }

        if (immediateHosted is not null) return immediateHosted;
        return await startedHostedObligation!.ConfigureAwait(false);
    }

    /// <summary>
    /// It uses the lifetime refusal rather than the gate refusal and does not check admission, so
    /// RetireHostedAdmissionAsync can still retire clients and sources after it has closed
    /// admission.
    /// </summary>
    public async Task<HostedCabReleaseResult> RetireHostedCabClientAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client)
    {
        List<Task<HostedCabReleaseResult>> tasks;
        HardwareWriteDrain drain;
        lock (gate)
        {
            var hostedRefused = HostedOwnerLifetimeRefusal();
            if (hostedRefused is not null)
                return HostedCabReleaseResult.Refuse(hostedRefused);
            (tasks, drain) = RetireHostedClientWorkLocked(source, client);
        }

        // Release results are combined first and the turnout drain is awaited after them, even
        // when a release failed; the drain does not change the returned result.
        var hostedResult = await CombineHostedReleasesAsync(tasks).ConfigureAwait(false);
        await AwaitHostedTurnoutDrainAsync(drain).ConfigureAwait(false);
        return hostedResult;
    }

    public async Task<HostedCabReleaseResult> RetireHostedCabSourceAsync(
        HostedCabSourceHandle source)
    {
        List<Task<HostedCabReleaseResult>> tasks;
        HardwareWriteDrain drain;
        lock (gate)
        {
            var hostedRefused = HostedOwnerLifetimeRefusal();
            if (hostedRefused is not null)
                return HostedCabReleaseResult.Refuse(hostedRefused);
            (tasks, drain) = RetireHostedSourceWorkLocked(source);
        }

        var hostedResult = await CombineHostedReleasesAsync(tasks).ConfigureAwait(false);
        await AwaitHostedTurnoutDrainAsync(drain).ConfigureAwait(false);
        return hostedResult;
    }

    /// <summary>
    /// Retrying an obligation by id joins its current attempt or starts a new one under the lock,
    /// and awaits it outside the lock.
    /// </summary>
    internal async Task<HostedCabReleaseResult> RetryHostedCabReleaseAsync(Guid obligationId)
    {
        Task<HostedCabReleaseResult> task;
        lock (gate)
        {
            var hostedRefused = HostedOwnerLifetimeRefusal();
            if (hostedRefused is not null)
                return HostedCabReleaseResult.Refuse(hostedRefused);
            if (!hostedObligations.TryGetValue(obligationId, out var obligation))
                return HostedCabReleaseResult.Refuse("hosted_cab_obligation_unknown");
            task = JoinOrStartObligationLocked(obligation, retry: true);
        }

        return await task.ConfigureAwait(false);
    }

    /// <summary>
    /// Held addresses come first, ordered by address, with no obligation or attempt id and status
    /// "held"; obligations follow, ordered by address and then obligation id, each with its own
    /// status and reason.
    /// </summary>
    internal ImmutableArray<HostedCabCustodyObservation> CaptureHostedCabCustody()
    {
        lock (gate)
        {
            var builder = ImmutableArray.CreateBuilder<HostedCabCustodyObservation>();
            foreach (var row in hostedAddresses.Values.OrderBy(row => row.VirtualAddress))
            {
                builder.Add(new HostedCabCustodyObservation(
                    null,
                    null,
                    row.RegistrationId,
                    row.TrainId,
                    row.VirtualAddress,
                    row.CustodyGeneration,
                    row.ClientTenureId,
                    row.Hu,
                    "held",
                    null));
            }
            foreach (var row in hostedObligations.Values
                .OrderBy(row => row.VirtualAddress)
                .ThenBy(row => row.ObligationId))
            {
                builder.Add(new HostedCabCustodyObservation(
                    row.ObligationId,
                    row.AttemptId,
                    row.RegistrationId,
                    row.TrainId,
                    row.VirtualAddress,
                    row.CustodyGeneration,
                    row.ClientTenureId,
                    row.Hu,
                    row.Status,
                    row.Reason));
            }
            return builder.ToImmutable();
        }
    }

    /// <summary>
    /// The hardware owner detaching this owner closes hosted admission and retires its sources the
    /// same way a release does.
    /// </summary>
    internal Task DrainHostedAdmissionFromHardwareAsync() => RetireHostedAdmissionAsync();

    /// <summary>
    /// Steps: close admission and turnout slots while snapshotting sources and in-flight stops,
    /// retire each source in turn, await the retained turnout drains, snapshot the stops and
    /// attempts still unfinished, await them all, then report every obligation that did not end
    /// released.
    /// </summary>
    private async Task<ImmutableArray<HostedReleaseFailure>> RetireHostedAdmissionAsync()
    {
        HostedCabSourceHandle[] sources;
        Task<NativeManualControlResult>[] admitted;
        lock (gate)
        {
            // Admission closes in the same locked section as the snapshot, and open and acquire
            // check this flag under the same lock, so no new client or address can appear after
            // the sources are captured.
            hostedAdmissionOpen = false;
            CloseAllHostedTurnoutSlotsLocked();
            sources = hostedSources.Values.Select(row => row.Handle).ToArray();
            admitted = hostedInFlightStops.Values
                .Select(row => row.Completion.Task)
                .ToArray();
        }

        // Only the first failure is kept (??=); later failures do not replace it.
        HostedCabReleaseResult? failed = null;
        foreach (var source in sources)
        {
            // Sources are retired one after another, and each retirement waits for its own
            // releases and drain before the next one starts.
            var retired = await RetireHostedCabSourceAsync(source).ConfigureAwait(false);
            if (!retired.Accepted) failed ??= retired;
        }

        HardwareWriteDrain drain;
        lock (gate)
        {
            drain = JoinRetainedHostedTurnoutDrainsLocked(null);
        }
        await AwaitHostedTurnoutDrainAsync(drain).ConfigureAwait(false);

        // Stops and attempts are read again after the source retirements, which may have started
        // new ones that the first snapshot missed.
        Task<NativeManualControlResult>[] remaining;
        Task[] pending;
        lock (gate)
        {
            remaining = hostedInFlightStops.Values
                .Select(row => row.Completion.Task)
                .ToArray();
            pending = hostedObligations.Values
                .Select(row => row.Attempt)
                .OfType<Task>()
                .Where(row => !row.IsCompleted)
                .ToArray();
        }

        // A stop may appear in both snapshots; awaiting an already completed task again just
        // yields the same result.
        foreach (var task in admitted.Concat(remaining))
        {
            var stop = await task.ConfigureAwait(false);
            // A stop counts as a failure when it was refused, its effect is uncertain, or
            // HostedStopHasNoEffect holds; the status is "uncertain" only in the second case.
            if (failed is null && (!stop.Accepted || stop.EffectUncertain || HostedStopHasNoEffect(stop)))
            {
                failed = HostedCabReleaseResult.Refuse(
                    stop.Reason ?? "native_physical_stop_unconfirmed",
                    stop: stop,
                    status: stop.EffectUncertain ? "uncertain" : "refused");
            }
        }
        // Pending attempts are awaited so obligation statuses have settled before they are read
        // below.
        if (pending.Length > 0) await Task.WhenAll(pending).ConfigureAwait(false);

        var failures = ImmutableArray.CreateBuilder<HostedReleaseFailure>();
        lock (gate)
        {
            foreach (var row in hostedObligations.Values
                        .Where(row => row.Status != "released")
                        .OrderBy(row => row.VirtualAddress)
                        .ThenBy(row => row.ObligationId))
            {
                // A default TrainId is reported as null.
                failures.Add(new HostedReleaseFailure(
                    row.TrainId == default ? null : row.TrainId,
                    row.VirtualAddress,
                    row.Reason ?? "native_physical_stop_unconfirmed"));
            }
        }
        // When a source retirement or stop failed but every obligation ended released, a failure
        // without train or address is added so that failure still shows in the returned list.
        if (failed is not null && failures.Count == 0)
        {
            failures.Add(new HostedReleaseFailure(
                null,
                null,
                failed.Reason ?? "native_physical_stop_unconfirmed"));
        }
        return failures.ToImmutable();
    }

    /// <summary>
    /// The caller must hold the gate. The token must first carry this owner's runtime and session
    /// and non-empty ids; then it either matches a live row exactly, joins a matching obligation
    /// already under way, or is refused as stale.
    /// </summary>
    private (HostedCabReleaseResult? Immediate, Task<HostedCabReleaseResult>? Started)
        ReleaseHostedCustodyLocked(
            HostedCabSourceHandle source,
            HostedCabClientHandle client,
            HostedCabCustodyToken custody,
            string? dialKey)
    {
        if (custody is null || custody.Identity == Guid.Empty
            || custody.RegistrationId == Guid.Empty
            || custody.RuntimeId != Scope.RuntimeId
            || custody.SessionId != SessionId)
        {
            return (HostedCabReleaseResult.Refuse("hosted_cab_custody_stale"), null);
        }

        // All six fields must match, so a token from an earlier hold of the same address fails on
        // identity or generation even though the address is the same.
        if (hostedAddresses.TryGetValue(custody.VirtualAddress, out var hostedRow)
            && hostedRow.Token.Identity == custody.Identity
            && hostedRow.RegistrationId == custody.RegistrationId
            && hostedRow.CustodyGeneration == custody.CustodyGeneration
            && hostedRow.SourceIdentity == source.Identity
            && hostedRow.ClientIdentity == client.Identity)
        {
            if (dialKey is not null)
            {
                // Example: with dials {a, b}, releasing a returns "dial-released" and keeps the
                // row; releasing b then empties it and falls through to release the address.
                if (!hostedRow.Dials.Remove(dialKey))
                    return (HostedCabReleaseResult.Refuse("hosted_cab_dial_not_held"), null);
                if (hostedRow.Dials.Count > 0)
                {
                    return (new HostedCabReleaseResult(
                        true, null, null,
                        "dial-released", null, null), null);
                }
            }
            else
            {
                hostedRow.Dials.Clear();
            }
            // The row is removed before its obligation begins; from then on the obligation check
            // in AcquireHostedCab controls re-acquisition of the address.
            hostedAddresses.Remove(custody.VirtualAddress);
            return (null, BeginHostedObligationLocked(source, client, hostedRow));
        }

        // A repeated release after the row is gone joins the obligation already under way instead
        // of being refused.
        var obligationTask = JoinMatchingObligationTaskLocked(source, client, custody);
        if (obligationTask is not null) return (null, obligationTask);
        return (HostedCabReleaseResult.Refuse("hosted_cab_custody_stale"), null);
    }

    /// <summary>
    /// The caller must hold the gate. The passed handle's panel grants are closed first on every
    /// path; the source, the client, or neither may then fail to match, and each path still gathers
    /// retained obligations and in-flight stops for this client.
    /// </summary>
    private (List<Task<HostedCabReleaseResult>> Tasks, HardwareWriteDrain Drain)
        RetireHostedClientWorkLocked(
            HostedCabSourceHandle source,
            HostedCabClientHandle client)
    {
        var tasks = new List<Task<HostedCabReleaseResult>>();
        var immediateHardwareDrain = client.PanelGrants.Close();
        // Live proofs are not required, so a source whose proofs have already lapsed can still
        // have its clients retired.
        var sourceRefused = HostedSourceRefusal(source, requireLiveProofs: false);
        if (sourceRefused is not null)
        {
            // Even when the source is refused, work already in progress is joined; the refusal
            // itself becomes the result only when there is nothing to wait on.
            tasks.AddRange(JoinRetainedClientObligationsLocked(source, client));
            tasks.AddRange(CaptureMatchingInFlightStopsLocked(source, client));
            if (tasks.Count == 0)
            {
                tasks.Add(Task.FromResult(HostedCabReleaseResult.Refuse(sourceRefused)));
            }
            return (tasks, RetainAndCaptureHostedTurnoutDrainLocked(
                source.Identity,
                client.Identity,
                immediateHardwareDrain));
        }

        // The handle must match the registered client field by field, and its proof must be the
        // very same object, not merely an equal one.
        if (hostedSources.TryGetValue(source.Identity, out var sourceRow)
            && sourceRow.Clients.TryGetValue(client.Identity, out var clientRow)
            && client.RuntimeId == Scope.RuntimeId
            && client.SessionId == SessionId
            && client.SourceIdentity == source.Identity
            && client.ClientTenureId == clientRow.Handle.ClientTenureId
            && client.Hu == clientRow.Handle.Hu
            && ReferenceEquals(client.ClientProof, clientRow.Handle.ClientProof))
        {
            // Grants on the registered handle are closed as well, since they may be a different
            // object from those on the handle passed in; the drain covers both.
            immediateHardwareDrain = JoinHostedTurnoutDrains(
                [immediateHardwareDrain, clientRow.Handle.PanelGrants.Close()]);
            // The proof is retired before any address obligation is started for this client.
            clientRow.Handle.ClientProof.Retire();
            // ToArray copies the matches first, because removing from hostedAddresses while
            // enumerating it would throw.
            foreach (var custody in hostedAddresses.Values
                        .Where(item => item.ClientIdentity == client.Identity)
                        .ToArray())
            {
                hostedAddresses.Remove(custody.VirtualAddress);
                // Obligations are started with the registered handle rather than the one passed
                // in.
                tasks.Add(BeginHostedObligationLocked(
                    source,
                    clientRow.Handle,
                    custody));
            }
            // The client is removed only after its addresses have been moved to obligations, and
            // the retained obligations and stops are joined after that.
            RemoveClientLocked(source.Identity, client.Identity);
            tasks.AddRange(JoinRetainedClientObligationsLocked(source, client));
            tasks.AddRange(CaptureMatchingInFlightStopsLocked(source, client));
            return (tasks, RetainAndCaptureHostedTurnoutDrainLocked(
                source.Identity,
                clientRow.Handle.Identity,
                immediateHardwareDrain));
        }

        // A handle that matches no registered client is stale, but obligations and stops already
        // linked to it are still joined; the stale refusal is returned only when there are none.
        tasks.AddRange(JoinRetainedClientObligationsLocked(source, client));
        tasks.AddRange(CaptureMatchingInFlightStopsLocked(source, client));
        if (tasks.Count == 0)
        {
            tasks.Add(Task.FromResult(
                HostedCabReleaseResult.Refuse("hosted_cab_client_stale")));
        }
        return (tasks, RetainAndCaptureHostedTurnoutDrainLocked(
            source.Identity,
            client.Identity,
            immediateHardwareDrain));
    }
}
