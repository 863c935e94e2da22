/*
 * Runs organization-acquisition calls (observe, open organization, refresh layouts, acquire
 * layout) and admits crew and roster catalogue reads and writes for the account client. Each
 * acquisition is admitted under the gate lock against the current session and account snapshot,
 * then runs on a pool worker that sends the HTTP call under a per-request deadline. The worker
 * publishes the outcome back into the shared observation and account state. All acquisition
 * workers are chained into one drainable task. Observations are shared between concurrent callers
 * and never mark the account busy. Requests allow one in flight per session and hold IsBusy until
 * cleanup finishes.
 */
namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Presentation.FirstRun;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using RenvaTor.Presentation.Hosting;

internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient,
    INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient,
    INativeUserPreferencesClient, INativeBackshopCatalogClient, INativeLayoutEditorClient,
    INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient,
    ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient,
    IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient,
    IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient, IPhysicalHostedTurnoutClient,
    IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient,
    IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient,
    ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient,
    IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient,
    IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{
    // A detached transport miss outranks a new request; every accepted
    // request owns a deadline that cancels its HTTP wait and the request.
    Task? acquisitionWorker;
    // The in-flight observation that concurrent ObserveAcquisitionAsync callers share.
    // RunAcquisitionAsync clears it once its observation finishes, but only while the owning
    // session is still the current one.
    Task<OrganizationAcquisitionResult>? acquisitionObservation;
    Task? cloudCatalogWorker;

    // Optional hook, invoked before each locked section in the acquisition paths; when null those
    // call sites skip it.
    private Action? verifyConnection;
    // Guards session, current, acquisitionObservation, acquisitionWorker and each Session.Pending
    // read or written in this file.
    private readonly object gate = new();
    // Bounds both the outer wait and the deadline token of one acquisition call, so a hung
    // transport cannot hold a request past it.
    private readonly TimeSpan timeout;
    private readonly TimeSpan interval;
    // The published account observation. An admitted acquisition request sets IsBusy, and the
    // request's cleanup clears it. Its Snapshot supplies the status, user, revision and authorized
    // organization that admission and publishing check.
    private UserAccountObservation current = UserAccountObservation.Empty;
    // The live connection. Workers compare their captured owner against it by reference, so
    // outcomes from a replaced or closing session are dropped as account_disconnected.
    private Session? session;
    private bool notificationPending;
    private bool notifying;
    private Task? notificationWorker, driverUsageWorker;
    private FirstRunClickLedger? firstRunLedger;
    // A catalogue read is one owned worker; every outcome is told back as
    // presenter data, and transport errors never cross stored-HTTP code.
    private Task? hardwareConnectionsWorker;
    // The account-scoped connection list, held so a runtime observation
    // joins /runtime to /config/hardware and can fail closed — a SENSOR or
    // TRACK row with no matching configured node is DRIVER_UNKNOWN_NODE_CONFIG.
    private HardwareConnectionsSnapshot hardwareConnectionsCatalog = HardwareConnectionsSnapshot.Empty;
    // Native LAN hardware detection: one owned worker over the multicast
    // transport, cloud-free by design, and every outcome a signed decline.
    private Task? hardwareDetectionWorker;
    private const int MaximumTracedNameCharacters = 48;
    private const int MaximumTracedConnections = 16;
    private string? lastObservationLine;
    private Task? hardwareLayoutFeedbackWorker, hardwareLearnWorker;
    // /api/v1/hardware/runtime still has one worker and always exposes
    // committed bindings/timing/readings. Separately observed fields are
    // timestamped copies: control never refreshes their observation time.
    private Task? hardwareRuntimeWorker;
    private Session? hardwareRuntimeObservationOwner;
    private HardwareRuntimeRequest? hardwareRuntimeObservedScope;
    private HardwareRuntimeSnapshot? hardwareRuntimeObserved;
    private Task? industrySpotsWorker;
    private Task? installMilestonesWorker, interlockingRoutesWorker, locomotiveSpeedProfilesWorker, measurementsWorker, nodeCapabilityWorker;
    // ONE scoped browser-to-Ops realtime transport: the hosted console
    // must hear an AUTHORITATIVE OUTCOME of whatever the operator does over
    // the browser's own session, not over a fill the console session made.
    private UserAccountOpsRealtimeTransport? opsRealtime;
    private Task? paperworkWorker;
    private bool paperworkPending;
    private Task? phonePairingWorker, physicalCabWorker, physicalCabObserveWorker,
        physicalControlWorker, physicalControlSafetyWorker, physicalDispatchWorker,
        physicalDispatchRefreshWorker, physicalFormationWorker, physicalFreightWorker,
        physicalHostedTurnoutWorker, physicalHostedTurnoutPending, physicalHostedTurnoutObserveWorker,
        physicalIndustryWorker, physicalInspectionWorker, physicalConductorFreightWorker, physicalMechanicWorker, physicalOperationsWorker,
        physicalOperationsObserveWorker, physicalScheduleWorker, physicalScheduleObserveWorker,
        physicalStartupWorker, physicalStepWorker, physicalTrackWorkWorker, recoveryWorker, returnPackageWorker, sensorCalibrationWorker;
    // Pairs an in-flight cab-assignment task with the session and request it was started for, so a
    // result can be matched to both before use.
    private (Session Session, PhysicalCabAssignmentRequest Request, Task<PhysicalCabAssignmentResult> Task)? physicalCabObservation;
    private Session? physicalCabObservationOwner;
    private PhysicalCabAssignmentSnapshot? physicalCabObserved;
    private Guid? physicalCabCacheUser;
    private long physicalCabCacheOperation;
    private NativeSimulationContext? physicalCabCacheSelection;
    // A safety refresh belongs to the boundary that requested it: a new
    // connection or an explicit disconnect may not receive an older
    // dispatch retry, outcome, or late close.
    private Session? physicalControlObservationOwner;
    private PhysicalControlSnapshot? physicalControlObserved;
    // The scoped side by side with the snapshots below: a faulted
    // dispatch's advisory safety poll and its outcome belong to the
    // connection that requested them, not to a later one.
    private Session? physicalDispatchObservationOwner;
    private PhysicalDispatchSnapshot? physicalDispatchObserved;
    private PhysicalDispatchRefresh? physicalDispatchRefresh;
    private Session? physicalFormationOwner;
    private PhysicalFormationSnapshot? physicalFormationObserved;
    // A retained snapshot belongs to the session that observed and the
    // scope that loaded it. Login or stale-scope navigation hides it
    // until the latest matching observation has been committed.
    private Session? physicalFreightOwner;
    private PhysicalFreightSnapshot? physicalFreightObserved;
    // Same shape as the cab observation: a hosted-turnout task kept together with its session and
    // request.
    private (
        Session Session,
        PhysicalHostedTurnoutRequest Request,
        Task<PhysicalHostedTurnoutResult> Task
    )? physicalHostedTurnoutObservation;
    private Session? physicalHostedTurnoutObservationOwner;
    private PhysicalHostedTurnoutSnapshot? physicalHostedTurnoutObserved;
    private Guid? physicalHostedTurnoutCacheUser;
    private long physicalHostedTurnoutCacheOperation;
    private NativeSimulationContext? physicalHostedTurnoutCacheSelection;
    private Session? physicalIndustryObservationOwner;
    private PhysicalIndustrySnapshot? physicalIndustryObserved;
    private Session? physicalInspectionObservationOwner;
    private PhysicalInspectionSnapshot? physicalInspectionObserved;
    private Session? physicalMechanicObservationOwner;
    private PhysicalMechanicSnapshot? physicalMechanicObserved;
    private (
        Session Session,
        PhysicalOperationsRequest Request,
        Task<PhysicalOperationsResult> Task
    )? physicalOperationsObservation;
    private Session? physicalOperationsObservationOwner;
    private PhysicalOperationsSnapshot? physicalOperationsObserved;
    private (
        Session Session,
        PhysicalScheduleRequest Request,
        Task<PhysicalScheduleResult> Task
    )? physicalScheduleObservation;
    private Session? physicalScheduleObservationOwner;
    private PhysicalScheduleSnapshot? physicalScheduleObserved;
    private Session? physicalStartupObservationOwner;
    private PhysicalStartupRequest? physicalStartupObservedScope;
    private PhysicalStartupSnapshot? physicalStartupObserved;
    private Session? physicalTrackWorkObservationOwner;
    private PhysicalTrackWorkSnapshot? physicalTrackWorkObserved;
    private Session? sensorCalibrationCacheOwner;
    private UserAccountSnapshot? sensorCalibrationAccount;
    private Guid? sensorCalibrationOrganizationId;
    private Guid? sensorCalibrationMountId;
    private long sensorCalibrationTenure;
    private ImmutableArray<SensorCalibrationSnapshot> sensorCalibrations;
    private NativeSimulationContext nativeSelection;
    private OrganizationFilesSnapshot currentFiles = OrganizationFilesSnapshot.Empty;
    private Guid? capturedRuntimeInstanceId;
    private UserAccountSnapshot? capturedAccount;
    private long nativeSelectionRevision;
    private string? lastSimulationReadRefusal;
    private Task? stopGeometryWorker, trainMovementWorker;
    private TrainMovementRead? trainMovementRead;
    private Task? trainPlacementWorker, trainPlacementReadWorker;
    private TrainPlacementRead? trainPlacementRead;
    // Awaiting the returned task waits for every acquisition worker admitted before this call,
    // because each new worker is joined into acquisitionWorker with Task.WhenAll while an older
    // one is still running.
    public Task DrainAcquisitionAsync()
    {
        lock (gate) return acquisitionWorker ?? Task.CompletedTask;
    }
    // Checks run in order, so a disconnected or closing session reports account_disconnected even
    // when the account is also unauthenticated. Observations skip the id, busy and organization
    // checks that AdmitAcquisition applies.
    public Task<OrganizationAcquisitionResult> ObserveAcquisitionAsync(
        CancellationToken cancellationToken = default)
    {
        // Caller cancellation is honoured before any state is read; after admission it only ends
        // this caller's wait.
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session? owner;
        TaskCompletionSource<OrganizationAcquisitionResult> completion;
        lock (gate)
        {
            owner = session;
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(AcquisitionFailure("account_disconnected"));
            }
            if (current.Snapshot.Status != UserAccountStatus.Authenticated)
            {
                return Task.FromResult(AcquisitionRefusal("auth_required"));
            }
            // Coalescing: while an observation is running, every further caller waits on the same
            // task instead of starting a second HTTP call.
            var shared = acquisitionObservation;
            if (shared is not null && !shared.IsCompleted)
            {
                // WaitAsync lets one caller give up without cancelling the shared observation the
                // others still await.
                return shared.WaitAsync(cancellationToken);
            }
            // Continuations run asynchronously because the worker completes this source while
            // holding gate; inline continuations would run caller code inside the lock.
            completion = new TaskCompletionSource<OrganizationAcquisitionResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            acquisitionObservation = completion.Task;
            // Passing observation=true means the worker leaves owner.Pending and IsBusy untouched,
            // so an observation can run beside an admitted request.
            var observationWorker = Task.Run(() => RunAcquisitionAsync(
                owner,
                "/api/v1/organization-acquisition",
                null,
                null,
                completion,
                true));
            // Example: worker A is still running when B is admitted, so the field becomes
            // WhenAll(A, B). Once that task has completed, the next admission replaces it with the
            // new worker alone.
            acquisitionWorker = acquisitionWorker is null || acquisitionWorker.IsCompleted
                ? observationWorker
                : Task.WhenAll(acquisitionWorker, observationWorker);
        }
        // The wait uses the caller's token, but the worker itself stops only on the session's Stop
        // token or its deadline.
        return completion.Task.WaitAsync(cancellationToken);
    }

    // Open-organization is the one request path exempt from the authorized-organization match in
    // AdmitAcquisition, since its purpose is to target another organization.
    public Task<OrganizationAcquisitionResult> OpenOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default) =>
        AdmitAcquisition(
            "/api/v1/organization-acquisition/open-organization",
            organizationId,
            null,
            cancellationToken);

    public Task<OrganizationAcquisitionResult> RefreshCloudLayoutsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default) =>
        AdmitAcquisition(
            "/api/v1/organization-acquisition/refresh",
            organizationId,
            null,
            cancellationToken);

    // The only entry point that passes a layout id; the other two pass null, which
    // AdmitAcquisition's Guid.Empty check lets through.
    public Task<OrganizationAcquisitionResult> AcquireLayoutAsync(
        Guid organizationId,
        Guid layoutId,
        CancellationToken cancellationToken = default) =>
        AdmitAcquisition(
            "/api/v1/organization-acquisition/acquire",
            organizationId,
            layoutId,
            cancellationToken);

    // Admits one acquisition request for the current session. The refusal order is: disconnected,
    // then empty ids, then account_busy, then auth_required, then auth_account_changed. Example:
    // AcquireLayoutAsync with layoutId Guid.Empty is refused as
    // organization_files_request_invalid, while RefreshCloudLayoutsAsync's null layout id passes,
    // because null never equals Guid.Empty.
    private Task<OrganizationAcquisitionResult> AdmitAcquisition(
        string path,
        Guid organizationId,
        Guid? layoutId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(AcquisitionFailure(
                    "account_disconnected"));
            }
            if (organizationId == Guid.Empty || layoutId == Guid.Empty)
            {
                return Task.FromResult(AcquisitionRefusal(
                    "organization_files_request_invalid"));
            }
            // Pending allows at most one admitted request per session; observations never set it.
            if (owner.Pending is not null)
            {
                return Task.FromResult(AcquisitionRefusal("account_busy"));
            }
            if (current.Snapshot.Status != UserAccountStatus.Authenticated)
            {
                return Task.FromResult(AcquisitionRefusal("auth_required"));
            }
            // Example: with authorized organization X, refreshing or acquiring under organization
            // Y is refused here, but opening Y is admitted.
            if (path != "/api/v1/organization-acquisition/open-organization" &&
                organizationId !=
                    current.Snapshot.AuthorizedOrganizationId)
            {
                return Task.FromResult(AcquisitionRefusal(
                    "auth_account_changed"));
            }
            var completion = new TaskCompletionSource<
                OrganizationAcquisitionResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            // IsBusy is published before the worker starts, so listeners see the account busy for
            // the whole request.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            var requestWorker = Task.Run(
                () => RunAcquisitionAsync(
                    owner,
                    path,
                    organizationId,
                    layoutId,
                    completion,
                    false));
            // Set inside the same lock as the busy check, so a second admission racing this one
            // always sees the slot taken.
            owner.Pending = requestWorker;
            acquisitionWorker = acquisitionWorker is null || acquisitionWorker.IsCompleted
                ? requestWorker
                : Task.WhenAll(acquisitionWorker, requestWorker);
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Sends one acquisition call and publishes its outcome under gate. On a failure or timeout the
    // caller is answered at once. The transport task is still awaited, its deadline cancelled and
    // disposed, and only then are Pending and IsBusy released. A trace line records the final
    // result.
    private async Task RunAcquisitionAsync(
        Session owner,
        string path,
        Guid? organizationId,
        Guid? layoutId,
        TaskCompletionSource<OrganizationAcquisitionResult> completion,
        bool observation)
    {
        var result = AcquisitionFailure("account_disconnected");
        // Null means the request was never queued: an owner disposed in
        // that window still answers its admitted call.
        Task<OrganizationAcquisitionResult>? request = null;
        // The deadline is built from the session's Stop token and timeout; the transport receives
        // only deadline.Token.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        bool early = false;
        try
        {
            // The send task is kept in request so it can be awaited again after the outer wait has
            // ended by timeout or stop.
            request = Task.Run(() => owner.Transport.SendAcquisitionAsync(
                path, organizationId, layoutId, deadline.Token));
            // This wait can finish before the transport task does; its timeout and Stop token end
            // only the wait, not the send.
            result = await request.WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A stop of the session reports account_disconnected. Any other timeout or
            // cancellation reports account_outcome_uncertain. Every other exception reports
            // organization_acquisition_unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : ex is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "organization_acquisition_unavailable";
            result = UserAccountHttpTransport.AcquisitionFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                // Passing busy = !observation keeps IsBusy set for a request, since its transport
                // may still be draining; the early flag makes cleanup clear it later.
                completion.TrySetResult(PublishAcquisitionLocked(
                    owner, result, !observation, observation, path, organizationId));
                early = true;
            }
        }
        // Turns false if the deadline's cancellation or disposal throws. Only a caller not yet
        // answered then receives account_cleanup_failed.
        var clean = true;
        // Requested only after the wait above, so a transport still running past its wait is
        // cancelled and then drained below.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); }
            catch
            {
                // Any transport fate is already converted or cancelled.
            }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Cleared on the captured owner even if the session has since changed, so that owner
            // object never stays marked busy.
            if (!observation)
            {
                owner.Pending = null;
            }
            // A replaced or closing session's worker leaves acquisitionObservation alone, because
            // the field may already belong to the newer session.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                acquisitionObservation = observation ? null : acquisitionObservation;
            }
            // The normal path publishes with busy=false, which clears IsBusy for a request in the
            // same step that answers the caller.
            if (!early)
            {
                if (!clean)
                {
                    result = UserAccountHttpTransport.AcquisitionFailure(
                        "account_cleanup_failed");
                }
                result = PublishAcquisitionLocked(
                    owner, result, false, observation, path,
                    organizationId);
                completion.TrySetResult(result);
            }
            else if (!observation &&
                ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = false };
                QueueNotificationLocked();
            }
        }
        // Traced for every outcome, including refusals and a result from a session that was
        // replaced.
        RuntimeDiagnostics.Trace(
            $"acquisition {path} {(result.Success ? "ok" : "refused " + (result.ErrorMessage ?? "-"))}" +
            $" organization {result.Acquisition.OrganizationId?.ToString() ?? "-"}" +
            $" layouts {result.Acquisition.Layouts.Length}" +
            $" stage {result.Acquisition.Stage}" +
            $" registered {result.Acquisition.InstallRegistered}");
    }

    // Must be called with gate held. Reconciles an acquisition result's account with the published
    // snapshot and returns the result carrying current.Snapshot as its Account. A stale or closing
    // owner gets account_disconnected, and nothing is published.
    private OrganizationAcquisitionResult PublishAcquisitionLocked(
        Session owner,
        OrganizationAcquisitionResult result,
        bool busy,
        bool observation,
        string path,
        Guid? organizationId)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return AcquisitionFailure("account_disconnected");
        }
        // An authenticated account that differs from the published one is accepted only from an
        // open-organization request by the same user and email with a higher revision. Its
        // authorized organization must also match the requested one, or the call must have failed.
        // Example: published revision 4, result revision 5 authorized for the requested
        // organization, so the result is published and returned. An observation returning the same
        // difference is refused.
        if (result.Account.Status == UserAccountStatus.Authenticated &&
            result.Account != current.Snapshot)
        {
            var account = result.Account;
            if (!observation &&
                path == "/api/v1/organization-acquisition/open-organization" &&
                account.UserId == current.Snapshot.UserId &&
                account.Email == current.Snapshot.Email &&
                account.Revision > current.Snapshot.Revision &&
                (account.AuthorizedOrganizationId == organizationId ||
                    !result.Success))
            {
                PublishLocked(
                    owner,
                    new UserAccountResult(true, account, null),
                    busy);
                return result with { Account = current.Snapshot };
            }
            // A refused account change still updates IsBusy for a request, so the busy state never
            // outlives the call.
            if (!observation)
            {
                current = current with { IsBusy = busy };
                QueueNotificationLocked();
            }
            return AcquisitionRefusal("auth_account_changed");
        }
        // A non-authenticated account newer than the session's revision, with no user or the same
        // user, is published as a failed account result. The acquisition data is then emptied, so
        // no layouts leak past a lost login.
        if (result.Account.Status != UserAccountStatus.Authenticated &&
            result.Account.Revision > owner.Revision &&
            (result.Account.UserId is null ||
                result.Account.UserId == current.Snapshot.UserId))
        {
            PublishLocked(
                owner,
                new UserAccountResult(
                    false,
                    result.Account,
                    result.ErrorMessage),
                busy);
            return result with
            {
                Success = false,
                Account = current.Snapshot,
                Acquisition = OrganizationAcquisitionSnapshot.Empty,
            };
        }
        // Observations never write IsBusy; only requests own that flag.
        if (!observation)
        {
            current = current with { IsBusy = busy };
            QueueNotificationLocked();
        }
        return result with { Account = current.Snapshot };
    }

    // Reads current.Snapshot, so callers hold gate for the refusal to reflect the state that was
    // just checked.
    private OrganizationAcquisitionResult AcquisitionRefusal(
        string reason) =>
        new(false, current.Snapshot,
            OrganizationAcquisitionSnapshot.Empty, reason);

    // Carries no account data from this client's state, unlike AcquisitionRefusal.
    private static OrganizationAcquisitionResult AcquisitionFailure(
        string reason) => UserAccountHttpTransport.AcquisitionFailure(reason);
    // Rolling stock and consists use the same RosterFailure factory, with no query string and no
    // body.
    public Task<CloudRosterResult> ListRollingStockAsync(
        CancellationToken cancellationToken = default) =>
        AdmitCatalog("/api/v1/catalog/roster", "", null,
            (string operation) => RosterFailure(operation),
            cancellationToken: cancellationToken);

    public Task<CloudRosterResult> ListConsistsAsync(
        CancellationToken cancellationToken = default) =>
        AdmitCatalog("/api/v1/catalog/consists", "", null,
            (string operation) => RosterFailure(operation),
            cancellationToken: cancellationToken);

    public Task<CloudCrewCatalogResult> ListCrewMembersAsync(
        CancellationToken cancellationToken = default) =>
        AdmitCatalog<CloudCrewCatalogResult>("/api/v1/catalog/crew/members", "", null,
            CrewFailure, cancellationToken: cancellationToken);

    public Task<CloudCrewEligibilityResult> ReadCrewCallerEligibilityAsync(
        CancellationToken cancellationToken = default) =>
        AdmitCatalog<CloudCrewEligibilityResult>("/api/v1/catalog/crew/me/eligibility", "", null,
            CrewEligibilityFailure, cancellationToken: cancellationToken);

    // An empty session id is refused without any call. A valid one is written as the query in
    // hyphenated D format, for example ?opsSessionId=00000000-0000-0000-0000-000000000001.
    public Task<CloudCrewCatalogResult> ListCrewPrincipalsAsync(
        Guid opsSessionId,
        CancellationToken cancellationToken = default)
    {
        return opsSessionId == Guid.Empty
            ? Task.FromResult(CrewFailure("crew_session_required"))
            : AdmitCatalog<CloudCrewCatalogResult>(
                "/api/v1/catalog/crew/principals",
                $"?opsSessionId={opsSessionId:D}",
                null,
                CrewFailure,
                cancellationToken: cancellationToken);
    }

    // A null session id lists assignments with no query filter, while Guid.Empty is refused as
    // crew_session_required. The nullable comparison tells the two apart.
    public Task<CloudCrewCatalogResult> ListCrewAssignmentsAsync(
        Guid? opsSessionId,
        CancellationToken cancellationToken = default)
    {
        if (opsSessionId == Guid.Empty)
        {
            return Task.FromResult(CrewFailure("crew_session_required"));
        }
        return AdmitCatalog<CloudCrewCatalogResult>(
            "/api/v1/catalog/crew/assignments",
            opsSessionId is { } value ? $"?opsSessionId={value:D}" : "",
            null,
            CrewFailure,
            cancellationToken: cancellationToken);
    }

    // Crew writes are validated by CloudCatalogValidation.Valid first. Invalid requests answer
    // catalog_request_invalid at once and are never passed to AdmitCatalog.
    public Task<CloudCrewWriteResult> CreateCrewMemberAsync(
        CloudCrewCreateMemberRequest request,
        CancellationToken cancellationToken = default)
    {
        return CloudCatalogValidation.Valid(request)
            ? AdmitCatalog<CloudCrewWriteResult>(
                "/api/v1/catalog/crew/members/create",
                "",
                request,
                CrewWriteFailure,
                cancellationToken)
            : Task.FromResult(CrewWriteFailure("catalog_request_invalid"));
    }

    // Same validate-then-admit shape as member creation, sending the request as the body to the
    // assign path.
    public Task<CloudCrewWriteResult> AssignCrewAsync(
        CloudCrewAssignRequest request,
        CancellationToken cancellationToken = default)
    {
        return CloudCatalogValidation.Valid(request)
            ? AdmitCatalog<CloudCrewWriteResult>(
                "/api/v1/catalog/crew/assign",
                "",
                request,
                CrewWriteFailure,
                cancellationToken)
            : Task.FromResult(CrewWriteFailure("catalog_request_invalid"));
    }

    // Throttle binding follows the same pattern; a request that fails validation returns
    // CrewWriteFailure without reaching AdmitCatalog.
    public Task<CloudCrewWriteResult> BindCrewThrottleAsync(
        CloudCrewBindThrottleRequest request,
        CancellationToken cancellationToken = default)
    {
        return CloudCatalogValidation.Valid(request)
            ? AdmitCatalog<CloudCrewWriteResult>(
                "/api/v1/catalog/crew/bind-throttle",
                "",
                request,
                CrewWriteFailure,
                cancellationToken)
            : Task.FromResult(CrewWriteFailure("catalog_request_invalid"));
    }
}
