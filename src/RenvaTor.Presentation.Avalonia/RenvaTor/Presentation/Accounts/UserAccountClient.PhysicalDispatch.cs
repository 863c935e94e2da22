/*
 * Admits physical dispatch and physical formation requests for the signed-in account, checking
 * each one under the shared `gate` lock against the current session and cached observations before
 * any network work starts. An accepted request runs on a background task while the caller awaits a
 * completion source. Each dispatch run sends through the session transport with a timeout and then
 * cleans up its deadline. Back under the lock, it validates the response, drops answers older than
 * the cached revision, and refreshes the cached dispatch and control snapshots and the `IsBusy`
 * flag. Most problems come back as failure results with reason codes rather than exceptions; only
 * the caller's own cancellation throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient :
    INativeRosterCatalogClient, INativeCrewCatalogClient,
    INativeOperatingSessionClient, INativeOpsReadinessClient,
    INativeElementTypeCatalogClient, INativeUserPreferencesClient, INativeBackshopCatalogClient,
    INativeLayoutEditorClient, INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient,
    ITrackMeasurementsClient,
    IBlockStopGeometryClient, IIndustrySpotsClient,
    IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient,
    IHardwareLayoutFeedbackClient,
    IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient,
    IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient,
    IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient,
    IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient,
    ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient,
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
    // Runs checks in a fixed order, and the first failing check decides the reason code: session
    // gone, malformed request, another operation pending, scope no longer observed, then the
    // mutation-only checks. The returned task is the completion wrapped in `WaitAsync(token)`, so
    // cancelling the token stops the caller's wait but not the background run.
    private Task<PhysicalDispatchResult> AdmitPhysicalDispatch(
        string path,
        PhysicalDispatchRequest request,
        CancellationToken token)
    {
        // Caller cancellation throws before any shared state is touched, and `verifyConnection`
        // runs outside the lock.
        token.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(DispatchFailure("account_disconnected"));
            if (!PhysicalDispatchProtocol.ValidRequest(request, path))
                return Task.FromResult(DispatchFailure("physical_dispatch_request_invalid"));
            // Only one operation per session may be in flight. `Pending` is set when the worker
            // starts and cleared in `RunPhysicalDispatchAsync` after cleanup.
            if (owner.Pending is not null)
                return Task.FromResult(DispatchFailure("account_busy"));
            var scope = request.Startup;
            // Cached observations count only if they were recorded for this same session object,
            // so snapshots left by an earlier session are ignored.
            var previous = ReferenceEquals(physicalDispatchObservationOwner, owner) ? physicalDispatchObserved : null;
            var control = ReferenceEquals(physicalControlObservationOwner, owner) ? physicalControlObserved : null;
            if (!PhysicalDispatchScopeObservedLocked(owner, scope, previous, control))
                return Task.FromResult(DispatchFailure("physical_startup_changed"));
            NativeSimulationContext? selection = null;
            Guid? actor = current.Snapshot.UserId;
            // Only mutating paths need local operation, a user id, a matching layout selection and
            // a current revision. Reads skip all of these.
            if (PhysicalDispatchProtocol.IsMutation(path))
            {
                if (!UserAccountOperating.OperatesLocally(current.Snapshot) || actor is null)
                    return Task.FromResult(DispatchFailure("auth_required"));
                selection = CurrentNativeSelectionLocked();
                if (selection is null ||
                    selection.MountId != scope.MountId ||
                    selection.LayoutId != scope.LayoutId ||
                    selection.DefinitionRevision != scope.ExpectedDefinitionRevision ||
                    currentFiles.CatalogRevision != scope.ExpectedCatalogRevision)
                    return Task.FromResult(DispatchFailure("organization_layout_selection_changed"));
                // Optimistic concurrency: the request must name the revision last observed. For
                // example, if the cached snapshot is at revision 7 and the request expects 6, the
                // call fails with `physical_dispatch_changed` without sending anything.
                if (previous is null ||
                    !ControlScope(previous.Control, scope) ||
                    previous.Revision != request.ExpectedRevision)
                    return Task.FromResult(DispatchFailure("physical_dispatch_changed"));
                // Every mutation except begin needs active control. The separately cached control
                // snapshot takes precedence over the control embedded in the dispatch snapshot.
                if (path != "/api/v1/organization-files/physical-dispatch/begin" &&
                    !(control ?? previous.Control).Active)
                    return Task.FromResult(DispatchFailure("physical_dispatch_begin_required"));
            }
            // Continuations run asynchronously, so setting the result while `gate` is held does
            // not run caller code inside the lock.
            var completion = new TaskCompletionSource<PhysicalDispatchResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // The account operation counter is captured here so that publishing can tell whether
            // the account changed while the request was in flight.
            var operation = owner.AccountOperation;
            // The same task is stored as the session's `Pending` and as `physicalDispatchWorker`.
            // Work starts on the thread pool, so the lock is released before any transport call.
            physicalDispatchWorker = owner.Pending = Task.Run(() => RunPhysicalDispatchAsync(
                owner, path, request, previous, selection, actor, operation, completion));
            return completion.Task.WaitAsync(token);
        }
    }

    // Returns true if any one of three cached observations matches the requested scope: the
    // control inside the dispatch snapshot, the standalone control snapshot, or a startup snapshot
    // that owns the runtime, has the expected session id, and matches the scope when rebuilt as a
    // startup request. It returns false only when all three fail.
    private bool PhysicalDispatchScopeObservedLocked(
        Session owner,
        PhysicalStartupRequest scope,
        PhysicalDispatchSnapshot? previous,
        PhysicalControlSnapshot? control)
    {
        var startup = ReferenceEquals(physicalStartupObservationOwner, owner) ? physicalStartupObserved : null;
        if ((previous is null || !ControlScope(previous.Control, scope)) &&
            (control is null || !ControlScope(control, scope)) &&
            !(startup is { OwnsRuntime: true } &&
              startup.SessionId == scope.ExpectedSessionId &&
              SamePhysicalStartupScope(
                    new PhysicalStartupRequest(
                        startup.MountId,
                        startup.LayoutId,
                        startup.CatalogRevision,
                        startup.DefinitionRevision,
                        startup.RuntimeId,
                        null),
                    scope)))
            return false;
        return true;
    }

    // Read-only entry point. Unlike mutations, it has no busy check and no auth or selection
    // check, and it shares one in-flight refresh per session.
    public Task<PhysicalDispatchResult> ObservePhysicalDispatchAsync(
        PhysicalDispatchRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(DispatchFailure("account_disconnected"));
            if (!PhysicalDispatchProtocol.ValidRequest(
                    request, "/api/v1/organization-files/physical-dispatch/read"))
                return Task.FromResult(DispatchFailure("physical_dispatch_request_invalid"));
            var scopedDispatch = ReferenceEquals(physicalDispatchObservationOwner, owner)
                ? physicalDispatchObserved
                : null;
            var scopedControl = ReferenceEquals(physicalControlObservationOwner, owner)
                ? physicalControlObserved
                : null;
            if (!PhysicalDispatchScopeObservedLocked(
                    owner, request.Startup, scopedDispatch, scopedControl))
                return Task.FromResult(DispatchFailure("physical_startup_changed"));
            // If a refresh for this session is already running, the caller joins it. Callers share
            // the first request's result even if their own request differs.
            var pending = physicalDispatchRefresh;
            if (pending is not null && ReferenceEquals(pending.Owner, owner))
                return pending.Completion.Task.WaitAsync(cancellationToken);
            // A refresh left over from another session is replaced rather than joined.
            pending = new PhysicalDispatchRefresh(owner, request, scopedDispatch);
            physicalDispatchRefresh = pending;
            physicalDispatchRefreshWorker = Task.Run(() => RunPhysicalDispatchRefreshAsync(pending));
            return pending.Completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Mirrors the dispatch worker for the fixed read path. The difference is that the result is
    // published only after cleanup, since there is no pending slot to release early.
    private async Task RunPhysicalDispatchRefreshAsync(
        PhysicalDispatchRefresh pending)
    {
        var owner = pending.Owner;
        Task<PhysicalDispatchResult>? request = null;
        // The deadline is built from the session's stop token and the client timeout, and its
        // token is passed to the transport.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        PhysicalDispatchResult result;
        try
        {
            // The send runs on the thread pool, and its task is kept so it can still be awaited
            // during cleanup after a timeout has abandoned the wait.
            request = Task.Run(
                () => owner.Transport!.SendPhysicalDispatchAsync(
                    "/api/v1/organization-files/physical-dispatch/read", pending.Intent, deadline.Token),
                CancellationToken.None);
            // `WaitAsync` limits the wait to `timeout`. Expiry throws `TimeoutException`, and a
            // stopping session throws `OperationCanceledException`.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A stopped session always maps to disconnected. Otherwise a timeout or cancellation
            // maps to outcome uncertain, and any other exception maps to unavailable.
            result = DispatchFailure(owner.Stop.IsCancellationRequested
                ? "account_disconnected"
                : error is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_dispatch_unavailable");
            verifyConnection?.Invoke();
        }
        // Cleanup asks the deadline to cancel, waits for the abandoned send while ignoring its
        // errors, and then disposes the deadline. If cancelling or disposing fails, the result
        // becomes `account_cleanup_failed`.
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The slot is cleared only if it still holds this refresh, so a newer refresh started
            // for another session is not dropped.
            if (ReferenceEquals(physicalDispatchRefresh, pending)) physicalDispatchRefresh = null;
            if (!clean) result = DispatchFailure("account_cleanup_failed");
            pending.Completion.TrySetResult(
                PublishPhysicalDispatchRefreshLocked(pending, result));
        }
    }

    // Publishes a read result under the lock. A fault that `RefusedCheck` accepts, or an
    // organization that differs from the cached startup, turns the result into
    // `account_payload_invalid`. A valid dispatch then updates the cached observations unless they
    // are newer.
    private PhysicalDispatchResult PublishPhysicalDispatchRefreshLocked(
        PhysicalDispatchRefresh pending,
        PhysicalDispatchResult result)
    {
        var owner = pending.Owner;
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return DispatchFailure("account_disconnected");
        // No actor is passed because reads are not tied to a user. The validator compares the
        // response with the intent, the path and the previous snapshot.
        var fault = PhysicalDispatchValidation.MatchFault(
            result, pending.Intent, "/api/v1/organization-files/physical-dispatch/read", null, pending.Previous);
        if (fault is not null &&
            UserAccountHttpTransport.RefusedCheck(
                "PhysicalDispatch", fault))
            result = DispatchFailure("account_payload_invalid");
        else if (result.Dispatch is { } candidate &&
                 ReferenceEquals(physicalStartupObservationOwner, owner) &&
                 physicalStartupObserved is { } ownedStartup &&
                 candidate.Control.OrganizationId != ownedStartup.OrganizationId &&
                 UserAccountHttpTransport.RefusedCheck(
                        "PhysicalDispatch", "organization"))
            result = DispatchFailure("account_payload_invalid");
        if (result.Dispatch is { } dispatch)
        {
            // Same-session responses older than the cache are rejected and leave the cache
            // unchanged. For example, cached revision 9 against a response at 8 gives
            // `physical_dispatch_response_superseded`. An equal revision is accepted and
            // overwrites the cache.
            if (ReferenceEquals(physicalDispatchObservationOwner, owner) &&
                physicalDispatchObserved is { } observedDispatch &&
                observedDispatch.Control.SessionId == dispatch.Control.SessionId &&
                observedDispatch.Revision > dispatch.Revision)
                return DispatchFailure("physical_dispatch_response_superseded");
            physicalDispatchObservationOwner = owner;
            physicalDispatchObserved = dispatch;
            // The control snapshot is replaced unless the cached control for the same session is
            // newer. A cached revision 5 against a response control at 4 keeps 5, while the
            // dispatch snapshot is still updated.
            if (!(ReferenceEquals(physicalControlObservationOwner, owner) &&
                  physicalControlObserved is { } observedControl &&
                  observedControl.SessionId == dispatch.Control.SessionId &&
                  dispatch.Control.Revision < observedControl.Revision))
            {
                physicalControlObservationOwner = owner;
                physicalControlObserved = dispatch.Control;
            }
        }
        return result;
    }

    // The mutation and read worker for admitted dispatch requests. On a failed or timed-out send,
    // it publishes at once so the caller is not held up by cleanup. The `early` flag stops a
    // second publish, so a later cleanup failure does not change a result that was already
    // delivered.
    private async Task RunPhysicalDispatchAsync(
        Session owner,
        string path,
        PhysicalDispatchRequest intent,
        PhysicalDispatchSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor,
        long operation,
        TaskCompletionSource<PhysicalDispatchResult> completion)
    {
        Task<PhysicalDispatchResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalDispatchResult result;
        try
        {
            request = Task.Run(
                () => owner.Transport!.SendPhysicalDispatchAsync(path, intent, deadline.Token),
                CancellationToken.None);
            // Same bounded wait as the refresh: timeout or session stop ends the wait, and the
            // send task keeps running until cleanup awaits it.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            result = DispatchFailure(owner.Stop.IsCancellationRequested
                ? "account_disconnected"
                : error is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_dispatch_unavailable");
            verifyConnection?.Invoke();
            lock (gate)
            {
                completion.TrySetResult(PublishPhysicalDispatchLocked(
                    owner, path, intent, previous, selection, actor, operation, result));
                early = true;
            }
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // `Pending` is cleared only after the abandoned send and the deadline have settled, so
            // a new operation cannot start while this one's transport call may still be running.
            owner.Pending = null;
            if (!clean) result = DispatchFailure("account_cleanup_failed");
            if (!early)
                completion.TrySetResult(PublishPhysicalDispatchLocked(
                    owner, path, intent, previous, selection, actor, operation, result));
            // `IsBusy` is refreshed only if this session is still current and not closing. A
            // replaced session's worker leaves the new session's state alone.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    // Performs the same validation and cache update as the refresh publisher, but the validator
    // also receives the actor. Afterwards, a successful mutation is downgraded when local
    // operation, the user, the layout selection or the operation counter changed during the call.
    // The returned dispatch is kept, and the cache has already been updated from it.
    private PhysicalDispatchResult PublishPhysicalDispatchLocked(
        Session owner,
        string path,
        PhysicalDispatchRequest intent,
        PhysicalDispatchSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor,
        long operation,
        PhysicalDispatchResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return DispatchFailure("account_disconnected");
        var fault = PhysicalDispatchValidation.MatchFault(
            result, intent, path, actor, previous);
        if (fault is not null &&
            UserAccountHttpTransport.RefusedCheck(
                "PhysicalDispatch", fault))
            result = DispatchFailure("account_payload_invalid");
        else if (result.Dispatch is { } candidate &&
                 ReferenceEquals(physicalStartupObservationOwner, owner) &&
                 physicalStartupObserved is { } ownedStartup &&
                 candidate.Control.OrganizationId != ownedStartup.OrganizationId &&
                 UserAccountHttpTransport.RefusedCheck(
                        "PhysicalDispatch", "organization"))
            result = DispatchFailure("account_payload_invalid");
        if (result.Dispatch is { } dispatch)
        {
            if (ReferenceEquals(physicalDispatchObservationOwner, owner) &&
                physicalDispatchObserved is { } observedDispatch &&
                observedDispatch.Control.SessionId == dispatch.Control.SessionId &&
                observedDispatch.Revision > dispatch.Revision)
                return DispatchFailure("physical_dispatch_response_superseded");
            physicalDispatchObservationOwner = owner;
            physicalDispatchObserved = dispatch;
            if (!(ReferenceEquals(physicalControlObservationOwner, owner) &&
                  physicalControlObserved is { } observedControl &&
                  observedControl.SessionId == dispatch.Control.SessionId &&
                  dispatch.Control.Revision < observedControl.Revision))
            {
                physicalControlObservationOwner = owner;
                physicalControlObserved = dispatch.Control;
            }
        }
        // The `!=` comparison checks the current selection against the one captured at admission.
        // A successful save made under a different account state is reported as
        // `auth_account_changed` rather than success.
        if (result.Success && PhysicalDispatchProtocol.IsMutation(path) &&
            (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
             current.Snapshot.UserId != actor ||
             CurrentNativeSelectionLocked() != selection ||
             owner.AccountOperation != operation))
            result = new PhysicalDispatchResult(
                false, result.Dispatch, "auth_account_changed");
        // On the normal path `Pending` has already been cleared, so `IsBusy` becomes false. On the
        // early-failure path `Pending` is still set and `IsBusy` stays true until the final lock
        // block in the worker.
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    // Failure results never carry a dispatch snapshot, so publishing one never touches the caches.
    private static PhysicalDispatchResult DispatchFailure(string reason) =>
        new(false, null, reason);

    public Task<PhysicalFormationResult> ReadPhysicalFormationAsync(
        PhysicalFormationRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalFormation(
            "/api/v1/organization-files/physical-formation/read", request, cancellationToken);

    public Task<PhysicalFormationResult> SavePhysicalFormationAsync(
        PhysicalFormationRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalFormation(
            "/api/v1/organization-files/physical-formation/save", request, cancellationToken);

    // Returns the last formation worker stored under the lock. Awaiting it waits only for the most
    // recently started formation run.
    public Task DrainPhysicalFormationAsync()
    {
        lock (gate) return physicalFormationWorker!;
    }

    // Formation admission is stricter about scope than dispatch. It needs a cached startup that
    // owns the runtime, has the expected session id and the same scope, and lists the requested
    // train. Without all of these it fails with `physical_startup_changed`.
    private Task<PhysicalFormationResult> AdmitPhysicalFormation(
        string path,
        PhysicalFormationRequest request,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(PhysicalFormationFailure("account_disconnected"));
            if (!PhysicalFormationProtocol.ValidRequest(request, path))
                return Task.FromResult(PhysicalFormationFailure("physical_formation_request_invalid"));
            if (owner.Pending is not null)
                return Task.FromResult(PhysicalFormationFailure("account_busy"));
            var scope = request.Startup;
            var startup = ReferenceEquals(physicalStartupObservationOwner, owner)
                ? physicalStartupObserved : null;
            if (startup is not { OwnsRuntime: true } ||
                startup.SessionId != scope.ExpectedSessionId ||
                !SamePhysicalStartupScope(
                    new PhysicalStartupRequest(
                        startup.MountId, startup.LayoutId, startup.CatalogRevision,
                        startup.DefinitionRevision, startup.RuntimeId, null),
                    scope) ||
                !startup.Trains.Any(train => train.TrainId == request.TrainId))
                return Task.FromResult(PhysicalFormationFailure("physical_startup_changed"));
            // A cached formation is reused as the baseline only if it belongs to this session, the
            // same train and the same scope. Otherwise the worker gets null.
            var previous = ReferenceEquals(physicalFormationOwner, owner) &&
                           physicalFormationObserved is { } last &&
                           last.TrainId == request.TrainId &&
                           PhysicalFormationValidation.SameScope(last.Scope, scope)
                ? last
                : null;
            NativeSimulationContext? selection = null;
            if (path == "/api/v1/organization-files/physical-formation/save")
            {
                if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                    current.Snapshot.UserId is null)
                    return Task.FromResult(PhysicalFormationFailure("auth_required"));
                selection = CurrentNativeSelectionLocked();
                if (selection is null ||
                    selection.MountId != scope.MountId ||
                    selection.LayoutId != scope.LayoutId ||
                    selection.DefinitionRevision != scope.ExpectedDefinitionRevision ||
                    currentFiles.CatalogRevision != scope.ExpectedCatalogRevision)
                    return Task.FromResult(PhysicalFormationFailure("organization_layout_selection_changed"));
                // A save needs an editable baseline whose revision equals the change's expected
                // revision. For example, a baseline at revision 4 rejects a change that expects 3.
                if (previous is null || !previous.CanEdit ||
                    request.Change.ExpectedRevision != previous.Revision)
                    return Task.FromResult(PhysicalFormationFailure("physical_formation_changed"));
                // Saves are refused while cached control for this session is active, or while the
                // startup phase is `resetting`.
                if ((ReferenceEquals(physicalControlObservationOwner, owner) &&
                     physicalControlObserved is { Active: true }) ||
                    startup.Phase == "resetting")
                    return Task.FromResult(PhysicalFormationFailure("physical_control_active"));
            }
            var completion = new TaskCompletionSource<PhysicalFormationResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            var operation = owner.AccountOperation;
            // The organization id comes from the startup snapshot checked above and is passed to
            // the worker with the captured selection and operation counter.
            physicalFormationWorker = owner.Pending = Task.Run(() => RunPhysicalFormationAsync(
                owner, path, request, previous, selection,
                startup.OrganizationId, operation, completion));
            return completion.Task.WaitAsync(token);
        }
    }
}
