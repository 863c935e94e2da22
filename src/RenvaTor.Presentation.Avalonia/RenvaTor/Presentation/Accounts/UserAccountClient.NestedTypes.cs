/*
 * Holds the nested state types for the account client's session and its requests, along with the
 * train placement worker and the entry point for reading or saving hardware connections. Every
 * read or change of shared client state happens inside `lock (gate)`. A caller claims the
 * session's single pending slot, marks `current` busy, queues a notification and starts a
 * background worker. The worker completes a `TaskCompletionSource` with a result that is checked
 * again against the live session, account and selection. Once its transport call has been
 * cancelled and disposed, it clears the pending slot and recomputes the busy flag.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient,
    INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient,
    INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient,
    ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient,
    IHardwareRuntimeClient, IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient,
    IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient, IPhysicalFreightClient,
    IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient,
    ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient, ICrewPaperworkClient,
    ILocomotiveSpeedProfilesClient, ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient,
    IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient,
    INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient,
    INativePackageRosterClient, IRuleNotificationClient
{
    // One link in a chain of notification scopes: `Parent` points to the enclosing frame, and
    // `Active` is volatile so a clear made on one thread is seen by reads on another without
    // taking the lock.
    private sealed class NotificationFrame
    {
        public NotificationFrame(UserAccountClient owner, NotificationFrame parent)
        {
            Owner = owner;
            Parent = parent;
            Active = true;
        }

        internal UserAccountClient Owner { get; }
        internal NotificationFrame Parent { get; }
        internal volatile bool Active;
    }

    // Because this is an `AsyncLocal`, each async flow sees the frame it last set, and child flows
    // inherit it, so nested scopes form a chain per flow rather than one shared stack.
    private static readonly AsyncLocal<NotificationFrame> Notifications = new();
    // Allows ten seconds beyond the protocol's own clicks wait, so the local deadline does not
    // expire before the server's wait can finish.
    private static readonly TimeSpan ClicksWantedDeadline =
        InstallMilestonesProtocol.ClicksWantedWait + TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ClicksRetryCeiling = TimeSpan.FromSeconds(30);

    // Per-connection state; workers compare their captured `Session` with the client's live
    // `session` by reference to detect a disconnect or reconnect that happened while they ran.
    private sealed class Session
    {
        /// <summary>
        /// Ordinary work is stored apart from `SafetyPending` so that clearing one never drops the
        /// other.
        /// </summary>
        private Task? ordinaryPending;

        public Session(Guid instanceId, UserAccountHttpTransport transport,
            UserAccountHttpTransport clicksTransport)
        {
            InstanceId = instanceId; Transport = transport; ClicksTransport = clicksTransport;
            // Starts as a completed task so awaiting it before any clicks work exists returns
            // immediately; `Polling` and `Drained` below follow the same rule.
            FirstRunClicks = Task.CompletedTask;
            Stop = new OwnedWorkspaceCancellation();
            Polling = Task.CompletedTask; Drained = Task.CompletedTask;
        }

        internal Guid InstanceId { get; }
        internal UserAccountHttpTransport Transport { get; }
        internal UserAccountHttpTransport ClicksTransport { get; }
        internal Task FirstRunClicks { get; set; }
        internal OwnedWorkspaceCancellation Stop { get; }
        internal Task? SafetyPending { get; set; }
        /// <summary>
        /// Reads as whichever of the two tasks is set, or as a fresh `WhenAll` when both are.
        /// Setting it only replaces the ordinary task, so `Pending = null` can still leave
        /// `Pending` non-null while safety work runs.
        /// </summary>
        internal Task? Pending
        {
            get => ordinaryPending switch
            {
                null => SafetyPending,
                not null when SafetyPending is null => ordinaryPending,
                _ => Task.WhenAll(ordinaryPending, SafetyPending)
            };
            set => ordinaryPending = value;
        }
        internal bool PendingIsObservation { get; set; }
        internal Task Polling { get; set; }
        internal Task Drained { get; set; }
        internal bool Closing { get; set; }
        internal long Revision { get; set; }
        internal long AccountOperation { get; set; }
        internal DirectoryRequest? Directory { get; set; }
        internal SimulationRequest? SimulationRead { get; set; }
        internal SimulationTrackWorkSnapshot? TrackWork { get; set; }
    }

    // Captures a file request together with the account snapshot, operation counter and selection
    // taken when it was made, so the worker can tell whether any of them changed.
    private sealed record FileRequest(string Path, Guid? OrganizationId, Guid? MountId,
        Guid? LayoutId, UserAccountSnapshot Account, long AccountOperation, string? SourcePath,
        long? ExpectedCatalogRevision, NativeSimulationContext PriorSelection)
    {
        /// <summary>
        /// Replaces the generated record text so that printing the request shows only the path, not
        /// the account snapshot or ids.
        /// </summary>
        public override string ToString() => "Organization file request: " + Path;
    }

    // Runs one train placement against `owner`. On failure it completes `completion` early, and in
    // every case it waits for the transport call and its cancellation to finish before freeing the
    // pending slot.
    private async Task RunTrainPlacementAsync(Session owner, string path,
        TrainPlacementRequest intent, NativeSimulationContext? selection, Guid? actor,
        long operation, TaskCompletionSource<TrainPlacementResult> completion)
    {
        Task<TrainPlacementResult>? request = null;
        // Linked to the session's stop token as well as the timeout, so a disconnect also cancels
        // the transport call.
        OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        var early = false;
        TrainPlacementResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendTrainPlacementAsync(path, intent,
                deadline.Token));
            // `WaitAsync` only stops waiting; the request task keeps running and is awaited again
            // below so it never outlives this method.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A stopped session wins over every other cause. A timeout or cancellation means the
            // send may still have taken effect, so it is reported as uncertain rather than
            // unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "train_placement_unavailable";
            result = PlacementFailure(reason);
            verifyConnection?.Invoke();
            // The caller gets the failure at once, while cleanup continues; `early` stops a second
            // publish further down.
            lock (gate)
            {
                completion.TrySetResult(PublishTrainPlacementLocked(owner, intent,
                    selection, actor, operation, result));
                early = true;
            }
        }
        var clean = true;
        // Cancellation is requested before the request is awaited, so a call still running after
        // `WaitAsync` gave up is asked to stop rather than being waited on in full.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            // Its failure is already reflected in `result`, so any exception here is ignored.
            try { await request.ConfigureAwait(false); }
            catch { }
        }
        // A failed cancel or dispose turns the result into `account_cleanup_failed`, though only a
        // caller not already completed early will see that.
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            owner.Pending = null;
            if (!clean) result = PlacementFailure("account_cleanup_failed");
            if (!early) completion.TrySetResult(PublishTrainPlacementLocked(owner,
                intent, selection, actor, operation, result));
            // Busy state belongs only to the live session, so a stale or closing owner leaves
            // `current` alone.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    // Must run under `gate`. A stale session is checked first, then a payload that does not match
    // the intent. A successful result is downgraded to `auth_account_changed` if local operation,
    // user, selection or `AccountOperation` differ from what was captured; failures pass through
    // unchanged.
    private TrainPlacementResult PublishTrainPlacementLocked(Session owner,
        TrainPlacementRequest intent, NativeSimulationContext? selection, Guid? actor,
        long operation, TrainPlacementResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing) return PlacementFailure("account_disconnected");
        if (!TrainPlacementValidation.Matches(result, intent))
            result = PlacementFailure("account_payload_invalid");
        if (result.Success && (!UserAccountOperating.OperatesLocally(current.Snapshot)
            || current.Snapshot.UserId != actor || CurrentNativeSelectionLocked() != selection
            || owner.AccountOperation != operation))
            result = new TrainPlacementResult(false, null, "auth_account_changed");
        // Because `Pending` is still set on the early path, `IsBusy` stays true until the worker's
        // final publish clears it.
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    private static TrainPlacementResult PlacementFailure(string reason) => new(false, null, reason);

    private sealed class DirectoryRequest
    {
        public DirectoryRequest(UserAccountSnapshot account, long accountOperation)
        {
            Account = account; AccountOperation = accountOperation;
            // `RunContinuationsAsynchronously` keeps awaiting code from running inline when the
            // source is completed, which here happens while `gate` is held.
            Completion = new TaskCompletionSource<UserOrganizationsResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // A completed placeholder until a real worker task is assigned.
            Worker = Task.CompletedTask;
        }

        internal UserAccountSnapshot Account { get; }
        internal long AccountOperation { get; }
        internal TaskCompletionSource<UserOrganizationsResult> Completion { get; }
        internal Task Worker { get; set; }
    }

    private sealed class TrainPlacementRead
    {
        public TrainPlacementRead(Session owner, TrainPlacementRequest intent)
        {
            Owner = owner; Intent = intent;
            Completion = new TaskCompletionSource<TrainPlacementResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal Session Owner { get; }
        internal TrainPlacementRequest Intent { get; }
        internal TaskCompletionSource<TrainPlacementResult> Completion { get; }
    }

    private sealed class TrainMovementRead
    {
        public TrainMovementRead(Session owner, string path, TrainMovementRequest intent)
        {
            Owner = owner; Path = path; Intent = intent;
            Completion = new TaskCompletionSource<TrainMovementResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal Session Owner { get; }
        internal string Path { get; }
        internal TrainMovementRequest Intent { get; }
        internal TaskCompletionSource<TrainMovementResult> Completion { get; }
    }

    // Keeps the snapshot seen before the refresh in `Previous` alongside the intent and its
    // completion.
    private sealed class PhysicalDispatchRefresh
    {
        public PhysicalDispatchRefresh(Session owner, PhysicalDispatchRequest intent,
            PhysicalDispatchSnapshot previous)
        {
            Owner = owner; Intent = intent; Previous = previous;
            Completion = new TaskCompletionSource<PhysicalDispatchResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal Session Owner { get; }
        internal PhysicalDispatchRequest Intent { get; }
        internal PhysicalDispatchSnapshot Previous { get; }
        internal TaskCompletionSource<PhysicalDispatchResult> Completion { get; }
    }

    // `Intent` is held as `object`, so it can carry different simulation request types;
    // `PriorTrackWork` can only be set when the request is created.
    private sealed class SimulationRequest
    {
        public SimulationRequest(string path, object intent, NativeSimulationContext context,
            long accountOperation)
        {
            Path = path; Intent = intent; Context = context;
            AccountOperation = accountOperation;
            Completion = new TaskCompletionSource<SimulationSessionResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Worker = Task.CompletedTask;
        }

        internal string Path { get; }
        internal object Intent { get; }
        internal NativeSimulationContext Context { get; }
        internal long AccountOperation { get; }
        internal SimulationTrackWorkSnapshot? PriorTrackWork { get; init; }
        internal TaskCompletionSource<SimulationSessionResult> Completion { get; }
        internal Task Worker { get; set; }
    }

#pragma warning disable CA1506
    // Validates and claims the session under `gate`, then hands the work to
    // `RunHardwareConnectionsAsync` and waits for its completion; `read` is required and `save` is
    // optional.
    internal async Task<HardwareConnectionsResult> SetHardwareConnectionsAsync(
        ReadHardwareConnectionsRequest? read, SaveHardwareConnectionRequest? save,
        CancellationToken cancellationToken)
    {
        TaskCompletionSource<HardwareConnectionsResult> completion;
        HardwareConnectionsResult? refusal;
        lock (gate)
        {
            var owner = session;
            // A missing or closing session is reported as a disconnect failure, while every later
            // check returns a refusal.
            if (owner is null || owner.Closing)
                return UserAccountHttpTransport.HardwareConnectionsFailure("account_disconnected");
            if (read is null || !HardwareConnectionsValidation.ValidRequest(read) ||
                save is not null && !HardwareConnectionsValidation.ValidRequest(save))
                return HardwareConnectionsRefusal("organization_hardware_connections_request_invalid");
            // Only one pending operation per session is allowed, whether ordinary or safety.
            if (owner.Pending is not null)
                return HardwareConnectionsRefusal("account_busy");
            var context = CurrentNativeSelectionLocked();
            // The request must name the exact mount, layout, definition revision and catalog
            // revision currently selected. For example, a catalog revision one behind
            // `currentFiles` is refused as a selection change.
            if (context is null || context.MountId != read.MountId ||
                context.LayoutId != read.LayoutId ||
                context.DefinitionRevision != read.ExpectedDefinitionRevision ||
                currentFiles.CatalogRevision != read.ExpectedCatalogRevision)
                return HardwareConnectionsRefusal("organization_layout_selection_changed");
            // A save increments `AccountOperation` and clears the selection, so in-flight work
            // that captured the older counter, such as a train placement, fails its final check as
            // `auth_account_changed`.
            if (save is not null)
            {
                owner.AccountOperation++;
                nativeSelection = null;
            }
            var pending = new FileRequest("/api/v1/organization-files",
                null, read.MountId, read.LayoutId, current.Snapshot, owner.AccountOperation, null,
                read.ExpectedCatalogRevision, context);
            completion = new TaskCompletionSource<HardwareConnectionsResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var prior = hardwareConnectionsCatalog;
            // The cached catalog is reused only when mount, layout, authorized organization and
            // both revisions all match; otherwise the worker gets null.
            var priorCatalog = prior is not null && prior.MountId == read.MountId &&
                prior.LayoutId == read.LayoutId && current.Snapshot.AuthorizedOrganizationId is Guid authorized &&
                prior.OrganizationId == authorized &&
                prior.CatalogRevision == read.ExpectedCatalogRevision &&
                prior.DefinitionRevision == read.ExpectedDefinitionRevision ? prior : null;
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // The value of the assignment is the new worker task, so `hardwareConnectionsWorker`
            // and the session's ordinary pending slot hold the same task.
            hardwareConnectionsWorker = owner.Pending = Task.Run(() =>
                RunHardwareConnectionsAsync(owner, pending, read, save, priorCatalog, completion));
            refusal = null;
        }
        // Cancelling `cancellationToken` only abandons this wait; the worker runs on and still
        // clears the pending slot.
        return refusal ?? await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
#pragma warning restore CA1506
}
