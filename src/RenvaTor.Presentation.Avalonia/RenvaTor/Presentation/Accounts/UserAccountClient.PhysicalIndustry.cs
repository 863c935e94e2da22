/*
 * Admits physical industry and physical inspection requests for the account's current session and
 * runs each one on a background worker. Admission checks the request under the gate lock against
 * cached observations: industry, startup and control snapshots, each kept only for the session
 * that recorded it. It then marks the account busy and stores the worker in the session's Pending
 * slot, so a second request on that session is refused with account_busy. Each worker awaits the
 * transport with a timeout. On failure it hands the caller a result at once, then waits for the
 * transport and the deadline cleanup before clearing Pending. Industry publishing rechecks the
 * session, the payload and revision order, and whether the account changed, before caching the
 * snapshot and returning the result.
 */
using System.Collections.Immutable;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using System.Text.Json;
using System.Linq;
using System.Threading.Channels;

namespace RenvaTor.Presentation.Accounts;
internal sealed partial class UserAccountClient :
    INativeRosterCatalogClient,
    INativeCrewCatalogClient,
    INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient,
    INativeUserPreferencesClient, INativeBackshopCatalogClient, INativeLayoutEditorClient,
    INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient,
    ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient,
    IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient,
    IHardwareRuntimeClient, IHardwareLayoutFeedbackClient, IPhysicalStartupClient,
    IPhysicalControlClient, IPhysicalCabAssignmentClient,
    IPhysicalDispatchClient, IPhysicalHostedTurnoutClient,
    IPhysicalScheduleClient, IPhysicalOperationsClient,
    IPhysicalFormationClient, IPhysicalFreightClient,
    IPhysicalConductorFreightClient, IPhysicalInspectionClient,
    IPhysicalIndustryClient,
    IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient,
    IStepConfirmationClient, ICrewPaperworkClient,
    ILocomotiveSpeedProfilesClient, ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient,
    ITrainMovementClient, IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient,
    INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient,
    INativeOpsSessionClient,
    INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient,
    INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{
    // Every admission failure comes back as a completed task with a reason string rather than an
    // exception. Only cancellation of the caller's token, before the lock or while waiting,
    // surfaces as an exception.
    private Task<PhysicalIndustryResult> AdmitPhysicalIndustry(
        string path, PhysicalIndustryRequest request,
        CancellationToken token)
    {
        // Checked before the lock. After admission, the token only cancels the caller's wait; the
        // worker keeps running and still publishes.
        token.ThrowIfCancellationRequested();
        // Invoked, when set, before each lock on gate in the admit and run paths of this file.
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The session is captured once. The worker and the publisher compare this reference
            // with the live session to detect a swap or close.
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(PhysicalIndustryFailure("account_disconnected"));
            // Both the protocol and the validation rules must accept the request for this exact
            // path.
            if (!PhysicalIndustryProtocol.ValidRequest(request, path) ||
                !PhysicalIndustryValidation.ValidRequest(request, path))
                return Task.FromResult(PhysicalIndustryFailure("physical_industry_request_invalid"));
            // Pending is set by both this method and AdmitPhysicalInspection, so at most one such
            // operation runs per session.
            if (owner.Pending is not null)
                return Task.FromResult(PhysicalIndustryFailure("account_busy"));
            var intent = request.Startup;
            // A cached industry snapshot is reused only if this session recorded it and its scope
            // matches the request's startup intent; otherwise previous is null.
            var previous = physicalIndustryObservationOwner == owner &&
                           physicalIndustryObserved is { } observed &&
                           PhysicalIndustryValidation.SameScope(observed.Scope, intent)
                ? observed
                : null;
            var startup = physicalStartupObservationOwner == owner
                ? physicalStartupObserved
                : null;
            // Without a usable previous snapshot, the startup observation must vouch for the
            // request. It must own the runtime, carry the expected session id, and match mount,
            // layout, catalog revision, definition revision and runtime id.
            if (previous is null &&
                (startup is null || !startup.OwnsRuntime || startup.SessionId != intent.ExpectedSessionId ||
                 !SamePhysicalStartupScope(new(
                     startup.MountId, startup.LayoutId, startup.CatalogRevision,
                     startup.DefinitionRevision, startup.RuntimeId),
                     intent)))
                return Task.FromResult(PhysicalIndustryFailure("physical_startup_changed"));
            // The null-forgiving operator holds: if previous is null, the check above has already
            // returned unless startup is non-null.
            var organization = previous?.OrganizationId ?? startup!.OrganizationId;
            NativeSimulationContext? selection = null;
            var actor = current.Snapshot.UserId;
            // Unlike the inspection path, reads here also require local operation and a known user
            // id.
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                actor is null)
                return Task.FromResult(PhysicalIndustryFailure("auth_required"));
            if (current.Snapshot.AuthorizedOrganizationId != organization)
                return Task.FromResult(PhysicalIndustryFailure("organization_layout_selection_changed"));
            // Commands add optimistic concurrency. The live selection and catalog revision must
            // equal the intent, and the command must target the cached snapshot's session and
            // exact revision.
            if (path == "/api/v1/organization-files/physical-industry/command")
            {
                selection = CurrentNativeSelectionLocked();
                if (selection is null ||
                    selection.MountId != intent.MountId ||
                    selection.LayoutId != intent.LayoutId ||
                    selection.DefinitionRevision != intent.ExpectedDefinitionRevision ||
                    currentFiles.CatalogRevision != intent.ExpectedCatalogRevision)
                    return Task.FromResult(
                        PhysicalIndustryFailure("organization_layout_selection_changed"));
                // CanChange must be true on the cached snapshot, and any startup observation must
                // agree on the organization.
                if (previous is null || !previous.CanChange ||
                    request.Command is not { } command ||
                    command.SessionId != previous.Industry.SessionId ||
                    command.SessionId != intent.ExpectedSessionId ||
                    command.ExpectedRevision != previous.Industry.Revision ||
                    previous.OrganizationId != organization ||
                    (startup is not null && startup.OrganizationId != previous.OrganizationId))
                    return Task.FromResult(PhysicalIndustryFailure("physical_industry_changed"));
                // For start, the service's cut must be in the cached cuts and every car id must be
                // in that cut. For example, CarIds [A, B] against cut cars A, B, C passes, while
                // [A, D] fails. An empty CarIds list passes.
                if (command.Action == "start")
                {
                    if (command.Service is not { } service ||
                        previous.Cuts.FirstOrDefault(cut => cut.CutId == service.CutId) is not { } cut ||
                        !service.CarIds.All(
                            id => cut.Cars.Any(car => car.RollingStockId == id)))
                        return Task.FromResult(
                            PhysicalIndustryFailure("physical_industry_changed"));
                }
                // A null WorkId never matches. Work that is already completed or cancelled cannot
                // be completed or cancelled again.
                if (command.Action is "complete" or "cancel")
                {
                    var work = previous.Industry.Work.FirstOrDefault(
                        work => command.WorkId is { } id && work.Service.WorkId == id);
                    if (work is null || work.Status is "completed" or "cancelled")
                        return Task.FromResult(
                            PhysicalIndustryFailure("physical_industry_changed"));
                }
                // Advance is refused once 512 cycles are recorded: 511 existing cycles passes, 512
                // fails.
                if (command.Action == "advance" &&
                    previous.Industry.Cycles.Length >= 512)
                    return Task.FromResult(
                        PhysicalIndustryFailure("physical_industry_changed"));
            }
            // Continuations run asynchronously because the worker completes this source while
            // holding gate, and caller code must not run inline under the lock.
            var completion = new TaskCompletionSource<PhysicalIndustryResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Busy is raised and observers notified before the worker starts, so the UI sees the
            // operation at once.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // Captured so publishing can tell whether another account operation replaced this one
            // mid-flight.
            var operation = owner.AccountOperation;
            // The same task goes into the drainable worker field and into Pending, which blocks
            // new admissions until the cleanup phase clears it.
            physicalIndustryWorker = owner.Pending = Task.Run(() =>
                RunPhysicalIndustryAsync(
                    owner, path, request, previous, selection,
                    actor, organization, operation, completion));
            // Cancelling the caller's token abandons only this wait; the published result is still
            // produced.
            return completion.Task.WaitAsync(token);
        }
    }
    // Runs in two phases: first the transport call, then cleanup. On failure the result is
    // published during the first phase, so the caller is not held by slow cleanup.
    private async Task RunPhysicalIndustryAsync(
        Session owner, string path,
        PhysicalIndustryRequest intent,
        PhysicalIndustrySnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor, Guid organization, long operation,
        TaskCompletionSource<PhysicalIndustryResult> completion)
    {
        Task<PhysicalIndustryResult>? request = null;
        // The deadline ties the session stop token to the timeout, and the transport receives its
        // token.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalIndustryResult result;
        try
        {
            // WaitAsync bounds the wait by the timeout and session stop even if the transport
            // ignores its token. The transport task itself is kept for the cleanup phase.
            request = Task.Run(() =>
                owner.Transport.SendPhysicalIndustryAsync(path, intent, deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A stopped session wins over the exception type. Otherwise a timeout or cancellation
            // becomes account_outcome_uncertain, and any other exception becomes
            // physical_industry_unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_industry_unavailable";
            result = PhysicalIndustryFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                // Publishing early lets the caller's result go out before cleanup. The early flag
                // stops a second publish below.
                completion.TrySetResult(PublishPhysicalIndustryLocked(
                    owner, path, intent, previous, selection,
                    actor, organization, operation, result));
                early = true;
            }
        }
        var clean = true;
        // The deadline's cancellation request starts before the outstanding transport task is
        // awaited.
        var cancellation = deadline.RequestAsync();
        // Transport exceptions are dropped here; the outcome was already captured in result.
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        // A failed cancellation or disposal turns the result into account_cleanup_failed. That
        // only reaches the caller when nothing was published early.
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Pending is cleared only after cleanup, so a new admission cannot overlap a transport
            // call that is still running.
            owner.Pending = null;
            if (!clean)
                result = PhysicalIndustryFailure("account_cleanup_failed");
            if (!early)
                completion.TrySetResult(PublishPhysicalIndustryLocked(
                    owner, path, intent, previous, selection,
                    actor, organization, operation, result));
            // Busy is refreshed only for the live, open session; a replaced session's state is
            // left alone.
            if (session == owner && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }
    // Must be called with gate held. Each return path also passes through the busy update below,
    // except the two early rejections.
    private PhysicalIndustryResult PublishPhysicalIndustryLocked(
        Session owner, string path, PhysicalIndustryRequest intent,
        PhysicalIndustrySnapshot? previous, NativeSimulationContext? selection,
        Guid? actor, Guid organization, long operation,
        PhysicalIndustryResult result)
    {
        // A stale or closing session yields account_disconnected and caches nothing.
        if (session != owner || owner.Closing)
            return PhysicalIndustryFailure("account_disconnected");
        // The payload must match the request, and its organization must equal both the admitted
        // organization and, when this session owns one, the startup observation's organization.
        if (!PhysicalIndustryValidation.Matches(
                result, intent, path, actor, previous) ||
            (result.Industry is { } observed &&
             (observed.OrganizationId != organization ||
              (physicalStartupObservationOwner == owner &&
               physicalStartupObserved is { } startup &&
               observed.OrganizationId != startup.OrganizationId))))
            result = PhysicalIndustryFailure("account_payload_invalid");
        // Any result carrying a snapshot, successful or not, updates the cache unless it is older.
        // For example, if the cache holds revision 7 in the same scope, a response at revision 5
        // returns superseded and the cache stays at 7. An equal revision replaces it.
        if (result.Industry is { } candidate)
        {
            if (physicalIndustryObservationOwner == owner &&
                physicalIndustryObserved is { } latest &&
                PhysicalIndustryValidation.SameScope(
                    latest.Scope, candidate.Scope) &&
                latest.Industry.Revision > candidate.Industry.Revision)
                return PhysicalIndustryFailure("physical_industry_response_superseded");
            physicalIndustryObservationOwner = owner;
            physicalIndustryObserved = candidate;
        }
        // If the user, organization, account operation or command selection changed during the
        // call, success becomes auth_account_changed. The snapshot stays in the result and in the
        // cache.
        if (result.Success &&
            (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
             current.Snapshot.UserId != actor ||
             current.Snapshot.AuthorizedOrganizationId != organization ||
             owner.AccountOperation != operation ||
             (path == "/api/v1/organization-files/physical-industry/command" &&
              CurrentNativeSelectionLocked() != selection)))
            result = new(false, result.Industry, "auth_account_changed");
        // During an early publish Pending is still set, so IsBusy remains true until the cleanup
        // phase clears it.
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }
    // Failure results never carry a snapshot, so they never touch the industry cache.
    private static PhysicalIndustryResult PhysicalIndustryFailure(string reason) => new(false, null, reason);
    // Returns the cached inspection only while the session that recorded it is still live and
    // open.
    public PhysicalInspectionSnapshot? CurrentPhysicalInspection
    {
        get
        {
            lock (gate)
            {
                return session is { Closing: false } owner &&
                       physicalInspectionObservationOwner == owner
                    ? physicalInspectionObserved
                    : null;
            }
        }
    }
    // Reads need no signed-in actor; see AdmitPhysicalInspection.
    public Task<PhysicalInspectionResult> ReadPhysicalInspectionAsync(
        PhysicalInspectionRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalInspection(
            "/api/v1/organization-files/physical-inspection/read", request, cancellationToken);
    // Commands are checked against the cached inspection's revision and the live selection before
    // being sent.
    public Task<PhysicalInspectionResult> CommandPhysicalInspectionAsync(
        PhysicalInspectionRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalInspection(
            "/api/v1/organization-files/physical-inspection/command", request, cancellationToken);
    // Returns the worker last stored by AdmitPhysicalInspection. Awaiting it waits for that
    // worker's cleanup, not just for the caller's result.
    public Task DrainPhysicalInspectionAsync()
    {
        lock (gate)
            return physicalInspectionWorker;
    }
    // Follows the industry admission order with these differences: the cached snapshot must also
    // be for the requested train, scope falls back through control and then startup, and only
    // commands require a local user.
    private Task<PhysicalInspectionResult> AdmitPhysicalInspection(
        string path, PhysicalInspectionRequest request,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(
                    PhysicalInspectionFailure("account_disconnected"));
            if (!PhysicalInspectionProtocol.ValidRequest(request, path) ||
                !PhysicalInspectionValidation.ValidRequest(request, path))
                return Task.FromResult(
                    PhysicalInspectionFailure("physical_inspection_request_invalid"));
            if (owner.Pending is not null)
                return Task.FromResult(PhysicalInspectionFailure("account_busy"));
            var intent = request.Startup;
            // Reused only for this session, the same control scope, and the same train id as the
            // request.
            var previous = physicalInspectionObservationOwner == owner &&
                           physicalInspectionObserved is { } observed &&
                           PhysicalInspectionValidation.SameScope(
                               observed.Control, intent) &&
                           observed.Inspection.TrainId == request.TrainId
                ? observed : null;
            var startup = physicalStartupObservationOwner == owner
                ? physicalStartupObserved : null;
            var control = physicalControlObservationOwner == owner
                ? physicalControlObserved : null;
            // Without a matching cached inspection, an in-scope control observation is enough.
            // Failing that, startup must own the runtime, match the session and scope, and list
            // the requested train.
            if (previous is null ||
                !PhysicalInspectionValidation.SameScope(
                    previous.Control, intent))
            {
                if (control is null || !ControlScope(control, intent))
                {
                    if (startup is null || !startup.OwnsRuntime ||
                        startup.SessionId != intent.ExpectedSessionId ||
                        !SamePhysicalStartupScope(new(
                            startup.MountId, startup.LayoutId,
                            startup.CatalogRevision,
                            startup.DefinitionRevision,
                            startup.RuntimeId), intent) ||
                        !startup.Trains.Any(train => train.TrainId == request.TrainId))
                        return Task.FromResult(
                            PhysicalInspectionFailure("physical_startup_changed"));
                }
            }
            NativeSimulationContext? selection = null;
            var actor = current.Snapshot.UserId;
            // Only the command path checks local operation and the selection; for reads, actor may
            // be null and selection stays null.
            if (path == "/api/v1/organization-files/physical-inspection/command")
            {
                if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                    actor is null)
                    return Task.FromResult(
                        PhysicalInspectionFailure("auth_required"));
                selection = CurrentNativeSelectionLocked();
                if (selection is null ||
                    selection.MountId != intent.MountId ||
                    selection.LayoutId != intent.LayoutId ||
                    selection.DefinitionRevision != intent.ExpectedDefinitionRevision ||
                    currentFiles.CatalogRevision != intent.ExpectedCatalogRevision)
                    return Task.FromResult(
                        PhysicalInspectionFailure(
                            "organization_layout_selection_changed"));
                // The cached control must be active, and the command must name its session and the
                // cached inspection revision.
                if (previous is null || !previous.Control.Active ||
                    request.Command is not { } command ||
                    command.SessionId != previous.Control.SessionId ||
                    command.ExpectedRevision != previous.Inspection.Revision)
                    return Task.FromResult(
                        PhysicalInspectionFailure("physical_inspection_changed"));
                // A newer control observation, if any, must still be in scope, active and on the
                // same session as the cached one.
                if (control is { } changedControl &&
                    (!ControlScope(changedControl, intent) ||
                     !changedControl.Active ||
                     changedControl.SessionId != previous.Control.SessionId))
                    return Task.FromResult(
                        PhysicalInspectionFailure("physical_inspection_changed"));
                // Actions other than create must name an existing row and its current assignment
                // generation; a null InspectionId never matches.
                if (command.Action != "create")
                {
                    var row = previous.Inspection.Work.FirstOrDefault(
                        row => command.InspectionId is { } id &&
                               row.InspectionId == id);
                    if (row is null ||
                        row.AssignmentGeneration != command.AssignmentGeneration)
                        return Task.FromResult(
                            PhysicalInspectionFailure("physical_inspection_changed"));
                }
                // The train must appear in the cached control's trains or, failing that, in the
                // startup observation's trains.
                if (!previous.Control.Trains.Any(train =>
                        train.TrainId == request.TrainId) &&
                    (startup is null ||
                     !startup.Trains.Any(train => train.TrainId == request.TrainId)))
                    return Task.FromResult(
                        PhysicalInspectionFailure("physical_inspection_changed"));
            }
            // Continuations run asynchronously for the same reason as the industry path: the
            // source is completed under gate.
            var completion = new TaskCompletionSource<PhysicalInspectionResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            var operation = owner.AccountOperation;
            // The shared Pending slot means an inspection also blocks industry requests on this
            // session until cleanup.
            physicalInspectionWorker = owner.Pending = Task.Run(() =>
                RunPhysicalInspectionAsync(
                    owner, path, request, previous, selection,
                    actor, operation, completion));
            return completion.Task.WaitAsync(token);
        }
    }
    // Mirrors the industry runner: an early publish on failure, then cleanup, then Pending is
    // cleared under gate. Its publisher receives no organization argument.
    private async Task RunPhysicalInspectionAsync(
        Session owner, string path,
        PhysicalInspectionRequest intent,
        PhysicalInspectionSnapshot? previous,
        NativeSimulationContext? selection, Guid? actor, long operation,
        TaskCompletionSource<PhysicalInspectionResult> completion)
    {
        Task<PhysicalInspectionResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalInspectionResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendPhysicalInspectionAsync(
                path, intent, deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The reason mapping matches the industry path, except other exceptions become
            // physical_inspection_unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_inspection_unavailable";
            result = PhysicalInspectionFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                completion.TrySetResult(PublishPhysicalInspectionLocked(
                    owner, path, intent, previous, selection,
                    actor, operation, result));
                early = true;
            }
        }
        var clean = true;
        // The cancellation request starts before the transport task is awaited, as in the industry
        // runner.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Cleared only after the transport task and the deadline have settled.
            owner.Pending = null;
            if (!clean)
                result = PhysicalInspectionFailure("account_cleanup_failed");
            if (!early)
                completion.TrySetResult(PublishPhysicalInspectionLocked(
                    owner, path, intent, previous, selection,
                    actor, operation, result));
            // As in the industry runner, busy is refreshed only for the live, open session.
            if (session == owner && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }
}
