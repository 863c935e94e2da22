/*
 * Track-measurement and locomotive-speed-profile results, plus node-capability requests, are
 * admitted against the current account Session under the shared gate lock, run on background
 * workers bounded by a deadline, and handed back through a TaskCompletionSource. Measurement
 * admission allows one pending request per session and checks that the caller's view of the native
 * layout selection is still current; node-capability requests have no such limit and are chained
 * into one drain task. Each worker sends through the owner's transport and maps exceptions to
 * reason codes. It then cancels and disposes its deadline and awaits the transport task before it
 * touches shared state again. Publication re-checks that the same Session still owns the client,
 * validates the payload against the request, and routes it through the organization-files
 * publishing path so file state and the busy flag move together.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.MicroNodes;
using RenvaTor.Presentation.Hosting;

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
    // Reads session and current, and is reached like the other publishers that run inside
    // lock(gate). A success that does not match the read, save or select request becomes
    // account_payload_invalid. The outcome is then wrapped as an OrganizationFilesResult, passed
    // through PublishFilesLocked and RecordNativeFilesLocked, and rebuilt from what those return.
    private LocomotiveSpeedProfilesResult PublishLocomotiveSpeedProfilesLocked(
        Session owner,
        FileRequest pending,
        ReadLocomotiveSpeedProfilesRequest? read,
        SaveLocomotiveSpeedProfileRequest? save,
        SelectLocomotiveSpeedProfileRequest? select,
        LocomotiveSpeedProfilesResult result,
        bool busy)
    {
        // A replaced or closing session gets a disconnect, and none of the shared file state is
        // updated.
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return UserAccountHttpTransport.LocomotiveSpeedProfilesFailure("account_disconnected");
        if (result.Success && !LocomotiveSpeedProfilesValidation.Matches(result, read, save, select))
            result = UserAccountHttpTransport.LocomotiveSpeedProfilesFailure("account_payload_invalid");
        OrganizationFilesResult files = RecordNativeFilesLocked(owner, pending, PublishFilesLocked(owner, pending,
            new OrganizationFilesResult(result.Success, result.Account, result.Files, result.ErrorMessage), busy));
        // Profiles survive only if the file publication also succeeded; a files failure drops them
        // even when the transport reported success.
        LocomotiveSpeedProfilesResult published = new(
            files.Success, files.Account, files.Files, files.Success ? result.Profiles : null,
            files.ErrorMessage);
        // The trace route is chosen with save first and then select, so a call that carries both
        // is traced as a save.
        TraceAccountArea("locomotive-speed-profiles", save is not null
            ? "/api/v1/organization-files/locomotive-speed-profiles/save"
            : select is not null
                ? "/api/v1/organization-files/locomotive-speed-profiles/select"
                : "/api/v1/organization-files/locomotive-speed-profiles/read",
            published.Success, published.ErrorMessage);
        return published;
    }

    public Task<TrackMeasurementsResult> ReadTrackMeasurementsAsync(ReadTrackMeasurementsRequest request, CancellationToken cancellationToken = default) =>
        AdmitMeasurements(request, null, cancellationToken);

    // The read half is derived from the save request. A null save gives a null read, which
    // admission refuses as invalid unless the session is already disconnected, because that check
    // comes first.
    public Task<TrackMeasurementsResult> SaveTrackMeasurementsAsync(SaveTrackMeasurementsRequest request, CancellationToken cancellationToken = default) =>
        AdmitMeasurements(request is null ? null : TrackMeasurementsValidation.ReadRequest(request), request, cancellationToken);

    // Returns the most recently admitted measurements worker, which covers the whole
    // RunMeasurementsAsync including cleanup.
    public Task DrainTrackMeasurementsAsync() { lock (gate) return measurementsWorker; }

    // Refusals come back as completed tasks, in this order: disconnected, invalid request, busy,
    // selection changed. Only a request that passes all four starts a worker.
    private Task<TrackMeasurementsResult> AdmitMeasurements(
        ReadTrackMeasurementsRequest? read, SaveTrackMeasurementsRequest? save, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session owner; FileRequest pending; TaskCompletionSource<TrackMeasurementsResult> completion;
        lock (gate)
        {
            // The null-forgiving read is followed by an explicit null test, so a missing session
            // is reported as account_disconnected.
            owner = session!;
            if (owner is null || owner.Closing)
                return Task.FromResult(UserAccountHttpTransport.MeasurementsFailure("account_disconnected"));
            if (read is null || !TrackMeasurementsValidation.ValidRequest(read) ||
                (save is not null && !TrackMeasurementsValidation.ValidRequest(save)))
                return Task.FromResult(MeasurementRefusal("organization_measurements_request_invalid"));
            // owner.Pending is set only here and in the calendar of node-free admissions
            // elsewhere; while it holds a task, any second request is refused with account_busy.
            if (owner.Pending is not null)
                return Task.FromResult(MeasurementRefusal("account_busy"));
            NativeSimulationContext? selected = CurrentNativeSelectionLocked();
            // The caller must have read the same mount, layout, definition revision and catalog
            // revision that are current now; any drift between its read and this call refuses the
            // request.
            if (selected is null || selected.MountId != read.MountId || selected.LayoutId != read.LayoutId ||
                selected.DefinitionRevision != read.ExpectedDefinitionRevision || currentFiles.CatalogRevision != read.ExpectedCatalogRevision)
                return Task.FromResult(MeasurementRefusal("organization_layout_selection_changed"));
            if (save is not null)
            {
                // A save is a typed definition-output change. Clear the native
                // selection until the save is confirmed.
                owner.AccountOperation++;
                nativeSelection = null;
            }
            // pending records the snapshot, the operation counter (already incremented for a save)
            // and the selection before it was cleared, so publication can later decide whether to
            // restore that selection.
            pending = new("/api/v1/organization-files", default, read.MountId, read.LayoutId,
                current.Snapshot, owner.AccountOperation, null, read.ExpectedCatalogRevision, selected);
            // Continuations run asynchronously, so TrySetResult called inside the lock never runs
            // caller code while gate is held.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            measurementsWorker = owner.Pending = Task.Run(() => RunMeasurementsAsync(owner, pending, read, save, completion));
            // A cancelled token only stops the caller's wait; the worker keeps running, clears
            // Pending and publishes its result.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    private async Task RunMeasurementsAsync(
        Session owner, FileRequest pending, ReadTrackMeasurementsRequest read,
        SaveTrackMeasurementsRequest? save, TaskCompletionSource<TrackMeasurementsResult> completion)
    {
        Task<TrackMeasurementsResult>? request = null;
        // The deadline token is linked to the session's stop token and the timeout, so the
        // transport sees either one.
        OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        bool early = false;
        TrackMeasurementsResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendMeasurementsAsync(read, save, deadline.Token));
            // WaitAsync bounds the wait even when the transport does not observe deadline.Token.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Session shutdown takes priority over the exception type. A timeout or cancellation
            // with the session still up becomes account_outcome_uncertain, and any other exception
            // becomes organization_files_unavailable.
            string reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : ex is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "organization_files_unavailable";
            result = UserAccountHttpTransport.MeasurementsFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                // Catch cannot await the cleanup protocol. Fail the admitted
                // caller now; the cleanup below retires the transport without
                // reopening the busy boundary.
                completion.TrySetResult(PublishMeasurementsLocked(owner, pending, read, save, result, true));
                early = true;
            }
        }
        bool clean = true;
        // The deadline is cancelled before the request is awaited, so a transport call still
        // running after a timeout is asked to stop.
        Task cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { /* Transport boundary exceptions are sanitized. */ }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Pending is cleared on every path, which reopens admission for this session.
            owner.Pending = null;
            if (early)
            {
                // The caller already has its result; only the busy flag is reset, and only if this
                // owner is still the live session.
                if (ReferenceEquals(session, owner) && !owner.Closing) { current = current with { IsBusy = false }; QueueNotificationLocked(); }
                return;
            }
            // A failed cancel or dispose replaces even a successful transport result.
            if (!clean) result = UserAccountHttpTransport.MeasurementsFailure("account_cleanup_failed");
            completion.TrySetResult(PublishMeasurementsLocked(owner, pending, read, save, result, false));
        }
    }

    private TrackMeasurementsResult PublishMeasurementsLocked(
        Session owner, FileRequest pending, ReadTrackMeasurementsRequest read,
        SaveTrackMeasurementsRequest? save, TrackMeasurementsResult result, bool busy)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return UserAccountHttpTransport.MeasurementsFailure("account_disconnected");
        if (result.Success && !TrackMeasurementsValidation.Matches(result, read, save))
            result = UserAccountHttpTransport.MeasurementsFailure("account_payload_invalid");
        // The selection cleared at admission is restored only when a save succeeded, the returned
        // definition revision equals the expected one, the account snapshot is unchanged and no
        // later operation bumped the counter. For example, if admission raised AccountOperation
        // from 4 to 5 and another operation later raised it to 6, the selection stays null.
        if (result.Success && save is not null && result.Measurements?.DefinitionRevision == read.ExpectedDefinitionRevision &&
            pending.Account == current.Snapshot && pending.AccountOperation == owner.AccountOperation)
            nativeSelection = pending.PriorSelection;
        OrganizationFilesResult files = RecordNativeFilesLocked(owner, pending, PublishFilesLocked(owner, pending,
            new OrganizationFilesResult(result.Success, result.Account, result.Files, result.ErrorMessage), busy));
        TrackMeasurementsResult published = new(files.Success, files.Account, files.Files,
            files.Success ? result.Measurements : null, files.ErrorMessage);
        TraceAccountArea("track-measurements", save is null
            ? "/api/v1/organization-files/track-measurements/read" : "/api/v1/organization-files/track-measurements/save", published.Success, published.ErrorMessage);
        return published;
    }

    // Reads current and the native selection, so it is meant to be called under gate. It reports
    // empty files when nothing is selected.
    private TrackMeasurementsResult MeasurementRefusal(string reason) => new(false, current.Snapshot,
        CurrentNativeSelectionLocked() is null ? OrganizationFilesSnapshot.Empty : currentFiles,
        null, reason);

    public Task<MicroNodeStatusResult> ReadMicroNodeStatusAsync(CancellationToken cancellationToken = default) =>
        RunNodeCapability(transport => transport.SendMicroNodeStatusReadAsync, MicroNodeStatusFailure,
            cancellationToken);

    internal static MicroNodeStatusResult MicroNodeStatusFailure(string reason) => new(false, null, reason);

    public Task<NodeCapabilitySnapshot> ReadNodeCapabilityAsync(CancellationToken cancellationToken = default) =>
        RunNodeCapability(transport => transport.SendNodeCapabilityReadAsync, NodeCapabilityFailure,
            cancellationToken);

    public Task<NodeCapabilityReceipt> RequestNodeCalibrationRunAsync(
        CancellationToken cancellationToken = default) =>
        RunNodeCapability(transport => transport.SendNodeCalibrationRunAsync, NodeReceiptFailure,
            cancellationToken);

    public Task<NodeCapabilityReceipt> ReportNodeRenderAsync(
        NodeRenderReport report, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        // report is null-checked before admission and captured in the closure that the transport
        // call receives.
        return RunNodeCapability(transport => token => transport.SendNodeRenderAsync(report, token),
            NodeReceiptFailure, cancellationToken);
    }

    // send is curried: the outer function is given the owner's transport under the lock, and the
    // inner function receives the deadline token on the worker. There is no busy check, so several
    // node requests can be in flight at once.
    private Task<T> RunNodeCapability<T>(
        Func<UserAccountHttpTransport, Func<CancellationToken, Task<T>>> send,
        Func<string, T> failure,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session owner;
        TaskCompletionSource<T> completion;
        lock (gate)
        {
            owner = session!;
            if (owner is null || owner.Closing)
                return Task.FromResult(failure("account_disconnected"));
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Task worker = Task.Run(() => RunNodeCapabilityAsync(owner, send(owner.Transport), failure, completion));
            // Workers are chained with WhenAll, so nodeCapabilityWorker completes only after every
            // request still in flight has finished.
            nodeCapabilityWorker = nodeCapabilityWorker.IsCompleted
                ? worker
                : Task.WhenAll(nodeCapabilityWorker, worker);
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    private async Task RunNodeCapabilityAsync<T>(
        Session owner,
        Func<CancellationToken, Task<T>> send,
        Func<string, T> failure,
        TaskCompletionSource<T> completion)
    {
        Task<T>? request = null;
        OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        T result;
        try
        {
            request = Task.Run(() => send(deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            string reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : ex is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "node_capability_unavailable";
            result = failure(reason);
        }
        bool clean = true;
        Task cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { /* Sanitized transport boundary. */ }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // A cleanup failure is applied first and a lost or closing owner second, so
            // account_disconnected wins when both hold.
            if (!clean)
                result = failure("account_cleanup_failed");
            // A same-origin account replacement cannot redirect a node request
            // admitted for another Session/owner generation.
            if (!ReferenceEquals(session, owner) || owner.Closing)
                result = failure("account_disconnected");
        }
        // Unlike the measurements worker, the caller is completed after the lock has been
        // released.
        completion.TrySetResult(result);
    }

    // The failure snapshot carries zero and empty identity values, status "not_run" and a report
    // state of "waiting".
    internal static NodeCapabilitySnapshot NodeCapabilityFailure(string reason) =>
        new(false, reason, Guid.Empty, string.Empty, string.Empty, "not_run", 0L, null, null,
            null, null, null, null, false, ImmutableArray<NodeCapabilityProbeResult>.Empty,
            ImmutableArray<NodeWorkloadPlacement>.Empty, false, null,
            new NodeCapabilityReportState("waiting", null, null));

    internal static NodeCapabilityReceipt NodeReceiptFailure(string reason) =>
        new(false, 0L, reason);

    public Task<SimulationSessionResult> SendSimulationOperationsAsync(SimulationOperationsCommand command, CancellationToken cancellationToken = default) =>
        AdmitSimulation("/api/v1/simulation-session/operations", command, cancellationToken);
    // Only the exact, case-sensitive strings Arcade and OperatingSession are accepted.
    private static bool ValidSimulationProfile(string profile) =>
        profile is "Arcade" or "OperatingSession";
}
