/*
 * Aligns a waiting run's direct path with the layout, confirms or declines shunting steps,
 * associates or releases a train's cab, and resumes or cancels schedule runs. Run fields,
 * controls, the cab revision and `scheduleDirty` are read and changed under `gate`. Point
 * commands, delays, saves and train stops happen outside that lock, so any state checked before an
 * await is checked again afterwards. State-changing entry points take `mutation` first, then
 * `worldObservation` around the world save. Changes are saved before their live effects (cab link,
 * ending composition control) are applied, and a failed save of a shunting step holds control.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Works in phases. Under `gate` it checks the run still waits for its route and takes the path
    /// hold if the run has none. Outside the lock it rejects paths whose turnouts share a machine,
    /// then commands each unset point in turn. At the end it sets `PathAligned` only when every
    /// turnout reports its target position. A refusal or failed point is left in `run.Reason`, with
    /// `scheduleDirty` set.
    /// </summary>
    private async Task AlignDirectPathAsync(PhysicalAutomaticRun run)
    {
        using var scope = NativePhysicalPassScope.Live(
            "a Run to sets its points as a dispatcher's commands do");
        // Read early only so `path` is assigned on every route; it is read again under `gate`
        // after the checks, so later steps use the value those checks saw.
        var path = run.DirectPath;
        lock (gate)
        {
            // Any of these means alignment can't go on now. The method returns without touching
            // `Reason` or the dirty flag.
            if (run.Status != "waiting-route" ||
                run.Stop.IsCancellationRequested ||
                controlHold != null ||
                run.DirectPath is null ||
                dispatchRoutes is null)
            {
                return;
            }
            path = run.DirectPath;
            // The direct-path hold is acquired once per run.
            if (!dispatchRoutes.CapturePathHolds().ContainsKey(run.Id))
            {
                // Dark-territory blocks and the blocks the train already occupies go to the hold
                // request. A train missing from the world snapshot yields an empty set.
                var darkTerritory = input.Definition.Blocks
                    .Where(row => row.IsDarkTerritory)
                    .Select(row => row.BlockId)
                    .ToHashSet();
                var trainBlocks = world.Capture().Trains.GetValueOrDefault(run.Plan.TrainId)
                    ?.Placement.OccupiedBlockIds.ToHashSet() ?? [];
                // A coupling refusal comes first; otherwise its occupant
                // roles go with the path hold.
                var refusal = world.CouplingRouteRefusal(
                        run.Plan.TrainId, path.Blocks, out var couplingRoles) ??
                    dispatchRoutes.AcquirePathHold(
                        Scope.RuntimeId, run.Id, run.Plan.ConsistId.ToString("D"),
                        path.Blocks, path.Turnouts, darkTerritory, trainBlocks,
                        dispatched: true,
                        beside: couplingRoles);
                // The run stays `waiting-route` with a reason derived from the refusal, so a later
                // call tries the hold again.
                if (refusal != null)
                {
                    run.Reason = WaitReason(run, refusal);
                    scheduleDirty = true;
                    return;
                }
                // A new hold changes what the schedule shows, so it is flagged even on success.
                scheduleDirty = true;
            }
        }
        var machines = SharedMachines();
        // For each turnout, checks whether any other turnout on the same path shares a machine
        // with it. Example: turnouts A and B where `AnySame` reports B with A; the run gets
        // `turnout_shared_address_conflict` and no point is commanded.
        if (path.Turnouts.Any(row => machines.AnySame(path.Turnouts.Where(other => !other.Identity.Equals(row.Identity)).Select(other => other.Identity), row.Identity)))
        {
            lock (gate)
            {
                run.Reason = "turnout_shared_address_conflict";
                scheduleDirty = true;
            }
            return;
        }
        var spaced = false;
        // Ordinal ordering of identities keeps the command order the same on every call.
        foreach (var (turnout, position) in path.Turnouts.OrderBy(
            row => row.Identity.ToString(), StringComparer.Ordinal))
        {
            lock (gate)
            {
                // The lock is released between points, so a cancel or status change made during a
                // delay or command stops alignment here.
                if (run.Status != "waiting-route" ||
                    run.Stop.IsCancellationRequested)
                    return;
                // Skipped points send nothing and don't set `spaced`, so the first point actually
                // sent still goes out without delay.
                if (PointReported(turnout, position) ||
                    machines.AnySame(run.ThrownPoints, turnout))
                    continue;
            }
            // Consecutive point commands are spaced; the first goes out at once.
            if (spaced)
                await Task.Delay(controlPoints?.SpacingBefore(turnout) ??
                    RouteTurnoutSpacing.Default,
                    run.Stop.Token).ConfigureAwait(false);
            // Set before sending, so only later sends wait. Example: the second sent point waits
            // `SpacingBefore` of that turnout, or `RouteTurnoutSpacing.Default` when
            // `controlPoints` is null.
            spaced = true;
            // A null result is treated as sent, and the turnout joins `ThrownPoints`. Any other
            // result is an observed failure that ends this call.
            var observed = await SetPhysicalPointAsync(
                new PhysicalDispatchRequest(
                    ScheduleStartup(), 1,
                    turnout.ToString(), null, position.ToString(), null),
                run.Stop.Token,
                null, null, null, run.Id, null).ConfigureAwait(false);
            lock (gate)
            {
                if (observed is null)
                {
                    run.ThrownPoints.Add(turnout);
                    continue;
                }
                // The remaining turnouts are not commanded on this call; the run waits with the
                // reason derived from the observation.
                run.Reason = DirectPathWaitReason(observed);
                scheduleDirty = true;
            }
            return;
        }
        lock (gate)
        {
            if (run.Status != "waiting-route" || run.Stop.IsCancellationRequested)
                return;
            // Sent commands are not enough: each turnout must report its target position. Example:
            // a point commanded but not yet reported leaves the run on
            // `native_physical_manual_point_unconfirmed`.
            if (path.Turnouts.Any(row => !PointReported(row.Identity, row.Position)))
            {
                if (run.Reason !=
                    "native_physical_manual_point_unconfirmed")
                {
                    // Touch the reason only when it changes.
                    run.Reason =
                        "native_physical_manual_point_unconfirmed";
                    scheduleDirty = true;
                }
                return;
            }
            // Only here does the run count as aligned; its wait reason is cleared for the next
            // scheduling pass.
            run.PathAligned = true;
            run.Reason = null;
            scheduleDirty = true;
        }
    }

    /// <summary>
    /// Holds `mutation` for the whole call. `authorization` is checked once before waiting on
    /// `worldObservation` and again after, because state may change while waiting. The step is
    /// confirmed or declined under `gate`, then saved once outside it. Composition controls end
    /// only after that save.
    /// </summary>
    internal async Task<PhysicalCompositionResult> AnswerShuntingStepAsync(
        PhysicalCompositionRequest request, Guid actor, CancellationToken cancellation,
        Func<string?>? authorization = null)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                RequireAvailable();
                RequireSource();
                // A request for a different startup scope, or from an empty actor id, is refused
                // before any world state is read.
                if (StartupScopeChanged(request.Startup))
                    return new PhysicalCompositionResult(
                        false, null, "physical_startup_changed");
                if (actor == Guid.Empty)
                    return new PhysicalCompositionResult(
                        false, null, "auth_required");
                if (authorization?.Invoke() is { } auth)
                    return new PhysicalCompositionResult(false, null, auth);
            }
            // Separates failures before the save, which become refusals or rethrows, from those
            // during or after it, which hold control.
            var savedAttempted = false;
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                Exception? failure = null;
                try
                {
                    Guid? changedTrainId = null;
                    TrainCompositionOutcome? outcome = null;
                    // Confirm or decline the waiting step under the world
                    // observation and save once; a failed save holds control.
                    lock (gate)
                    {
                        RequireAvailable();
                        RequireSource();
                        RequireResetStopped();
                        if (authorization?.Invoke() is { } auth)
                            return new PhysicalCompositionResult(
                                false, null, auth);
                        // The request must carry a `ConfirmationId`; the step must still wait and
                        // belong to the request's train.
                        var stepId = request.Change.ConfirmationId!.Value;
                        var step = world.WaitingShuntingStep(stepId);
                        if (step is null || step.TrainId != request.TrainId)
                            return new PhysicalCompositionResult(
                                false, null, "automation_step_confirmation_unknown");
                        // Any action other than `decline-step` confirms the step.
                        if (request.Action == "decline-step")
                        {
                            world.DeclineShuntingStep(stepId, OwnerNow());
                            RuntimeTrace.Write(
                                $"automation step {stepId:D} declined by the operator");
                        }
                        else
                        {
                            RuntimeTrace.Write($"automation step {stepId:D} confirmed by the operator");
                            // Only an `uncouple` step is split. Every other kind is joined, and
                            // only a join fills `outcome`.
                            var error = step.Kind == "uncouple"
                                ? ConfirmShuntingSplitLocked(
                                    step, actor, step.StretchedFrom)
                                : ConfirmShuntingJoinLocked(step, actor, out outcome);
                            // The error is noted on the step and returned without saving;
                            // `savedAttempted` is still false.
                            if (error != null)
                            {
                                world.NoteShuntingStep(stepId, error);
                                return new PhysicalCompositionResult(
                                    false, null, error);
                            }
                            // A decline or split leaves `changedTrainId` null, so no composition
                            // control is ended after the save.
                            changedTrainId = outcome is not null ? step.TrainId : null;
                        }
                        // Set before leaving the lock, so any exception from the save itself
                        // counts as after the attempt.
                        savedAttempted = true;
                    }
                    await SaveObservedWorldAsync().ConfigureAwait(false);
                    lock (gate)
                    {
                        if (changedTrainId is { } changed)
                        {
                            // Ends control for every train the join touched. Example: step train X
                            // absorbing Y into Z ends X, Y and Z; when Z equals X, X is ended only
                            // once.
                            EndCompositionControlLocked(changed);
                            if (outcome?.AbsorbedTrainId is { } absorbedTrainId)
                                EndCompositionControlLocked(absorbedTrainId);
                            if (outcome?.TrainId is { } outcomeTrainId &&
                                outcomeTrainId != changed)
                            {
                                EndCompositionControlLocked(outcomeTrainId);
                            }
                        }
                        return new PhysicalCompositionResult(true, null, null);
                    }
                }
                catch (Exception exception)
                {
                    // Only a refusal proven before the save attempt is a
                    // command refusal.
                    failure = exception;
                    if (!savedAttempted &&
                        exception is InvalidDataException invalid)
                    {
                        return new PhysicalCompositionResult(
                            false, null, invalid.Message);
                    }
                    // A failure before the save that is not an `InvalidDataException` propagates
                    // unchanged.
                    if (!savedAttempted) throw;
                    // The save may have completed; hold control and report
                    // the failure itself.
                    await HoldControlAsync("native_physical_state_save_failed")
                        .ConfigureAwait(false);
                    // Control is already held; an `InvalidDataException` message is surfaced, any
                    // other failure gets the generic save code.
                    var unsaved = failure is InvalidDataException unsavedInvalid
                        ? unsavedInvalid.Message
                        : "native_physical_state_save_failed";
                    return new PhysicalCompositionResult(
                        false, null, unsaved);
                }
            }
            finally { worldObservation.Release(); }
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Sets a train's cab association to what the request observed: with an observation the cab
    /// seen at the train's virtual address is associated, without one the train's association is
    /// released. The new set of cab intentions is saved with the world before the live link is
    /// made or dropped; the caller holds the mutation semaphore.
    /// </summary>
    private async Task<(bool Success, PhysicalCabAssignmentSnapshot? Assignments, string? Failure)> SetCabAssignmentObservedLocked(
        PhysicalCabAssignmentRequest request, Guid actor, CancellationToken cancellation,
        Func<string?>? authorization, CabInputBatch? latest)
    {
        // With no authorization callback, every admission check passes.
        Func<string?> admit = authorization ?? (() => null);
        ImmutableArray<NativePhysicalCabIntention> proposed;
        NativePhysicalCabIntention? next = null;
        Guid expectedRegistration = Guid.Empty;
        Guid trainId;
        RequireAvailable();
        RequireSource();
        lock (gate)
        {
            trainId = request.TrainId!.Value;
            // A request built from an older `cabAssignmentRevision` is refused, with the current
            // snapshot returned so the caller can retry.
            if (request.ExpectedAssignmentRevision != cabAssignmentRevision)
                return (false, CabSnapshot(request), "physical_cab_assignment_changed");
            var intentions = world.CaptureCabIntentions();
            // No observation means release; the caller must still hold this train's control claim.
            if (request.ObservationId is null)
            {
                // A release needs the same live control claim an association needs.
                if (!controlActive || controlEnding) return (false, CabSnapshot(request), "native_physical_control_inactive");
                if (admit() is { } releaseRefusal) return (false, CabSnapshot(request), releaseRefusal);
                if (!controls.TryGetValue(trainId, out var held) || held.Actor != actor)
                    return (false, CabSnapshot(request), "native_physical_control_claim_required");
                // Drops every intention for this train. A train with none yields the same set, and
                // the save still runs.
                proposed = [.. intentions.Where(row => row.TrainId != trainId)];
            }
            else
            {
                // On refusal a receipt is recorded and nothing is saved.
                if (!ValidateAssociationLocked(request, actor, admit, out var observed, out var train, out var refusal))
                {
                    CabReceipt("associate", actor, trainId, "refused", refusal);
                    return (false, CabSnapshot(request), refusal);
                }
                // The train's registration at validation time is handed to activation as the
                // expected value.
                expectedRegistration = world.Capture().Trains[train!.Definition.TrainId].RegistrationId;
                next = new NativePhysicalCabIntention(Scope.OrganizationId, Scope.LayoutId, train.Definition.TrainId,
                    observed!.VirtualAddress, observed.ConnectionId, observed.CabId, observed.ConnectionName, OwnerNow());
                // Replaces whatever intention the train had, so after the save it has exactly this
                // one.
                proposed = [.. intentions.Where(row => row.TrainId != trainId), next];
            }
        }
        // Last cancellation check. After the save the token is not consulted, so a saved change
        // still gets its live effect.
        cancellation.ThrowIfCancellationRequested();
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // If the save throws, the exception leaves the method, and neither the release nor
            // activation runs.
            await SaveObservedWorldAsync(proposedCabIntentions: proposed).ConfigureAwait(false);
        }
        finally
        {
            worldObservation.Release();
        }
        lock (gate)
        {
            if (next is null)
            {
                // A release also retires the association, not only the desired link.
                ClearCabDesiredLocked(trainId, retireAssociation: true);
                CabReceipt("release", actor, trainId, "accepted", null);
                return (true, CabSnapshot(request), null);
            }
            var result = ActivateAfterDurableLocked(request, next, actor, admit, expectedRegistration, latest);
            return (result.Success, result.Assignments, result.ErrorMessage);
        }
    }

    /// <summary>
    /// Serializes cab changes on `mutation`, passes no latest cab input batch, and repackages the
    /// tuple as a result.
    /// </summary>
    internal async Task<PhysicalCabAssignmentResult> AssignCabAsync(
        PhysicalCabAssignmentRequest request, Guid actor, CancellationToken cancellation,
        Func<string?>? authorization = null)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var (value, control, failure) =
                await SetCabAssignmentObservedLocked(
                    request, actor, cancellation, authorization,
                    null).ConfigureAwait(false);
            return new PhysicalCabAssignmentResult(
                value, control, failure);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Reads the schedules, or resumes or cancels one run; the caller holds the mutation. A change
    /// names the current schedule revision and a live run of its own (or comes from the control
    /// operator, or from the automation invocation that still stands). Cancelling a run whose
    /// successor is still pending cancels the succession; cancelling a live run ends it, stops its
    /// train and releases its route. Resuming a paused run returns it to the status it was paused
    /// from; resuming a run that waits for a route it holds asks for that route again.
    /// </summary>
    private async Task<PhysicalScheduleResult> ScheduleObservedLocked(PhysicalScheduleRequest request, Guid actor,
        CancellationToken cancellation, string? path, NativePhysicalAutomationInvocation? automationInvocation)
    {
        // A missing path means a read.
        path ??= PhysicalScheduleProtocol.ReadPath;
        // Unknown paths and invalid requests are refused before any state is touched.
        if (path is not (PhysicalScheduleProtocol.ReadPath or PhysicalScheduleProtocol.ResumePath
                or PhysicalScheduleProtocol.CancelPath) ||
            !PhysicalScheduleProtocol.ValidRequest(request, path))
            return ScheduleRefused("physical_schedule_request_invalid");
        // Availability failures become refusals instead of exceptions.
        try
        {
            RequireAvailable();
            RequireSource();
        }
        catch (InvalidDataException error)
        {
            return ScheduleRefused(error.Message);
        }
        if (path == PhysicalScheduleProtocol.ReadPath)
            return new PhysicalScheduleResult(true, ScheduleSnapshot(), null);
        // `CancelPhysicalChain` handles a pending succession. An empty string means it cancelled
        // one, any other string is its refusal, and null falls through to cancel a live run.
        if (path == PhysicalScheduleProtocol.CancelPath && CancelPhysicalChain(request, actor) is { } chain)
            return chain.Length == 0 ? new PhysicalScheduleResult(true, ScheduleSnapshot(), null) : ScheduleRefused(chain);
        PhysicalAutomaticRun? run;
        bool reacquire = false;
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                if (automationInvocation is not null &&
                    PhysicalAutomationInvocationRefusal(automationInvocation) is { } stale)
                    return ScheduleRefused(stale);
                if (!controlActive || controlEnding)
                    return ScheduleRefused("native_physical_control_inactive");
                // The request must name the schedule revision the caller saw; any change in
                // between refuses it.
                if (request.ExpectedRevision != ScheduleSnapshot().Revision)
                    return ScheduleRefused("physical_schedule_revision_changed");
                if (!scheduleRuns.TryGetValue(request.RunId!.Value, out run) || run.Terminal)
                    return ScheduleRefused("native_physical_schedule_run_unknown");
                // Only the run's own actor or the control operator may change it.
                if (run.Actor != actor && actor != controlOperator)
                    return ScheduleRefused("native_physical_schedule_run_not_owned");
                if (path == PhysicalScheduleProtocol.CancelPath)
                {
                    // A paused run keeps the status it was paused from in `ResumeStatus`, so it is
                    // not overwritten here.
                    if (run.Status != "paused")
                        run.ResumeStatus = run.Status;
                    run.Status = "cancelled";
                    run.Reason = OperatorStopped;
                    // Cancelling the token stops in-flight work for the run, such as point spacing
                    // delays in path alignment.
                    run.Stop.Cancel();
                    run.LastTickAt = null;
                    run.DriveProofRetry = false;
                    SetScheduleReceipt(run, "cancel", actor);
                }
                else if (run.Status == "paused")
                {
                    // The run may only go on with the very control it was paused with.
                    if (!controls.TryGetValue(run.Plan.TrainId, out var control) || !ReferenceEquals(control, run.Train))
                        return ScheduleRefused("native_physical_schedule_control_required");
                    // The old source is disposed and replaced, so the resumed run gets an
                    // uncancelled token.
                    run.Stop.Dispose();
                    run.Stop = new CancellationTokenSource();
                    run.Status = run.ResumeStatus;
                    run.Reason = null;
                    SetScheduleReceipt(run, "resume", actor);
                }
                else if (run.Status == "waiting-route" && run.OwnedRoute is not null)
                {
                    reacquire = true;
                    SetScheduleReceipt(run, "resume", actor);
                }
                else
                {
                    return ScheduleRefused("native_physical_schedule_not_resumable");
                }
            }
        }
        finally
        {
            worldObservation.Release();
        }
        // Stopping the train and releasing the route are awaited outside `gate` and
        // `worldObservation`; `runEnds` marks the release as final.
        if (path == PhysicalScheduleProtocol.CancelPath)
        {
            await StopScheduleTrainAsync(run).ConfigureAwait(false);
            await ReleaseScheduleRouteAsync(run, runEnds: true).ConfigureAwait(false);
        }
        else if (reacquire)
        {
            // Work is queued under `gate` because the schedule queue is shared run state.
            lock (gate)
                QueueScheduleWork(run, () => AcquireScheduleRouteAsync(run));
        }
        return new PhysicalScheduleResult(true, ScheduleSnapshot(), null);
    }

    /// <summary>
    /// Serializes schedule reads and changes on `mutation`, which the observed method expects its
    /// caller to hold.
    /// </summary>
    internal async Task<PhysicalScheduleResult> ChangeScheduleAsync(
        PhysicalScheduleRequest request, string? path, Guid actor, CancellationToken cancellation,
        NativePhysicalAutomationInvocation? automationInvocation = null)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return await ScheduleObservedLocked(
                    request, actor, cancellation, path,
                    automationInvocation)
                .ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }
}
