/*
 * Admits conductor freight actions against a running physical layout. Under the gate lock it
 * checks that the session, the observed startup, the operations and freight snapshots, and the
 * account's layout selection all still match the request, then marks the account busy and hands
 * the transport call to a worker task. The worker waits for the reply with a timeout, releases its
 * deadline, and publishes the result under the lock. Publishing refreshes the cached operations,
 * control and freight snapshots unless a newer revision is already held. The physical control
 * entry points pass fixed paths to AdmitPhysicalControl.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Presentation.Hosting;
using ContractsBlockStopGeometrySnapshot = RenvaTor.Runtime.Contracts.BlockStopGeometrySnapshot;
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
    // Rejections come back as completed failure results with a reason code rather than as
    // exceptions; only a token that is already cancelled throws here.
    private Task<PhysicalConductorFreightResult> AdmitPhysicalConductorFreight(
        PhysicalConductorFreightRequest request,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Runs before the lock is taken, so the connection check never runs while the gate is
        // held.
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The session is read once so that every check below, and the worker, use the same
            // owner even if the session is later replaced.
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(PhysicalConductorFreightFailure("account_disconnected"));
            if (!PhysicalConductorFreightProtocol.ValidRequest(request))
                return Task.FromResult(PhysicalConductorFreightFailure(
                    "physical_conductor_freight_request_invalid"));
            // Each session allows one pending operation, so a second call made while a worker is
            // running gets account_busy.
            if (owner.Pending is not null)
                return Task.FromResult(PhysicalConductorFreightFailure("account_busy"));
            var intent = request.Startup;
            // The cached startup must belong to this owner, own the runtime, have the expected
            // session id and scope, and contain a train that ConductorFreightTrain accepts for
            // this request.
            if (physicalStartupObservationOwner != owner ||
                physicalStartupObserved is not { OwnsRuntime: true } startup ||
                startup.SessionId != intent.ExpectedSessionId ||
                !SamePhysicalStartupScope(new PhysicalStartupRequest(
                    startup.MountId,
                    startup.LayoutId,
                    startup.CatalogRevision,
                    startup.DefinitionRevision,
                    startup.RuntimeId), intent) ||
                !startup.Trains.Any(ConductorFreightTrain(owner, request)))
                return Task.FromResult(PhysicalConductorFreightFailure("physical_startup_changed"));
            // A snapshot seen by an earlier session is ignored, which turns a stale cache into a
            // physical_operations_changed rejection.
            var previous = physicalOperationsObservationOwner == owner
                ? physicalOperationsObserved
                : null;
            // The engineer and conductor jobs must be on the same train, carry the assignment
            // generations the request expects, and both have an operator assigned. The operations
            // revision must match exactly, so any newer revision rejects the request.
            if (previous is null ||
                !ControlScope(previous.Control, intent) ||
                previous.Revision != request.ExpectedOperationsRevision ||
                previous.OperatingSessionId != request.OperatingSessionId ||
                previous.Status != "active" ||
                previous.Profile != "OperatingSession" ||
                previous.Operations is not { } operations ||
                operations.Jobs.FirstOrDefault(ConductorFreightEngineerJob(request)) is not { } engineer ||
                operations.ConductorJobs.FirstOrDefault(ConductorFreightConductorJob(request)) is not { } conductor ||
                engineer.TrainId != conductor.TrainId ||
                engineer.AssignmentGeneration != request.EngineerAssignmentGeneration ||
                conductor.AssignmentGeneration != request.ConductorAssignmentGeneration ||
                engineer.AssignedOperatorId is not { } engineerOperator ||
                conductor.AssignedOperatorId is not { } conductorOperator)
                return Task.FromResult(PhysicalConductorFreightFailure("physical_operations_changed"));
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                current.Snapshot.UserId is not { } actor ||
                current.Snapshot.AuthorizedOrganizationId is not { } organization)
                return Task.FromResult(PhysicalConductorFreightFailure("auth_required"));
            // Catalog and definition revisions are compared with the intent, so a layout edited
            // since the UI read its state is refused.
            var selection = CurrentNativeSelectionLocked();
            if (selection is null || selection.MountId != intent.MountId ||
                selection.LayoutId != intent.LayoutId ||
                selection.DefinitionRevision != intent.ExpectedDefinitionRevision ||
                currentFiles.CatalogRevision != intent.ExpectedCatalogRevision)
                return Task.FromResult(
                    PhysicalConductorFreightFailure("organization_layout_selection_changed"));
            // The actor must hold the job that drives the action. For approach-conductor-cut that
            // is the engineer's operator; for any other action it is the conductor's. A conductor
            // sending approach-conductor-cut therefore gets physical_operations_changed.
            if ((request.Action == "approach-conductor-cut"
                    ? engineer.AssignedOperatorId
                    : conductor.AssignedOperatorId) != actor)
                return Task.FromResult(PhysicalConductorFreightFailure("physical_operations_changed"));
            // The freight snapshot is kept only if the same owner recorded it for the engineer's
            // train within the same scope; otherwise it is null.
            var previousFreight = physicalFreightOwner == owner &&
                physicalFreightObserved is { } observedFreight &&
                observedFreight.Freight.TrainId == engineer.TrainId &&
                PhysicalFreightValidation.SameScope(observedFreight.Scope, intent)
                ? observedFreight
                : null;
            // save-conductor-orders skips every freight check and can run with previousFreight
            // null. All other actions need a freight snapshot whose control revision matches the
            // request and a valid position.
            if (request.Action != "save-conductor-orders")
            {
                if (previousFreight is null ||
                    request.ExpectedControlRevision != previousFreight.ControlRevision ||
                    !PhysicalFreightValidation.ValidPosition(request.Position))
                    return Task.FromResult(PhysicalConductorFreightFailure("physical_freight_changed"));
                // Actions that move cars also pin the freight and formation revisions, so a change
                // to the consist made elsewhere rejects them.
                if (request.Action is "execute-conductor-order" or "approach-conductor-cut")
                {
                    var execution = request.Execution;
                    if (execution is null ||
                        execution.ExpectedFreightRevision != previousFreight.Freight.Revision ||
                        execution.ExpectedFormationRevision != previousFreight.Freight.FormationRevision)
                        return Task.FromResult(
                            PhysicalConductorFreightFailure("physical_freight_changed"));
                }
            }
            // Continuations run asynchronously because the worker completes this source while
            // holding the gate; inline continuations would run inside the lock.
            var completion = new TaskCompletionSource<PhysicalConductorFreightResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The busy flag is raised and a notification queued before the worker starts, so
            // listeners see busy before any result.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // The operation counter is captured so publishing can detect that the account was
            // switched while the call was in flight.
            var operation = owner.AccountOperation;
            // Pending blocks further admissions until the worker clears it after cleanup.
            physicalConductorFreightWorker = owner.Pending = Task.Run(() =>
                RunPhysicalConductorFreightAsync(
                    owner, request, previous, previousFreight, selection, actor,
                    organization, operation, completion));
            // Cancelling the token only ends the caller's wait; the worker still runs and still
            // publishes its result to the caches.
            return completion.Task.WaitAsync(token);
        }
    }

    private async Task RunPhysicalConductorFreightAsync(
        Session owner,
        PhysicalConductorFreightRequest intent,
        PhysicalOperationsSnapshot previous,
        PhysicalFreightSnapshot previousFreight,
        NativeSimulationContext selection,
        Guid actor,
        Guid organization,
        long operation,
        TaskCompletionSource<PhysicalConductorFreightResult> completion)
    {
        Task<PhysicalConductorFreightResult>? request = null;
        // The deadline token combines session shutdown with the timeout and is passed to the
        // transport.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalConductorFreightResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendPhysicalConductorFreightAsync(
                intent, deadline.Token));
            // A timeout here raises TimeoutException and session shutdown raises
            // OperationCanceledException; both go to the catch below.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Shutdown takes precedence and reports account_disconnected. A timeout or
            // cancellation gives account_outcome_uncertain because the request may still have
            // reached the server; any other error gives physical_conductor_freight_unavailable.
            result = PhysicalConductorFreightFailure(owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : error is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_conductor_freight_unavailable");
            verifyConnection?.Invoke();
            // On failure the caller is answered now, before cleanup waits on the leftover request.
            // The early flag prevents a second publish.
            lock (gate)
            {
                completion.TrySetResult(PublishPhysicalConductorFreightLocked(
                    owner, intent, previous, previousFreight, selection, actor,
                    organization, operation, result));
                early = true;
            }
        }
        var clean = true;
        // deadline.RequestAsync is started before the leftover transport task is awaited; if it
        // fails, cleanup counts as not clean.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            // Errors from the transport task are discarded here because the result was already
            // settled above.
            try { await request.ConfigureAwait(false); }
            catch { }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Pending is cleared only after cleanup, so no new admission overlaps a transport call
            // that is still finishing.
            owner.Pending = null;
            // When the caller was answered early, this cleanup reason is not delivered, because
            // the completion is already set.
            if (!clean)
                result = PhysicalConductorFreightFailure("account_cleanup_failed");
            if (!early)
                completion.TrySetResult(PublishPhysicalConductorFreightLocked(
                    owner, intent, previous, previousFreight, selection, actor,
                    organization, operation, result));
            // The busy flag is refreshed only while this owner is still the live session.
            if (session == owner && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    // Must be called with the gate held. It turns a transport result into the caller's result and
    // updates the shared caches from it.
    private PhysicalConductorFreightResult PublishPhysicalConductorFreightLocked(
        Session owner,
        PhysicalConductorFreightRequest intent,
        PhysicalOperationsSnapshot previous,
        PhysicalFreightSnapshot previousFreight,
        NativeSimulationContext selection,
        Guid actor,
        Guid organization,
        long operation,
        PhysicalConductorFreightResult result)
    {
        // A result that arrives after the session was replaced or began closing is dropped and
        // leaves the caches untouched.
        if (session != owner || owner.Closing)
            return PhysicalConductorFreightFailure("account_disconnected");
        // Payloads that do not match the request, actor or prior snapshots, or that name another
        // organization, are replaced by account_payload_invalid.
        if (!PhysicalConductorFreightValidation.Matches(
                result, intent, actor, previous, previousFreight) ||
            (result.Operations is not null && result.Operations.Control.OrganizationId != organization) ||
            (result.Freight is not null && result.Freight.OrganizationId != organization))
            result = PhysicalConductorFreightFailure("account_payload_invalid");
        if (result.Operations is { } operations)
        {
            // Only a strictly newer cached revision in the same session wins: with 7 cached, a
            // reply at 6 is superseded and a reply at 7 overwrites. A superseded reply returns
            // early, before the freight and busy updates.
            if (physicalOperationsObservationOwner == owner &&
                physicalOperationsObserved is { } observedOperations &&
                observedOperations.Control.SessionId == operations.Control.SessionId &&
                observedOperations.Revision > operations.Revision)
                return PhysicalConductorFreightFailure("physical_operations_response_superseded");
            physicalOperationsObservationOwner = owner;
            physicalOperationsObserved = operations;
            // The control snapshot is replaced when the owner or session differs or the embedded
            // revision is not older. With 12 cached, an embedded revision of 10 leaves 12 in
            // place.
            if (physicalControlObservationOwner != owner ||
                physicalControlObserved is not { } observedControl ||
                observedControl.SessionId != operations.Control.SessionId ||
                operations.Control.Revision >= observedControl.Revision)
            {
                physicalControlObservationOwner = owner;
                physicalControlObserved = operations.Control;
            }
        }
        if (result.Freight is { } freight)
        {
            // Freight uses the same rule, matched by train and session; a reply for a different
            // train overwrites the cache.
            if (physicalFreightOwner == owner &&
                physicalFreightObserved is { } observedFreight &&
                observedFreight.Freight.TrainId == freight.Freight.TrainId &&
                observedFreight.Freight.SessionId == freight.Freight.SessionId &&
                observedFreight.Freight.Revision > freight.Freight.Revision)
                return PhysicalConductorFreightFailure("physical_freight_response_superseded");
            physicalFreightObserved = freight;
            physicalFreightOwner = owner;
        }
        // A success is downgraded to auth_account_changed if the user, selection or account
        // operation changed during the call. The returned snapshots are kept and have already been
        // cached above.
        if (result.Success &&
            (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                current.Snapshot.UserId != actor ||
                CurrentNativeSelectionLocked() != selection ||
                owner.AccountOperation != operation))
            result = new PhysicalConductorFreightResult(
                false, result.Operations, result.Freight, "auth_account_changed");
        // On the early path Pending is still set, so the account stays busy until cleanup
        // finishes.
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    private static PhysicalConductorFreightResult PhysicalConductorFreightFailure(string reason) =>
        new(false, null, null, reason);

    // Returns null when there is no session, when the session is closing, or when the cached
    // control snapshot belongs to an earlier session.
    public PhysicalControlSnapshot? CurrentPhysicalControl
    {
        get
        {
            lock (gate)
            {
                var owner = session;
                return owner is null || owner.Closing ||
                    physicalControlObservationOwner != owner ? null : physicalControlObserved;
            }
        }
    }

    // Each control entry point passes a fixed relative path and the request to
    // AdmitPhysicalControl.
    public Task<PhysicalControlResult> ReadPhysicalControlAsync(
        PhysicalControlRequest request, CancellationToken cancellationToken = default) =>
        AdmitPhysicalControl("/api/v1/organization-files/physical-control/read", request, cancellationToken);

    public Task<PhysicalControlResult> ClaimPhysicalTrainAsync(
        PhysicalControlRequest request, CancellationToken cancellationToken = default) =>
        AdmitPhysicalControl("/api/v1/organization-files/physical-control/claim-train", request, cancellationToken);

    public Task<PhysicalControlResult> ReportPhysicalRestrictedAsync(
        PhysicalControlRequest request, CancellationToken cancellationToken = default) =>
        AdmitPhysicalControl("/api/v1/organization-files/physical-control/report-restricted", request, cancellationToken);

    public Task<PhysicalControlResult> DrivePhysicalTrainAsync(
        PhysicalControlRequest request, CancellationToken cancellationToken = default) =>
        AdmitPhysicalControl("/api/v1/organization-files/physical-control/drive", request, cancellationToken);

    public Task<PhysicalControlResult> SetPhysicalTrainFunctionAsync(
        PhysicalControlRequest request, CancellationToken cancellationToken = default) =>
        AdmitPhysicalControl("/api/v1/organization-files/physical-control/function", request, cancellationToken);

    public Task<PhysicalControlResult> StopPhysicalTrainAsync(
        PhysicalControlRequest request, CancellationToken cancellationToken = default) =>
        AdmitPhysicalControl("/api/v1/organization-files/physical-control/stop-train", request, cancellationToken);

    public Task<PhysicalControlResult> StopAllPhysicalTrainsAsync(
        PhysicalControlRequest request, CancellationToken cancellationToken = default) =>
        AdmitPhysicalControl("/api/v1/organization-files/physical-control/stop-all", request, cancellationToken);

    public Task<PhysicalControlResult> EndPhysicalControlAsync(
        PhysicalControlRequest request, CancellationToken cancellationToken = default) =>
        AdmitPhysicalControl("/api/v1/organization-files/physical-control/end", request, cancellationToken);

    public Task<PhysicalControlResult> CountPhysicalLapsAsync(
        string path,
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default)
    {
        // An invalid lap path is rejected before AdmitPhysicalControl is called.
        if (!TrainLapProtocol.IsPhysicalPath(path))
            return Task.FromResult(ControlFailure("physical_control_request_invalid"));
        return AdmitPhysicalControl(path, request, cancellationToken);
    }

    public Task DrainPhysicalControlAsync()
    {
        // Both worker tasks are read under the lock, so workers assigned after this call are not
        // included in the wait.
        lock (gate) return Task.WhenAll(physicalControlWorker, physicalControlSafetyWorker);
    }
}
