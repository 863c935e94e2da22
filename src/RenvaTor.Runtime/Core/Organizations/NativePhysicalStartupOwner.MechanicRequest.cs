/*
 * Serves physical mechanic requests: it validates the request, checks that the startup scope still
 * matches, then either returns a read-only snapshot or applies a mechanic change to the world.
 * Mutations take the mutation semaphore, then the worldObservation semaphore and the gate lock,
 * and repeat the authorization and refusal checks after each wait. After a "create" change, the
 * controls of the affected trains are marked stopping. The observation lock is released while each
 * train is stopped, then taken again to save the observed world. A failure after the change was
 * applied holds control and returns a failure frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns a result holding a success flag, an optional snapshot and an error code, and reports
    /// most failures as data rather than exceptions.
    /// </summary>
    public async Task<PhysicalMechanicResult> MechanicAsync(
        PhysicalMechanicRequest request,
        CancellationToken cancellation,
        Guid actor,
        Func<string?>? authorization,
        string path)
    {
        // An invalid request is rejected before any lock or semaphore is taken.
        if (!PhysicalMechanicProtocol.ValidRequest(request, path)) return new(false, null, "physical_mechanic_request_invalid");
        // Stops mechanic calls from overlapping; the outer finally releases it on every exit path.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                RequireAvailable();
                RequireSource();
                var startup = request.Startup;
                // Every startup field must equal the current scope or session; a request without
                // ExpectedSessionId counts as a mismatch.
                if (startup.MountId != Scope.MountId
                    || startup.LayoutId != Scope.LayoutId
                    || startup.ExpectedRuntimeId != Scope.RuntimeId
                    || startup.ExpectedSessionId is not { } sessionRequest
                    || sessionRequest != SessionId
                    || startup.ExpectedCatalogRevision != Scope.CatalogRevision
                    || startup.ExpectedDefinitionRevision != Scope.DefinitionRevision)
                    return new(false, null, "physical_startup_changed");
                // Reads skip the actor, authorization and refusal checks; an InvalidDataException
                // from building the snapshot becomes an error result.
                if (path == "/api/v1/organization-files/physical-mechanic/read")
                {
                    try { return MechanicFrame(true, MechanicSnapshot(request, actor, null), null); }
                    catch (InvalidDataException exception) { return new(false, null, exception.Message); }
                }
                // Every path other than read requires a non-empty actor.
                if (actor == Guid.Empty) return new(false, null, "auth_required");
                var denied = authorization?.Invoke();
                if (denied is not null) return new(false, null, denied);
                // A refused mutation still returns the current snapshot, which carries the refusal
                // reason.
                var refusal = MechanicMutationRefusal(request.TrainId, request.Command);
                if (refusal is not null) return new(false, MechanicSnapshot(request, actor, refusal), refusal);
            }
            var mutationApplied = false;
            var stopping = ImmutableArray<Guid>.Empty;
            string? safetyStopError = null;
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            // Records whether this call holds worldObservation, so that the catch and finally
            // blocks release it at most once.
            var mechanicLock = true;
            try
            {
                lock (gate)
                {
                    RequireAvailable();
                    RequireSource();
                    RequireResetStopped();
                    if (UncommittedPhysicalFinal())
                        return new(false, null, "native_physical_control_ending");
                    var denied = authorization?.Invoke();
                    if (denied is not null) return new(false, null, denied);
                    var refusal = MechanicMutationRefusal(request.TrainId, request.Command);
                    if (refusal is not null) return new(false, MechanicSnapshot(request, actor, refusal), refusal);
                    var train = MechanicTrain(request.TrainId);
                    var failure = world.ChangeMechanic(request.Command, actor, train, MechanicUnitStopped);
                    if (failure is not null) return new(false, MechanicSnapshot(request, actor, failure), failure);
                    // From here on, an exception leads to holding control instead of being
                    // rethrown.
                    mutationApplied = true;
                    ApplyLiveInspectionProtection();
                    if (request.Command.Action == "create")
                    {
                        var created = ImmutableArray.CreateBuilder<Guid>();
                        // Each train containing the created locomotive has its schedules paused
                        // and its freight coupling revoked; only trains with a control entry are
                        // queued for stopping.
                        foreach (var unit in world.TrainsContainingLocomotive(request.Command.LocomotiveId!.Value))
                        {
                            PausePhysicalSchedules(unit, "simulation_mechanic_held", false);
                            RevokeFreightCoupling(unit);
                            if (!controls.TryGetValue(unit, out var control))
                                continue;
                            // The control is invalidated by bumping Generation, cancelling its
                            // Stop source, zeroing Requested and flagging Stopping.
                            control.Generation++;
                            control.Stop?.Cancel();
                            control.Requested = 0;
                            control.Stopping = true;
                            created.Add(unit);
                        }
                        stopping = created.ToImmutable();
                    }
                }
                // The flag is cleared before the release, so the finally does not release
                // worldObservation a second time while the stops are awaited without it.
                mechanicLock = false;
                worldObservation.Release();
                foreach (var unit in stopping)
                {
                    var stopped = await StopControlAsync(new PhysicalControlRequest(
                        request.Startup,
                        unit,
                        null,
                        null,
                        true,
                        false),
                        "/api/v1/organization-files/physical-control/stop-train",
                        actor,
                        null).ConfigureAwait(false);
                    // Only the first failed stop sets the error; later failures are ignored, but
                    // any failure makes the final frame unsuccessful.
                    if (!stopped.Success && safetyStopError is null)
                        safetyStopError = stopped.ErrorMessage ?? "native_physical_stop_unconfirmed";
                }
                // The observation lock is taken again before the save; the flag ensures it is
                // released if the save throws.
                await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
                mechanicLock = true;
                await SaveObservedWorldAsync().ConfigureAwait(false);
                lock (gate)
                {
                    ApplyLiveInspectionProtection();
                    return MechanicFrame(safetyStopError is null, MechanicSnapshot(request, actor, safetyStopError), safetyStopError);
                }
            }
            catch (Exception exception)
            {
                // Before any change, an InvalidDataException becomes a failure with a best-effort
                // snapshot; any other exception is rethrown with its original stack.
                if (!mutationApplied)
                {
                    if (exception is InvalidDataException invalid)
                    {
                        lock (gate)
                        {
                            PhysicalMechanicSnapshot? failureSnapshot = null;
                            try { failureSnapshot = MechanicSnapshot(request, actor, null); } catch (InvalidDataException) { }
                            return new(false, failureSnapshot, invalid.Message);
                        }
                    }
                    ExceptionDispatchInfo.Capture(exception).Throw();
                }
                // worldObservation is released before awaiting HoldControlAsync.
                if (mechanicLock)
                {
                    mechanicLock = false;
                    worldObservation.Release();
                }
                await HoldControlAsync("native_physical_state_save_failed").ConfigureAwait(false);
                lock (gate)
                {
                    ApplyLiveInspectionProtection();
                    PhysicalMechanicSnapshot? failedSnapshot = null;
                    try { failedSnapshot = MechanicSnapshot(request, actor, null); } catch (InvalidDataException) { }
                    // A snapshot error is swallowed so that the failure can still be reported.
                    return new(false, failedSnapshot, exception is InvalidDataException failure ? failure.Message : "native_physical_state_save_failed");
                }
            }
            finally
            {
                // This covers the early returns inside the second gate block, where the lock is
                // still held.
                if (mechanicLock)
                    worldObservation.Release();
            }
        }
        finally
        {
            mutation.Release();
        }
    }
}
