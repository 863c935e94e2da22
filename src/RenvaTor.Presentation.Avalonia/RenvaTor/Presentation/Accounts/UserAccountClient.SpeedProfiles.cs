/*
 * Admits account-scoped requests and runs them on background workers against the connected
 * session's transport: industry spots, install milestones, interlocking route definitions, and
 * locomotive speed profile reads, saves and selections. Entry points check the session, connection
 * state and request validity under gate, then start a worker and hand back a TaskCompletionSource
 * task. Each worker bounds the transport call with a deadline tied to the session stop token and
 * the shared timeout, maps any failure to a reason string, then cancels and disposes the deadline.
 * Only after that does it re-check under gate that the session still owns the outcome. File-backed
 * runs also hold owner.Pending and the IsBusy flag while they run, and publish their results
 * through the shared organization-files path.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Presentation.Hosting;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient :
    INativeRosterCatalogClient, INativeCrewCatalogClient, INativeOperatingSessionClient,
    INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient,
    INativeBackshopCatalogClient, INativeLayoutEditorClient,
    INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient, ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient,
    INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient,
    IHardwareLayoutFeedbackClient,
    IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient,
    IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient,
    IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient,
    IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient,
    IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient,
    IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient,
    IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient,
    IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient,
    IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient,
    INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient,
    INativePackageRosterClient, IRuleNotificationClient
{
    // Worker for an industry-spots read or save. It finishes the caller's completion exactly once:
    // early with busy still set if the transport fails, or after cleanup otherwise.
    private async Task RunIndustrySpotsAsync(Session owner, FileRequest pending,
        ReadIndustrySpotsRequest read, SaveIndustrySpotRequest? save,
        TaskCompletionSource<IndustrySpotsResult> completion)
    {
        // request stays outside the try so cleanup can still await the transport task after
        // WaitAsync has given up on it.
        Task<IndustrySpotsResult>? request = null; OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        bool early = false; IndustrySpotsResult result;
        try
        {
            // Running the transport on the thread pool lets WaitAsync stop waiting even if the
            // transport ignores deadline.Token.
            request = Task.Run(() => owner.Transport.SendIndustrySpotsAsync(read, save, deadline.Token));
            // The wait ends on the timeout or on session stop, whichever comes first. The
            // abandoned transport task is still awaited below.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Session stop is checked first, so a disconnect outranks a timeout. A timeout or
            // cancellation on a live session reports that the outcome is uncertain, because the
            // request may already have taken effect. Any other exception reports that the files
            // are unavailable.
            string reason = owner.Stop.Token.IsCancellationRequested ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException ? "account_outcome_uncertain"
                : "organization_files_unavailable";
            result = UserAccountHttpTransport.IndustrySpotsFailure(reason);
            // The delegate is copied to a local before the null check and call, so a concurrent
            // reassignment cannot null it in between. It is invoked outside gate.
            Action? window = verifyConnection; window?.Invoke();
            // The failure reaches the caller now, without waiting for cleanup. early tells the
            // final block to only clear IsBusy instead of publishing again.
            lock (gate) { completion.TrySetResult(PublishIndustrySpotsLocked(owner, pending, read, save, result, busy: true)); early = true; }
        }
        bool clean = true;
        // Cancellation of the deadline starts before the transport task is awaited, so a transport
        // that honours the token can wind down.
        Task cancellation = deadline.RequestAsync();
        // The transport's own exception is ignored here because its outcome is already captured in
        // result.
        if (request is not null) try { await request.ConfigureAwait(false); } catch { }
        // A failed cancellation or disposal marks the run unclean, which turns a normal result
        // into a cleanup failure.
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        Action? completedWindow = verifyConnection; completedWindow?.Invoke();
        lock (gate)
        {
            // Clearing Pending under gate frees the session for the next file operation.
            owner.Pending = null;
            if (!early)
            {
                // A cleanup failure overrides even a successful transport result.
                if (!clean) result = UserAccountHttpTransport.IndustrySpotsFailure("account_cleanup_failed");
                completion.TrySetResult(PublishIndustrySpotsLocked(owner, pending, read, save, result, busy: false));
            }
            else if (ReferenceEquals(session, owner) && !owner.Closing)
            { current = current with { IsBusy = false }; QueueNotificationLocked(); }
        }
    }
    // Must run with gate held. It discards results from stale sessions, validates a successful
    // payload against the request, then routes the outcome through the shared files publication
    // and native-files recording. Its catalog survives only if that publication succeeds.
    private IndustrySpotsResult PublishIndustrySpotsLocked(Session owner, FileRequest pending,
        ReadIndustrySpotsRequest read, SaveIndustrySpotRequest? save,
        IndustrySpotsResult result, bool busy)
    {
        // A result from a replaced or closing session is never published.
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return UserAccountHttpTransport.IndustrySpotsFailure("account_disconnected");
        // A success whose payload does not match the read or save it answers is turned into an
        // invalid-payload failure.
        if (result.Success && !IndustrySpotsValidation.Matches(result, read, save))
            result = UserAccountHttpTransport.IndustrySpotsFailure("account_payload_invalid");
        // The selection captured before the save is restored only if the catalog revision is the
        // one expected and nothing else has happened since. Nothing has happened if the account
        // snapshot is unchanged and AccountOperation still equals the value recorded in pending.
        if (result.Success && save is not null && result.Catalog?.DefinitionRevision == read.ExpectedDefinitionRevision &&
            pending.Account == current.Snapshot && pending.AccountOperation == owner.AccountOperation)
            nativeSelection = pending.PriorSelection;
        var files = RecordNativeFilesLocked(owner, pending,
            PublishFilesLocked(owner, pending, new(result.Success, result.Account,
                result.Files, result.ErrorMessage), busy));
        // The catalog is dropped whenever files publication reports failure.
        var published = new IndustrySpotsResult(files.Success, files.Account, files.Files,
            files.Success ? result.Catalog : null, files.ErrorMessage);
        // The traced route depends on whether a save was present.
        TraceAccountArea("industry-spots", save is null
            ? "/api/v1/organization-files/industry-spots/read"
            : "/api/v1/organization-files/industry-spots/save", published.Success,
            published.ErrorMessage);
        return published;
    }
    // Builds a refusal that carries the current account snapshot. Current files are included only
    // while a native selection exists; otherwise the empty files snapshot is used.
    private IndustrySpotsResult IndustrySpotsRefusal(string reason) =>
        new(false, current.Snapshot,
            CurrentNativeSelectionLocked() is not null ? currentFiles : OrganizationFilesSnapshot.Empty,
            null, reason);

    // Milestone reads take no Pending slot, so several can run at once and alongside file
    // operations. They do require Connected status.
    public Task<InstallMilestonesResult> ReadInstallMilestonesAsync(
        CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled throws before any shared state is read.
        cancellationToken.ThrowIfCancellationRequested();
        Action? window = verifyConnection; window?.Invoke();
        lock (gate)
        {
            Session? owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(MilestonesFailure("account_disconnected"));
            if (current.Snapshot.Status != UserAccountStatus.Connected)
                return Task.FromResult(MilestonesFailure("auth_required"));
            var completion = new TaskCompletionSource<InstallMilestonesResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var worker = Task.Run(() => RunInstallMilestonesReadAsync(owner, completion));
            // A finished worker is replaced; a running one is combined with the new worker. For
            // example, with two reads in flight the field becomes WhenAll(first, second), so it
            // covers every outstanding read.
            installMilestonesWorker = installMilestonesWorker.IsCompleted
                ? worker
                : Task.WhenAll(installMilestonesWorker, worker);
            // The caller's token only cancels this wait. The worker keeps running and still sets
            // the completion.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }
    // Unlike the file-backed runs, this worker neither touches IsBusy nor publishes anything. It
    // only adjusts the final result for cleanup and session ownership.
    private async Task RunInstallMilestonesReadAsync(Session owner,
        TaskCompletionSource<InstallMilestonesResult> completion)
    {
        Task<InstallMilestonesResult>? request = null;
        OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        InstallMilestonesResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendInstallMilestonesAsync(deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            string reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain" : "install_milestones_unavailable";
            result = MilestonesFailure(reason);
        }
        bool clean = true;
        Task cancellation = deadline.RequestAsync();
        if (request is not null) try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        Action? window = verifyConnection; window?.Invoke();
        lock (gate)
        {
            // The later assignment wins, so a stale session reports a disconnect even when cleanup
            // also failed.
            if (!clean) result = MilestonesFailure("account_cleanup_failed");
            if (!ReferenceEquals(session, owner) || owner.Closing)
                result = MilestonesFailure("account_disconnected");
        }
        // The completion is set outside gate. RunContinuationsAsynchronously keeps awaiting code
        // from running inline on this worker.
        completion.TrySetResult(result);
    }
    // A failure carries no payload and an empty entry list.
    internal static InstallMilestonesResult MilestonesFailure(string reason)
        => new(false, null, ImmutableArray<InstallMilestoneEntry>.Empty, reason);

    // The request is checked by the protocol validator before any worker starts. Overlapping reads
    // are tracked the same way as milestone reads.
    public Task<InterlockingRouteDefinitionResult> ReadInterlockingRouteDefinitionsAsync(
        InterlockingRouteDefinitionRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Action? window = verifyConnection; window?.Invoke();
        lock (gate)
        {
            Session? owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(RouteDefinitionsFailure("account_disconnected"));
            if (!InterlockingRouteDefinitionProtocol.ValidRequest(request))
                return Task.FromResult(RouteDefinitionsFailure(
                    "interlocking_route_definitions_request_invalid"));
            var completion = new TaskCompletionSource<InterlockingRouteDefinitionResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var worker = Task.Run(() => RunInterlockingRoutesReadAsync(owner, request, completion));
            interlockingRoutesWorker = interlockingRoutesWorker.IsCompleted
                ? worker : Task.WhenAll(interlockingRoutesWorker, worker);
            return completion.Task.WaitAsync(cancellationToken);
        }
    }
    // Same run shape as the milestone read, with its own reason for unexpected exceptions.
    private async Task RunInterlockingRoutesReadAsync(Session owner,
        InterlockingRouteDefinitionRequest intent,
        TaskCompletionSource<InterlockingRouteDefinitionResult> completion)
    {
        Task<InterlockingRouteDefinitionResult>? request = null;
        OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        InterlockingRouteDefinitionResult result;
        try
        {
            request = Task.Run(() => owner.Transport
                .SendInterlockingRouteDefinitionsAsync(intent, deadline.Token));
            // The timeout and session stop bound the wait independently of whether the transport
            // honours deadline.Token.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            string reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "interlocking_route_definitions_unavailable";
            result = RouteDefinitionsFailure(reason);
        }
        bool clean = true;
        Task cancellation = deadline.RequestAsync();
        if (request is not null) { try { await request.ConfigureAwait(false); } catch { } }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        Action? window = verifyConnection; window?.Invoke();
        lock (gate)
        {
            // Disconnect is checked after cleanup, so it takes precedence in the final result.
            if (!clean) result = RouteDefinitionsFailure("account_cleanup_failed");
            if (!ReferenceEquals(session, owner) || owner.Closing)
                result = RouteDefinitionsFailure("account_disconnected");
        }
        completion.TrySetResult(result);
    }
    // Failure with a null payload.
    internal static InterlockingRouteDefinitionResult RouteDefinitionsFailure(string reason) =>
        new(false, null, reason);

    // A plain read passes neither a save nor a select, so it leaves the native selection and
    // AccountOperation untouched.
    public Task<LocomotiveSpeedProfilesResult> ReadLocomotiveSpeedProfilesAsync(
        ReadLocomotiveSpeedProfilesRequest request, CancellationToken cancellationToken = default)
        => AdmitLocomotiveSpeedProfiles(request, null, null, cancellationToken);

    // The save is reduced to its read request so admission can check mount and revision. A null
    // save yields a null read, which admission refuses as an invalid request.
    public Task<LocomotiveSpeedProfilesResult> SaveLocomotiveSpeedProfileAsync(
        SaveLocomotiveSpeedProfileRequest request, CancellationToken cancellationToken = default)
        => AdmitLocomotiveSpeedProfiles(request == null ? null
            : LocomotiveSpeedProfilesValidation.ReadRequest(request), request, null, cancellationToken);

    public Task<LocomotiveSpeedProfilesResult> SelectLocomotiveSpeedProfileAsync(
        SelectLocomotiveSpeedProfileRequest request, CancellationToken cancellationToken = default)
        => AdmitLocomotiveSpeedProfiles(request == null ? null
            : LocomotiveSpeedProfilesValidation.ReadRequest(request), null, request, cancellationToken);

    // Speed-profile runs are serialized by Pending, so this returns only the latest worker rather
    // than a combined task.
    public Task DrainLocomotiveSpeedProfilesAsync()
    { lock (gate) return locomotiveSpeedProfilesWorker; }

    public (UserAccountObservation Account, OrganizationFilesSnapshot Files) CurrentSpeedProfileContext
    {
        // The record is copied with an empty with expression, and the files are read under the
        // same lock so the pair is consistent.
        get { Action? window = verifyConnection; window?.Invoke(); lock (gate) return (current with { },
            CurrentSpeedProfileFilesLocked()); }
    }

    // Runs the admission checks in a fixed order and returns each refusal as an already completed
    // task. Only a request that passes every check starts a worker.
    private Task<LocomotiveSpeedProfilesResult> AdmitLocomotiveSpeedProfiles(
        ReadLocomotiveSpeedProfilesRequest? read, SaveLocomotiveSpeedProfileRequest? save,
        SelectLocomotiveSpeedProfileRequest? select, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Action? window = verifyConnection; window?.Invoke();
        lock (gate)
        {
            Session? owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(UserAccountHttpTransport.LocomotiveSpeedProfilesFailure("account_disconnected"));
            // The read must exist and be valid, any save or select must be valid too, and a save
            // and a select together are refused.
            if (read is null || !LocomotiveSpeedProfilesValidation.ValidRequest(read) ||
                (save != null && !LocomotiveSpeedProfilesValidation.ValidRequest(save)) ||
                (select != null && !LocomotiveSpeedProfilesValidation.ValidRequest(select)) ||
                (save != null && select != null))
                return Task.FromResult(LocomotiveSpeedProfileRefusal(
                    "native_speed_profile_request_invalid", read));
            // Only one file operation runs per session at a time.
            if (owner.Pending is not null)
                return Task.FromResult(LocomotiveSpeedProfileRefusal("account_busy", read));
            if (!current.IsConnected || !UserAccountOperating.OperatesLocally(current.Snapshot))
                return Task.FromResult(LocomotiveSpeedProfileRefusal("auth_required", read));
            OrganizationFilesSnapshot files = CurrentSpeedProfileFilesLocked();
            // The request must target the organization and mount currently shown. Its expected
            // catalog revision must match the current one exactly, or the request is refused as a
            // conflict.
            if (files.OrganizationId != current.Snapshot.AuthorizedOrganizationId ||
                files.MountId != read.MountId)
                return Task.FromResult(LocomotiveSpeedProfileRefusal(
                    "organization_mount_changed", read));
            if (files.CatalogRevision != read.ExpectedCatalogRevision)
                return Task.FromResult(LocomotiveSpeedProfileRefusal(
                    "organization_catalog_revision_conflict", read));
            if (files.IsChanging)
                return Task.FromResult(LocomotiveSpeedProfileRefusal(
                    "organization_files_changing", read));
            if (files.IsStopping)
                return Task.FromResult(LocomotiveSpeedProfileRefusal(
                    "organization_files_stopping", read));
            // The selection is captured before a save or select clears it, so a successful publish
            // can restore it.
            NativeSimulationContext? priorSelection = CurrentNativeSelectionLocked();
            // Saves and selects bump the counter, for example from 4 to 5, and pending records 5.
            // A later operation that bumps it again blocks restoring the selection.
            if (save != null || select != null) { owner.AccountOperation++; nativeSelection = null; }
            FileRequest pending = new(
                "/api/v1/organization-files", null, read.MountId, null, current.Snapshot,
                owner.AccountOperation, null, read.ExpectedCatalogRevision, priorSelection);
            var completion = new TaskCompletionSource<LocomotiveSpeedProfilesResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Busy is raised and announced before the worker starts, so observers see it before
            // any result.
            current = current with { IsBusy = true }; QueueNotificationLocked();
            // The same task serves as both the session's Pending marker and the drain target.
            locomotiveSpeedProfilesWorker = owner.Pending = Task.Run(() =>
                RunLocomotiveSpeedProfilesAsync(owner, pending, read, save, select, completion));
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Same shape as the industry-spots worker: early publication with busy set on failure,
    // otherwise publication after cleanup. Pending is always cleared at the end.
    private async Task RunLocomotiveSpeedProfilesAsync(Session owner, FileRequest pending,
        ReadLocomotiveSpeedProfilesRequest read, SaveLocomotiveSpeedProfileRequest? save,
        SelectLocomotiveSpeedProfileRequest? select,
        TaskCompletionSource<LocomotiveSpeedProfilesResult> completion)
    {
        Task<LocomotiveSpeedProfilesResult>? request = null;
        OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        bool earlyResult = false; LocomotiveSpeedProfilesResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendLocomotiveSpeedProfilesAsync(
                read, save, select, deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Disconnect outranks a timeout; a timeout on a live session means the change may or
            // may not have been applied.
            string reason = owner.Stop.Token.IsCancellationRequested ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException ? "account_outcome_uncertain"
                : "organization_files_unavailable";
            result = UserAccountHttpTransport.LocomotiveSpeedProfilesFailure(reason);
            Action? window = verifyConnection; window?.Invoke();
            lock (gate)
            {
                // The failure is delivered before cleanup while IsBusy remains set. earlyResult
                // keeps the final block from publishing a second time.
                completion.TrySetResult(PublishLocomotiveSpeedProfilesLocked(owner,
                    pending, read, save, select, result, busy: true));
                earlyResult = true;
            }
        }
        bool clean = true;
        Task cancellation = deadline.RequestAsync();
        // Transport exceptions are ignored here because the outcome is already recorded.
        if (request is not null) try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        Action? window2 = verifyConnection; window2?.Invoke();
        lock (gate)
        {
            // Releasing Pending lets admission accept the next speed-profile or file request on
            // this session.
            owner.Pending = null;
            if (!earlyResult)
            {
                // A failed cancellation or disposal replaces the transport's result with a cleanup
                // failure.
                if (!clean) result = UserAccountHttpTransport.LocomotiveSpeedProfilesFailure("account_cleanup_failed");
                completion.TrySetResult(PublishLocomotiveSpeedProfilesLocked(owner,
                    pending, read, save, select, result, busy: false));
            }
            else if (ReferenceEquals(session, owner) && !owner.Closing)
            { current = current with { IsBusy = false }; QueueNotificationLocked(); }
        }
    }
}
