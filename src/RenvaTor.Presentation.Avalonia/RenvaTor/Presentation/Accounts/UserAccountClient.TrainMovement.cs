/*
 * Sends train movement, train placement and block stop geometry requests for the account session
 * over its transport, each on a background task bounded by a timeout and the session's stop token.
 * Public entry points check under the gate lock that the session is live and the request valid,
 * and for mutations that nothing else is pending and the user is authorized. They then start a
 * worker and return a wait on a TaskCompletionSource. Workers cancel and dispose their deadline
 * and wait for the transport call before re-taking the gate, and only then publish a final result.
 * Equal reads for the same session join the one in flight, and the drain methods expose worker
 * tasks to callers that must wait for them.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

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
    // Worker for a block stop geometry read or save. It completes the caller's source in one of
    // two ways: early, as soon as the transport fails, or after cleanup. The early path publishes
    // while still busy, and later only clears the busy flag once the transport task has finished.
    private async Task RunStopGeometryAsync(
        Session owner,
        FileRequest pending,
        ReadBlockStopGeometryRequest read,
        SaveBlockStopGeometryRequest? save,
        TaskCompletionSource<BlockStopGeometryResult> completion)
    {
        Task<BlockStopGeometryResult>? request = null;
        // The deadline token combines the session's stop token with the timeout, and the transport
        // call observes it. It is cancelled and disposed below whether or not the call succeeded.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        BlockStopGeometryResult result;
        try
        {
            // Keeping the task in request lets cleanup wait for the call even after WaitAsync has
            // stopped waiting for it.
            request = Task.Run(
                () => owner.Transport.SendStopGeometryAsync(read, save, deadline.Token));
            // WaitAsync gives up on timeout or session stop but does not stop the call itself; the
            // deadline token does that afterwards.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The stop token is checked first, so a TimeoutException thrown while the session is
            // also stopping is reported as account_disconnected rather than
            // account_outcome_uncertain.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "organization_files_unavailable";
            result = UserAccountHttpTransport.StopGeometryFailure(reason);
            verifyConnection?.Invoke();
            // Failures are published right away with busy passed as true, because the transport
            // task may still be running. Setting early makes the tail skip a second publication.
            lock (gate)
            {
                completion.TrySetResult(
                    PublishStopGeometryLocked(owner, pending, read, save, result, true));
                early = true;
            }
        }

        var clean = true;
        // Cancellation is requested before request is awaited, so a call still running is told to
        // stop through its token. Exceptions from request are ignored here because its outcome is
        // already in result.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        // A failure to cancel or dispose the deadline marks the run as not clean. On the normal
        // path that turns an otherwise good result into account_cleanup_failed.
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Clearing Pending under the gate lets the next mutation be admitted. The admitting
            // code set Pending while holding the same gate, so this cannot run before that
            // assignment.
            owner.Pending = null;
            if (early)
            {
                // After an early publication, only the busy flag is left to reset. It is reset
                // only while this session is still current, so a newer session's state is left
                // alone.
                if (session == owner && !owner.Closing)
                {
                    current = current with { IsBusy = false };
                    QueueNotificationLocked();
                }
                return;
            }
            if (!clean)
                result = UserAccountHttpTransport.StopGeometryFailure("account_cleanup_failed");
            completion.TrySetResult(PublishStopGeometryLocked(owner, pending, read, save, result, false));
        }
    }

    // Must run with the gate held. A stale or closing session yields account_disconnected, and a
    // successful payload that does not match the request yields account_payload_invalid. The files
    // part then goes through the shared file publication, so the account and files snapshots
    // change together with other file operations.
    private BlockStopGeometryResult PublishStopGeometryLocked(
        Session owner,
        FileRequest pending,
        ReadBlockStopGeometryRequest read,
        SaveBlockStopGeometryRequest? save,
        BlockStopGeometryResult result,
        bool busy)
    {
        if (session != owner || owner.Closing)
            return UserAccountHttpTransport.StopGeometryFailure("account_disconnected");
        if (result is { Success: true }
            && !BlockStopGeometryValidation.Matches(result, read, save))
            result = UserAccountHttpTransport.StopGeometryFailure("account_payload_invalid");
        // The native selection from before the request is restored when all of these hold: a save
        // succeeded, it returned the expected definition revision, and both the account snapshot
        // and the account operation are unchanged since admission.
        if (result is { Success: true }
            && save is not null
            && result.Geometry?.DefinitionRevision == read.ExpectedDefinitionRevision
            && pending.Account == current.Snapshot
            && pending.AccountOperation == owner.AccountOperation)
            nativeSelection = pending.PriorSelection;
        // The geometry result is converted to a files result so that PublishFilesLocked and
        // RecordNativeFilesLocked decide success. Busy is passed through so that an early failure
        // keeps the busy flag set.
        var filePublication = RecordNativeFilesLocked(
            owner,
            pending,
            PublishFilesLocked(
                owner,
                pending,
                new OrganizationFilesResult(
                    result.Success,
                    result.Account,
                    result.Files,
                    result.ErrorMessage),
                busy));
        // Geometry is kept only when the file publication succeeded, so an error result never
        // carries geometry.
        var published = new BlockStopGeometryResult(
            filePublication.Success,
            filePublication.Account,
            filePublication.Files,
            filePublication.Success ? result.Geometry : null,
            filePublication.ErrorMessage);
        // The traced path depends on whether a save was supplied; a null save means a read.
        TraceAccountArea(
            "block-stop-geometry",
            save is null
                ? "/api/v1/organization-files/block-stop-geometry/read"
                : "/api/v1/organization-files/block-stop-geometry/save",
            published.Success,
            published.ErrorMessage);
        return published;
    }

    // Builds a refusal from the current snapshot. Files are reported as empty when no native
    // selection exists; otherwise currentFiles is returned.
    private BlockStopGeometryResult StopGeometryRefusal(string reason) => new(
        false,
        current.Snapshot,
        CurrentNativeSelectionLocked() is null ? OrganizationFilesSnapshot.Empty : currentFiles!,
        null,
        reason);

    // Track work uses the same simulation admission as the other simulation commands; only the
    // path differs.
    public Task<SimulationSessionResult> SendSimulationTrackWorkAsync(
        SimulationTrackWorkCommand command,
        CancellationToken cancellationToken = default)
        => AdmitSimulation(
            "/api/v1/simulation-session/track-work",
            command,
            cancellationToken);

    // Diagnose and health reads share ReadTrainMovement. The path both selects the endpoint and
    // forms part of the key that lets equal reads join.
    public Task<TrainMovementResult> DiagnoseTrainMovementAsync(
        TrainMovementRequest request,
        CancellationToken cancellationToken = default)
        => ReadTrainMovement(
            "/api/v1/operate/train-movement/diagnose",
            request,
            cancellationToken);

    public Task<TrainMovementResult> ReadLayoutMovementHealthAsync(
        TrainMovementRequest request,
        CancellationToken cancellationToken = default)
        => ReadTrainMovement(
            "/api/v1/operate/train-movement/health",
            request,
            cancellationToken);

    // Returns the chain of every movement read and unlink that was still running when the next one
    // started. Awaiting it therefore waits for all such workers. The field is read under the gate
    // because it is replaced there.
    public Task DrainTrainMovementAsync() { lock (gate) return trainMovementWorker; }

    // Starts a consist unlink as an account mutation: it marks the account busy, claims
    // owner.Pending so no other mutation can be admitted, and returns a wait on the completion the
    // worker fills. Cancelling the token only abandons the wait; the unlink keeps running.
    public Task<TrainMovementResult> UnlinkConsistAsync(
        TrainMovementUnlinkRequest request,
        CancellationToken cancellationToken = default)
    {
        // Checking cancellation before the lock means an already-cancelled call throws instead of
        // returning a failure result.
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(MovementFailure("account_disconnected"));
            if (!TrainMovementProtocol.ValidUnlink(request))
                return Task.FromResult(MovementFailure("train_movement_request_invalid"));
            if (owner.Pending is not null)
                return Task.FromResult(MovementFailure("account_busy"));
            // Only a non-null user id is required here; an empty Guid is not rejected at this
            // point.
            if (!current.Snapshot.OperatesLocally() || current.Snapshot.UserId is null)
                return Task.FromResult(MovementFailure("auth_required"));
            var completion = new TaskCompletionSource<TrainMovementResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Busy is raised and announced before the worker starts. The worker is started inside
            // the lock, so it cannot reach its locked tail until Pending and the worker chain are
            // set.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            var pending = Task.Run(() => RunUnlinkAsync(owner, request, completion));
            owner.Pending = pending;
            // Chaining keeps any unfinished earlier worker inside the drain task, while a
            // completed one is dropped. Example: a health read still running plus a new unlink
            // gives WhenAll of both, but if the read has finished, the unlink alone replaces it.
            trainMovementWorker = trainMovementWorker.IsCompleted
                ? pending
                : Task.WhenAll(trainMovementWorker, pending);
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Worker for an unlink. It follows the same deadline, cleanup and locked tail as the stop
    // geometry worker, but has no early publication, so its caller waits for cleanup before
    // getting a result.
    private async Task RunUnlinkAsync(
        Session owner,
        TrainMovementUnlinkRequest intent,
        TaskCompletionSource<TrainMovementResult> completion)
    {
        Task<TrainMovementResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        TrainMovementResult result;
        try
        {
            request = Task.Run(
                () => owner.Transport.SendTrainMovementUnlinkAsync(intent, deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Reasons are ordered the same way as in the other workers: session stop first, then
            // timeout or cancellation as an uncertain outcome, then anything else as
            // train_movement_unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "train_movement_unavailable";
            result = MovementFailure(reason);
            verifyConnection?.Invoke();
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            owner.Pending = null;
            // When the session also changed, account_disconnected replaces a cleanup failure, so
            // the disconnected reason wins when both apply.
            if (!clean) result = MovementFailure("account_cleanup_failed");
            if (session != owner || owner.Closing)
                result = MovementFailure("account_disconnected");
            else
            {
                // The unlink reply is checked as a diagnose reply for the same layout and train,
                // with the diagnose path passed in.
                if (!TrainMovementValidation.Matches(
                    result,
                    new TrainMovementRequest(intent.LayoutId) { TrainId = intent.TrainId },
                    "/api/v1/operate/train-movement/diagnose"))
                    result = MovementFailure("account_payload_invalid");
                // Pending was just cleared, so this ends the busy state. Busy is only touched
                // while this session is current.
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
            completion.TrySetResult(result);
        }
    }

    // Shared path for movement reads. Reads neither check nor claim owner.Pending and do not set
    // busy, so they can run alongside a mutation. An equal read already in flight is joined.
    // Otherwise the new read replaces the tracked one, whose worker still finishes and completes
    // its own callers.
    private Task<TrainMovementResult> ReadTrainMovement(
        string path,
        TrainMovementRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(MovementFailure("account_disconnected"));
            if (!TrainMovementValidation.ValidRequest(request, path))
                return Task.FromResult(MovementFailure("train_movement_request_invalid"));
            // Joining compares the owner by reference and the path and intent with ==. Only the
            // read stored in trainMovementRead can be joined, which is the most recent one.
            if (trainMovementRead is { } active
                && ReferenceEquals(active.Owner, owner)
                && active.Path == path
                && active.Intent == request)
                return active.Completion.Task.WaitAsync(cancellationToken);
            var read = new TrainMovementRead(owner, path, request);
            trainMovementRead = read;
            var started = Task.Run(() => RunTrainMovementReadAsync(read));
            trainMovementWorker = trainMovementWorker.IsCompleted
                ? started
                : Task.WhenAll(trainMovementWorker, started);
            return read.Completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Worker for one movement read; every caller that joined it shares its single completion.
    private async Task RunTrainMovementReadAsync(TrainMovementRead pending)
    {
        var owner = pending.Owner;
        Task<TrainMovementResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        TrainMovementResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendTrainMovementAsync(
                pending.Path,
                pending.Intent,
                deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "train_movement_unavailable";
            result = MovementFailure(reason);
            verifyConnection?.Invoke();
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // A newer read may have replaced this one in the field. It is cleared only if it still
            // points here, so the newer read stays joinable.
            if (ReferenceEquals(trainMovementRead, pending)) trainMovementRead = null;
            if (!clean) result = MovementFailure("account_cleanup_failed");
            if (session != owner || owner.Closing)
                result = MovementFailure("account_disconnected");
            else if (!TrainMovementValidation.Matches(result, pending.Intent, pending.Path))
                result = MovementFailure("account_payload_invalid");
            pending.Completion.TrySetResult(result);
        }
    }

    // Failure results carry no payload, only the reason in the last position.
    private static TrainMovementResult MovementFailure(string reason)
        => new(false, null, null, reason);

    // Assign, turn and remove all go through AdmitTrainPlacement as mutations; only the path
    // differs.
    public Task<TrainPlacementResult> AssignTrainPlacementAsync(
        TrainPlacementRequest request,
        CancellationToken cancellationToken = default)
        => AdmitTrainPlacement(
            "/api/v1/operate/train-placement/assign",
            request,
            cancellationToken);

    public Task<TrainPlacementResult> TurnTrainPlacementAsync(
        TrainPlacementRequest request,
        CancellationToken cancellationToken = default)
        => AdmitTrainPlacement(
            "/api/v1/operate/train-placement/turn",
            request,
            cancellationToken);

    public Task<TrainPlacementResult> RemoveTrainPlacementAsync(
        TrainPlacementRequest request,
        CancellationToken cancellationToken = default)
        => AdmitTrainPlacement(
            "/api/v1/operate/train-placement/remove",
            request,
            cancellationToken);

    // Waits for both the placement mutation worker and the board read worker. Each field holds
    // only the worker started most recently.
    public Task DrainTrainPlacementAsync()
    {
        lock (gate) return Task.WhenAll(trainPlacementWorker, trainPlacementReadWorker);
    }

    // Board reads use a fixed path, so joining compares only the session and the intent. Like
    // movement reads, they ignore owner.Pending and busy.
    public Task<TrainPlacementResult> ReadTrainPlacementBoardAsync(
        TrainPlacementRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(PlacementFailure("account_disconnected"));
            if (!TrainPlacementValidation.ValidRequest(
                request,
                "/api/v1/operate/train-placement/board"))
                return Task.FromResult(
                    PlacementFailure("train_placement_request_invalid"));
            if (trainPlacementRead is { } active
                && ReferenceEquals(active.Owner, owner)
                && active.Intent == request)
                return active.Completion.Task.WaitAsync(cancellationToken);
            var read = new TrainPlacementRead(owner, request);
            trainPlacementRead = read;
            // The read worker field is replaced here, not chained.
            trainPlacementReadWorker = Task.Run(() => RunTrainPlacementReadAsync(read));
            return read.Completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Admits a placement mutation. Beyond the checks made for unlink, it rejects an empty user id
    // and requires a native selection whose organization is the authorized one and whose layout is
    // the requested one. For example, a request for one layout while another is selected fails
    // with organization_layout_selection_changed before any transport call.
    private Task<TrainPlacementResult> AdmitTrainPlacement(
        string path,
        TrainPlacementRequest intent,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(PlacementFailure("account_disconnected"));
            if (!TrainPlacementValidation.ValidRequest(intent, path))
                return Task.FromResult(PlacementFailure("train_placement_request_invalid"));
            if (owner.Pending is not null)
                return Task.FromResult(PlacementFailure("account_busy"));
            var actor = current.Snapshot.UserId;
            if (!current.Snapshot.OperatesLocally() || actor is null || actor == Guid.Empty)
                return Task.FromResult(PlacementFailure("auth_required"));
            var selected = CurrentNativeSelectionLocked();
            if (selected is null
                || selected.OrganizationId != current.Snapshot.AuthorizedOrganizationId
                || selected.LayoutId != intent.LayoutId)
                return Task.FromResult(
                    PlacementFailure("organization_layout_selection_changed"));
            var completion = new TaskCompletionSource<TrainPlacementResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // The account operation, selection and actor are passed to the worker as they stand at
            // admission.
            var operation = owner.AccountOperation;
            // The same task becomes both owner.Pending, which blocks further mutations, and
            // trainPlacementWorker, which the drain awaits.
            trainPlacementWorker = owner.Pending = Task.Run(
                () => RunTrainPlacementAsync(
                    owner,
                    path,
                    intent,
                    selected,
                    actor,
                    operation,
                    completion));
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Worker for a board read, with the same timeout, cleanup and locked tail as movement reads.
    // The reply is checked against the intent alone because the path is fixed.
    private async Task RunTrainPlacementReadAsync(TrainPlacementRead pending)
    {
        var owner = pending.Owner;
        Task<TrainPlacementResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        TrainPlacementResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendTrainPlacementAsync(
                "/api/v1/operate/train-placement/board",
                pending.Intent,
                deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "train_placement_unavailable";
            result = PlacementFailure(reason);
            verifyConnection?.Invoke();
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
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
            // A newer board read may have taken the field, so it is cleared only if it still holds
            // this read.
            if (ReferenceEquals(trainPlacementRead, pending))
                trainPlacementRead = null;
            if (!clean) result = PlacementFailure("account_cleanup_failed");
            if (session != owner || owner.Closing)
                result = PlacementFailure("account_disconnected");
            else if (!TrainPlacementValidation.Matches(result, pending.Intent))
                result = PlacementFailure("account_payload_invalid");
            pending.Completion.TrySetResult(result);
        }
    }
}
