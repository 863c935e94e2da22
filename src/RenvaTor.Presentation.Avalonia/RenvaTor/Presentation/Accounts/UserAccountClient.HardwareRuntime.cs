/*
 * Hands hardware-learn, hardware-runtime and industry-spot requests from the UI to the account's
 * HTTP transport, one background worker per request. Each public method goes through an Admit step
 * that checks the session, sign-in and (for runtime and spots) the layout selection under `gate`,
 * then starts a worker whose result is delivered through a TaskCompletionSource. Workers send on
 * the thread pool and wait for at most `timeout`. They then always cancel, drain and dispose their
 * deadline before giving a final answer, and re-check that the session that started them is still
 * current. Runtime commands and industry-spot requests hold `session.Pending` and raise `IsBusy`,
 * so a second one is refused with "account_busy" while the first runs.
 */
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZXing;
using ZXing.Common;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Hosting;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient, INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient, INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient, ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient, IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient, IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{
    // The path string appears twice: the first copy is only used for tracing, and the lambda's
    // copy is what the transport posts to. The transport is given CancellationToken.None, so the
    // caller's token only abandons the wait and never stops the request once it is started.
    public Task<HardwareLearnStoreResult> ReadHardwareLearnReviewAsync(
        HardwareLearnScopeRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitLearn(
            "/api/v1/operate/package/hardware-learn/active",
            transport => transport.SendHardwareLearnStoreAsync("/api/v1/operate/package/hardware-learn/active", request, CancellationToken.None),
            UserAccountHttpTransport.HardwareLearnStoreFailure,
            TraceHardwareLearnStore,
            cancellationToken);

    public Task<HardwareLearnStoreResult> BeginHardwareLearnReviewAsync(
        HardwareLearnBeginRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitLearn(
            "/api/v1/operate/package/hardware-learn/begin",
            transport => transport.SendHardwareLearnStoreAsync("/api/v1/operate/package/hardware-learn/begin", request, CancellationToken.None),
            UserAccountHttpTransport.HardwareLearnStoreFailure,
            TraceHardwareLearnStore,
            cancellationToken);

    public Task<HardwareLearnStoreResult> RecordHardwareLearnObservationsAsync(
        HardwareLearnObservationsRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitLearn(
            "/api/v1/operate/package/hardware-learn/observations",
            transport => transport.SendHardwareLearnStoreAsync("/api/v1/operate/package/hardware-learn/observations", request, CancellationToken.None),
            UserAccountHttpTransport.HardwareLearnStoreFailure,
            TraceHardwareLearnStore,
            cancellationToken);

    public Task<HardwareLearnStoreResult> ApplyHardwareLearnDecisionsAsync(
        HardwareLearnDecisionsRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitLearn(
            "/api/v1/operate/package/hardware-learn/decisions",
            transport => transport.SendHardwareLearnStoreAsync("/api/v1/operate/package/hardware-learn/decisions", request, CancellationToken.None),
            UserAccountHttpTransport.HardwareLearnStoreFailure,
            TraceHardwareLearnStore,
            cancellationToken);

    public Task<HardwareLearnStoreResult> CompleteHardwareLearnReviewAsync(
        HardwareLearnCompleteRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitLearn(
            "/api/v1/operate/package/hardware-learn/complete",
            transport => transport.SendHardwareLearnStoreAsync("/api/v1/operate/package/hardware-learn/complete", request, CancellationToken.None),
            UserAccountHttpTransport.HardwareLearnStoreFailure,
            TraceHardwareLearnStore,
            cancellationToken);

    public Task<HardwareLearnStoreResult> UnbindHardwareLearnAsync(
        HardwareLearnUnbindRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitLearn(
            "/api/v1/operate/package/hardware-learn/unbind",
            transport => transport.SendHardwareLearnStoreAsync("/api/v1/operate/package/hardware-learn/unbind", request, CancellationToken.None),
            UserAccountHttpTransport.HardwareLearnStoreFailure,
            TraceHardwareLearnStore,
            cancellationToken);

    // On a failed result this returns an empty array, so a caller cannot tell a refused or failed
    // read from a roster that is really empty.
    public async Task<ImmutableArray<HardwareLearnRosterItem>> ReadHardwareLearnRosterAsync(
        HardwareLearnScopeRequest request,
        CancellationToken cancellationToken = default)
    {
        var result = await AdmitLearn(
            "/api/v1/operate/package/hardware-learn/roster",
            transport => transport.SendHardwareLearnRosterAsync(request, CancellationToken.None),
            UserAccountHttpTransport.HardwareLearnRosterFailure,
            TraceHardwareLearnRoster,
            cancellationToken).ConfigureAwait(false);
        return result.Success ? result.Roster : ImmutableArray<HardwareLearnRosterItem>.Empty;
    }

    public Task<HardwareLearnUnplacedResult> ReadHardwareLearnUnplacedAsync(
        HardwareLearnScopeRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitLearn(
            "/api/v1/operate/package/hardware-learn/unplaced",
            transport => transport.SendHardwareLearnUnplacedAsync(request, CancellationToken.None),
            UserAccountHttpTransport.HardwareLearnUnplacedFailure,
            TraceHardwareLearnUnplaced,
            cancellationToken);

    // Returns whichever learn worker was started last. AdmitLearn overwrites the field rather than
    // chaining, so learn requests can overlap, and awaiting this does not wait for earlier ones.
    public Task DrainHardwareLearnAsync()
    {
        lock (gate) return hardwareLearnWorker;
    }

    // Learn requests do not check `session.Pending`, so they are never refused as busy and never
    // make runtime or spot requests busy.
    private Task<T> AdmitLearn<T>(
        string path,
        Func<UserAccountHttpTransport, Task<T>> send,
        Func<string, T> failure,
        Action<string, T> trace,
        CancellationToken cancellationToken)
    {
        // A token that is already cancelled throws here, before anything is sent; after this point
        // it can only cut short the returned wait.
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        T? refused = default;
        Session? owner;
        TaskCompletionSource<T>? completion;
        lock (gate)
        {
            owner = session;
            // Checks run in order and the first one that fails gives the reason: a missing or
            // closing session gives "account_disconnected" even if the account is also signed out.
            if (owner is null || owner.Closing)
                refused = failure("account_disconnected");
            else if (!UserAccountOperating.OperatesLocally(current.Snapshot))
                refused = failure("auth_required");
            else
            {
                // The completion runs its continuations asynchronously, so a caller resuming after
                // TrySetResult never runs inside `gate`.
                completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
                hardwareLearnWorker = Task.Run(() => RunHardwareLearnAsync(owner, path, send, failure, trace, completion));
                // WaitAsync lets the caller give up without cancelling the worker, which still
                // finishes, traces and answers the completion.
                return completion.Task.WaitAsync(cancellationToken);
            }
        }
        // Refusals are traced outside the lock and returned as already-completed tasks, with no
        // worker started.
        trace(path, refused!);
        return Task.FromResult(refused!);
    }

    private async Task RunHardwareLearnAsync<T>(
        Session owner,
        string path,
        Func<UserAccountHttpTransport, Task<T>> send,
        Func<string, T> failure,
        Action<string, T> trace,
        TaskCompletionSource<T> completion)
    {
        // Left null when Task.Run throws, so the wind-down below only awaits a request that was
        // really started.
        Task<T>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        T result;
        try
        {
            // `send` runs on the thread pool so a synchronous part of the transport call cannot
            // block this worker's wait for the timeout or session stop.
            request = Task.Run(() => send(owner.Transport));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The reason is chosen in order. A stopped session wins even over a timeout; a timeout
            // or cancellation means the request may have reached the server, so its outcome is
            // uncertain; any other exception means the learner could not be reached.
            result = failure(owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "hardware_learner_unavailable");
            verifyConnection?.Invoke();
            // Even if the caller is answered here, it still gets "account_disconnected" when the
            // session was replaced or started closing while the request ran.
            lock (gate)
            {
                // On failure the caller is answered at once. The request is still wound down below.
                if (!ReferenceEquals(session, owner) || owner.Closing)
                    result = failure("account_disconnected");
                completion.TrySetResult(result);
            }
        }
        // Wind-down happens on every path: the deadline is cancelled, the request is awaited with
        // its errors ignored, and a cancellation or disposal that throws marks the run as unclean.
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); }
            catch { }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        // For a run that already answered early, these reassignments change only the trace,
        // because the completion already holds a result.
        lock (gate)
        {
            if (!ReferenceEquals(session, owner) || owner.Closing)
                result = failure("account_disconnected");
            else if (!clean)
                result = failure("account_cleanup_failed");
        }
        // TrySetResult is ignored if the failure branch already answered, so the trace reads the
        // completion instead of `result` to log what the caller actually got.
        completion.TrySetResult(result);
        trace(path, completion.Task.Result);
    }

    // Gives the cached snapshot only when it was stored for the session that is current and not
    // closing. A snapshot left by an earlier session therefore reads as null rather than leaking
    // into a new one.
    public HardwareRuntimeSnapshot? CurrentHardwareRuntime
    {
        get { lock (gate) return session is not null && !session.Closing && ReferenceEquals(hardwareRuntimeObservationOwner, session) ? hardwareRuntimeObserved : null; }
    }

    // Read and Observe post to the same path. Read shows busy to the UI; Observe does not.
    public Task<HardwareRuntimeResult> ReadHardwareRuntimeAsync(
        HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitHardwareRuntime("/api/v1/organization-files/hardware-runtime/read", request, cancellationToken, publishBusy: true);

    public Task<HardwareRuntimeResult> ObserveHardwareRuntimeAsync(
        HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitHardwareRuntime("/api/v1/organization-files/hardware-runtime/read", request, cancellationToken, publishBusy: false);

    public Task<HardwareRuntimeResult> ConnectHardwareAsync(
        HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitHardwareRuntime("/api/v1/organization-files/hardware-runtime/connect", request, cancellationToken, publishBusy: true);

    public Task<HardwareRuntimeResult> DisconnectHardwareAsync(
        HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitHardwareRuntime("/api/v1/organization-files/hardware-runtime/disconnect", request, cancellationToken, publishBusy: true);

    public Task<HardwareRuntimeResult> RequestHardwareStatusAsync(
        HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitHardwareRuntime("/api/v1/organization-files/hardware-runtime/request-status", request, cancellationToken, publishBusy: true);

    // `on` only chooses between two endpoints; the request body is the same in both cases.
    public Task<HardwareRuntimeResult> SetHardwareTrackPowerAsync(
        HardwareRuntimeRequest request,
        bool on,
        CancellationToken cancellationToken = default) =>
        AdmitHardwareRuntime(on
            ? "/api/v1/organization-files/hardware-runtime/track-power-on"
            : "/api/v1/organization-files/hardware-runtime/track-power-off",
            request,
            cancellationToken,
            publishBusy: true);

    // Returns the latest runtime worker. A chained observation replaces this field with the whole
    // chain, so awaiting it also waits for the command that ran before.
    public Task DrainHardwareRuntimeAsync()
    {
        lock (gate) return hardwareRuntimeWorker;
    }

    private Task<HardwareRuntimeResult> AdmitHardwareRuntime(
        string path,
        HardwareRuntimeRequest request,
        CancellationToken cancellationToken,
        bool publishBusy)
    {
        // Checks run in order: cancellation, session, sign-in, a pending command, the request's
        // shape, and then the layout selection. The first failure wins, e.g. a closing session
        // with an invalid request gives "account_disconnected".
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        HardwareRuntimeResult? refused = null;
        TaskCompletionSource<HardwareRuntimeResult>? completion;
        lock (gate)
        {
            if (session is null || session.Closing) refused = HardwareRuntimeFailure("account_disconnected");
            else if (!UserAccountOperating.OperatesLocally(current.Snapshot)) refused = HardwareRuntimeFailure("auth_required");
            else if (session.Pending is not null) refused = HardwareRuntimeFailure("account_busy");
            else if (!HardwareRuntimeValidation.ValidRequest(request)) refused = HardwareRuntimeFailure("hardware_runtime_request_invalid");
            // The selection and catalog revision are read even after an earlier refusal, but they
            // can only refuse when nothing else has. A mismatch in any of mount, layout,
            // definition revision or catalog revision means the UI asked about a layout that is no
            // longer selected.
            var selection = CurrentNativeSelectionLocked();
            var files = currentFiles;
            if (refused is null && (selection is null || selection.MountId != request.MountId || selection.LayoutId != request.LayoutId
                || selection.DefinitionRevision != request.ExpectedDefinitionRevision || files?.CatalogRevision != request.ExpectedCatalogRevision))
                refused = HardwareRuntimeFailure("organization_layout_selection_changed");
            if (refused is null)
            {
                // Takes a snapshot of the selection, organization and account operation at
                // admission; the worker later compares them with current state to detect a connect
                // that raced an account change.
                var pending = new FileRequest(
                    "/api/v1/organization-files", null, request.MountId, request.LayoutId,
                    current.Snapshot, session.AccountOperation, null, request.ExpectedCatalogRevision, selection!);
                // An observation does not report busy. It reads the runtime: the cached snapshot may
                // be a command's answer from before the station reported (track power stayed stale).
                if (!publishBusy)
                {
                    TaskCompletionSource<HardwareRuntimeResult>? observationCompletion = null;
                    // An observation that arrives while any runtime worker is still running is
                    // queued behind it. It then reads after that command's result, instead of
                    // racing it.
                    if (hardwareRuntimeWorker is { IsCompleted: false })
                    {
                        var activeOwner = session;
                        observationCompletion = new TaskCompletionSource<HardwareRuntimeResult>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        // ContinueWith runs whether the earlier worker succeeded or failed, and
                        // Unwrap makes the stored task finish only when the chained observation
                        // itself has finished.
                        hardwareRuntimeWorker = hardwareRuntimeWorker.ContinueWith(
                            async _ => await RunHardwareRuntimeAsync(
                                    activeOwner,
                                    path,
                                    request,
                                    pending.PriorSelection,
                                    pending.OrganizationId,
                                    pending.AccountOperation,
                                    false,
                                    observationCompletion)
                                .ConfigureAwait(false),
                            TaskScheduler.Default).Unwrap();
                        return observationCompletion.Task.WaitAsync(cancellationToken);
                    }
                }
                // Reached by every command, and by an observation when no worker is running.
                completion = new TaskCompletionSource<HardwareRuntimeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                // An observation never clears a busy flag that is already set, and announces nothing:
                // its Changed would have the board read again, and observe again, without end.
                current = current with { IsBusy = publishBusy || current.IsBusy };
                // Only commands queue a change notification here; an observation leaves the busy
                // flag as it found it.
                if (publishBusy) QueueNotificationLocked();
                // A command's Pending is set together with the worker. Runtime and industry-spot
                // requests are refused with "account_busy" until the run clears it; an observation,
                // like a chained one, sets none, so the board's reads never refuse a command.
                hardwareRuntimeWorker = Task.Run(() => RunHardwareRuntimeAsync(
                    session,
                    path,
                    request,
                    pending.PriorSelection,
                    pending.OrganizationId,
                    pending.AccountOperation,
                    publishBusy,
                    completion));
                if (publishBusy) session.Pending = hardwareRuntimeWorker;
                return completion.Task.WaitAsync(cancellationToken);
            }
        }
        TraceHardwareRuntime(path, request, refused!);
        return Task.FromResult(refused!);
    }

    // Runs one runtime request and publishes its result under `gate`. A failure is published at
    // once with busy still set, and the busy flag is cleared only after the request and deadline
    // have been wound down.
    private async Task RunHardwareRuntimeAsync(
        Session owner,
        string path,
        HardwareRuntimeRequest intent,
        NativeSimulationContext selection,
        Guid? organizationId,
        long operation,
        bool publishBusy,
        TaskCompletionSource<HardwareRuntimeResult> completion)
    {
        HardwareRuntimeResult? published = null;
        Task<HardwareRuntimeResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        HardwareRuntimeResult result;
        try
        {
            // Unlike the learn worker, this one gives the transport the deadline's token, so
            // cancelling the deadline during wind-down can reach the HTTP call.
            request = Task.Run(() => owner.Transport.SendHardwareRuntimeAsync(path, intent, deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            result = HardwareRuntimeFailure(owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "hardware_runtime_unavailable");
            verifyConnection?.Invoke();
            lock (gate)
            {
                // `busy: true` keeps the UI busy while wind-down is still running; `early` tells
                // the final step not to publish a second time.
                published = PublishHardwareRuntimeLocked(owner, path, intent, selection, organizationId, operation, result, busy: true, publishBusy);
                completion.TrySetResult(published);
                early = true;
            }
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); }
            catch { }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        // The session's Pending is only released here, after wind-down, so a new command cannot
        // start while this request may still be running.
        lock (gate)
        {
            // A command's Pending is cleared whatever the outcome, before the result is published.
            if (publishBusy) owner.Pending = null;
            if (!early)
            {
                // A result that arrived in time is still reported as "account_cleanup_failed" if
                // cancelling or disposing the deadline threw.
                if (!clean) result = HardwareRuntimeFailure("account_cleanup_failed");
                published = PublishHardwareRuntimeLocked(owner, path, intent, selection, organizationId, operation, result, busy: false, publishBusy);
                completion.TrySetResult(published);
            }
            else if (publishBusy && ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = false };
                QueueNotificationLocked();
            }
        }
        // Commands and observations are traced separately, using what was published and falling
        // back to the raw result when nothing was published.
        if (publishBusy) TraceHardwareRuntime(path, intent, published ?? result);
        else TraceHardwareObservation(path, intent, published ?? result);
    }

    // Turns a raw transport result into what the caller sees and updates the cached runtime. A
    // result for a stale session is returned as "account_disconnected" before any cache or busy
    // flag is touched.
    private HardwareRuntimeResult PublishHardwareRuntimeLocked(
        Session owner,
        string path,
        HardwareRuntimeRequest intent,
        NativeSimulationContext selection,
        Guid? organizationId,
        long operation,
        HardwareRuntimeResult result,
        bool busy,
        bool publishBusy)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing) return HardwareRuntimeFailure("account_disconnected");
        // A result that does not match the request or path, or whose runtime belongs to another
        // organization, is replaced by a failure with no runtime. Such a result then skips both
        // cache steps below.
        if (!HardwareRuntimeValidation.Matches(result, intent, path)
            || result.Runtime is { } runtime && organizationId is { } expected && runtime.OrganizationId != expected)
            result = HardwareRuntimeFailure("account_payload_invalid");
        // The cached physical views are dropped when a successful or runtime-carrying result shows
        // a runtime that does not own connections, or none at all. They are also dropped when the
        // runtime's id differs from the one seen at startup: e.g. startup observed runtime A and
        // this result reports B, so every physical cache is cleared.
        if ((result.Success || result.Runtime is not null)
            && (result.Runtime is not { OwnsConnections: true } ownerChanged
                || physicalStartupObserved is { } startup && startup.RuntimeId != ownerChanged.RuntimeId))
        {
            physicalStartupObserved = null;
            physicalStartupObservedScope = null;
            physicalStartupObservationOwner = null;
            physicalControlObserved = null;
            physicalControlObservationOwner = null;
            physicalDispatchObserved = null;
            physicalDispatchObservationOwner = null;
            physicalScheduleObserved = null;
            physicalScheduleObservationOwner = null;
            physicalOperationsObserved = null;
            physicalOperationsObservationOwner = null;
            physicalFormationObserved = null;
            physicalFormationOwner = null;
            ClearPhysicalCabCacheLocked();
            ClearPhysicalHostedTurnoutCacheLocked();
        }
        // A failure that carries no runtime leaves the cache untouched. A success with no runtime
        // records the owner with a null snapshot, so CurrentHardwareRuntime reads null.
        if (result.Runtime is { } authoritative)
        {
            hardwareRuntimeObservationOwner = owner;
            hardwareRuntimeObservedScope = intent;
            hardwareRuntimeObserved = authoritative;
        }
        else if (result.Success)
        {
            hardwareRuntimeObservationOwner = owner;
            hardwareRuntimeObservedScope = intent;
            hardwareRuntimeObserved = null;
        }
        // A connect that succeeded is turned into "auth_account_changed" when sign-in, the
        // selection or the account operation changed since admission; a spot save bumps that
        // operation. The cache above has already taken the returned runtime, and the runtime is
        // kept in the failed result.
        if (result.Success && path == "/api/v1/organization-files/hardware-runtime/connect"
            && (!UserAccountOperating.OperatesLocally(current.Snapshot) || CurrentNativeSelectionLocked() != selection || owner.AccountOperation != operation))
            result = new HardwareRuntimeResult(false, result.Runtime, "auth_account_changed");
        // Observations never touch IsBusy or notify, so publishing their result cannot trigger
        // another read.
        if (publishBusy)
        {
            current = current with { IsBusy = busy };
            QueueNotificationLocked();
        }
        return result;
    }

    // Two runtime requests have the same scope when mount, layout, catalog revision and definition
    // revision all match; other fields are ignored.
    private static bool SameHardwareRuntimeScope(HardwareRuntimeRequest left, HardwareRuntimeRequest right) =>
        left.MountId == right.MountId
        && left.LayoutId == right.LayoutId
        && left.ExpectedCatalogRevision == right.ExpectedCatalogRevision
        && left.ExpectedDefinitionRevision == right.ExpectedDefinitionRevision;

    // A runtime failure never carries a runtime, so publishing one leaves the cached runtime as it
    // was.
    private static HardwareRuntimeResult HardwareRuntimeFailure(string reason) => new(false, null, reason);

    public Task<IndustrySpotsResult> ReadIndustrySpotsAsync(ReadIndustrySpotsRequest request, CancellationToken cancellationToken = default) =>
        AdmitIndustrySpots(request, null, cancellationToken);

    // A save is checked through the read request derived from it; a null save gives a null read
    // and is refused as invalid.
    public Task<IndustrySpotsResult> SaveIndustrySpotAsync(SaveIndustrySpotRequest request, CancellationToken cancellationToken = default) =>
        AdmitIndustrySpots(request is null ? null : IndustrySpotsValidation.ReadRequest(request), request, cancellationToken);

    // Returns the latest spot worker; since every spot request sets Pending, a second one cannot
    // be admitted while it runs.
    public Task DrainIndustrySpotsAsync()
    {
        lock (gate) return industrySpotsWorker;
    }

    private Task<IndustrySpotsResult> AdmitIndustrySpots(
        ReadIndustrySpotsRequest? read,
        SaveIndustrySpotRequest? save,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(UserAccountHttpTransport.IndustrySpotsFailure("account_disconnected"));
            if (read is null || !IndustrySpotsValidation.ValidRequest(read)
                || save is not null && !IndustrySpotsValidation.ValidRequest(save))
                return Task.FromResult(IndustrySpotsRefusal("organization_industry_spots_request_invalid"));
            // Shape is checked before busy here, the reverse of the runtime order, so a malformed
            // request is reported as invalid even while a command runs.
            if (owner.Pending is not null) return Task.FromResult(IndustrySpotsRefusal("account_busy"));
            var selection = CurrentNativeSelectionLocked();
            if (selection is null || selection.MountId != read.MountId || selection.LayoutId != read.LayoutId
                || selection.DefinitionRevision != read.ExpectedDefinitionRevision || currentFiles!.CatalogRevision != read.ExpectedCatalogRevision)
                return Task.FromResult(IndustrySpotsRefusal("organization_layout_selection_changed"));
            // A save bumps the account operation and drops the cached native selection before the
            // request is recorded. A runtime connect still in flight then sees a changed operation
            // and is reported as "auth_account_changed".
            if (save is not null)
            {
                owner.AccountOperation++;
                nativeSelection = null;
            }
            var pending = new FileRequest("/api/v1/organization-files", null, read.MountId, read.LayoutId, current.Snapshot,
                owner.AccountOperation, null, read.ExpectedCatalogRevision, selection);
            var completion = new TaskCompletionSource<IndustrySpotsResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // Both reads and saves set Pending and IsBusy, so either one blocks runtime commands
            // and other spot requests until the worker clears it.
            industrySpotsWorker = owner.Pending = Task.Run(() => RunIndustrySpotsAsync(owner, pending, read, save, completion));
            return completion.Task.WaitAsync(cancellationToken);
        }
    }
}
