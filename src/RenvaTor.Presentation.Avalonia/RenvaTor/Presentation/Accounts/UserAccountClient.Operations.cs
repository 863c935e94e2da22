/*
 * Sends ops-session, role-panel, panel-decision, driver-usage and organization-file requests on
 * behalf of the signed-in account session. Catalog calls check their input locally first. Bad
 * input returns a typed failure with reason "catalog_request_invalid" without any network call.
 * Valid input goes to AdmitCatalog with a path, a query suffix, an optional body and a failure
 * factory for that result type. Driver-usage and file operations read the shared session under the
 * gate lock, refuse when it is missing or closing, and do the work on a background task that
 * settles a TaskCompletionSource. File requests also wait out an in-flight observation, allow one
 * pending request per session, and mark the snapshot busy before they start.
 */
using System.Collections.Immutable;
using  RenvaTor.Presentation.Hosting;
using  RenvaTor.Runtime.Contracts;
using System.Threading;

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
    ISimulationSessionClient, ITrackMeasurementsClient,
    IBlockStopGeometryClient,
    IIndustrySpotsClient, IHardwareConnectionsClient,
    INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient,
    IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient,
    IPhysicalDispatchClient, IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient,
    IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient,
    IPhysicalInspectionClient,
    IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient,
    ISimulationTrackWorkClient, IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient,
    ISensorCalibrationClient, IOrganizationAcquisitionClient,
    ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient,
    IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{

    // A null request or an empty session id fails at once; otherwise the request becomes the body
    // and the query suffix stays empty.
    public Task<CloudOpsSessionActionResult> JoinOpsSessionAsync(
        CloudOpsSessionJoinRequest request, CancellationToken cancellationToken = default)
        => request is null || request.SessionId == Guid.Empty
            ? Task.FromResult(OpsActionFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/ops-sessions/join", "", request,
                OpsActionFailure, cancellationToken);

    // All request checks are left to CloudDesktopOpsValidation.Valid; whatever it rejects returns
    // the invalid-request failure without reaching AdmitCatalog.
    public Task<CloudOpsSessionActionResult> RunOpsSessionLifecycleAsync(
        CloudOpsSessionLifecycleRequest request, CancellationToken cancellationToken = default)
        => !CloudDesktopOpsValidation.Valid(request)
            ? Task.FromResult(OpsActionFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/ops-sessions/lifecycle", "", request,
                OpsActionFailure, cancellationToken);

    // Uses the same null and empty-id guard as joining, but builds its failure with
    // SessionEndFailure so the result type matches.
    public Task<CloudSessionEndResult> EndOpsSessionAsync(
        CloudSessionEndRequest request, CancellationToken cancellationToken = default)
        => request is null || request.SessionId == Guid.Empty
            ? Task.FromResult(SessionEndFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/ops-sessions/end", "", request,
                SessionEndFailure, cancellationToken);

    // A read with no body: the id travels in the query, formatted with "D" as the hyphenated
    // 36-character form, e.g. "?sessionId=" followed by 8-4-4-4-12 hex groups.
    public Task<CloudOpsLayoutStateResult> GetOpsSessionStateAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
        => sessionId == Guid.Empty
            ? Task.FromResult(OpsStateFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/ops-sessions/state",
                $"?sessionId={sessionId:D}", null, OpsStateFailure, cancellationToken);

    // The report is checked by CloudDispatchPlaneValidation rather than the desktop ops validator
    // used by the session calls above.
    public Task<CloudDispatchPlaneReportResult> ReportDispatchPlaneAsync(
        CloudDispatchPlaneReport report, CancellationToken cancellationToken = default)
        => !CloudDispatchPlaneValidation.Valid(report)
            ? Task.FromResult(DispatchPlaneFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/ops-sessions/dispatch-plane", "", report,
                DispatchPlaneFailure, cancellationToken);

    // Each role-panel read differs only by path; RolePanelRead checks the role key and builds the
    // query, and an empty rest adds no extra parameters.
    public Task<CloudRolePanelResult> GetRolePanelDefinitionAsync(
        string roleKey, CancellationToken cancellationToken = default) =>
        RolePanelRead("/api/v1/roles/panel-definition", roleKey, "", cancellationToken);

    public Task<CloudRolePanelResult> GetRolePanelKpisAsync(
        string roleKey, CancellationToken cancellationToken = default) =>
        RolePanelRead("/api/v1/roles/kpis", roleKey, "", cancellationToken);

    public Task<CloudRolePanelResult> GetRolePanelBriefingAsync(
        string roleKey, CancellationToken cancellationToken = default) =>
        RolePanelRead("/api/v1/roles/briefing", roleKey, "", cancellationToken);

    public Task<CloudRolePanelResult> GetRolePanelInitiativesAsync(
        string roleKey, CancellationToken cancellationToken = default) =>
        RolePanelRead("/api/v1/roles/initiatives", roleKey, "", cancellationToken);

    public Task<CloudRolePanelResult> GetRolePanelCalendarAsync(
        string roleKey, CancellationToken cancellationToken = default) =>
        RolePanelRead("/api/v1/roles/calendar", roleKey, "", cancellationToken);

    // The tag and item id are checked here, before RolePanelRead checks the role key. The tag is
    // escaped with Uri.EscapeDataString so characters such as '&' or '=' stay inside its
    // parameter. The suffix starts with '&' because RolePanelRead has already opened the query
    // with "?role=".
    public Task<CloudRolePanelResult> GetRolePanelDecisionAsync(
        string roleKey, string tag, Guid itemId,
        CancellationToken cancellationToken = default) =>
        !CloudDesktopOpsValidation.TagValid(tag) || itemId == Guid.Empty
            ? Task.FromResult(RolePanelFailure("catalog_request_invalid"))
            : RolePanelRead("/api/v1/roles/decision", roleKey,
                $"&tag={Uri.EscapeDataString(tag)}&itemId={itemId:D}",
                cancellationToken);

    // The flag is written as lowercase "true"/"false" explicitly; bool.ToString would give
    // "True"/"False".
    public Task<CloudRolePanelResult> GetRolePanelBoardPacketAsync(
        string roleKey, bool includeClosed,
        CancellationToken cancellationToken = default) =>
        RolePanelRead("/api/v1/roles/board-packet", roleKey,
            "&includeClosed=" + (includeClosed ? "true" : "false"),
            cancellationToken);

    // Writes a decision as a body-only POST-style call; invalid requests return
    // PanelDecisionFailure without contacting the server.
    public Task<CloudPanelDecisionResult> RecordPanelDecisionAsync(
        CloudPanelDecisionRequest request,
        CancellationToken cancellationToken = default) =>
        !CloudDesktopOpsValidation.Valid(request)
            ? Task.FromResult(PanelDecisionFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/roles/decide", "", request,
                PanelDecisionFailure, cancellationToken);

    // The role key is concatenated into the query without escaping, and only after IsRoleKey
    // accepts it. For example, role "x" with rest "&includeClosed=false" yields
    // "?role=x&includeClosed=false" and a null body.
    private Task<CloudRolePanelResult> RolePanelRead(
        string path, string roleKey, string rest,
        CancellationToken cancellationToken)
        => !CloudDesktopOpsProtocol.IsRoleKey(roleKey)
            ? Task.FromResult(RolePanelFailure("catalog_request_invalid"))
            : AdmitCatalog(path, "?role=" + roleKey + rest, null,
                RolePanelFailure, cancellationToken);

    // Each failure factory builds its result with success false, the transport's
    // catalog-unavailable value for the reason, null payload fields, and the reason repeated in
    // its own field.
    private static CloudMelrarenSessionResult MelrarenSessionFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason, null);
    private static CloudMelrarenTurnResult MelrarenTurnFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason, null);
    private static CloudMelrarenRulebookResult MelrarenRulebookFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason, null);

    private static CloudOpsSessionsResult OpsSessionsFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudOpsSessionReceiptResult OpsReceiptFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null,
            reason, null);
    private static CloudOpsSessionActionResult OpsActionFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null,
            reason, null);
    // The session-end result carries one more trailing field than the action result, so its
    // failure passes two nulls after the reason.
    private static CloudSessionEndResult SessionEndFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null,
            reason, null, null);
    private static CloudDispatchPlaneReportResult DispatchPlaneFailure(
        string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null,
            reason);
    private static CloudOpsLayoutStateResult OpsStateFailure(
        string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null,
            reason);

    private static CloudRolePanelResult RolePanelFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null,
            reason);
    private static CloudPanelDecisionResult PanelDecisionFailure(
        string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null,
            reason, null);

    // The send factory receives the session that is current under the lock, so the transport call
    // is made on that session's transport.
    public Task<DriverUsageStatus> ReadDriverUsageStatusAsync(
        CancellationToken cancellationToken = default) => RunDriverUsageAsync(
        owner => token => owner.Transport.SendDriverUsageStatusAsync(token),
        DriverUsageStatusFailure,
        cancellationToken);

    public Task<DriverUsageExportResult> ExportDriverUsageAsync(
        DriverUsageExportRequest request,
        CancellationToken cancellationToken = default)
    {
        // Unlike the catalog calls, a null export request throws immediately instead of returning
        // a failure result.
        ArgumentNullException.ThrowIfNull(request);
        return RunDriverUsageAsync(owner => token =>
            owner.Transport.SendDriverUsageExportAsync(request, token),
            DriverUsageExportFailure, cancellationToken);
    }

    // Admits a driver-usage call under the gate lock and starts it in the background. It then
    // returns a task that completes with either the transport's result or a failure built from a
    // reason string.
    private Task<T> RunDriverUsageAsync<T>(
        Func<Session, Func<CancellationToken, Task<T>>> send,
        Func<string, T> failure,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked and the connection hook runs before the lock is taken, so a
        // cancelled caller never touches shared state.
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session? owner;
        TaskCompletionSource<T> completion;
        lock (gate)
        {
            owner = session;
            // With no session, or one that is closing, the call settles at once as
            // "account_disconnected" and nothing is started.
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(failure("account_disconnected"));
            }
            // Continuations run asynchronously, so the worker that calls TrySetResult does not run
            // the caller's continuation inline.
            completion = new TaskCompletionSource<T>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // send(owner) is evaluated here under the lock and returns a token-taking function;
            // the core then runs on the thread pool against that same owner.
            Task execution = Task.Run(() => RunDriverUsageCoreAsync(
                owner, send(owner), failure, completion));
            // driverUsageWorker stays as a single task for all outstanding executions. A finished
            // previous task is replaced, while an unfinished one is combined with the new
            // execution through WhenAll.
            driverUsageWorker = driverUsageWorker.IsCompleted
                ? execution
                : Task.WhenAll(driverUsageWorker, execution);
            // The caller's token cancels only this wait; the background execution keeps running
            // and still settles completion.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Runs one driver-usage request under a deadline built from the session's stop token and the
    // timeout. It maps any failure to a reason, cancels and drains the request, and then rechecks
    // the session before publishing the result.
    private async Task RunDriverUsageCoreAsync<T>(
        Session owner, Func<CancellationToken, Task<T>> send,
        Func<string, T> failure, TaskCompletionSource<T> completion)
    {
        Task<T>? request = null;
        OwnedWorkspaceCancellation deadline =
            new(owner.Stop.Token, timeout);
        T result;
        try
        {
            // Task.Run keeps a send that blocks synchronously from holding up this method before
            // the timed wait starts.
            request = Task.Run(() => send(deadline.Token));
            // The wait ends at the timeout or on session stop even if the send ignores the
            // deadline token.
            result = await request.WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // The reason is chosen in order. A stopped session gives "account_disconnected" even
            // if the error was a timeout. A timeout or cancellation otherwise gives
            // "account_outcome_uncertain". Any other exception gives "driver_usage_unavailable".
            result = failure(owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : error is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "driver_usage_unavailable");
        }
        bool clean = true;
        // Cancellation is requested on every path, including success, so the deadline's linked
        // work is torn down before disposal.
        Task cancellation = deadline.RequestAsync();
        // The request is drained so it does not outlive this method; its exception is ignored
        // because the result has already been chosen.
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
        // A failure while cancelling or disposing the deadline does not throw; it only marks the
        // run as not clean.
        try
        {
            await cancellation.ConfigureAwait(false);
        }
        catch
        {
            clean = false;
        }
        try
        {
            await deadline.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            clean = false;
        }
        verifyConnection?.Invoke();
        // Both checks run under the lock, and disconnection is checked last, so it wins. For
        // example, a failed cleanup on a session that was replaced in the meantime ends as
        // "account_disconnected".
        lock (gate)
        {
            if (!clean)
            {
                result = failure("account_cleanup_failed");
            }
            if (!ReferenceEquals(session, owner) || owner.Closing)
            {
                result = failure("account_disconnected");
            }
        }
        // This is the only place completion is settled, so each admitted call gets exactly one
        // result.
        completion.TrySetResult(result);
    }

    // The status failure reports the "recording_failed" state with zero counts, no timestamps, an
    // empty driver list and the reason.
    internal static DriverUsageStatus DriverUsageStatusFailure(string reason) =>
        new(false, "recording_failed", null, null, 0, 0, 0, null, null, false,
            null, ImmutableArray<DriverUsageDriverLine>.Empty, reason);
    internal static DriverUsageExportResult DriverUsageExportFailure(string reason) =>
        new(false, null, null, 0, 0, reason);
    // Each file operation goes through AdmitFiles with only the ids it needs; listing passes all
    // nulls and no source path.
    public Task<OrganizationFilesResult> GetOrganizationFilesAsync(
        CancellationToken cancellationToken = default) =>
        AdmitFiles("/api/v1/organization-files", null, null, null,
            cancellationToken);
    public Task<OrganizationFilesResult> SelectOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default) =>
        AdmitFiles("/api/v1/organization-files/select-organization",
            organizationId, null, null, cancellationToken);
    public Task<OrganizationFilesResult> SelectLayoutAsync(Guid mountId,
        Guid layoutId, CancellationToken cancellationToken = default) =>
        AdmitFiles("/api/v1/organization-files/select-layout", null, mountId,
            layoutId, cancellationToken);
    // Import is the only call that forwards an expected catalog revision; AdmitFiles validates it
    // together with the source path.
    public Task<OrganizationFilesResult> ImportOrganizationFileAsync(Guid organizationId,
        string sourcePath, long expectedCatalogRevision,
        CancellationToken cancellationToken = default) =>
        AdmitFiles("/api/v1/organization-files/import", organizationId, null,
            null, cancellationToken, sourcePath, expectedCatalogRevision);
    // Opening a package reuses the import validator with a revision of 0.
    public Task<OrganizationFilesResult> OpenPackageAsync(
        string sourcePath, CancellationToken cancellationToken = default) =>
        AdmitFiles("/api/v1/organization-files/open-package", null, null, null,
            cancellationToken, sourcePath);
    public Task<OrganizationFilesResult> ClosePackageAsync(
        CancellationToken cancellationToken = default) =>
        AdmitFiles("/api/v1/organization-files/close-package", null, null,
            null, cancellationToken);
    // Admits one organization-file request under the gate lock. It validates the arguments, waits
    // out an in-flight observation, refuses when the account state does not allow the path, and
    // otherwise starts RunFilesAsync and marks the snapshot busy.
    private Task<OrganizationFilesResult> AdmitFiles(string path, Guid? organizationId,
        Guid? mountId, Guid? layoutId, CancellationToken cancellationToken,
        string? sourcePath = null, long? expectedCatalogRevision = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            Session? owner = session;
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(
                    UserAccountHttpTransport.FilesFailure("account_disconnected"));
            }
            // A Guid? compared with Guid.Empty is false when null, so omitted ids pass; only ids
            // that are present but empty are rejected.
            if (organizationId == Guid.Empty || mountId == Guid.Empty
                || layoutId == Guid.Empty ||
                (path == "/api/v1/organization-files/import"
                    && !UserAccountHttpTransport.IsValidImportRequest(
                        sourcePath, expectedCatalogRevision))
                || (path == "/api/v1/organization-files/open-package"
                    && !UserAccountHttpTransport.IsValidImportRequest(
                        sourcePath, 0)))
            {
                return Task.FromResult(
                    FileRefusal("organization_files_request_invalid"));
            }
            // While an observation is running, admission waits for it and then calls AdmitFiles
            // again from the start, so every check repeats against the newer state.
            Task? observation = ObservationInFlightLocked(owner);
            if (observation is not null)
            {
                return AfterObservationAsync(observation,
                    () => AdmitFiles(path, organizationId, mountId, layoutId,
                        cancellationToken, sourcePath, expectedCatalogRevision),
                    cancellationToken);
            }
            // Only one request may be pending per session; a second one is refused rather than
            // queued.
            if (owner.Pending is not null)
            {
                return Task.FromResult(FileRefusal("account_busy"));
            }
            // The first matching arm wins. Import needs a signed-in account, open-package is
            // refused while signed in, and close-package needs a package operator. Listing and
            // both selections need local operation.
            string? refusal = path switch
            {
                "/api/v1/organization-files/import"
                    when current.Snapshot.Status != UserAccountStatus.SignedIn
                        => "auth_required",
                "/api/v1/organization-files/open-package"
                    when current.Snapshot.Status ==
                        UserAccountStatus.SignedIn => "package_signed_in",
                "/api/v1/organization-files/close-package"
                    when !UserAccountOperating.IsPackageOperator(
                        current.Snapshot) => "package_not_open",
                _ when path != "/api/v1/organization-files/import"
                    && path != "/api/v1/organization-files/open-package"
                    && path != "/api/v1/organization-files/close-package"
                    && !UserAccountOperating.OperatesLocally(
                        current.Snapshot) => "auth_required",
                _ => null
            };
            if (refusal is not null)
            {
                return Task.FromResult(FileRefusal(refusal));
            }
            // Import must target the organization the snapshot is authorized for; a mismatch means
            // the account changed since the caller chose it.
            if (path == "/api/v1/organization-files/import" && (
                organizationId != current.Snapshot.AuthorizedOrganizationId))
            {
                return Task.FromResult(FileRefusal("auth_account_changed"));
            }
            // The selection is captured before it may be cleared below, so the pending request
            // keeps the boundary that applied at admission.
            var selectionBoundary = CurrentNativeSelectionLocked();
            // Every path except the plain listing bumps the account operation counter and drops
            // the native selection; listing leaves both alone.
            if (path != "/api/v1/organization-files")
            {
                owner.AccountOperation++;
                nativeSelection = null;
            }
            // The request stores the snapshot and operation number taken at admission, which the
            // run can compare against later state.
            FileRequest pending = new(path, organizationId, mountId, layoutId,
                current.Snapshot, owner.AccountOperation, sourcePath,
                expectedCatalogRevision, selectionBoundary);
            var completion = new TaskCompletionSource<OrganizationFilesResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // IsBusy is set and a notification queued under the lock before the work starts, so
            // observers see busy before any result.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // While Pending is set, later calls reach the pending check above and get
            // "account_busy".
            owner.Pending = Task.Run(() => RunFilesAsync(
                owner, pending, completion));
            // As with driver usage, the caller's token cancels only the wait, not the file
            // operation.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

}
