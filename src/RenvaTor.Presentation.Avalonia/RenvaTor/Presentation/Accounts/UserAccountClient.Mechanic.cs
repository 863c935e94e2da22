/*
 * Runs physical mechanic reads and commands for the live account session and publishes their
 * results. It also publishes physical inspection results and exposes entry points for physical
 * operations. AdmitPhysicalMechanic checks a request under `gate` against the cached startup,
 * control and mechanic observations, marks the account busy and starts RunPhysicalMechanicAsync.
 * That worker sends the request through the session transport with a timeout, cleans up, then
 * calls PublishPhysicalMechanicLocked under `gate`. Each cached observation is stored with the
 * session that produced it, so a value left over from an older session is ignored. `owner.Pending`
 * is a single slot shared by the session, so only one such operation runs at a time.
 */
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient
{
    /// <summary>
    /// Must be called while holding `gate`. It rejects results from a replaced or closing session
    /// and turns invalid payloads into failures. It caches accepted inspection and control
    /// snapshots, and it reverts a successful command if the account changed while the command was
    /// in flight.
    /// </summary>
    private PhysicalInspectionResult PublishPhysicalInspectionLocked(
        Session owner,
        string path,
        PhysicalInspectionRequest intent,
        PhysicalInspectionSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor,
        long operation,
        PhysicalInspectionResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return PhysicalInspectionFailure("account_disconnected");
        // A payload is also invalid when the cached startup for this session names a different
        // organization than the returned control.
        if (!PhysicalInspectionValidation.Matches(
                result, intent, path, actor, previous) ||
            result.Inspection is { } accepted &&
            ReferenceEquals(physicalStartupObservationOwner, owner) &&
            physicalStartupObserved is { } startup &&
            accepted.Control.OrganizationId != startup.OrganizationId)
            result = PhysicalInspectionFailure("account_payload_invalid");
        if (result.Inspection is { } observed)
        {
            // A response older than the cached one for the same control session and train is
            // dropped without being stored. For example, with revision 7 cached, a response at
            // revision 5 returns `superseded`. A response at an equal revision passes and replaces
            // the cached one.
            if (ReferenceEquals(physicalInspectionObservationOwner, owner) &&
                physicalInspectionObserved is { } prior &&
                prior.Control.SessionId == observed.Control.SessionId &&
                prior.Inspection.TrainId == observed.Inspection.TrainId &&
                prior.Inspection.Revision > observed.Inspection.Revision)
                return PhysicalInspectionFailure(
                    "physical_inspection_response_superseded");
            physicalInspectionObservationOwner = owner;
            physicalInspectionObserved = observed;
            // The control snapshot is replaced unless this session already holds a newer revision
            // for the same control session. For example, a cached revision 4 is kept when the
            // response carries revision 3.
            if (!ReferenceEquals(physicalControlObservationOwner, owner) ||
                physicalControlObserved is not { } priorControl ||
                priorControl.SessionId != observed.Control.SessionId ||
                observed.Control.Revision >= priorControl.Revision)
            {
                physicalControlObservationOwner = owner;
                physicalControlObserved = observed.Control;
            }
        }
        if (result.Success &&
            path == "/api/v1/organization-files/physical-inspection/command")
        {
            // The snapshot stays cached, but success is withdrawn when the user, the native
            // selection or the `AccountOperation` counter differs from the values captured at
            // admission.
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                current.Snapshot.UserId != actor ||
                CurrentNativeSelectionLocked() != selection ||
                owner.AccountOperation != operation)
                result = new PhysicalInspectionResult(
                    false, result.Inspection, "auth_account_changed");
        }
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    /// <summary>
    /// Builds a failed result with no payload and the given reason code.
    /// </summary>
    private static PhysicalInspectionResult PhysicalInspectionFailure(string reason)
        => new(false, null, reason);

    /// <summary>
    /// Returns null when there is no open session or when the cached mechanic snapshot came from an
    /// earlier session.
    /// </summary>
    public PhysicalMechanicSnapshot? CurrentPhysicalMechanic
    {
        get
        {
            lock (gate)
                return session is { Closing: false } owner &&
                    ReferenceEquals(physicalMechanicObservationOwner, owner)
                        ? physicalMechanicObserved
                        : null;
        }
    }

    public Task<PhysicalMechanicResult> ReadPhysicalMechanicAsync(
        PhysicalMechanicRequest request,
        CancellationToken cancellationToken = default)
        => AdmitPhysicalMechanic(
            "/api/v1/organization-files/physical-mechanic/read",
            request,
            cancellationToken);

    public Task<PhysicalMechanicResult> CommandPhysicalMechanicAsync(
        PhysicalMechanicRequest request,
        CancellationToken cancellationToken = default)
        => AdmitPhysicalMechanic(
            "/api/v1/organization-files/physical-mechanic/command",
            request,
            cancellationToken);

    /// <summary>
    /// Returns the last mechanic worker task, so callers can wait for an in-flight send and its
    /// cleanup to finish.
    /// </summary>
    public Task DrainPhysicalMechanicAsync()
    {
        lock (gate)
            return physicalMechanicWorker;
    }

    /// <summary>
    /// Every rejection here comes back as a completed task carrying a failure code rather than an
    /// exception. The one exception is caller cancellation, which is checked first.
    /// </summary>
    private Task<PhysicalMechanicResult> AdmitPhysicalMechanic(
        string path,
        PhysicalMechanicRequest request,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Invoked before taking `gate`, so it does not run under the lock.
        verifyConnection?.Invoke();
        lock (gate)
        {
            if (session is not { Closing: false } owner)
                return Task.FromResult(PhysicalMechanicFailure(
                    "account_disconnected"));
            // The request must pass both the protocol check and the domain validation for this
            // path.
            if (!PhysicalMechanicProtocol.ValidRequest(request, path) ||
                !PhysicalMechanicValidation.ValidRequest(request, path))
                return Task.FromResult(PhysicalMechanicFailure(
                    "physical_mechanic_request_invalid"));
            // Any task still held in `owner.Pending` blocks a new request, whichever kind of
            // operation started it.
            if (owner.Pending is not null)
                return Task.FromResult(PhysicalMechanicFailure(
                    "account_busy"));
            var intent = request.Startup;
            // The cached mechanic snapshot is reused only if it belongs to this session, has the
            // same scope as the request and concerns the same train. Otherwise `previous` becomes
            // null.
            var previous = ReferenceEquals(
                physicalMechanicObservationOwner, owner)
                ? physicalMechanicObserved
                : null;
            if (previous is null ||
                !PhysicalMechanicValidation.SameScope(
                    previous.Control, intent) ||
                previous.Mechanic.TrainId != request.TrainId)
                previous = null;
            var startup = ReferenceEquals(physicalStartupObservationOwner, owner)
                ? physicalStartupObserved
                : null;
            var control = ReferenceEquals(physicalControlObservationOwner, owner)
                ? physicalControlObserved
                : null;
            // After the filter above, this branch runs exactly when no usable mechanic snapshot
            // exists. The request is then admitted only if the cached control is in scope, or if
            // the cached startup owns the runtime, matches the expected session and scope, and
            // lists the requested train.
            if (previous is null ||
                !PhysicalMechanicValidation.SameScope(previous.Control, intent))
            {
                if (!(control is not null && ControlScope(control, intent)) &&
                    !(startup is { OwnsRuntime: true } &&
                        startup.SessionId == intent.ExpectedSessionId &&
                        SamePhysicalStartupScope(new PhysicalStartupRequest(
                            startup.MountId, startup.LayoutId,
                            startup.CatalogRevision,
                            startup.DefinitionRevision,
                            startup.RuntimeId, null), intent) &&
                        startup.Trains.Any(train => train.TrainId == request.TrainId)))
                    return Task.FromResult(
                        PhysicalMechanicFailure("physical_startup_changed"));
            }
            // `selection` stays null for reads. It and `actor` are captured here so that
            // publishing can detect an account change during the send.
            NativeSimulationContext? selection = null;
            var actor = current.Snapshot.UserId;
            if (path == "/api/v1/organization-files/physical-mechanic/command")
            {
                if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                    actor is null)
                    return Task.FromResult(
                        PhysicalMechanicFailure("auth_required"));
                selection = CurrentNativeSelectionLocked();
                // A command must target the layout and revisions currently selected. For example,
                // a change to the catalog revision since the snapshot was taken returns
                // `organization_layout_selection_changed`.
                if (selection is null ||
                    selection.MountId != intent.MountId ||
                    selection.LayoutId != intent.LayoutId ||
                    selection.DefinitionRevision !=
                        intent.ExpectedDefinitionRevision ||
                    currentFiles.CatalogRevision !=
                        intent.ExpectedCatalogRevision)
                    return Task.FromResult(
                        PhysicalMechanicFailure(
                            "organization_layout_selection_changed"));
                // A command needs an active cached control session, and its session id and
                // expected revision must match the cached mechanic snapshot exactly.
                if (previous is null || !previous.Control.Active ||
                    request.Command is not { } command ||
                    command.SessionId != previous.Control.SessionId ||
                    command.ExpectedRevision != previous.Mechanic.Revision)
                    return Task.FromResult(
                        PhysicalMechanicFailure(
                            "physical_mechanic_changed"));
                if (control is not null &&
                    (!ControlScope(control, intent) ||
                        !control.Active ||
                        control.SessionId != previous.Control.SessionId))
                    return Task.FromResult(
                        PhysicalMechanicFailure(
                            "physical_mechanic_changed"));
                // Every action except `create` must name a work order present in the snapshot
                // whose assignment generation equals the one in the command.
                if (command.Action != "create" &&
                    (previous.Mechanic.Work
                        .FirstOrDefault(row =>
                            row.WorkOrderId == command.WorkOrderId) is not
                    { } work ||
                        work.AssignmentGeneration !=
                            command.AssignmentGeneration))
                    return Task.FromResult(
                        PhysicalMechanicFailure(
                            "physical_mechanic_changed"));
                // `create` must name rolling stock that the snapshot lists as a locomotive.
                if (command.Action == "create" &&
                    (command.LocomotiveId is not { } locomotive ||
                        !previous.Mechanic.Equipment.Any(row =>
                            row.RollingStockId == locomotive &&
                            row.IsLocomotive)))
                    return Task.FromResult(
                        PhysicalMechanicFailure(
                            "physical_mechanic_changed"));
                if (!previous.Control.Trains.Any(
                        train => train.TrainId == request.TrainId) &&
                    (startup is null ||
                        !startup.Trains.Any(train =>
                            train.TrainId == request.TrainId)))
                    return Task.FromResult(
                        PhysicalMechanicFailure(
                            "physical_mechanic_changed"));
            }

            // Continuations run asynchronously, so a caller awaiting this task does not resume
            // inline while `TrySetResult` is being called under `gate`.
            var completion = new TaskCompletionSource<PhysicalMechanicResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // The operation counter is captured so that publishing can tell whether the account
            // moved on in the meantime.
            var operation = owner.AccountOperation;
            // `Pending` is assigned while `gate` is still held. The worker's own locked sections
            // therefore cannot clear it before it is set.
            var worker = owner.Pending = Task.Run(() =>
                RunPhysicalMechanicAsync(
                    owner, path, request, previous, selection, actor,
                    operation, completion));
            physicalMechanicWorker = worker;
            // Caller cancellation abandons only this wait. The worker keeps running and still
            // publishes its result.
            return completion.Task.WaitAsync(token);
        }
    }

    /// <summary>
    /// Sends one mechanic request and always ends by clearing `owner.Pending`. The result is
    /// published either in the catch block, so callers get an answer before cleanup, or after
    /// cleanup finishes.
    /// </summary>
    private async Task RunPhysicalMechanicAsync(
        Session owner,
        string path,
        PhysicalMechanicRequest intent,
        PhysicalMechanicSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor,
        long operation,
        TaskCompletionSource<PhysicalMechanicResult> completion)
    {
        Task<PhysicalMechanicResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(
            owner.Stop.Token, timeout);
        var early = false;
        PhysicalMechanicResult result;
        try
        {
            // The send runs on the thread pool. `WaitAsync` then bounds the wait by `timeout` and
            // by the session stop token, even if the transport ignores `deadline`.
            request = Task.Run(() => owner.Transport.SendPhysicalMechanicAsync(
                path, intent, deadline.Token));
            result = await request.WaitAsync(
                timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Failures are classified as follows. A stopped session gives `disconnected`. A
            // timeout or cancellation gives `uncertain`, because the server may still have applied
            // the request. Any other exception gives `unavailable`.
            result = PhysicalMechanicFailure(owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_mechanic_unavailable");
            verifyConnection?.Invoke();
            lock (gate)
            {
                completion.TrySetResult(PublishPhysicalMechanicLocked(
                    owner, path, intent, previous, selection, actor,
                    operation, result));
                early = true;
            }
        }
        // Cleanup runs on both paths. It cancels `deadline`, waits for the transport task to
        // actually finish (ignoring its fault), then awaits the cancellation and disposal. Any
        // failure in those last two steps marks the run as not clean.
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try
            {
                await request.ConfigureAwait(false);
            }
            catch
            {
            }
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
        lock (gate)
        {
            owner.Pending = null;
            // When the result was already published in the catch block, the `TrySetResult` below
            // is skipped, so this cleanup failure reaches no caller.
            if (!clean)
                result = PhysicalMechanicFailure("account_cleanup_failed");
            if (!early)
                completion.TrySetResult(PublishPhysicalMechanicLocked(
                    owner, path, intent, previous, selection, actor,
                    operation, result));
            // `Pending` was just cleared, so the busy flag drops to false. This happens only while
            // this session is still the open one.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    /// <summary>
    /// Mirrors PublishPhysicalInspectionLocked for mechanic results and must be called holding
    /// `gate`. Its superseded check compares mechanic revisions per control session and train.
    /// </summary>
    private PhysicalMechanicResult PublishPhysicalMechanicLocked(
        Session owner,
        string path,
        PhysicalMechanicRequest intent,
        PhysicalMechanicSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor,
        long operation,
        PhysicalMechanicResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return PhysicalMechanicFailure("account_disconnected");
        if (!PhysicalMechanicValidation.Matches(
                result, intent, path, actor, previous) ||
            result.Mechanic is { } accepted &&
            ReferenceEquals(physicalStartupObservationOwner, owner) &&
            physicalStartupObserved is { } startup &&
            accepted.Control.OrganizationId != startup.OrganizationId)
            result = PhysicalMechanicFailure("account_payload_invalid");
        if (result.Mechanic is { } observed)
        {
            if (ReferenceEquals(physicalMechanicObservationOwner, owner) &&
                physicalMechanicObserved is { } prior &&
                prior.Control.SessionId == observed.Control.SessionId &&
                prior.Mechanic.TrainId == observed.Mechanic.TrainId &&
                prior.Mechanic.Revision > observed.Mechanic.Revision)
                return PhysicalMechanicFailure(
                    "physical_mechanic_response_superseded");
            physicalMechanicObservationOwner = owner;
            physicalMechanicObserved = observed;
            if (!ReferenceEquals(physicalControlObservationOwner, owner) ||
                physicalControlObserved is not { } priorControl ||
                priorControl.SessionId != observed.Control.SessionId ||
                observed.Control.Revision >= priorControl.Revision)
            {
                physicalControlObservationOwner = owner;
                physicalControlObserved = observed.Control;
            }
        }
        // This runs after the snapshot is cached, so a command that lost its account context still
        // updates the cached mechanic and control state.
        if (result.Success &&
            path == "/api/v1/organization-files/physical-mechanic/command")
        {
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                current.Snapshot.UserId != actor ||
                CurrentNativeSelectionLocked() != selection ||
                owner.AccountOperation != operation)
                result = new PhysicalMechanicResult(
                    false, result.Mechanic, "auth_account_changed");
        }
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    /// <summary>
    /// Builds a failed mechanic result with no payload and the given reason code.
    /// </summary>
    private static PhysicalMechanicResult PhysicalMechanicFailure(string reason)
        => new(false, null, reason);

    /// <summary>
    /// Returns null unless the cached operations snapshot was produced by the current open session.
    /// </summary>
    public PhysicalOperationsSnapshot? CurrentPhysicalOperations
    {
        get
        {
            lock (gate)
                return session is { Closing: false } owner &&
                    ReferenceEquals(
                        physicalOperationsObservationOwner, owner)
                        ? physicalOperationsObserved
                        : null;
        }
    }

    public Task<PhysicalOperationsResult> ReadPhysicalOperationsAsync(
        PhysicalOperationsRequest request,
        CancellationToken cancellationToken = default)
        => AdmitPhysicalOperations(
            "/api/v1/organization-files/physical-operations/read",
            request,
            cancellationToken,
            false);

    /// <summary>
    /// The caller supplies the path, unlike the read and observe methods, which both use the read
    /// path. Those two differ only in the final flag.
    /// </summary>
    public Task<PhysicalOperationsResult> SendPhysicalOperationsAsync(
        string path,
        PhysicalOperationsRequest request,
        CancellationToken cancellationToken = default)
        => AdmitPhysicalOperations(path, request, cancellationToken, false);

    public Task<PhysicalOperationsResult> ObservePhysicalOperationsAsync(
        PhysicalOperationsRequest request,
        CancellationToken cancellationToken = default)
        => AdmitPhysicalOperations(
            "/api/v1/organization-files/physical-operations/read",
            request,
            cancellationToken,
            true);

    /// <summary>
    /// Waits for both the operations worker and the observe worker, so both kinds of in-flight
    /// operations work are covered.
    /// </summary>
    public Task DrainPhysicalOperationsAsync()
    {
        lock (gate)
            return Task.WhenAll(
                physicalOperationsWorker,
                physicalOperationsObserveWorker);
    }
}
