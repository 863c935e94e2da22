/*
 * Each account operation here follows the same shape. Admission checks run under `gate` against
 * the live `session` and `current` snapshot, and those values are captured. A `Task.Run` worker
 * then sends through `owner.Transport` under a deadline built from the session stop token and
 * `timeout`. After that, the worker cancels and disposes that deadline. Finally it retakes `gate`
 * to check that the session, account and selection have not moved before the result is published.
 * Callers only await `completion.Task.WaitAsync`, so caller cancellation abandons the wait but
 * never the worker. Directory filtering, package roster reads, crew paperwork export, phone
 * pairing mint/invalidate and physical cab assignment entry points all use this pattern, and the
 * drain methods expose the worker tasks.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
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
    // Must run while holding `gate`, since it reads `session` and `current` and may publish.
    // Checks run from coarsest to finest: a closed or replaced session gives
    // `account_disconnected`, a stale request gives `auth_account_changed`, and only then is the
    // server result itself weighed.
    private UserOrganizationsResult FilterOrganizationsLocked(
        Session owner,
        DirectoryRequest pending,
        UserOrganizationsResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return UserAccountHttpTransport.DirectoryFailure(
                "account_disconnected");
        }
        // `pending` holds the account snapshot and account operation number captured when the
        // directory request was admitted. If either has moved since then, the answer belongs to an
        // older account state.
        if (pending.Account != current.Snapshot ||
            pending.AccountOperation != owner.AccountOperation)
        {
            return new UserOrganizationsResult(
                false,
                current.Snapshot,
                [],
                "auth_account_changed");
        }
        // A successful directory answer passes only when the server's account view equals the
        // local snapshot. Otherwise the organization list is withheld.
        if (result.Success)
        {
            return result.Account == current.Snapshot
                ? result
                : new UserOrganizationsResult(
                    false,
                    current.Snapshot,
                    [],
                    "auth_account_changed");
        }
        // A failure that agrees with the local account carries no new account state, so it is
        // returned unchanged.
        if (result.Account == current.Snapshot)
        {
            return result;
        }

        // An `account_unpaired` failure is published whatever its revision, so the local state
        // learns the account lost its pairing.
        if (result.ErrorMessage == "account_unpaired")
        {
            PublishLocked(
                owner,
                new UserAccountResult(
                    false,
                    result.Account,
                    result.ErrorMessage),
                busy: false);
        }
        else if (result.Account.Revision > owner.Revision &&
            result.Account.Status != UserAccountStatus.PendingRemoval &&
            (result.Account.UserId is null ||
                result.Account.UserId == pending.Account.UserId))
        {
            // Other failures publish their account only when it is newer and safe to adopt. Its
            // revision must exceed `owner.Revision`, it must not be pending removal, and its user
            // must be absent or the same one the request was made for. Example: owner revision 4
            // with a result at revision 5 for the same user is published, while revision 4 or a
            // different user id is not.
            PublishLocked(
                owner,
                new UserAccountResult(
                    false,
                    result.Account,
                    result.ErrorMessage),
                busy: false);
        }
        // `current.Snapshot` is read after any publish above. Organizations are emptied so a
        // mismatched account never delivers a list to the caller.
        return result with
        {
            Account = current.Snapshot,
            Organizations = []
        };
    }

    public Task<PackageRosterResult> ReadPackageRosterAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session owner;
        TaskCompletionSource<PackageRosterResult> completion;
        lock (gate)
        {
            // `session!` only silences the nullable warning, so the null test on the next line
            // still applies at runtime.
            owner = session!;
            if (owner is null || owner.Closing ||
                !UserAccountOperating.OperatesLocally(current.Snapshot))
            {
                // A live session whose account cannot operate locally is reported as
                // `auth_required`. A missing or closing session is reported as
                // `account_disconnected`. Either way, no worker starts.
                var closed = UserAccountHttpTransport.PackageRosterFailure(
                    ReferenceEquals(session, owner) && owner is not null &&
                    !owner.Closing
                        ? "auth_required"
                        : "account_disconnected");
                TracePackageRoster(closed);
                return Task.FromResult(closed);
            }

            // `RunContinuationsAsynchronously` keeps the caller's continuations from running
            // inline on the worker thread that completes this source.
            completion = new TaskCompletionSource<PackageRosterResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Launch only after admission and state capture under the
            // serialized gate.  Cancellation of this wait must abandon
            // observation; the bounded worker owns publication and cleanup.
            _ = Task.Run(() => RunPackageRosterAsync(owner, completion));
        }
        // Caller cancellation faults only this wrapper task. The worker, whose task is discarded
        // above, still runs to completion and traces its outcome.
        return completion.Task.WaitAsync(cancellationToken);
    }

    // Runs on a pool thread. It produces one roster result, always tears the deadline down, then
    // rechecks the session under `gate` before completing `completion`.
    private async Task RunPackageRosterAsync(
        Session owner,
        TaskCompletionSource<PackageRosterResult> completion)
    {
        Task<PackageRosterResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(
            owner.Stop.Token,
            timeout);
        PackageRosterResult result;
        try
        {
            // Wrapping the send in `Task.Run` turns a synchronous throw from the transport into a
            // faulted task, which the catch below maps to a result.
            request = Task.Run(
                () => owner.Transport.SendPackageRosterAsync(deadline.Token));
            // The wait is bounded by both `timeout` and the session stop token. On timeout the
            // send may still be running, which is why the request is awaited again below.
            result = await request
                .WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A stopped session takes precedence and gives `account_disconnected`. A timeout or
            // cancellation gives `account_outcome_uncertain`, because the request may have reached
            // the server. Any other failure gives `package_roster_unavailable`.
            result = UserAccountHttpTransport.PackageRosterFailure(
                owner.Stop.Token.IsCancellationRequested
                    ? "account_disconnected"
                    : exception is TimeoutException or
                        OperationCanceledException
                            ? "account_outcome_uncertain"
                            : "package_roster_unavailable");
        }

        var clean = true;
        // Cancellation is requested before awaiting the request, so a send that outlived the wait
        // is told to stop. The send is then allowed to finish before the token source is disposed.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try
            {
                await request.ConfigureAwait(false);
            }
            catch
            {
                // Synchronous invocation refusal is represented by result.
            }
        }
        // Failure to cancel or dispose the deadline marks the run unclean. This later replaces
        // even a successful roster.
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }

        verifyConnection?.Invoke();
        // A replaced or closing session overrides everything else. Otherwise an unclean teardown
        // yields `account_cleanup_failed`, and a clean run keeps its result.
        lock (gate)
        {
            if (!ReferenceEquals(session, owner) || owner.Closing)
            {
                result = UserAccountHttpTransport.PackageRosterFailure(
                    "account_disconnected");
            }
            else if (!clean)
            {
                result = UserAccountHttpTransport.PackageRosterFailure(
                    "account_cleanup_failed");
            }
        }
        // The result is set outside `gate`. `TrySetResult` tolerates the task having already
        // completed.
        completion.TrySetResult(result);
        TracePackageRoster(result);
    }

    // Emits one trace line per roster outcome, using `-` when no error message is present. The
    // definition revision appears only when a layout id is present. The truncation suffix appears
    // only when `Truncated` is set, so Kept 50 of Available 80 appends " truncated 50/80".
    private static void TracePackageRoster(
        PackageRosterResult result) =>
        RuntimeDiagnostics.Trace(string.Concat(
            "package-roster /api/v1/operate/package/roster/list ",
            result.Success ? "ok" : "refused " + (result.ErrorMessage ?? "-"),
            " layout ", Id(result.Roster?.LayoutId),
            " definition ",
            result.Roster?.LayoutId is null
                ? "-"
                : result.Roster.DefinitionRevision.ToString(),
            " rows ", Count(result.Roster?.RollingStock),
            " consists ", Count(result.Roster?.Consists),
            result.Roster?.Truncated is { } it
                ? " truncated " + it.Kept + "/" + it.Available
                : string.Empty));

    internal Func<Task>? PaperworkPublishedSeam { get; set; }

    // Admits at most one export at a time through `paperworkPending`. Checks run in order, and the
    // first failure decides the reason: session, busy, request validity, local operation with a
    // user id, matching organization/mount/layout selection, and for physical mode a matching
    // startup scope.
    public Task<CrewPaperworkExportResult> ExportCrewPaperworkAsync(
        CrewPaperworkExportRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session owner;
        NativeSimulationContext? selection;
        UserAccountSnapshot account;
        long operation;
        CancellationToken caller;
        TaskCompletionSource<CrewPaperworkExportResult> completion;
        lock (gate)
        {
            owner = session!;
            if (owner is null || owner.Closing)
            {
                return Refused("account_disconnected");
            }
            if (paperworkPending)
            {
                return Refused("paperwork_busy");
            }
            if (!CrewPaperworkValidation.ValidRequest(request))
            {
                return Refused("paperwork_request_invalid");
            }
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                current.Snapshot.UserId is null)
            {
                return Refused("auth_required");
            }
            // The request must name exactly the organization, mount and layout currently selected.
            // Any difference means the user changed selection after building the request.
            selection = CurrentNativeSelectionLocked();
            if (selection is null ||
                selection.OrganizationId != request.OrganizationId ||
                selection.MountId != request.MountId ||
                selection.LayoutId != request.LayoutId)
            {
                return Refused("organization_layout_selection_changed");
            }
            if (request.Mode == "physical" && !PhysicalPaperworkScopeLocked(
                    owner,
                    selection,
                    request.Startup))
            {
                return Refused("physical_startup_changed");
            }
            // The account snapshot and operation number are captured here so the publish step can
            // detect any change made while the export ran.
            account = current.Snapshot;
            operation = owner.AccountOperation;
            completion = new TaskCompletionSource<CrewPaperworkExportResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            caller = cancellationToken;
            // Setting `paperworkPending` inside the same lock as the checks makes a second
            // concurrent export get `paperwork_busy`.
            paperworkPending = true;
            var previous = paperworkWorker;
            var worker = Task.Run(() => RunCrewPaperworkAsync(
                owner,
                request,
                selection,
                account,
                operation,
                completion,
                caller));
            // A previous worker that is still finishing is joined with the new one.
            // `DrainCrewPaperworkAsync` therefore waits for every outstanding export, not just the
            // latest. For example, an old worker still disposing its deadline while a new export
            // starts is covered by the same drain task.
            paperworkWorker = previous is { IsCompleted: false }
                ? Task.WhenAll(previous, worker)
                : worker;
            return completion.Task.WaitAsync(cancellationToken);
        }

        // Builds a failed result, traces it, and returns it already completed, so a refused export
        // never starts a worker.
        Task<CrewPaperworkExportResult> Refused(string reason)
        {
            var result = UserAccountHttpTransport.PaperworkFailure(reason);
            TraceAccountArea(
                "crew-paperwork",
                "/api/v1/crew-paperwork/export",
                success: false,
                reason);
            return Task.FromResult(result);
        }
    }

    // Returns the worker task as recorded under `gate` at call time. Exports started after this
    // call are not included.
    public Task DrainCrewPaperworkAsync()
    {
        lock (gate)
        {
            return paperworkWorker ?? Task.CompletedTask;
        }
    }

    // Holds only when the startup request names the selected mount, layout and definition
    // revision, the current catalog revision, and a non-empty session id. After that, one cached
    // observation owned by this same session must confirm it. The operations control view is tried
    // first, then the control observation, then the startup observation.
    private bool PhysicalPaperworkScopeLocked(
        Session owner,
        NativeSimulationContext selection,
        PhysicalStartupRequest? startup)
    {
        if (startup is null ||
            startup.MountId != selection.MountId ||
            startup.LayoutId != selection.LayoutId ||
            startup.ExpectedDefinitionRevision !=
                selection.DefinitionRevision ||
            startup.ExpectedCatalogRevision != currentFiles!.CatalogRevision ||
            startup.ExpectedSessionId is not { } sessionId ||
            sessionId == Guid.Empty)
        {
            return false;
        }

        // Observations recorded for an earlier session are ignored. The owner reference check
        // keeps stale caches from authorizing a new session.
        var operations = ReferenceEquals(
            physicalOperationsObservationOwner,
            owner)
            ? physicalOperationsObserved
            : null;
        var physicalStart = ReferenceEquals(
            physicalStartupObservationOwner,
            owner)
            ? physicalStartupObserved
            : null;
        var control = ReferenceEquals(physicalControlObservationOwner, owner)
            ? physicalControlObserved
            : null;
        if (operations is not null && ControlScope(
            operations.Control,
            startup))
        {
            return true;
        }
        if (control is not null && ControlScope(control, startup))
        {
            return true;
        }
        // The startup observation must carry the exact session id, and it is rebuilt into a scope
        // value with its final field null before being compared to the request.
        return physicalStart is not null &&
            physicalStart.SessionId == sessionId &&
            SamePhysicalStartupScope(
                new(
                    physicalStart.MountId,
                    physicalStart.LayoutId,
                    physicalStart.CatalogRevision,
                    physicalStart.DefinitionRevision,
                    physicalStart.RuntimeId,
                    null),
                startup);
    }

    // Must hold `gate`. A payload that does not match the request becomes
    // `account_payload_invalid`. A success is downgraded to `auth_account_changed` if the account
    // snapshot, selection or account operation moved during the export. Existing failures keep
    // their own reason.
    private CrewPaperworkExportResult PublishCrewPaperworkLocked(
        Session owner,
        CrewPaperworkExportRequest intent,
        NativeSimulationContext selection,
        UserAccountSnapshot account,
        long operation,
        CrewPaperworkExportResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return UserAccountHttpTransport.PaperworkFailure(
                "account_disconnected");
        }
        if (!CrewPaperworkValidation.Matches(result, intent))
        {
            result = UserAccountHttpTransport.PaperworkFailure(
                "account_payload_invalid");
        }
        if (result.Success)
        {
            if (current.Snapshot != account ||
                CurrentNativeSelectionLocked() != selection ||
                owner.AccountOperation != operation)
            {
                result = new CrewPaperworkExportResult(
                    false,
                    null,
                    "auth_account_changed");
            }
        }
        // Every publish outcome is traced, including downgrades made here.
        TraceAccountArea(
            "crew-paperwork",
            "/api/v1/crew-paperwork/export",
            result.Success,
            result.ErrorMessage);
        return result;
    }

    // Binds the mint call and its failure shape, then hands both to the shared pairing admission.
    public Task<PhonePairingMintOutcome> MintPhonePairingAsync(
        NativePhonePairingMintRequest request,
        CancellationToken cancellationToken = default)
    {
        return AdmitPhonePairing<PhonePairingMintOutcome>(
            (transport, token) => transport.SendPhonePairingMintAsync(
                request,
                token),
            reason => new PhonePairingMintOutcome(
                false,
                null,
                reason),
            cancellationToken);
    }

    // Binds the invalidate call for `code` and its failure shape to the same admission path as
    // minting.
    public Task<PhonePairingInvalidateOutcome> InvalidatePhonePairingAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        return AdmitPhonePairing<PhonePairingInvalidateOutcome>(
            (transport, token) => transport.SendPhonePairingInvalidateAsync(
                code,
                token),
            reason => new PhonePairingInvalidateOutcome(false, reason),
            cancellationToken);
    }

    // Only one pairing can run, because admission refuses while `owner.Pending` is set. The single
    // recorded worker is therefore enough to drain.
    public Task DrainPhonePairingAsync()
    {
        lock (gate)
        {
            return phonePairingWorker ?? Task.CompletedTask;
        }
    }

    // Shares `owner.Pending` with other account operations, so pairing is refused with
    // `account_busy` while any of them runs. It also requires a non-empty local user id and a
    // selection whose organization equals the account's authorized organization.
    private Task<T> AdmitPhonePairing<T>(
        Func<UserAccountHttpTransport, CancellationToken, Task<T>> send,
        Func<string, T> failure,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session owner;
        NativeSimulationContext? selection;
        Guid? actor;
        long operation;
        TaskCompletionSource<T> completion;
        lock (gate)
        {
            owner = session!;
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(failure("account_disconnected"));
            }
            if (owner.Pending is not null)
            {
                return Task.FromResult(failure("account_busy"));
            }
            actor = current.Snapshot.UserId;
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                actor is null || actor == Guid.Empty)
            {
                return Task.FromResult(failure("auth_required"));
            }
            selection = CurrentNativeSelectionLocked();
            if (selection is null ||
                selection.OrganizationId !=
                    current.Snapshot.AuthorizedOrganizationId)
            {
                return Task.FromResult(failure(
                    "organization_layout_selection_changed"));
            }
            completion = new TaskCompletionSource<T>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The busy flag is raised and a notification queued before the worker starts, so
            // observers see the account as busy immediately.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            operation = owner.AccountOperation;
            // The same task is stored as the session's pending operation and as the drain target.
            phonePairingWorker = owner.Pending = Task.Run(
                () => RunPhonePairingAsync(
                    owner,
                    send,
                    failure,
                    selection,
                    actor,
                    operation,
                    completion));
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Unlike the roster worker, a transport failure is published at once under `gate`. The caller
    // therefore gets its failure without waiting for deadline teardown, and `early` stops a second
    // publish.
    private async Task RunPhonePairingAsync<T>(
        Session owner,
        Func<UserAccountHttpTransport, CancellationToken, Task<T>> send,
        Func<string, T> failure,
        NativeSimulationContext selection,
        Guid? actor,
        long operation,
        TaskCompletionSource<T> completion)
    {
        Task<T>? request = null;
        var deadline = new OwnedWorkspaceCancellation(
            owner.Stop.Token,
            timeout);
        var early = false;
        T result;
        try
        {
            request = Task.Run(
                () => send(owner.Transport, deadline.Token));
            result = await request
                .WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Uses the same mapping as the roster worker: a stopped session, then timeout or
            // cancellation as uncertain, then anything else as `pairing_unavailable`.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "pairing_unavailable";
            result = failure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                // `owner.Pending` is still set here, so the publish keeps `IsBusy` true until
                // teardown below finishes.
                completion.TrySetResult(PublishPhonePairingLocked(
                    owner,
                    selection,
                    actor,
                    operation,
                    failure,
                    result));
                early = true;
            }
        }

        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try
            {
                // Awaited so the transport has stopped using the deadline token before it is
                // disposed. Its exceptions are already reflected in `result`.
                await request.ConfigureAwait(false);
            }
            catch
            {
                // Transport cancellation can yield any peer exception.
            }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }

        verifyConnection?.Invoke();
        lock (gate)
        {
            // `Pending` is cleared before the final publish, so `IsBusy` is recomputed as false.
            // An early caller has already been answered, so a cleanup failure reaches only callers
            // that were not.
            owner.Pending = null;
            if (!clean)
            {
                result = failure("account_cleanup_failed");
            }
            if (!early)
            {
                completion.TrySetResult(PublishPhonePairingLocked(
                    owner,
                    selection,
                    actor,
                    operation,
                    failure,
                    result));
            }
            // Busy state is reset only for the session that is still current. A replaced session
            // leaves `current` alone.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    // Must hold `gate`. A closed or replaced session returns `account_disconnected` without
    // touching `current`. Otherwise the result becomes `auth_account_changed` if local operation,
    // user id, selection or account operation changed. Busy is then recomputed from
    // `owner.Pending`.
    private T PublishPhonePairingLocked<T>(
        Session owner,
        NativeSimulationContext selection,
        Guid? actor,
        long operation,
        Func<string, T> failure,
        T result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return failure("account_disconnected");
        }
        if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
            current.Snapshot.UserId != actor ||
            CurrentNativeSelectionLocked() != selection ||
            owner.AccountOperation != operation)
        {
            result = failure("auth_account_changed");
        }
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    public PhysicalCabAssignmentSnapshot? CurrentPhysicalCabAssignments
    {
        get
        {
            lock (gate)
            {
                // The cached cab snapshot is returned only when it belongs to the open session and
                // was cached under its current account operation. It must also still validate and
                // match the cab identity. A bumped account operation hides the cache without
                // clearing it.
                return session is { Closing: false } owner &&
                    ReferenceEquals(physicalCabObservationOwner, owner) &&
                    owner.AccountOperation == physicalCabCacheOperation &&
                    physicalCabObserved is { } snapshot &&
                    PhysicalCabAssignmentValidation.ValidSnapshot(snapshot) &&
                    CabIdentityMatchesLocked(snapshot)
                        ? snapshot
                        : null;
            }
        }
    }

    // Read, associate, release and takeover differ only by the endpoint path they pass to the
    // shared admission.
    public Task<PhysicalCabAssignmentResult> ReadPhysicalCabAssignmentsAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default) => AdmitPhysicalCabs(
            "/api/v1/organization-files/physical-cabs/read",
            request,
            cancellationToken);

    public Task<PhysicalCabAssignmentResult> AssociatePhysicalCabAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default) => AdmitPhysicalCabs(
            "/api/v1/organization-files/physical-cabs/associate",
            request,
            cancellationToken);

    public Task<PhysicalCabAssignmentResult> ReleasePhysicalCabAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default) => AdmitPhysicalCabs(
            "/api/v1/organization-files/physical-cabs/release",
            request,
            cancellationToken);

    public Task<PhysicalCabAssignmentResult> TakeoverPhysicalCabDecoderAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default) => AdmitPhysicalCabs(
            "/api/v1/organization-files/physical-cabs/takeover",
            request,
            cancellationToken);

    // Observation uses the read endpoint with `observe: true`.
    public Task<PhysicalCabAssignmentResult> ObservePhysicalCabAssignmentsAsync(
        PhysicalCabAssignmentRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalCabs(
            "/api/v1/organization-files/physical-cabs/read",
            request,
            cancellationToken,
            observe: true);

    // Waits for both cab worker fields as they stand when called, with a missing worker counted as
    // completed.
    public Task DrainPhysicalCabAssignmentsAsync()
    {
        lock (gate)
        {
            return Task.WhenAll(
                physicalCabWorker ?? Task.CompletedTask,
                physicalCabObserveWorker ?? Task.CompletedTask);
        }
    }
}
