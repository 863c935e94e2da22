/*
 * Serves read and change requests for physical industries and for train inspections against the
 * owner's live world, using two parallel flows that differ only in the snapshot, refusal and world
 * calls they use. Each flow checks the request's shape and takes the `mutation` semaphore. Under
 * `gate` it then confirms that the request's startup scope still matches, and it answers reads
 * right there. A change first passes actor, authorization and refusal checks, then takes the
 * `worldObservation` semaphore and repeats those checks under `gate`. It applies the world change,
 * saves, and returns a fresh snapshot. If saving fails after the change, it releases
 * `worldObservation`, calls `HoldControlAsync`, and reports the failure with whatever snapshot can
 * still be built.
 */
namespace RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Security.Cryptography;

sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Results are built as (success, snapshot, reason code); failures carry a reason string, and a
    /// snapshot only where one could be produced.
    /// </summary>
    public async Task<PhysicalIndustryResult> ChangeIndustryAsync(
        PhysicalIndustryRequest request,
        string path,
        Guid actor,
        Func<string?>? authorization,
        CancellationToken cancellation)
    {
        // The shape check runs before any waiting, so a malformed request never queues on
        // `mutation`.
        if (!PhysicalIndustryProtocol.ValidRequest(request, path))
            return new(false, null, "physical_industry_request_invalid");
        // A cancellation here throws before the `try`, so `mutation` is released only when it was
        // actually acquired.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                RequireAvailable(); RequireSource();
                var startup = request.Startup;
                // Every field of the startup must equal the current scope and session; a request
                // built against another runtime, session, catalog or definition revision is
                // refused without a snapshot.
                if (startup.MountId != Scope.MountId || startup.LayoutId != Scope.LayoutId
                    || startup.ExpectedRuntimeId != Scope.RuntimeId || startup.ExpectedSessionId != SessionId
                    || startup.ExpectedCatalogRevision != Scope.CatalogRevision
                    || startup.ExpectedDefinitionRevision != Scope.DefinitionRevision)
                    return new(false, null, "physical_startup_changed");
                // For the read path, an `InvalidDataException` from building the snapshot becomes
                // a failure result carrying its message rather than an exception.
                if (path == "/api/v1/organization-files/physical-industry/read")
                {
                    try { return IndustryFrame(true, IndustrySnapshot(request, null), null); }
                    catch (InvalidDataException exception) { return new(false, null, exception.Message); }
                }
                // Changes need a non-empty actor; the optional `authorization` callback returns
                // null to allow and a reason code to deny.
                if (actor == Guid.Empty) return new(false, null, "auth_required");
                var denial = authorization?.Invoke();
                if (denial is not null) return new(false, null, denial);
                var reason = IndustryMutationRefusal();
                // This early refusal includes a snapshot so the caller sees the state that caused
                // the refusal.
                if (reason is not null) return new(false, IndustrySnapshot(request, reason), reason);
            }
            // `mutationStarted` decides which recovery path the catch takes;
            // `worldObservationHeld` tells the `finally` whether it still owes a release.
            var mutationStarted = false;
            var worldObservationHeld = false;
            // `gate` is not held across this wait, so every check is repeated below against state
            // that may have changed meanwhile.
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            worldObservationHeld = true;
            try
            {
                try
                {
                    lock (gate)
                    {
                        // `RequireResetStopped` applies only here, on the path that actually
                        // changes the world.
                        RequireAvailable(); RequireSource(); RequireResetStopped();
                        if (UncommittedPhysicalFinal())
                            return new(false, null, "native_physical_control_ending");
                        // Authorization is asked again because its answer may differ after the
                        // wait.
                        var denial = authorization?.Invoke();
                        if (denial is not null) return new(false, null, denial);
                        var preflight = IndustryMutationRefusal();
                        if (preflight is not null) return new(false, IndustrySnapshot(request, preflight), preflight);
                        // A "start" command whose service `CutId` already appears in a freight
                        // coupling grant is refused before the world is touched.
                        if (request.Command.Action == "start"
                            && request.Command.Service is { } service
                            && freightCoupling.Values.Any(grant => grant.CutId == service.CutId))
                                return new(false, IndustrySnapshot(request, "native_physical_freight_coupling_target_invalid"),
                                    "native_physical_freight_coupling_target_invalid");
                        // `world.ChangeIndustry` returns null on success or a refusal code; once
                        // it succeeds, the in-memory world has changed and `mutationStarted`
                        // records that.
                        var refusal = world.ChangeIndustry(request.Command, actor);
                        if (refusal is not null) return new(false, IndustrySnapshot(request, refusal), refusal);
                        mutationStarted = true;
                        // Protection is applied right after the change and again after the save,
                        // so both the unsaved and the saved state are covered.
                        ApplyLiveInspectionProtection();
                    }
                    // The save runs outside `gate` but still inside `worldObservation`.
                    await SaveObservedWorldAsync().ConfigureAwait(false);
                    lock (gate)
                    {
                        ApplyLiveInspectionProtection();
                        return IndustryFrame(true, IndustrySnapshot(request, null), null);
                    }
                }
                catch (Exception exception)
                {
                    // When a failure happens before the world change, an `InvalidDataException`
                    // becomes a refusal with a snapshot where possible. Any other exception is
                    // rethrown with its original stack trace, and the `finally` blocks still
                    // release both semaphores.
                    if (!mutationStarted)
                    {
                        if (exception is InvalidDataException refused)
                            lock (gate)
                            {
                                PhysicalIndustrySnapshot? current = null;
                                try { current = IndustrySnapshot(request, null); }
                                catch (InvalidDataException) { }
                                return new(false, current, refused.Message);
                            }
                        ExceptionDispatchInfo.Capture(exception).Throw();
                    }
                    // The flag is cleared before the release so the `finally` does not release
                    // `worldObservation` a second time; the semaphore is thus not held across
                    // `HoldControlAsync`.
                    worldObservationHeld = false;
                    worldObservation.Release();
                    await HoldControlAsync("native_physical_state_save_failed")
                        .ConfigureAwait(false);
                    lock (gate)
                    {
                        ApplyLiveInspectionProtection();
                        PhysicalIndustrySnapshot? current = null;
                        try { current = IndustrySnapshot(request, null); }
                        catch (InvalidDataException) { }
                        // An `InvalidDataException` from the save passes its message through; any
                        // other exception type is reported as the generic save-failed code.
                        return new(false, current,
                            exception is InvalidDataException saveRefused
                                ? saveRefused.Message : "native_physical_state_save_failed");
                    }
                }
            }
            finally { if (worldObservationHeld) worldObservation.Release(); }
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// This follows the same flow as `ChangeIndustryAsync`, but its parameter order differs,
    /// putting `cancellation` before `actor`.
    /// </summary>
    public async Task<PhysicalInspectionResult> ChangeInspectionAsync(
        PhysicalInspectionRequest request,
        string path,
        CancellationToken cancellation,
        Guid actor,
        Func<string?>? authorization)
    {
        if (!PhysicalInspectionProtocol.ValidRequest(request, path))
            return new(false, null, "physical_inspection_request_invalid");
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                RequireAvailable(); RequireSource();
                var startup = request.Startup;
                if (startup.MountId != Scope.MountId || startup.LayoutId != Scope.LayoutId
                    || startup.ExpectedRuntimeId != Scope.RuntimeId || startup.ExpectedSessionId != SessionId
                    || startup.ExpectedCatalogRevision != Scope.CatalogRevision
                    || startup.ExpectedDefinitionRevision != Scope.DefinitionRevision)
                    return new(false, null, "physical_startup_changed");
                if (path == "/api/v1/organization-files/physical-inspection/read")
                {
                    // Inspection snapshots take the actor, so a read can differ between actors.
                    try { return InspectionFrame(true, InspectionSnapshot(request, actor, null), null); }
                    catch (InvalidDataException exception) { return new(false, null, exception.Message); }
                }
                if (actor == Guid.Empty) return new(false, null, "auth_required");
                var denial = authorization?.Invoke();
                if (denial is not null) return new(false, null, denial);
                // The refusal check depends on both the train id and the command.
                var reason = InspectionMutationRefusal(request.TrainId, request.Command);
                if (reason is not null) return new(false, InspectionSnapshot(request, actor, reason), reason);
            }
            var mutationStarted = false;
            var worldObservationHeld = false;
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            worldObservationHeld = true;
            try
            {
                try
                {
                    lock (gate)
                    {
                        RequireAvailable(); RequireSource(); RequireResetStopped();
                        if (UncommittedPhysicalFinal())
                            return new(false, null, "native_physical_control_ending");
                        var denial = authorization?.Invoke();
                        if (denial is not null) return new(false, null, denial);
                        var preflight = InspectionMutationRefusal(request.TrainId, request.Command);
                        if (preflight is not null) return new(false, InspectionSnapshot(request, actor, preflight), preflight);
                        // `InspectionTrain` resolves the train before the world change, so an
                        // `InvalidDataException` it throws reaches the catch while
                        // `mutationStarted` is false and becomes a plain refusal.
                        var train = InspectionTrain(request.TrainId, null);
                        var refusal = world.ChangeInspection(request.Command, actor, train);
                        if (refusal is not null) return new(false, InspectionSnapshot(request, actor, refusal), refusal);
                        mutationStarted = true;
                        ApplyLiveInspectionProtection();
                    }
                    await SaveObservedWorldAsync().ConfigureAwait(false);
                    lock (gate)
                    {
                        ApplyLiveInspectionProtection();
                        return InspectionFrame(true, InspectionSnapshot(request, actor, null), null);
                    }
                }
                catch (Exception exception)
                {
                    // When a failure happens before `world.ChangeInspection` succeeded, nothing
                    // needs holding: the result is either a refusal with a best-effort snapshot or
                    // a rethrow.
                    if (!mutationStarted)
                    {
                        if (exception is InvalidDataException refused)
                            lock (gate)
                            {
                                PhysicalInspectionSnapshot? current = null;
                                try { current = InspectionSnapshot(request, actor, null); }
                                catch (InvalidDataException) { }
                                return new(false, current, refused.Message);
                            }
                        ExceptionDispatchInfo.Capture(exception).Throw();
                    }
                    // After a committed in-memory change whose save failed, `worldObservation` is
                    // released first and the flag is cleared so the `finally` skips it.
                    worldObservationHeld = false;
                    worldObservation.Release();
                    await HoldControlAsync("native_physical_state_save_failed")
                        .ConfigureAwait(false);
                    lock (gate)
                    {
                        ApplyLiveInspectionProtection();
                        PhysicalInspectionSnapshot? current = null;
                        try { current = InspectionSnapshot(request, actor, null); }
                        catch (InvalidDataException) { }
                        return new(false, current,
                            exception is InvalidDataException saveRefused
                                ? saveRefused.Message : "native_physical_state_save_failed");
                    }
                }
            }
            finally
            {
                // This releases `worldObservation` only on paths that still hold it: early
                // returns, successful saves and rethrown pre-change exceptions.
                if (worldObservationHeld) worldObservation.Release();
            }
        }
        finally
        {
            // `mutation` is always released last, matching the order in which it was acquired
            // before `worldObservation`.
            mutation.Release();
        }
    }
}
