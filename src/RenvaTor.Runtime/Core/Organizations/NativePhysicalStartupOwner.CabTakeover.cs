/*
 * Handles three cab and track-work operations on the physical startup owner: giving a hosted cab's
 * virtual address to a new client, taking over contested decoders for a physical train, and
 * changing track work. Each one checks its preconditions under the shared `gate` lock. It releases
 * the lock before awaiting slow work (a prior holder's release, decoder takeovers, saving the
 * world), then locks again to record and report the outcome. Where both semaphores are used,
 * `mutation` is taken before `worldObservation` and released after it.
 */
using RenvaTor.Runtime.Contracts;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Binds a virtual address to this source and client, first displacing any different holder and
    /// waiting for that holder's release to be confirmed.
    /// </summary>
    public async Task<HostedCabAcquireResult> AcquireHostedCabAsync(HostedCabSourceHandle source, HostedCabClientHandle client, int virtualAddress, string dialKey)
    {
        Task<HostedCabReleaseResult>? conflict = null;
        HostedCabHolderIdentity? holder = null;
        lock (gate)
        {
            string? gateRefusal = HostedOwnerGateRefusal();
            if (gateRefusal != null) return HostedCabAcquireResult.Refuse(gateRefusal);
            if (!hostedAdmissionOpen) return HostedCabAcquireResult.Refuse("hosted_cab_admission_closed");
            // Both the source and client checks demand live proofs here, unlike checks that pass
            // `requireLiveProofs: false`.
            if (HostedSourceRefusal(source, requireLiveProofs: true) is { } sourceRefusal) return HostedCabAcquireResult.Refuse(sourceRefusal);
            if (HostedClientRefusal(source, client, requireLiveProofs: true) is { } clientRefusal) return HostedCabAcquireResult.Refuse(clientRefusal);
            if (string.IsNullOrEmpty(dialKey)) return HostedCabAcquireResult.Refuse("hosted_cab_dial_invalid");
            if (HostedRegisteredBindingLocked(virtualAddress, out _) is { } refusal) return HostedCabAcquireResult.Refuse(refusal);
            // A conflict exists only when the address is held by a different client or a different
            // source; re-acquiring by the same pair skips the release step.
            if (hostedAddresses.TryGetValue(virtualAddress, out var current)
                && (current.ClientIdentity != client.Identity || current.SourceIdentity != source.Identity))
            {
                // The displaced holder's identity is kept so a refusal or a successful result can
                // report who held the address.
                holder = current.Holder();
                HostedCabSourceHandle? oldSource = null;
                HostedCabClientHandle? oldClient = null;
                // The old handles are looked up best-effort; either may stay null if its row is
                // already gone, and the obligation still starts from the captured address row.
                if (hostedSources.TryGetValue(current.SourceIdentity, out var sourceRow))
                {
                    oldSource = sourceRow.Handle;
                    if (sourceRow.Clients.TryGetValue(current.ClientIdentity, out var clientRow)) oldClient = clientRow.Handle;
                }
                // The address row is removed before the lock drops, so the address is no longer
                // mapped to the old holder while its release is awaited.
                hostedAddresses.Remove(virtualAddress);
                conflict = BeginHostedObligationLocked(oldSource, oldClient, current);
            }
        }
        if (conflict != null)
        {
            HostedCabReleaseResult release;
            // The release is awaited outside the lock, and any exception is turned into an
            // unconfirmed-release refusal instead of propagating.
            try { release = await conflict.ConfigureAwait(false); }
            catch (Exception) { release = HostedCabReleaseResult.Refuse("hosted_cab_release_unconfirmed"); }
            // The extra `true` and the holder go only on this refusal, where a displaced holder
            // did not confirm release.
            if (!release.Accepted) return HostedCabAcquireResult.Refuse(release.Reason ?? "hosted_cab_release_unconfirmed", true, holder);
        }
        var result = AcquireHostedCab(source, client, virtualAddress, dialKey);
        // The holder is attached only when someone was displaced and the new acquisition was
        // accepted.
        return holder == null || !result.Accepted ? result : result with { Holder = holder };
    }

    /// <summary>
    /// Takes over every contested decoder unit of the requested train. It is guarded by both
    /// semaphores, an expected assignment revision and the caller's authorization callback.
    /// </summary>
    public async Task<PhysicalCabAssignmentResult> TakeoverForAppAsync(
        PhysicalCabAssignmentRequest request, Guid actor, CancellationToken cancellation, Func<string?> authorization)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        bool worldReserved = false;
        try
        {
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            // Set only after the wait succeeds, so a cancelled wait does not release a semaphore
            // this call never took.
            worldReserved = true;
            RequireAvailable();
            RequireSource();
            ImmutableArray<PhysicalCabContestedUnit> units;
            Guid physicalTrainId;
            lock (gate)
            {
                if (authorization() is { } admission) return CabRefused(admission);
                // Optimistic concurrency: a caller working from a stale assignment revision is
                // refused instead of overwriting a newer assignment.
                if (request.ExpectedAssignmentRevision != cabAssignmentRevision) return CabRefused("physical_cab_assignment_changed");
                physicalTrainId = request.TrainId!.Value;
                if (TakeoverRefusalLocked(request, physicalTrainId, actor, authorization) is { } refusal) return CabRefused(refusal);
                // For example, three contested units of which two belong to this train give a
                // two-unit array; zero units means nothing to take over.
                units = cabContested.Values.Where(unit => unit.TrainId == physicalTrainId).ToImmutableArray();
                if (units.IsEmpty) return CabRefused("decoder_takeover_not_contested");
            }
            string? restoreOutput = null;
            // When output is held in the power-off state, manual control is opened temporarily for
            // the takeover and the same hold is restored afterwards.
            lock (gate) restoreOutput = controlHold == PowerOffHold ? controlHold : null;
            if (restoreOutput != null)
            {
                var output = hardware.TryBeginManualControl(lease, cancellation, authorization, allowPowerOffPreparation: true, trainId: request.TrainId!.Value);
                if (!output.Accepted) return CabRefused(output.Reason ?? "native_manual_output_held");
            }
            (bool Applied, string Reason) takeover = default;
            object? modelFailure = null;
            // The exception is captured instead of thrown so the output hold below is always
            // restored before the failure leaves this method.
            try { takeover = await PerformTakeoversAsync(physicalTrainId, units, cancellation).ConfigureAwait(false); }
            catch (Exception error) { modelFailure = error; }
            if (restoreOutput != null) await hardware.HoldManualControlAsync(lease, restoreOutput).ConfigureAwait(false);
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace of the
            // takeover failure.
            if (modelFailure != null) ExceptionDispatchInfo.Capture((Exception)modelFailure).Throw();
            lock (gate)
            {
                // A receipt is written for both accepted and refused takeovers, and the returned
                // snapshot reflects the state after the attempt.
                CabReceipt("takeover", actor, physicalTrainId, takeover.Applied ? "accepted" : "refused", takeover.Reason);
                return takeover.Applied
                    ? new PhysicalCabAssignmentResult(true, CabSnapshot(request), null)
                    : new PhysicalCabAssignmentResult(false, CabSnapshot(request), takeover.Reason);
            }
        }
        catch (System.IO.InvalidDataException error)
        {
            // Data errors from the checks or the takeover become ordinary refusals carrying the
            // exception message.
            return CabRefused(error.Message);
        }
        finally
        {
            if (worldReserved) worldObservation.Release();
            mutation.Release();
        }
    }

    /// <summary>
    /// Reads or changes the track-work model for the current startup, persisting changes and
    /// holding control if saving fails.
    /// </summary>
    public async Task<PhysicalTrackWorkResult> ChangeTrackWorkAsync(
        PhysicalTrackWorkRequest request, string path, Guid actor, CancellationToken cancellation, Func<string?>? authorization)
    {
        // Malformed requests are rejected before any semaphore is awaited.
        if (!PhysicalTrackWorkProtocol.ValidRequest(request, path)) return new PhysicalTrackWorkResult(false, null, "physical_track_work_request_invalid");
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                RequireAvailable();
                RequireSource();
                var startup = request.Startup;
                // The request must name exactly the mount, layout, runtime, session, catalog and
                // definition revisions now in scope; any drift refuses with
                // `physical_startup_changed`.
                if (startup.MountId != Scope.MountId || startup.LayoutId != Scope.LayoutId
                    || startup.ExpectedRuntimeId != Scope.RuntimeId || startup.ExpectedSessionId != SessionId
                    || startup.ExpectedCatalogRevision != Scope.CatalogRevision || startup.ExpectedDefinitionRevision != Scope.DefinitionRevision)
                    return new PhysicalTrackWorkResult(false, null, "physical_startup_changed");
                // The read path returns a snapshot without requiring an actor or authorization and
                // never takes `worldObservation`.
                if (path == "/api/v1/organization-files/physical-track-work/read")
                {
                    try { return TrackWorkFrame(true, TrackWorkSnapshot(request, actor), null); }
                    catch (System.IO.InvalidDataException error) { return new PhysicalTrackWorkResult(false, null, error.Message); }
                }
                if (actor == Guid.Empty) return new PhysicalTrackWorkResult(false, null, "auth_required");
                if (authorization?.Invoke() is { } admission) return new PhysicalTrackWorkResult(false, null, admission);
                if (TrackWorkMutationRefusal() is { } refusal)
                    return new PhysicalTrackWorkResult(false, TrackWorkSnapshot(request, actor, refusal), refusal);
            }
            bool mutated = false, worldObserved = false;
            // Waiting for the world semaphore happens outside the gate, so the checks below are
            // repeated because state may have changed while waiting.
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            worldObserved = true;
            try
            {
                lock (gate)
                {
                    RequireAvailable();
                    RequireSource();
                    RequireResetStopped();
                    if (UncommittedPhysicalFinal())
                        return new PhysicalTrackWorkResult(false, null, "native_physical_control_ending");
                    if (authorization?.Invoke() is { } admission)
                        return new PhysicalTrackWorkResult(false, null, admission);
                    if (TrackWorkMutationRefusal() is { } refusal)
                        return new PhysicalTrackWorkResult(false, TrackWorkSnapshot(request, actor, refusal), refusal);
                    if (world.ChangeTrackWork(request.Command, actor, TrackWorkProtectAdmission) is { } modelRefusal)
                        return new PhysicalTrackWorkResult(false, TrackWorkSnapshot(request, actor, modelRefusal), modelRefusal);
                    // From here on a failure means the model may already be changed, so the catch
                    // handles it as a save failure instead of a refusal.
                    mutated = true;
                    ApplyLiveTrackWorkProtection();
                }
                // Saving runs outside the lock, and protection is applied again afterwards against
                // the state as it stands then.
                await SaveObservedWorldAsync().ConfigureAwait(false);
                lock (gate)
                {
                    ApplyLiveTrackWorkProtection();
                    return TrackWorkFrame(true, TrackWorkSnapshot(request, actor), null);
                }
            }
            catch (Exception error)
            {
                // Before any change, data errors are reported with the unchanged snapshot when one
                // can be built, and other exceptions propagate.
                if (!mutated)
                {
                    if (error is System.IO.InvalidDataException invalidRequest)
                    {
                        lock (gate)
                        {
                            PhysicalTrackWorkSnapshot? unchanged = null;
                            try { unchanged = TrackWorkSnapshot(request, actor); } catch (System.IO.InvalidDataException) { unchanged = null; }
                            return new PhysicalTrackWorkResult(false, unchanged, invalidRequest.Message);
                        }
                    }
                    throw;
                }
                if (worldObserved)
                {
                    // The world semaphore is released before holding control, and the flag is
                    // cleared so the finally block does not release it a second time.
                    worldObservation.Release();
                    worldObserved = false;
                }
                // After a failed save the owner holds control under
                // `native_physical_state_save_failed` before reporting.
                await HoldControlAsync("native_physical_state_save_failed").ConfigureAwait(false);
                lock (gate)
                {
                    ApplyLiveTrackWorkProtection();
                    PhysicalTrackWorkSnapshot? safe = null;
                    try { safe = TrackWorkSnapshot(request, actor); } catch (System.IO.InvalidDataException) { safe = null; }
                    // A data error keeps its own message; any other failure is reported as a state
                    // save failure.
                    return new PhysicalTrackWorkResult(false, safe,
                        error is System.IO.InvalidDataException invalid ? invalid.Message : "native_physical_state_save_failed");
                }
            }
            finally
            {
                if (worldObserved) worldObservation.Release();
            }
        }
        finally
        {
            mutation.Release();
        }
    }
}
