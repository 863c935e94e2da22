/*
 * Admits physical track-work requests, simulation recovery inspections and export-for-upload jobs
 * against the current account session, and forwards fresh simulation starts and rule-notification
 * triage to shared admission helpers. Track-work and recovery calls follow one pattern: an
 * admission method checks the session, the busy slot and the selected layout under gate, marks the
 * account busy, stores a worker in owner.Pending and returns a completion task. The worker sends
 * through owner.Transport with a deadline, waits for the transport task and its cancellation to
 * settle, then clears Pending. A publish or filter method checks each result again under gate and
 * rejects answers from a replaced or closing session or from a changed account operation. Exports
 * skip the busy slot and are chained into returnPackageWorker instead.
 */
using System.Collections.Immutable;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient : INativeRosterCatalogClient,
    INativeCrewCatalogClient,
    INativeOperatingSessionClient,
    INativeOpsReadinessClient,
    INativeElementTypeCatalogClient,
    INativeUserPreferencesClient,
    INativeBackshopCatalogClient,
    INativeLayoutEditorClient,
    INativeLayoutSessionLockClient,
    IUserAccountClient,
    ISimulationSessionClient,
    ITrackMeasurementsClient,
    IBlockStopGeometryClient,
    IIndustrySpotsClient,
    IHardwareConnectionsClient,
    INativeHardwareDetectionClient,
    INativeHardwareLearnClient,
    IHardwareRuntimeClient,
    IHardwareLayoutFeedbackClient,
    IPhysicalStartupClient,
    IPhysicalControlClient,
    IPhysicalCabAssignmentClient,
    IPhysicalDispatchClient,
    IPhysicalHostedTurnoutClient,
    IPhysicalScheduleClient,
    IPhysicalOperationsClient,
    IPhysicalFormationClient,
    IPhysicalFreightClient,
    IPhysicalConductorFreightClient,
    IPhysicalInspectionClient,
    IPhysicalIndustryClient,
    IPhysicalMechanicClient,
    IPhysicalTrackWorkClient,
    ISimulationRecoveryClient,
    ISimulationTrackWorkClient,
    IStepConfirmationClient,
    ICrewPaperworkClient,
    ILocomotiveSpeedProfilesClient,
    ISensorCalibrationClient,
    IOrganizationAcquisitionClient,
    ITrainPlacementClient,
    ITrainMovementClient,
    IPhonePairingClient,
    IInstallMilestonesClient,
    INodeCapabilityClient,
    IDriverUsageClient,
    INativeInterlockingRouteClient,
    IOrganizationReturnClient,
    IDemoRailroadClient,
    INativeMelrarenClient,
    INativeOpsSessionClient,
    INativeRolePanelClient,
    INativeDispatchPlaneClient,
    IFirstRunClicksClient,
    IMicroNodeStatusClient,
    INativeOpsRealtimeClient,
    INativePackageRosterClient,
    IRuleNotificationClient
{
    // Checks a track-work request against the current session and the last observed track-work or
    // physical-startup state, and if it passes starts a background worker and returns a task for
    // its result. Refusals come back as completed failure results, not exceptions; only a token
    // already cancelled on entry throws. Cancelling token later ends only the returned wait, not
    // the worker, which still clears owner.Pending when it finishes.
    private Task<PhysicalTrackWorkResult> AdmitPhysicalTrackWork(
        string path,
        PhysicalTrackWorkRequest request,
        CancellationToken token)
    {
        // Thrown before gate is taken, so a cancelled caller never marks the account busy.
        token.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            // A missing session, or one being shut down, cannot own a new operation.
            if (session is not { } owner || owner.Closing)
            {
                return Task.FromResult(PhysicalTrackWorkFailure("account_disconnected"));
            }
            // Both the protocol shape check and the validation check must accept the request for
            // this path.
            if (!PhysicalTrackWorkProtocol.ValidRequest(request, path)
                || !PhysicalTrackWorkValidation.ValidRequest(request, path))
            {
                return Task.FromResult(PhysicalTrackWorkFailure("physical_track_work_request_invalid"));
            }
            // One pending operation per session; the recovery inspection below uses the same slot.
            if (owner.Pending is not null)
            {
                return Task.FromResult(PhysicalTrackWorkFailure("account_busy"));
            }
            var expected = request.Startup;
            // The last track-work snapshot is reused only if this same session object observed it
            // and its scope matches the request's startup fields; a snapshot from an earlier
            // session or another scope is ignored.
            var previous = ReferenceEquals(physicalTrackWorkObservationOwner, owner)
                && physicalTrackWorkObserved is { } trackWork
                && PhysicalTrackWorkValidation.SameScope(trackWork.Scope, expected)
                    ? trackWork
                    : null;
            // The physical startup observation likewise counts only when this session recorded it.
            var physical = ReferenceEquals(physicalStartupObservationOwner, owner)
                ? physicalStartupObserved
                : null;
            // Without a usable track-work snapshot, the request must be anchored to a startup this
            // session observed that owns the runtime and has the expected session id; that
            // startup's fields are rebuilt into a PhysicalStartupRequest, with null as its last
            // argument, and compared with expected.
            if (previous is null
                && !(physical is { OwnsRuntime: true } startup
                    && startup.SessionId == expected.ExpectedSessionId
                    && SamePhysicalStartupScope(
                        new PhysicalStartupRequest(
                            startup.MountId,
                            startup.LayoutId,
                            startup.CatalogRevision,
                            startup.DefinitionRevision,
                            startup.RuntimeId,
                            null),
                        expected)))
            {
                return Task.FromResult(PhysicalTrackWorkFailure("physical_startup_changed"));
            }
            // When previous is null the check above has already required physical to be non-null;
            // a track-work snapshot's organization takes precedence over the startup's.
            var organization = previous?.OrganizationId ?? physical!.OrganizationId;
            NativeSimulationContext? selection = null;
            var actor = current.Snapshot.UserId;
            // A null user id or an account that does not operate locally is refused as
            // auth_required.
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) || actor is null)
            {
                return Task.FromResult(PhysicalTrackWorkFailure("auth_required"));
            }
            // The signed-in account must still be authorized for the organization the observed
            // state belongs to.
            if (current.Snapshot.AuthorizedOrganizationId != organization)
            {
                return Task.FromResult(PhysicalTrackWorkFailure("organization_layout_selection_changed"));
            }
            // Only the command path is tied to the current layout selection and the prior
            // snapshot; other paths accepted by the validators skip these checks and leave
            // selection null.
            if (path == "/api/v1/organization-files/physical-track-work/command")
            {
                // Captured so the publish step can detect a selection change while the request is
                // in flight.
                selection = CurrentNativeSelectionLocked();
                if (selection is null
                    || selection.MountId != expected.MountId
                    || selection.LayoutId != expected.LayoutId
                    || selection.DefinitionRevision != expected.ExpectedDefinitionRevision
                    || currentFiles!.CatalogRevision != expected.ExpectedCatalogRevision)
                {
                    return Task.FromResult(PhysicalTrackWorkFailure("organization_layout_selection_changed"));
                }
                // A command needs a changeable prior snapshot and must target that snapshot's
                // session, the expected session id and the snapshot's revision, for example
                // ExpectedRevision 7 against a snapshot at revision 7; any mismatch is refused as
                // physical_track_work_changed. A "request" action also needs CanRequest.
                if (previous is not { CanChange: true }
                    || request.Command is not { } command
                    || command.SessionId != previous.TrackWork.SessionId
                    || command.SessionId != expected.ExpectedSessionId
                    || command.ExpectedRevision != previous.TrackWork.Revision
                    || previous.OrganizationId != organization
                    || (physical is not null && physical.OrganizationId != previous.OrganizationId)
                    || !SimulationTrackWorkValidation.MatchesPrior(previous.TrackWork, command)
                    || (command.Action == "request"
                        && !previous.TrackWork.CanRequest))
                {
                    return Task.FromResult(PhysicalTrackWorkFailure("physical_track_work_changed"));
                }
                // A non-"request" action naming a work item already in a finished status is
                // refused; a work id absent from the snapshot is not refused here.
                if (command.Action != "request"
                    && previous.TrackWork.Work.FirstOrDefault(work =>
                        work.WorkId == command.WorkId) is { } requestedWork
                    && SimulationTrackWorkProtocol.Finished(requestedWork.Status))
                {
                    return Task.FromResult(PhysicalTrackWorkFailure("physical_track_work_changed"));
                }
            }
            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // while the worker holds gate inside TrySetResult.
            var completion = new TaskCompletionSource<PhysicalTrackWorkResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Busy is raised and announced under gate before the worker starts, so observers see
            // busy before any result.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // Captured now so the publish step can demote a success if the account operation
            // changed meanwhile.
            var operation = owner.AccountOperation;
            // Stored both in owner.Pending, which blocks further admissions, and in
            // physicalTrackWorkWorker.
            physicalTrackWorkWorker = owner.Pending = Task.Run(() =>
                RunPhysicalTrackWorkAsync(
                    owner,
                    path,
                    request,
                    previous,
                    selection,
                    actor.Value,
                    organization,
                    operation,
                    completion));
            return completion.Task.WaitAsync(token);
        }
    }

    // Runs one track-work send and settles it. A failure or timeout publishes its result at once
    // under gate so the caller is not held up by cleanup; after that the deadline is cancelled,
    // the transport task is awaited to its real end and the deadline is disposed before Pending is
    // cleared, so the transport call does not outlive the busy slot.
    private async Task RunPhysicalTrackWorkAsync(
        Session owner,
        string path,
        PhysicalTrackWorkRequest intent,
        PhysicalTrackWorkSnapshot? previous,
        NativeSimulationContext? selection,
        Guid actor,
        Guid organization,
        long operation,
        TaskCompletionSource<PhysicalTrackWorkResult> completion)
    {
        Task<PhysicalTrackWorkResult>? request = null;
        // Links the session's stop token with timeout; its token is the one the transport sees.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalTrackWorkResult result;
        try
        {
            // Task.Run keeps a transport that blocks synchronously before its first await from
            // stalling this worker and the timed wait below.
            request = Task.Run(
                () => owner.Transport.SendPhysicalTrackWorkAsync(path, intent, deadline.Token));
            // WaitAsync ends the wait on timeout or session stop even if the transport ignores its
            // token; the transport task keeps running and is awaited again below.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Session stop is checked first so a disconnect reports account_disconnected even
            // though it also surfaces as OperationCanceledException; a timeout or other
            // cancellation means the server may or may not have applied the request; any other
            // exception means the service was unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_track_work_unavailable";
            result = PhysicalTrackWorkFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                completion.TrySetResult(PublishPhysicalTrackWorkLocked(
                    owner,
                    path,
                    intent,
                    previous,
                    selection,
                    actor,
                    organization,
                    operation,
                    result));
                // Tells the final block that the caller already has its answer.
                early = true;
            }
        }
        var clean = true;
        // Cancellation is requested on every path, success included, before the transport task is
        // awaited, so a transport still running after a timeout is asked to stop.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); }
            catch { /* Account-, timeout-, or caller-created cancellation is the verdict. */ }
        }
        // A failed cancellation or disposal marks the run unclean.
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Cleared before publishing, so the late publish below computes IsBusy as false.
            owner.Pending = null;
            // With early set, this replacement is not published; the caller already holds the
            // earlier failure.
            if (!clean)
            {
                result = PhysicalTrackWorkFailure("account_cleanup_failed");
            }
            if (!early)
            {
                completion.TrySetResult(PublishPhysicalTrackWorkLocked(
                    owner,
                    path,
                    intent,
                    previous,
                    selection,
                    actor,
                    organization,
                    operation,
                    result));
            }
            // After an early publish, which ran while Pending was still set and left IsBusy true,
            // this refresh clears the flag, but only for a session that is still current and open.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    // Final check of a track-work result under gate. A stale or closing session yields
    // account_disconnected; a payload that does not match the request, actor and prior snapshot,
    // or belongs to another organization, becomes account_payload_invalid; an accepted snapshot is
    // stored as the latest observation; and a success is demoted to auth_account_changed if the
    // account, organization, selection or operation changed while the request ran.
    private PhysicalTrackWorkResult PublishPhysicalTrackWorkLocked(
        Session owner,
        string path,
        PhysicalTrackWorkRequest intent,
        PhysicalTrackWorkSnapshot? previous,
        NativeSimulationContext? selection,
        Guid actor,
        Guid organization,
        long operation,
        PhysicalTrackWorkResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return PhysicalTrackWorkFailure("account_disconnected");
        }
        // The startup organization comparison applies only when this session recorded the startup
        // observation.
        if (!PhysicalTrackWorkValidation.Matches(result, intent, path, actor, previous)
            || result.TrackWork is { } received
                && (received.OrganizationId != organization
                    || ReferenceEquals(physicalStartupObservationOwner, owner)
                        && physicalStartupObserved is { } startup && received.OrganizationId != startup.OrganizationId))
        {
            result = PhysicalTrackWorkFailure("account_payload_invalid");
        }
        // Failure results that still carry a snapshot also update the observation.
        if (result.TrackWork is { } observed)
        {
            // Orders responses by revision: with a stored snapshot of the same scope at revision
            // 9, a response at revision 8 is returned as superseded and the stored snapshot stays;
            // an equal revision is accepted and replaces it.
            if (ReferenceEquals(physicalTrackWorkObservationOwner, owner)
                && physicalTrackWorkObserved is { } prior
                && PhysicalTrackWorkValidation.SameScope(prior.Scope, observed.Scope)
                && prior.TrackWork.Revision > observed.TrackWork.Revision)
            {
                return PhysicalTrackWorkFailure("physical_track_work_response_superseded");
            }
            // Stored before the success check below, so a snapshot whose result is later demoted
            // to auth_account_changed still becomes the latest observation.
            physicalTrackWorkObservationOwner = owner;
            physicalTrackWorkObserved = observed;
        }
        // Selection is compared with the one captured at admission only for the command path,
        // where it was captured.
        if (result.Success
            && (!UserAccountOperating.OperatesLocally(current.Snapshot)
                || current.Snapshot.UserId != actor
                || current.Snapshot.AuthorizedOrganizationId != organization
                || (path == "/api/v1/organization-files/physical-track-work/command"
                    && CurrentNativeSelectionLocked() != selection)
                || owner.AccountOperation != operation))
        {
            // The snapshot is kept so the caller still sees the server's state.
            result = new PhysicalTrackWorkResult(
                false,
                result.TrackWork,
                "auth_account_changed");
        }
        // From the early path Pending is still set, so IsBusy stays true until the worker's final
        // block refreshes it.
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    // Failure without a snapshot; the reason string is its only detail.
    private static PhysicalTrackWorkResult PhysicalTrackWorkFailure(string reason)
    {
        return new PhysicalTrackWorkResult(false, null, reason);
    }

    // Fresh simulation start through the recovery start endpoint; admission and execution are
    // handled by AdmitSimulation.
    public Task<SimulationSessionResult> StartFreshSimulationSessionAsync(
        StartFreshSimulationRequest request,
        CancellationToken cancellationToken = default)
    {
        return AdmitSimulation("/api/v1/simulation-session/recovery/start", request, cancellationToken);
    }

    // Returns the latest recovery inspection worker, read under gate, so callers can await it to
    // its end, cleanup included.
    public Task DrainSimulationRecoveryAsync()
    {
        lock (gate) return recoveryWorker;
    }

    // Starts a read of the server's simulation recovery state for the selected layout. Refusals
    // return completed results traced under simulation-recovery, and the request must name the
    // same organization, mount, layout and definition revision as the current selection.
    public Task<SimulationRecoveryResult> InspectSimulationRecoveryAsync(
        StartSimulationSessionRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            if (session is not { } owner || owner.Closing)
            {
                // Built by UserAccountHttpTransport.RecoveryFailure rather than from
                // current.Snapshot, and traced directly.
                var failure = UserAccountHttpTransport.RecoveryFailure("account_disconnected");
                TraceAccountArea("simulation-recovery", "/api/v1/simulation-session/recovery/read", false, failure.ErrorMessage);
                return Task.FromResult(failure);
            }
            if (owner.Pending is not null)
            {
                return Task.FromResult(TracedRecoveryRefusal("account_busy"));
            }
            // A null request passes this check but is refused by the selection check below.
            if (request is not null && !ValidSimulationProfile(request.Profile))
            {
                return Task.FromResult(TracedRecoveryRefusal("simulation_request_invalid"));
            }
            // Handed to the worker and compared again by FilterRecoveryLocked.
            var context = CurrentNativeSelectionLocked();
            if (context is null
                || request is null
                || request.OrganizationId != context.OrganizationId
                || request.MountId != context.MountId
                || request.LayoutId != context.LayoutId
                || request.DefinitionRevision != context.DefinitionRevision)
            {
                return Task.FromResult(TracedRecoveryRefusal("simulation_layout_selection_required"));
            }
            var operation = owner.AccountOperation;
            var completion = new TaskCompletionSource<SimulationRecoveryResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // Stored in recoveryWorker for DrainSimulationRecoveryAsync and in Pending as the busy
            // slot.
            recoveryWorker = owner.Pending = Task.Run(() =>
                InspectRecoveryAsync(owner, context, operation, request, completion));
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Same send-and-settle sequence as the track-work worker, with simulation-specific failure
    // reasons and FilterRecoveryLocked as the final check.
    private async Task InspectRecoveryAsync(
        Session owner,
        NativeSimulationContext context,
        long operation,
        StartSimulationSessionRequest intent,
        TaskCompletionSource<SimulationRecoveryResult> completion)
    {
        Task<SimulationRecoveryResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        SimulationRecoveryResult result;
        try
        {
            request = Task.Run(() => owner.Transport.InspectRecoveryAsync(intent, deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "simulation_outcome_uncertain"
                    : "simulation_unavailable";
            result = UserAccountHttpTransport.RecoveryFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                completion.TrySetResult(FilterRecoveryLocked(owner, context, operation, result));
                early = true;
            }
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            // A transport failure here was already reported through the timed wait above.
            try { await request.ConfigureAwait(false); } catch {}
        }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Unlike the track-work worker, IsBusy is cleared and announced before the late result
            // is filtered, and account_cleanup_failed applies only when no early result was sent.
            owner.Pending = null;
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = false };
                QueueNotificationLocked();
            }
            if (!early)
            {
                if (!clean) result = UserAccountHttpTransport.RecoveryFailure("account_cleanup_failed");
                completion.TrySetResult(FilterRecoveryLocked(owner, context, operation, result));
            }
        }
    }

    // Final check of a recovery result under gate: a stale or closing session, a changed selection
    // or operation, a different account snapshot or a payload that does not match the context each
    // turns the result into a traced refusal.
    private SimulationRecoveryResult FilterRecoveryLocked(
        Session owner,
        NativeSimulationContext context,
        long operation,
        SimulationRecoveryResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            var failure = UserAccountHttpTransport.RecoveryFailure("account_disconnected");
            TraceAccountArea("simulation-recovery", "/api/v1/simulation-session/recovery/read", false, failure.ErrorMessage);
            return failure;
        }
        // Context is compared with the selection captured at admission.
        if (CurrentNativeSelectionLocked() != context || owner.AccountOperation != operation)
        {
            return TracedRecoveryRefusal("auth_account_changed");
        }
        // A differing account snapshot means the server saw another account state. If that state
        // is not local operation and its revision is newer than the session's, it is published as
        // the new account state; the recovery data is refused either way, with the server's
        // message or auth_account_changed.
        if (result.Account != context.Account)
        {
            if (!UserAccountOperating.OperatesLocally(result.Account)
                && result.Account.Revision > owner.Revision)
            {
                PublishLocked(
                    owner,
                    new UserAccountResult(
                        false,
                        result.Account,
                        result.ErrorMessage),
                    current.IsBusy);
            }
            return TracedRecoveryRefusal(result.ErrorMessage ?? "auth_account_changed");
        }
        // Only successful payloads are matched against the context; failures pass through with
        // their own error.
        if (result.Success && !SimulationRecoveryValidation.Matches(result.Recovery, context))
        {
            return TracedRecoveryRefusal("simulation_payload_invalid");
        }
        TraceAccountArea("simulation-recovery", "/api/v1/simulation-session/recovery/read", result.Success, result.ErrorMessage);
        return result;
    }

    // Refusal that carries the current account snapshot and no recovery data.
    private SimulationRecoveryResult RecoveryRefusal(string reason)
    {
        return new SimulationRecoveryResult(false, current.Snapshot, null, reason);
    }

    // Builds the refusal and records it in the trace under the recovery read path.
    private SimulationRecoveryResult TracedRecoveryRefusal(string reason)
    {
        var result = RecoveryRefusal(reason);
        TraceAccountArea(
            "simulation-recovery",
            "/api/v1/simulation-session/recovery/read",
            false,
            reason);
        return result;
    }

    // Starts an export for upload. It does not check or take owner.Pending or set IsBusy, so
    // several exports may run at once; each worker is folded into returnPackageWorker, which
    // completes only after every export started so far has finished.
    public Task<ExportForUploadResult> ExportForUploadAsync(
        ExportForUploadRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws instead of returning a failure result.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            if (session is not { } owner || owner.Closing)
            {
                return Task.FromResult(ExportForUploadFailure("account_disconnected"));
            }
            var completion = new TaskCompletionSource<ExportForUploadResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var worker = Task.Run(() => RunExportForUploadAsync(owner, request, completion));
            // A still-running chain is joined with the new worker through WhenAll; a completed one
            // is simply replaced.
            returnPackageWorker = !returnPackageWorker.IsCompleted
                ? Task.WhenAll(returnPackageWorker, worker)
                : worker;
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Runs one export and settles it with the same cancel, await and dispose sequence as the other
    // workers, but reports only once, after cleanup, with no early result and no account-state
    // publish.
    private async Task RunExportForUploadAsync(
        Session owner,
        ExportForUploadRequest body,
        TaskCompletionSource<ExportForUploadResult> completion)
    {
        // Uses the longer of the two: if timeout is shorter than
        // OrganizationReturnProtocol.ExportTimeout, the export gets ExportTimeout for both the
        // transport token and the timed wait.
        var deadline = timeout > OrganizationReturnProtocol.ExportTimeout
            ? timeout
            : OrganizationReturnProtocol.ExportTimeout;
        Task<ExportForUploadResult>? request = null;
        var lease = new OwnedWorkspaceCancellation(owner.Stop.Token, deadline);
        ExportForUploadResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendExportForUploadAsync(body, lease.Token));
            result = await request.WaitAsync(deadline, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Same classification as the other workers; any other exception is reported as
            // organization_return_failed.
            var failure = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "organization_return_failed";
            result = ExportForUploadFailure(failure);
        }

        var clean = true;
        var cancellation = lease.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); }
            catch {}
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await lease.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }

        verifyConnection?.Invoke();
        lock (gate)
        {
            if (!clean)
            {
                result = ExportForUploadFailure("account_cleanup_failed");
            }
            // Checked after the cleanup check, so a replaced or closing session reports
            // account_disconnected even when cleanup also failed.
            if (!ReferenceEquals(session, owner) || owner.Closing)
            {
                result = ExportForUploadFailure("account_disconnected");
            }
        }
        // Completed outside gate; the completion source defers continuations off this thread.
        completion.TrySetResult(result);
    }

    // Failure whose account snapshot has Failed status and carries reason as its message; the
    // numeric fields are zero.
    internal static ExportForUploadResult ExportForUploadFailure(string reason) =>
        new(
            false,
            new UserAccountSnapshot(
                UserAccountStatus.Failed,
                null,
                null,
                null,
                reason,
                false),
            0,
            reason,
            0);

    // Routes triage to the shared admission with the physical-control notifications endpoint.
    public Task<RuleNotificationTriageResult> TriagePhysicalRuleNotificationAsync(
        RuleNotificationTriageRequest request,
        CancellationToken cancellationToken = default)
    {
        return AdmitRuleNotificationTriage(
            "/api/v1/organization-files/physical-control/notifications/triage",
            request,
            cancellationToken);
    }

    // Routes triage to the shared admission with the simulation-session notifications endpoint.
    public Task<RuleNotificationTriageResult> TriageSimulationRuleNotificationAsync(
        RuleNotificationTriageRequest request,
        CancellationToken cancellationToken = default)
    {
        return AdmitRuleNotificationTriage(
            "/api/v1/simulation-session/notifications/triage",
            request,
            cancellationToken);
    }
}
