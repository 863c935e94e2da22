/*
 * Admits physical-startup and physical-step requests under the shared gate lock by checking them
 * against cached observations recorded for the current session, then runs each admitted request on
 * a background worker that sends it through the session transport and publishes the outcome back
 * under the same lock. Admission reads, and publishing writes, the shared state: session, the
 * current snapshot's IsBusy flag, owner.Pending and the physical observation caches with their
 * owner fields. A session holds at most one pending request, so a second admission while Pending
 * is set is refused with account_busy. Each worker resolves its caller's completion, then finishes
 * cancellation cleanup and clears Pending under the lock. Track-work read and command calls reach
 * a shared admission helper, each with its own endpoint path.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient, INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient, INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient, ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient, IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient, IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{
    // Runs every check synchronously inside gate and returns a completed failure task on the first
    // refusal. Only a fully admitted request marks the account busy, starts a worker and hands
    // back the worker's completion task.
    private Task<PhysicalStartupResult> AdmitPhysicalStartup(
        string path,
        PhysicalStartupRequest request,
        CancellationToken cancellationToken)
    {
        // Checked before the lock, so a caller that is already cancelled never starts work or
        // touches shared state.
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The session is read once so every check and the worker use the same instance;
            // publishing later compares it by reference to detect a login or close that happened
            // in between.
            var owner = session;
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(PhysicalStartupFailure("account_disconnected"));
            }
            if (!PhysicalStartupValidation.ValidRequest(request, path))
            {
                return Task.FromResult(PhysicalStartupFailure("physical_startup_request_invalid"));
            }
            if (owner.Pending is not null)
            {
                return Task.FromResult(PhysicalStartupFailure("account_busy"));
            }

            NativeSimulationContext? selection = null;
            // True only when the last startup observation was recorded by this same session and
            // its scope matches this request. For example, the same mount and layout with a
            // different ExpectedRuntimeId gives false.
            var sameScope = physicalStartupObservationOwner == owner &&
                            physicalStartupObservedScope is { } observedScope &&
                            SamePhysicalStartupScope(observedScope, request);
            // Only paths that PhysicalStartupValidation.Positive accepts take the stricter checks
            // below; for the rest, selection stays null.
            var freshStart = PhysicalStartupValidation.Positive(path);
            if (freshStart)
            {
                // While a physical control observation of this session is active, every
                // fresh-start path except the clock path is refused.
                if (path != "/api/v1/organization-files/physical-startup/clock" &&
                    physicalControlObservationOwner == owner &&
                    physicalControlObserved is { Active: true })
                {
                    return Task.FromResult(PhysicalStartupFailure("physical_control_active"));
                }

                // A fresh positive energization must be backed by a fresh operating
                // account and a runtime-owned foundation snapshot that exactly
                // matches the selected layout and this request. Broker traffic
                // alone, or a stale snapshot from an account boundary, is not
                // authority to take LayoutPosture from Cold to Energized.
                if (!UserAccountOperating.OperatesLocally(current.Snapshot))
                {
                    return Task.FromResult(PhysicalStartupFailure("auth_required"));
                }
                // Stored in selection so that publishing can confirm the same selection still
                // holds when a positive path succeeds.
                selection = CurrentNativeSelectionLocked();
                // Each of mount, layout, definition revision and catalog revision must equal what
                // the caller expected; any difference means the selection moved after the caller
                // read it.
                if (selection is null ||
                    selection.MountId != request.MountId ||
                    selection.LayoutId != request.LayoutId ||
                    selection.DefinitionRevision != request.ExpectedDefinitionRevision ||
                    currentFiles!.CatalogRevision != request.ExpectedCatalogRevision)
                {
                    return Task.FromResult(PhysicalStartupFailure(
                        "organization_layout_selection_changed"));
                }
                // The hardware runtime observation must belong to this session, own its
                // connections and match the runtime id plus all four scope values of the request.
                if (hardwareRuntimeObservationOwner != owner ||
                    hardwareRuntimeObserved is null ||
                    hardwareRuntimeObserved.OwnsConnections is false ||
                    hardwareRuntimeObserved.RuntimeId != request.ExpectedRuntimeId ||
                    hardwareRuntimeObserved.MountId != request.MountId ||
                    hardwareRuntimeObserved.LayoutId != request.LayoutId ||
                    hardwareRuntimeObserved.CatalogRevision != request.ExpectedCatalogRevision ||
                    hardwareRuntimeObserved.DefinitionRevision != request.ExpectedDefinitionRevision)
                {
                    return Task.FromResult(PhysicalStartupFailure("hardware_runtime_changed"));
                }
                // A prepare is refused when this scope already has a startup observation that owns
                // the runtime.
                if (path == "/api/v1/organization-files/physical-startup/prepare" &&
                    sameScope &&
                    physicalStartupObserved is { OwnsRuntime: true })
                {
                    return Task.FromResult(PhysicalStartupFailure(
                        "physical_startup_changed"));
                }
            }
            var verb = path;
            // Every path except read and prepare needs an in-scope observation that owns the
            // runtime and whose SessionId equals request.ExpectedSessionId. For example, a request
            // that still carries the id of an observation since replaced is refused.
            if (verb is not ("/api/v1/organization-files/physical-startup/read" or
                             "/api/v1/organization-files/physical-startup/prepare") &&
                (!sameScope ||
                 physicalStartupObserved is not { OwnsRuntime: true } witnessed ||
                 witnessed.SessionId != request.ExpectedSessionId))
            {
                return Task.FromResult(PhysicalStartupFailure("physical_startup_changed"));
            }

            verb = path;
            // Both paths are checked against the prepared observation's lists, and a resetting
            // phase refuses both. Adopt needs an available roster row with the rolling stock id
            // and a listed output connection; place needs the train to be listed and every
            // occupied block id to be a known block. Because && binds tighter than ||, each path
            // test groups only with its own list checks.
            if (verb is "/api/v1/organization-files/physical-startup/adopt-locomotive" or
                        "/api/v1/organization-files/physical-startup/place-train")
            {
                var prepared = physicalStartupObserved;
                if (prepared is null ||
                    !prepared.OwnsRuntime ||
                    prepared.Phase == "resetting" ||
                    path == "/api/v1/organization-files/physical-startup/adopt-locomotive" &&
                    (prepared.Roster.Any(row => row.Id == request.RollingStockId && row.Available) is false ||
                     prepared.Connections.Any(row => row.Id == request.OutputConnectionId) is false) ||
                    path == "/api/v1/organization-files/physical-startup/place-train" &&
                    (prepared.Trains.Any(row => row.TrainId == request.TrainId) is false ||
                     request.OccupiedBlockIds.Any(id =>
                         prepared.Blocks.Any(row => row.Id == id) is false)))
                {
                    return Task.FromResult(PhysicalStartupFailure(
                        "physical_startup_request_invalid"));
                }
            }
            var currentSelection = CurrentNativeSelectionLocked();
            // Prefers the organization of the in-scope observation, then that of a current
            // selection matching mount and layout. When neither applies it is null, and publishing
            // then skips the organization comparison.
            var organizationId = sameScope && physicalStartupObserved is { } startupObserved
                ? (Guid?)startupObserved.OrganizationId
                : currentSelection is not null &&
                  currentSelection.MountId == request.MountId &&
                  currentSelection.LayoutId == request.LayoutId
                    ? (Guid?)currentSelection.OrganizationId
                    : null;

            // Continuations run asynchronously because TrySetResult is called while gate is held,
            // and caller code must not run inline inside the lock.
            var completion = new TaskCompletionSource<PhysicalStartupResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The busy flag is set and a notification queued before the worker exists, so
            // observers see the account as busy from admission onward.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // Captured so publishing can detect that another account operation began while this
            // request was in flight.
            var operation = owner.AccountOperation;
            // The same task is stored as the session's pending work and as the worker that drain
            // callers can await.
            physicalStartupWorker = owner.Pending = Task.Run(() => RunPhysicalStartupAsync(
                owner,
                path,
                request,
                selection,
                organizationId,
                operation,
                completion));
            // Caller cancellation only abandons the wait; the worker keeps running, clears Pending
            // and publishes on its own.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // The transport call runs as its own task, and the wait on it is bounded by timeout and the
    // session stop token. A failure publishes at once with busy still true. In every case the
    // worker then waits for the send, the deadline cancellation and its disposal before clearing
    // Pending.
    private async Task RunPhysicalStartupAsync(
        Session owner,
        string path,
        PhysicalStartupRequest intent,
        NativeSimulationContext? selection,
        Guid? organizationId,
        long operation,
        TaskCompletionSource<PhysicalStartupResult> completion)
    {
        PhysicalStartupResult? published = null;
        Task<PhysicalStartupResult>? request = null;
        // Built from the session stop token and timeout; its Token is the one passed to the
        // transport send.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalStartupResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendPhysicalStartupAsync(
                path,
                intent,
                deadline.Token));
            // WaitAsync ends only this wait, not the send, which is why the send task is awaited
            // again further down.
            result = await
                request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A stopped session wins and reports account_disconnected; otherwise a timeout or
            // cancellation reports account_outcome_uncertain, and any other exception reports
            // physical_startup_unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : error is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_startup_unavailable";
            result = PhysicalStartupFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                // Published with busy: true because Pending is still set until cleanup below has
                // finished.
                published = PublishPhysicalStartupLocked(
                    owner,
                    path,
                    intent,
                    selection,
                    organizationId,
                    operation,
                    result,
                    busy: true);
                completion.TrySetResult(published);
                early = true;
            }
        }
        var clean = true;
        // The deadline's RequestAsync is started before the send task is awaited and is itself
        // awaited afterwards. Exceptions from the send are discarded here because the result has
        // already been taken from the wait or from the catch.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try
            {
                await request.ConfigureAwait(false);
            }
            catch
            {
            }
        }
        // A fault during cancellation or disposal marks the run unclean; on the normal path this
        // replaces the result with account_cleanup_failed.
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Cleared before publishing so the session can admit its next request as soon as this
            // one is reported.
            owner.Pending = null;
            // When the caller already received the early failure, only the busy flag is reset, and
            // only if this session is still current and not closing.
            if (!early)
            {
                if (!clean)
                {
                    result = PhysicalStartupFailure("account_cleanup_failed");
                }
                published = PublishPhysicalStartupLocked(
                    owner,
                    path,
                    intent,
                    selection,
                    organizationId,
                    operation,
                    result,
                    busy: false);
                completion.TrySetResult(published);
            }
            else if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = false };
                QueueNotificationLocked();
            }
        }
        // Only prepare and release are traced, using the published result when there is one and
        // the raw result otherwise.
        if (path is "/api/v1/organization-files/physical-startup/prepare" or
                    "/api/v1/organization-files/physical-startup/release")
        {
            TracePhysicalStartup(path, intent, published ?? result);
        }
    }

    // Must run under gate. A result from a session that is no longer current is turned into
    // account_disconnected and leaves the caches untouched. Otherwise the result is validated,
    // caches are updated, a successful positive path is checked again, and IsBusy is set from
    // busy.
    private PhysicalStartupResult PublishPhysicalStartupLocked(
        Session owner,
        string path,
        PhysicalStartupRequest intent,
        NativeSimulationContext? selection,
        Guid? organizationId,
        long operation,
        PhysicalStartupResult result,
        bool busy)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return PhysicalStartupFailure("account_disconnected");
        }
        // Matches is given the observation held before this result, since the cache is only
        // replaced further down.
        if (!PhysicalStartupValidation.Matches(
                result,
                intent,
                path,
                physicalStartupObserved) ||
            result.Startup is { } payloadForScope &&
            organizationId is { } expectedOrganization &&
            payloadForScope.OrganizationId != expectedOrganization)
        {
            result = PhysicalStartupFailure("account_payload_invalid");
        }
        var payload = result.Startup;
        // For the same SessionId, going backwards in Revision or in SavedStateRevision is
        // rejected; for example, a previous Revision of 7 and a payload Revision of 6 gives
        // account_payload_invalid. A successful reset-devices also needs a manual trigger and a
        // ResetId different from the previous one. A null Reset fails the trigger test first, so
        // payload.Reset is only dereferenced when it is non-null.
        if (payload is not null &&
            physicalStartupObserved is { } previous &&
            previous.SessionId == payload.SessionId &&
            (payload.Revision < previous.Revision ||
             payload.SavedStateRevision <
             previous.SavedStateRevision ||
             result.Success &&
             path == "/api/v1/organization-files/physical-startup/reset-devices" &&
             (payload.Reset?.Trigger != "manual" ||
              payload.Reset.ResetId == previous.Reset?.ResetId)))
        {
            result = PhysicalStartupFailure("account_payload_invalid");
        }
        // A successful release retires the control, dispatch, schedule, operations and formation
        // observations together with the cab and hosted turnout caches, so later reads start from
        // nothing.
        if (result.Success && path == "/api/v1/organization-files/physical-startup/release")
        {
            physicalControlObserved = null;
            physicalControlObservationOwner = null;
            physicalDispatchObserved = null;
            physicalDispatchObservationOwner = null;
            physicalScheduleObserved = null;
            physicalScheduleObservationOwner = null;
            physicalOperationsObserved = null;
            physicalOperationsObservationOwner = null;
            physicalFormationObserved = null;
            physicalFormationOwner = null;
            // The operation cache is cleared above for
            // the separate operation-owner generation;
            // hosted turnout restraint is part of the
            // foundation cache, so its generation must
            // be retired here at the same release edge.
            ClearPhysicalCabCacheLocked();
            ClearPhysicalHostedTurnoutCacheLocked();
        }
        // The scope is recorded whenever a payload arrives, but the observation is kept only when
        // it owns the runtime. Without one, non-read paths in this scope are refused at admission
        // until a new observation is recorded.
        if (payload is not null)
        {
            physicalStartupObservationOwner = owner;
            physicalStartupObservedScope = intent;
            physicalStartupObserved = payload.OwnsRuntime
                ? payload
                : null;
        }
        else if (result.Success)
        {
            physicalStartupObservationOwner = owner;
            physicalStartupObservedScope = intent;
            physicalStartupObserved = null;
        }
        // selection is the value captured at admission, compared with != against the current one.
        // A mismatch, a lost local operating state or a changed operation keeps the payload but
        // turns the result into a failure.
        if (result.Success && PhysicalStartupValidation.Positive(path))
        {
            // A successful fresh start must still describe the complete route on
            // which it was admitted. If login/close, rename/change, or layout
            // selection wins while the worker is in flight, publish only a
            // fail-closed result; the orphaned authority drain can finish
            // through its owned transport without becoming client permission.
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                CurrentNativeSelectionLocked() != selection ||
                owner.AccountOperation != operation)
            {
                result = new PhysicalStartupResult(
                    Success: false,
                    Startup: result.Startup,
                    ErrorMessage: "auth_account_changed");
            }
        }
        current = current with { IsBusy = busy };
        QueueNotificationLocked();
        return result;
    }

    // Scope covers mount, layout, both revisions and the runtime id; ExpectedSessionId is left
    // out, so requests that differ only in session id share a scope.
    private static bool SamePhysicalStartupScope(
        PhysicalStartupRequest left,
        PhysicalStartupRequest right)
    {
        return
            left.MountId == right.MountId &&
            left.LayoutId == right.LayoutId &&
            left.ExpectedCatalogRevision ==
            right.ExpectedCatalogRevision &&
            left.ExpectedDefinitionRevision ==
            right.ExpectedDefinitionRevision &&
            left.ExpectedRuntimeId == right.ExpectedRuntimeId;
    }

    // Carries no payload, so publishing skips every payload-based check for it.
    private static PhysicalStartupResult PhysicalStartupFailure(string reason)
    {
        return new PhysicalStartupResult(false, null, reason);
    }

    // Admits a step answer only for a locally operating account with a user id and an in-scope
    // control observation of this session. The control must list a confirmation with the request's
    // id and train that is not proving. The worker starts the same way as for startup.
    public Task<PhysicalCompositionResult> AnswerPhysicalStepAsync(
        PhysicalCompositionRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(PhysicalStepFailure("account_disconnected"));
            }
            if (!ValidPhysicalStepAnswer(request))
            {
                return Task.FromResult(PhysicalStepFailure("physical_composition_request_invalid"));
            }
            if (owner.Pending is not null)
            {
                return Task.FromResult(PhysicalStepFailure("account_busy"));
            }
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                current.Snapshot.UserId is null)
            {
                return Task.FromResult(PhysicalStepFailure("auth_required"));
            }
            if (physicalControlObservationOwner != owner ||
                physicalControlObserved is not { } control ||
                !ControlScope(control, request.Startup))
            {
                return Task.FromResult(PhysicalStepFailure("physical_control_read_required"));
            }
            // Refused when no confirmation row matches all three conditions.
            if (control.StepConfirmations.Any(row =>
                    row.Id == request.Change.ConfirmationId &&
                    row.TrainId == request.TrainId &&
                    row.Proving is false) is false)
            {
                return Task.FromResult(PhysicalStepFailure("automation_step_confirmation_unknown"));
            }

            var completion = new TaskCompletionSource<PhysicalCompositionResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            physicalStepWorker = owner.Pending = Task.Run(() =>
                RunPhysicalStepAsync(owner, request, completion));
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Returns the most recently started step worker; it is read under gate because admission
    // assigns it there.
    public Task DrainPhysicalStepAsync()
    {
        lock (gate)
        {
            return physicalStepWorker!;
        }
    }

    // Follows the same send, cancel and dispose sequence as the startup worker. A cleanup fault
    // overwrites result even after an early publish, but in that case it only changes the trace
    // line.
    private async Task RunPhysicalStepAsync(
        Session owner,
        PhysicalCompositionRequest intent,
        TaskCompletionSource<PhysicalCompositionResult> completion)
    {
        Task<PhysicalCompositionResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalCompositionResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendPhysicalStepAnswerAsync(
                intent,
                deadline.Token));
            result = await
                request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : error is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_composition_unavailable";
            result = PhysicalStepFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                // Pending is still set at this point, so publishing keeps IsBusy true until
                // cleanup clears it.
                completion.TrySetResult(PublishPhysicalStepLocked(owner, result));
                early = true;
            }
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try
            {
                await request.ConfigureAwait(false);
            }
            catch
            {
            }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            owner.Pending = null;
            if (!clean)
            {
                result = PhysicalStepFailure("account_cleanup_failed");
            }
            if (!early)
            {
                completion.TrySetResult(PublishPhysicalStepLocked(owner, result));
            }
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                // Pending was cleared just above, so this resets IsBusy to false.
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
        // The error text is traced only when ValidReason accepts it; otherwise the word unreadable
        // is logged.
        RuntimeDiagnostics.Trace(
            $"physical step {intent.Action} train {intent.TrainId:D} " +
            (result.Success
                ? "taken"
                : "refused " +
                  (PhysicalStartupValidation.ValidReason(result.ErrorMessage)
                      ? result.ErrorMessage
                      : "unreadable")));
    }

    // Unlike startup publishing, this does no payload validation; it only rejects a session that
    // is stale or closing and recomputes IsBusy from Pending.
    private PhysicalCompositionResult PublishPhysicalStepLocked(
        Session owner,
        PhysicalCompositionResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return PhysicalStepFailure("account_disconnected");
        }
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    // A null request fails the pattern. Only confirm-step and decline-step reach the protocol's
    // own validation.
    internal static bool ValidPhysicalStepAnswer(
        PhysicalCompositionRequest? request)
    {
        return request is
               {
                   Action: "confirm-step" or
                           "decline-step"
               } &&
               PhysicalCompositionProtocol.ValidRequest(request);
    }

    private static PhysicalCompositionResult PhysicalStepFailure(string reason)
    {
        return new PhysicalCompositionResult(false, null, reason);
    }

    // Sends the read path into the shared track-work admission.
    public Task<PhysicalTrackWorkResult> ReadPhysicalTrackWorkAsync(
        PhysicalTrackWorkRequest request,
        CancellationToken cancellationToken = default)
    {
        return AdmitPhysicalTrackWork(
            "/api/v1/organization-files/physical-track-work/read",
            request,
            cancellationToken);
    }

    // Sends the command path into the same admission, so reads and commands obey the same checks.
    public Task<PhysicalTrackWorkResult> ChangePhysicalTrackWorkAsync(
        PhysicalTrackWorkRequest request,
        CancellationToken cancellationToken = default)
    {
        return AdmitPhysicalTrackWork(
            "/api/v1/organization-files/physical-track-work/command",
            request,
            cancellationToken);
    }

    // Hands back the last track-work worker under gate so callers can wait for it to finish.
    public Task DrainPhysicalTrackWorkAsync()
    {
        lock (gate)
        {
            return physicalTrackWorkWorker!;
        }
    }
}
