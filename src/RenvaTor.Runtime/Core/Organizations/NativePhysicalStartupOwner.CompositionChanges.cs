/*
 * Applies two kinds of physical-layout change, train composition (read, separate, disarm,
 * arm-join, join) and conductor freight work, and decides when each change is persisted. Both
 * entry points queue on the `mutation` semaphore and then on `worldObservation`, and take the
 * `gate` lock only for synchronous checks and in-memory edits. The lock is let go before any
 * await. Checks run in a fixed order: request shape, startup fingerprint, actor, authorization
 * callback, then the domain refusal. Failures before any state change either become refusals
 * (`InvalidDataException`) or are rethrown. Failures after a change or save has begun put control
 * on hold with `native_physical_state_save_failed`.
 */
using RenvaTor.Runtime.Contracts;
using System.Linq;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    public async Task<PhysicalCompositionResult> MutateCompositionAsync(
        PhysicalCompositionRequest request,
        Guid actor,
        CancellationToken cancellation,
        Func<string?>? authorization)
    {
        // A malformed request is rejected before any semaphore or lock is taken, so it never waits
        // behind other mutations.
        if (!PhysicalCompositionProtocol.ValidRequest(request))
            return new(false, null, "physical_composition_request_invalid");
        // Step answers are passed to `AnswerShuntingStepAsync` before the `mutation` semaphore is
        // awaited here, so this method holds no semaphore or lock for them.
        if (request.Action is "confirm-step" or "decline-step")
            return await AnswerShuntingStepAsync(
                request, actor, cancellation, authorization).ConfigureAwait(false);

        // The wait sits outside the `try`. If cancellation fires while waiting, nothing was
        // acquired and the `finally` that releases `mutation` is correctly skipped.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                RequireAvailable();
                RequireSource();
                var startup = request.Startup;
                // All six startup fields must match the live scope and session. A single mismatch,
                // for example a bumped catalog revision, returns `physical_startup_changed`, and
                // this check comes before `read`, so stale clients cannot even read.
                if (startup.MountId != Scope.MountId
                    || startup.LayoutId != Scope.LayoutId
                    || startup.ExpectedRuntimeId != Scope.RuntimeId
                    || startup.ExpectedSessionId != SessionId
                    || startup.ExpectedCatalogRevision != Scope.CatalogRevision
                    || startup.ExpectedDefinitionRevision != Scope.DefinitionRevision)
                    return new(
                        false, null, "physical_startup_changed");
                // A read needs no actor or authorization and returns the current snapshot with no
                // refusal attached.
                if (request.Action == "read")
                    return new(
                        true, CompositionSnapshot(request.TrainId, null), null);
                // `Guid.Empty` counts as an anonymous caller, and every changing action requires a
                // real actor.
                if (actor == Guid.Empty)
                    return new(false, null, "auth_required");
                // The callback returns null to allow the call, or an error code that is sent back
                // unchanged as the failure reason.
                var authFailure = authorization?.Invoke();
                if (authFailure is not null)
                    return new(false, null, authFailure);
                // A refusal still returns a snapshot tagged with that refusal, so the caller can
                // see why the change was blocked.
                var refusal = CompositionRefusal(request, actor);
                if (refusal is not null)
                    return new(false, CompositionSnapshot(request.TrainId, refusal), refusal);
            }

            // Tells the catch block whether the world may already have been changed and must be
            // held, or can simply be refused or rethrown.
            bool saveStarted = false;
            // `worldObservation` is awaited with `gate` released, because a `lock` cannot span an
            // await.
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                try
                {
                    TrainCompositionOutcome? outcome = null;
                    TrainCoupleVerdict? verdict = null;
                    lock (gate)
                    {
                        RequireAvailable();
                        RequireSource();
                        // The checks repeat here because the world may have changed while this
                        // call waited for `worldObservation`. `RequireResetStopped` is only
                        // required on this second pass.
                        RequireResetStopped();
                        var authFailure = authorization?.Invoke();
                        if (authFailure is not null)
                            return new(
                                false, null, authFailure);
                        var refusal = CompositionRefusal(request, actor);
                        if (refusal is not null)
                            return new(
                                false,
                                CompositionSnapshot(request.TrainId, refusal),
                                refusal);
                        // Every branch passes the same owner clock, point positions and route
                        // blocks, so the world sees one consistent view of the layout for the
                        // change.
                        switch (request.Action)
                        {
                            case "separate":
                                outcome = world.SeparateTrain(
                                    SessionId, request.TrainId, request.Change,
                                    request.Position, actor, OwnerNow(),
                                    PointPositions(),
                                    PhysicalRouteBlocks(request.TrainId, null));
                                break;
                            case "disarm":
                                // Disarm has no outcome of its own, so a minimal one is built from
                                // just the action and the train id.
                                world.Disarm(request.TrainId, OwnerNow());
                                outcome = new(
                                    request.Action, request.TrainId);
                                break;
                            case "arm-join":
                            {
                                var secondary = request.Change.SecondaryTrainId!.Value;
                                var primaryBody = ControlledBody(request.TrainId);
                                var secondaryBody = ControlledBody(secondary);
                                var (armedOutcome, armedVerdict, armFailure) =
                                    world.ArmJoin(
                                        request.TrainId, secondary, request.Change,
                                        primaryBody, secondaryBody,
                                        PointPositions(),
                                        PhysicalRouteBlocks(
                                            request.TrainId, null),
                                        OwnerNow());
                                // The verdict is captured before the failure check, so a failed
                                // arm still returns its verdict inside the snapshot.
                                verdict = armedVerdict;
                                // This return leaves `saveStarted` false and nothing is persisted;
                                // the `finally` blocks still release both semaphores.
                                if (armFailure is not null)
                                    return new(
                                        false,
                                        CompositionSnapshot(
                                            request.TrainId, armFailure)
                                            with { Verdict = verdict },
                                        armFailure);
                                outcome = armedOutcome;
                                break;
                            }
                            case "join":
                                outcome = world.JoinTrains(
                                    SessionId, request.TrainId, request.Change,
                                    request.Position, actor, OwnerNow(),
                                    PointPositions(),
                                    PhysicalRouteBlocks(request.TrainId, null));
                                break;
                            // Any other action leaves the outcome null, but still falls through to
                            // save and reports success with a plain snapshot of the requested
                            // train.
                            default:
                                outcome = null;
                                break;
                        }
                        // This is set as the last step under the lock, once the world call has
                        // returned. Any exception thrown before this point is handled as a
                        // pre-save failure.
                        saveStarted = true;
                    }
                    // Persistence runs outside `gate`. Its failures reach the catch with
                    // `saveStarted` true, which puts control on hold.
                    await SaveObservedWorldAsync().ConfigureAwait(false);
                    lock (gate)
                    {
                        // A join or separate ends composition control on every train involved. For
                        // example, if A absorbs B, both A and B are ended; if a separate of A
                        // yields a new train C, both A and C are ended.
                        if (request.Action is "join" or "separate")
                        {
                            EndCompositionControlLocked(request.TrainId);
                            if (outcome?.AbsorbedTrainId is { } absorbed)
                                EndCompositionControlLocked(absorbed);
                            if (outcome?.TrainId is { } resultTrain
                                && resultTrain != request.TrainId)
                                EndCompositionControlLocked(resultTrain);
                        }
                        // The snapshot follows the resulting train when the outcome names one,
                        // falling back to the requested train.
                        return new(
                            true,
                            CompositionSnapshot(
                                outcome?.TrainId ?? request.TrainId, null)
                                with
                                {
                                    // `Outcome` and `Verdict` are copied into the snapshot with
                                    // `with`, leaving the other snapshot fields as
                                    // `CompositionSnapshot` built them.
                                    Outcome = outcome,
                                    Verdict = verdict
                                },
                            null);
                    }
                }
                catch (Exception error)
                {
                    // Before the save, a data refusal becomes an ordinary failure result. Any
                    // other exception is rethrown through `ExceptionDispatchInfo`, which keeps its
                    // original stack trace.
                    if (!saveStarted)
                    {
                        if (error is InvalidDataException refusal)
                        {
                            lock (gate)
                            {
                                TrainCompositionSnapshot? snapshot = null;
                                // Building the snapshot can itself throw `InvalidDataException`.
                                // In that case the result carries a null snapshot instead of a
                                // second exception.
                                try
                                {
                                    snapshot = CompositionSnapshot(
                                        request.TrainId, null);
                                }
                                catch (InvalidDataException)
                                {
                                }
                                return new(false, snapshot, refusal.Message);
                            }
                        }
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo
                            .Capture(error).Throw();
                    }
                    // Once saving has begun, the in-memory world and stored state may differ, so
                    // control is held before replying.
                    await HoldControlAsync("native_physical_state_save_failed")
                        .ConfigureAwait(false);
                    lock (gate)
                    {
                        TrainCompositionSnapshot? snapshot = null;
                        try
                        {
                            snapshot = CompositionSnapshot(request.TrainId, null);
                        }
                        catch (InvalidDataException)
                        {
                        }
                        // The message of a data error is kept, and every other failure is reported
                        // with the generic save-failed code.
                        return new(false, snapshot,
                            error is InvalidDataException refusal
                                ? refusal.Message
                                : "native_physical_state_save_failed");
                    }
                }
            }
            finally
            {
                // Released on every path out of the inner `try`, including the early returns made
                // inside the lock.
                worldObservation.Release();
            }
        }
        finally
        {
            // This is always the last release, so the order is the reverse of acquisition:
            // `worldObservation` first, then `mutation`.
            mutation.Release();
        }
    }

    public async Task<PhysicalConductorFreightResult> MutateConductorFreightAsync(
        PhysicalConductorFreightRequest request,
        Guid actor,
        CancellationToken cancellation,
        Func<string?>? authorization)
    {
        // As with composition, a malformed freight request is rejected without waiting on any
        // semaphore.
        if (!PhysicalConductorFreightProtocol.ValidRequest(request))
            return new(false, null, null,
                "physical_conductor_freight_request_invalid");
        // This shares the `mutation` semaphore with composition changes, so a freight action and a
        // composition change from these methods never overlap.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Only `ExecuteConductorOrder` can set this, through its `out` argument. It marks a
            // state transition that failure handling must treat like a started save.
            bool stateTransitionApplied = false;
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                lock (gate)
                {
                    RequireAvailable();
                    RequireSource();
                    // Operations state is loaded before any check reads `operatingStatus`,
                    // `physicalJobs` or `physicalConductors`.
                    LoadPhysicalOperations();
                    var startup = request.Startup;
                    if (startup.MountId != Scope.MountId
                        || startup.LayoutId != Scope.LayoutId
                        || startup.ExpectedRuntimeId != Scope.RuntimeId
                        || startup.ExpectedSessionId != SessionId
                        || startup.ExpectedCatalogRevision != Scope.CatalogRevision
                        || startup.ExpectedDefinitionRevision != Scope.DefinitionRevision)
                        return new(false, null, null, "physical_startup_changed");
                    if (actor == Guid.Empty)
                        return new(false, null, null, "auth_required");
                    var authFailure = authorization?.Invoke();
                    if (authFailure is not null)
                        return new(false, null, null, authFailure);
                    // Freight work requires an active `OperatingSession` profile with control
                    // running and not ending, and the request's operating session id must match
                    // the live one.
                    if (operatingStatus != "active"
                        || operatingProfile != "OperatingSession" || !controlActive
                        || controlEnding
                        || operatingSessionId != request.OperatingSessionId)
                        return ConductorFreightRefused(
                            request, "native_physical_operations_profile_required");
                    // Optimistic concurrency: a caller holding an older operations revision is
                    // refused and must re-read.
                    if (request.ExpectedOperationsRevision != operatingRevision)
                        return ConductorFreightRefused(
                            request, "physical_operations_revision_changed");
                    var controlFailure = controlAuthorization?.Invoke();
                    if (controlFailure is not null)
                        return ConductorFreightRefused(request, controlFailure);
                    // The engineer job must exist and must not be in a terminal stage.
                    if (!physicalJobs.TryGetValue(request.EngineerJobId, out var job)
                        || JobTerminal(job.State.Stage))
                        return ConductorFreightRefused(
                            request, "simulation_operations_job_unknown");
                    var conductor = physicalConductors.Capture().SingleOrDefault(
                        candidate => candidate.EngineerJobId
                            == request.EngineerJobId);
                    // The conductor found for the job must be bound to the same train as the job's
                    // plan; otherwise the pair is treated as unknown.
                    if (conductor is null
                        || conductor.EngineerJobId != request.EngineerJobId
                        || conductor.TrainId != job.State.Plan.TrainId)
                        return ConductorFreightRefused(
                            request, "simulation_conductor_job_unknown");
                    // Both the engineer and conductor assignment generations must equal the
                    // request's, which rejects commands issued before a reassignment.
                    if (!job.Actor.HasValue
                        || job.State.AssignmentGeneration
                            != request.EngineerAssignmentGeneration)
                        return ConductorFreightRefused(
                            request, "simulation_operations_assignment_changed");
                    if (!conductor.AssignedOperatorId.HasValue
                        || conductor.AssignmentGeneration
                            != request.ConductorAssignmentGeneration)
                        return ConductorFreightRefused(
                            request, "simulation_conductor_assignment_changed");
                    // Approaching a conductor cut is done by the job's assigned engineer. Every
                    // other freight action is done by the conductor's assigned operator.
                    if (request.Action == "approach-conductor-cut"
                        ? actor != job.Actor.Value
                        : actor != conductor.AssignedOperatorId.Value)
                        return ConductorFreightRefused(
                            request,
                            request.Action == "approach-conductor-cut"
                                ? "simulation_operations_assignment_required"
                                : "simulation_conductor_assignment_required");
                    if (!controls.TryGetValue(job.State.Plan.TrainId, out var claim))
                        return ConductorFreightRefused(
                            request, "native_physical_control_claim_required");
                    // Saving orders is exempt from the freight control revision; every other
                    // action must match `FreightAdmissionRevision` for the job's train.
                    if (request.Action != "save-conductor-orders"
                        && request.ExpectedControlRevision
                            != FreightAdmissionRevision(
                                job.State.Plan.TrainId))
                        return ConductorFreightRefused(
                            request, "native_physical_freight_control_changed");

                    var result = request.Action switch
                    {
                        "save-conductor-orders" =>
                            SaveConductorOrders(request, job, actor),
                        "begin-conductor-switching" =>
                            BeginConductorWork(
                                request, job, claim, actor),
                        "execute-conductor-order" =>
                            ExecuteConductorOrder(
                                request, job, claim, actor,
                                out stateTransitionApplied),
                        "return-conductor-stop" =>
                            ReturnConductorWork(
                                request, job, claim, actor),
                        "finish-conductor-switching" =>
                            FinishConductorWork(
                                request, job, claim, actor),
                        "approach-conductor-cut" =>
                            ApproachConductorCut(
                                request, job, claim, actor),
                        _ => ConductorFreightRefused(
                            request,
                            "simulation_operations_command_invalid")
                    };
                    // A failed action, or any approach-cut result, returns here without bumping
                    // the revision or persisting anything.
                    if (!result.Success
                        || request.Action == "approach-conductor-cut")
                        return result;
                    RefreshPassengerReservations(true);
                    // A success advances the revision, for example from 7 to 8, so callers must
                    // send 8 next time. It also marks operations dirty and clears the work hold.
                    operatingRevision++;
                    operatingDirty = true;
                    freightWorkHold = false;
                }
                // Persistence runs outside `gate`. Its exceptions reach the catch below, and are
                // only treated as a hold if a state transition was applied.
                return await PersistConductorFreightAsync(
                    request, stateTransitionApplied, cancellation)
                    .ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                // With no transition applied, a data error becomes a refusal and any other
                // exception is rethrown with its stack trace intact.
                if (!stateTransitionApplied)
                {
                    if (failure is InvalidDataException malformed)
                        return ConductorFreightRefused(
                            request, malformed.Message);
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo
                        .Capture(failure).Throw();
                }
                // A transition was applied, so control is held before reporting, just as in the
                // composition save failure path.
                await HoldControlAsync("native_physical_state_save_failed")
                    .ConfigureAwait(false);
                return ConductorFreightRefused(
                    request, failure is InvalidDataException savedMalformed
                        ? savedMalformed.Message
                        : "native_physical_state_save_failed");
            }
            finally
            {
                worldObservation.Release();
            }
        }
        finally
        {
            // `freightWorkHold` is cleared under `gate` on every exit taken after `mutation` was
            // acquired, including refusals and rethrows, and before `mutation` is released.
            lock (gate) freightWorkHold = false;
            mutation.Release();
        }
    }
}
