/*
 * Admits, runs and publishes physical-control requests for the current account session, and
 * exposes the dispatch snapshot kept beside them. Admission runs under the gate lock and checks
 * that the session is live, the request is valid and its slot is free. It also checks that the
 * last observed control or startup snapshot matches the request's startup scope; positive paths
 * additionally check the operator, the layout selection and train ownership. A thread-pool worker
 * then sends the request, cleans up its cancellation, frees the slot and publishes the reply,
 * which updates the stored control snapshot and completes the caller's task.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient :
    INativeRosterCatalogClient,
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
    // Checks that fail return an already completed failure task with a reason code instead of
    // throwing; only the token check and the connection probe can throw.
    private Task<RenvaTor.Runtime.Contracts.PhysicalControlResult> AdmitPhysicalControl(string path, PhysicalControlRequest intent, CancellationToken cancellationToken)
    {
        // The token is honoured here only before admission; after the worker is queued, it only
        // ends the caller's wait.
        cancellationToken.ThrowIfCancellationRequested(); verifyConnection?.Invoke();
        lock (gate)
        {
            // The session reference is captured once, so every later identity comparison and the
            // worker all target this same session object, even if the field is replaced.
            var owner = session;
            if (owner == null || owner.Closing) return Task.FromResult(ControlFailure("account_disconnected"));
            if (!PhysicalControlValidation.ValidRequest(intent, path))
                return Task.FromResult(ControlFailure("physical_control_request_invalid"));
            var safety = PhysicalControlProtocol.IsSafety(path);
            // Safety paths use SafetyPending and all others use Pending, so a safety request can
            // run beside an ordinary one, but a second request of the same kind gets account_busy.
            if (safety ? owner.SafetyPending != null : owner.Pending != null)
                return Task.FromResult(ControlFailure("account_busy"));
            var startup = intent.Startup;
            // Stored observations count only when this same session object recorded them; a
            // leftover from an earlier session is treated as absent.
            var previous = ReferenceEquals(physicalControlObservationOwner, owner)
                ? physicalControlObserved : null;
            var observedStartup = ReferenceEquals(physicalStartupObservationOwner, owner)
                ? physicalStartupObserved : null;
            // Without an in-scope control read, admission falls back to the startup observation,
            // which must own the runtime and match the session id and startup scope; positive and
            // safety paths still need the control read later.
            if (previous == null || !ControlScope(previous, startup))
            {
                if (observedStartup?.OwnsRuntime != true
                    || observedStartup.SessionId != startup.ExpectedSessionId
                    || !SamePhysicalStartupScope(
                        new PhysicalStartupRequest(observedStartup.MountId,
                            observedStartup.LayoutId, observedStartup.CatalogRevision,
                            observedStartup.DefinitionRevision, observedStartup.RuntimeId),
                        startup))
                    return Task.FromResult(ControlFailure("physical_startup_changed"));
            }
            // selection stays null for non-positive paths; publishing compares it again only for
            // positive ones.
            var actor = current.Snapshot.UserId; NativeSimulationContext selection = null;
            if (PhysicalControlProtocol.IsPositive(path))
            {
                // Positive requests need a locally operating account with a known user id.
                if (!UserAccountOperating.OperatesLocally(current.Snapshot) || actor == null)
                    return Task.FromResult(ControlFailure("auth_required"));
                selection = CurrentNativeSelectionLocked();
                // Mount, layout and definition revision come from the current selection, but the
                // catalog revision comes from currentFiles.
                if (selection == null || selection.MountId != startup.MountId || selection.LayoutId != startup.LayoutId
                    || selection.DefinitionRevision != startup.ExpectedDefinitionRevision
                    || currentFiles.CatalogRevision != startup.ExpectedCatalogRevision)
                    return Task.FromResult(ControlFailure("organization_layout_selection_changed"));
                // The startup fallback above is not enough for positive paths; an in-scope control
                // read is required, which also makes previous non-null below.
                if (previous == null || !ControlScope(previous, startup))
                    return Task.FromResult(ControlFailure("physical_control_read_required"));
                // For drive and function, the operations observation decides authority in three
                // exclusive cases: the train has a hostler job, the request names a hostler job,
                // or it names an engineer job; with none of these, no assignment check is made.
                if (path is "/api/v1/organization-files/physical-control/drive" or "/api/v1/organization-files/physical-control/function")
                {
                    var hostlerState = ReferenceEquals(physicalOperationsObservationOwner, owner)
                        ? physicalOperationsObserved : null;
                    // The default-or-empty guard avoids calling FirstOrDefault on a default
                    // ImmutableArray, which would throw.
                    var observed = hostlerState?.Operations?.HostlerJobs ?? ImmutableArray<SimulationHostlerJobObservation>.Empty;
                    var observedHostler = observed.IsDefaultOrEmpty ? null
                        : observed.FirstOrDefault(job => job.TrainId == intent.TrainId);
                    // A train with an observed hostler job must be driven through that job, with
                    // matching id and generation, by its assigned operator, and no engineer fields
                    // set.
                    if (observedHostler != null)
                    {
                        // Hostler and engineer jobs have disjoint authority.
                        if (hostlerState == null || hostlerState.Status != "active"
                            || hostlerState.Profile != "OperatingSession"
                            || !ControlScope(hostlerState.Control, startup)
                            || intent.HostlerJobId != observedHostler.HostlerJobId
                            || intent.HostlerAssignmentGeneration != observedHostler.AssignmentGeneration
                            || observedHostler.AssignedOperatorId != actor
                            || observedHostler.AssignmentGeneration <= 0
                            || (intent.EngineerJobId != null || intent.EngineerAssignmentGeneration != null))
                            return Task.FromResult(ControlFailure("physical_operations_assignment_changed"));
                    }
                    else if (intent.HostlerJobId is { } hostlerId)
                    {
                        // Here the train has no hostler job in the observation, so the named job
                        // is looked up by id and must point at this train, with a matching
                        // generation, and must not be handed off.
                        var observedHostlerById = observed.IsDefaultOrEmpty ? null
                            : observed.FirstOrDefault(job => job != null && job.HostlerJobId == hostlerId);
                        if (hostlerState == null || hostlerState.Status != "active"
                            || hostlerState.Profile != "OperatingSession"
                            || !ControlScope(hostlerState.Control, startup) || observedHostlerById == null
                            || observedHostlerById.TrainId != intent.TrainId
                            || observedHostlerById.AssignedOperatorId != actor
                            || observedHostlerById.AssignmentGeneration != intent.HostlerAssignmentGeneration
                            || observedHostlerById.Stage == "handed-off"
                            || (intent.EngineerJobId != null || intent.EngineerAssignmentGeneration != null))
                            return Task.FromResult(ControlFailure("physical_operations_assignment_changed"));
                    }
                    else if (intent.EngineerJobId is { } jobId)
                    {
                        SimulationEngineerJobObservation observedJob = null;
                        // observedJob is assigned inside the condition; it stays null when any
                        // earlier term fails.
                        var stateValid = hostlerState != null
                            && hostlerState.Status == "active"
                            && hostlerState.Profile == "OperatingSession"
                            && ControlScope(hostlerState.Control, startup)
                            && (observedJob = hostlerState.Operations?.Jobs
                                .FirstOrDefault(job => job.JobId == jobId)) is not null
                            && observedJob.TrainId == intent.TrainId
                            && observedJob.AssignedOperatorId == actor
                            && observedJob.AssignmentGeneration == intent.EngineerAssignmentGeneration;
                        // The || short-circuits on an invalid state, so observedJob is never
                        // dereferenced while null.
                        if (!stateValid || observedJob.Stage is "completed" or "cancelled")
                            return Task.FromResult(ControlFailure("physical_operations_assignment_changed"));
                    }
                }
                var train = previous.Trains.FirstOrDefault(value => value.TrainId == intent.TrainId);
                // A non-null CatalogReason rejects the snapshot for train positions, as does a
                // train with no current block.
                if (train == null || train.CurrentBlockId == null || previous.CatalogReason != null)
                    return Task.FromResult(ControlFailure("physical_control_train_unplaced"));
                if (path == "/api/v1/organization-files/physical-control/claim-train")
                {
                    // With an explicit block, the claim anchors in a measured block; without one, it
                    // anchors on a listed track section. Claiming a train someone else controls is
                    // refused.
                    var blockFound = intent.BlockId is { } blockId
                        ? previous.MeasuredBlocks.Any(value => value.BlockId == blockId)
                        : previous.TrackSections.Any(value => value.EdgeId == intent.EdgeId);
                    if (!blockFound || (train.ControllerUserId is { } occupant && occupant != actor))
                        return Task.FromResult(ControlFailure("physical_control_request_invalid"));
                }
                else if (path == "/api/v1/organization-files/physical-control/report-restricted")
                {
                    // With no encounter list, the single Restricted entry is used; otherwise the
                    // report's encounter id picks one, giving null when none matches.
                    var restricted = train.RestrictedEncounters.IsDefaultOrEmpty
                        ? train.Restricted
                        : train.RestrictedEncounters.FirstOrDefault(value => value.EncounterId == intent.RestrictedReport?.EncounterId);
                    // The report kind selects a capability flag and unknown kinds fail; e.g.
                    // "revoke" with CanRevoke false yields physical_restricted_report_changed.
                    if (!previous.Active || restricted == null || intent.RestrictedReport == null
                        || intent.RestrictedReport.EncounterId != restricted.EncounterId
                        || intent.RestrictedReport.ExpectedRevision != restricted.Revision
                        || !(intent.RestrictedReport.Kind switch
                        {
                            "stopped-here" => restricted.CanReportStop,
                            "visible-clearance" => restricted.CanReportVisibility,
                            "revoke" => restricted.CanRevoke,
                            "renew-passed-stop" => restricted.CanRenewPassedStop,
                            _ => false
                        }))
                        return Task.FromResult(ControlFailure("physical_restricted_report_changed"));
                }
                else if (!previous.Active
                    || train.ControllerUserId != actor)
                    return Task.FromResult(ControlFailure("physical_control_train_not_owned"));
            }
            // Safety requests need an active, already observed control snapshot, whether or not
            // the path is positive.
            if (safety && (previous == null || !previous.Active))
                return Task.FromResult(ControlFailure("physical_control_changed"));
            // Continuations run asynchronously, so completing this source while holding the gate
            // never runs caller code inline under the lock.
            var completion = new TaskCompletionSource<RenvaTor.Runtime.Contracts.PhysicalControlResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The busy flag is raised before the worker starts; the worker lowers it when it
            // finishes.
            current = current with { IsBusy = true }; QueueNotificationLocked();
            // The account operation counter is captured so publishing can detect that the account
            // changed while the request was in flight.
            var operation = owner.AccountOperation;
            var task = Task.Run(() => RunPhysicalControlAsync(owner, path, intent, previous, selection, actor, operation, completion));
            // The task is kept in the session's slot, which the worker clears, and in a worker
            // field that outlives it.
            if (safety) physicalControlSafetyWorker = owner.SafetyPending = task;
            else physicalControlWorker = owner.Pending = task;
            // Cancelling the caller only abandons this wait; the worker still sends, cleans up and
            // publishes.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Runs outside the lock and completes the caller exactly once, either early on a send failure
    // or after cleanup.
    private async Task RunPhysicalControlAsync(Session owner, string path, PhysicalControlRequest intent, PhysicalControlSnapshot previous, NativeSimulationContext selection, Guid? actor, long operation, TaskCompletionSource<RenvaTor.Runtime.Contracts.PhysicalControlResult> completion)
    {
        RenvaTor.Runtime.Contracts.PhysicalControlResult published = null;
        Task<RenvaTor.Runtime.Contracts.PhysicalControlResult> request = null;
        // The deadline token is tied to the session's stop token and to the timeout, and is passed
        // to the transport.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        RenvaTor.Runtime.Contracts.PhysicalControlResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendPhysicalControlAsync(path, intent, deadline.Token));
            // The wait is bounded by the timeout and the stop token, but the send may keep
            // running; it is awaited again below before disposal.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // The stop token takes precedence: after a disconnect any error maps to
            // account_disconnected; a timeout or cancellation alone maps to
            // account_outcome_uncertain; anything else maps to physical_control_unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : (error is TimeoutException or OperationCanceledException ? "account_outcome_uncertain" : "physical_control_unavailable");
            result = ControlFailure(reason);
            verifyConnection?.Invoke();
            // Publishing here lets the caller see the failure without waiting for cleanup; early
            // blocks a second publish.
            lock (gate) { published = PublishPhysicalControlLocked(owner, path, intent, previous, selection, actor, operation, result); completion.TrySetResult(published); early = true; }
        }
        var clean = true;
        // The deadline is cancelled even after success, and the send is awaited with its errors
        // discarded, so the transport is finished before disposal.
        var cancellation = deadline.RequestAsync();
        if (request != null) try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The slot is cleared before publishing so the busy flag computed there reflects it.
            if (PhysicalControlProtocol.IsSafety(path)) owner.SafetyPending = null;
            else owner.Pending = null;
            // A cleanup failure replaces the result, but it reaches the caller only when nothing
            // was published early.
            if (!clean) result = ControlFailure("account_cleanup_failed");
            if (!early) { published = PublishPhysicalControlLocked(owner, path, intent, previous, selection, actor, operation, result); completion.TrySetResult(published); }
            // The busy flag is recomputed only while this session is still current and open.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            { current = current with { IsBusy = owner.Pending != null }; QueueNotificationLocked(); }
        }
        // Claim and end outcomes are traced, using the published result when there is one.
        if (path is "/api/v1/organization-files/physical-control/claim-train" or "/api/v1/organization-files/physical-control/end") TracePhysicalControl(path, intent, published ?? result);
    }

    // Must be called with the gate held; returns the result the caller sees.
    private RenvaTor.Runtime.Contracts.PhysicalControlResult PublishPhysicalControlLocked(Session owner, string path, PhysicalControlRequest intent, PhysicalControlSnapshot previous, NativeSimulationContext selection, Guid? actor, long operation, RenvaTor.Runtime.Contracts.PhysicalControlResult result)
    {
        // A session replaced or closed while the request was in flight gets account_disconnected,
        // and no observation is stored.
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return ControlFailure("account_disconnected");
        // The reply must match the request, and any control it carries must name the same
        // organization as the previous snapshot and the startup observation; the empty branch
        // accepts it.
        if (PhysicalControlValidation.Matches(result, intent, path, actor, previous)
            && (result.Control is not { } control
                || ((previous == null || control.OrganizationId == previous.OrganizationId)
                    && (!ReferenceEquals(physicalStartupObservationOwner, owner) || physicalStartupObserved == null
                        || control.OrganizationId == physicalStartupObserved.OrganizationId))))
        { }
        else result = ControlFailure("account_payload_invalid");
        if (result.Control is { } observed)
        {
            // Only a same-session reply older than the stored snapshot is refused; e.g. stored
            // revision 7 and reply revision 5 give physical_control_response_superseded and keep
            // 7.
            if (ReferenceEquals(physicalControlObservationOwner, owner)
                && physicalControlObserved is { } previousControl && previousControl.SessionId == observed.SessionId
                && previousControl.Revision > observed.Revision)
                return ControlFailure("physical_control_response_superseded");
            physicalControlObservationOwner = owner;
            physicalControlObserved = observed;
            // The dispatch snapshot carries the control it was read with; a control of its session that is not older
            // (an ended one, say) replaces it there too, as a dispatch reply replaces the control snapshot.
            if (ReferenceEquals(physicalDispatchObservationOwner, owner) && physicalDispatchObserved is { } dispatch
                && dispatch.Control.SessionId == observed.SessionId && observed.Revision >= dispatch.Control.Revision)
                physicalDispatchObserved = dispatch with { Control = observed };
        }
        else if (result.Success)
        {
            // A successful reply without a control snapshot clears the stored one.
            physicalControlObservationOwner = owner;
            physicalControlObserved = null;
        }
        // If the account, selection or operation changed, the success becomes
        // auth_account_changed, but the control snapshot stored above is kept.
        if (result.Success && PhysicalControlProtocol.IsPositive(path)
            && (!UserAccountOperating.OperatesLocally(current.Snapshot) || current.Snapshot.UserId != actor
                || CurrentNativeSelectionLocked() != selection || owner.AccountOperation != operation))
            result = new RenvaTor.Runtime.Contracts.PhysicalControlResult(false, result.Control, "auth_account_changed");
        // Busy counts only the ordinary slot; on the early publish path the slot is still set, so
        // the flag stays up until the worker ends.
        current = current with { IsBusy = owner.Pending != null }; QueueNotificationLocked();
        return result;
    }

    // Matches only when all six identity and revision fields equal the request's expected values.
    private static bool ControlScope(RenvaTor.Runtime.Contracts.PhysicalControlSnapshot value, RenvaTor.Runtime.Contracts.PhysicalStartupRequest scope)
        => value.MountId == scope.MountId && value.LayoutId == scope.LayoutId && value.SessionId == scope.ExpectedSessionId
            && value.RuntimeId == scope.ExpectedRuntimeId && value.CatalogRevision == scope.ExpectedCatalogRevision
            && value.DefinitionRevision == scope.ExpectedDefinitionRevision;
    // A failure carries no control snapshot, so publishing it leaves the stored observation
    // untouched.
    private static RenvaTor.Runtime.Contracts.PhysicalControlResult ControlFailure(string reason) => new(false, null, reason);

    public RenvaTor.Runtime.Contracts.PhysicalDispatchSnapshot CurrentPhysicalDispatch {
        // Returns null when there is no open session or the dispatch snapshot was recorded by
        // another session.
        get { lock (gate) { var owner=session; return owner!=null&&!owner.Closing&&ReferenceEquals(physicalDispatchObservationOwner,owner)?physicalDispatchObserved:null; } }
    }
    // Reads always go through the fixed read path; sends take the caller's path.
    public Task<RenvaTor.Runtime.Contracts.PhysicalDispatchResult> ReadPhysicalDispatchAsync(PhysicalDispatchRequest request,CancellationToken cancellationToken=default)=>AdmitPhysicalDispatch("/api/v1/organization-files/physical-dispatch/read",request,cancellationToken);
    public Task<RenvaTor.Runtime.Contracts.PhysicalDispatchResult> SendPhysicalDispatchAsync(string path,PhysicalDispatchRequest request,CancellationToken cancellationToken=default)=>AdmitPhysicalDispatch(path,request,cancellationToken);
    // Both worker fields are read under the gate, and the returned task waits for each of them.
    public Task DrainPhysicalDispatchAsync(){ lock(gate){return Task.WhenAll(physicalDispatchWorker,physicalDispatchRefreshWorker);} }
}
