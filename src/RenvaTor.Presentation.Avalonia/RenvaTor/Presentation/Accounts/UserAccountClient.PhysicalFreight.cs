/*
 * Runs physical formation, freight and hosted-turnout requests for the current session, one at a
 * time, and publishes each result back into shared state under the `gate` lock. Admission
 * validates a request against cached startup and freight snapshots and the current selection. It
 * then fills the session's single `Pending` slot, sets `IsBusy` and starts a worker. The worker
 * sends through the session transport with a timeout, then waits for the send and deadline cleanup
 * whatever the outcome. Publishing rejects stale or mismatched payloads, records the observed
 * snapshot with its owning session, recomputes `IsBusy` and queues a notification.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Presentation;
using RenvaTor.Presentation.Hosting;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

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
    // Completes `completion` exactly once: early, inside the catch, when the send fails or times
    // out, or otherwise at the end after cleanup. Example: a `TimeoutException` while `Stop` is
    // not cancelled yields `account_outcome_uncertain`, but if `Stop` was cancelled any exception
    // yields `account_disconnected`.
    private async Task RunPhysicalFormationAsync(
        Session owner, string path, PhysicalFormationRequest intent, PhysicalFormationSnapshot? previous,
        NativeSimulationContext? selection, Guid organization, long operation,
        TaskCompletionSource<PhysicalFormationResult> completion
    )
    {
        Task<PhysicalFormationResult>? request = null;
        // The deadline is linked to the session's stop token and `timeout`, and its token is the
        // one handed to the transport.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalFormationResult result;
        try
        {
            // The send runs as its own task so it can still be awaited for cleanup after
            // `WaitAsync` has given up on it.
            request = Task.Run(() => owner.Transport.SendPhysicalFormationAsync(path, intent, deadline.Token));
            // `WaitAsync` only stops this wait on timeout or stop; the send itself may still be
            // running afterwards.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            result = PhysicalFormationFailure(
                owner.Stop.Token.IsCancellationRequested ? "account_disconnected"
                    : e is TimeoutException or OperationCanceledException ? "account_outcome_uncertain"
                    : "physical_formation_unavailable"
            );
            verifyConnection?.Invoke();
            lock (gate)
            {
                // Publishing inside the lock lets the caller learn of the failure before the
                // slower cleanup below finishes.
                completion.TrySetResult(
                    PublishPhysicalFormationLocked(owner, path, intent, previous, selection, organization, operation, result)
                );
            }

            early = true;
        }
        // Cleanup always runs: the send is awaited with its errors ignored, because a result
        // already exists. A fault in the deadline request or its disposal marks the run unclean.
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null) try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Clearing `Pending` frees the session for the next request, even if publishing below
            // reports a failure.
            owner.Pending = null;
            // An unclean run only changes what is delivered when nothing was published early; an
            // early caller already holds its failure result.
            if (!clean) result = PhysicalFormationFailure("account_cleanup_failed");
            if (!early)
                completion.TrySetResult(
                    PublishPhysicalFormationLocked(owner, path, intent, previous, selection, organization, operation, result)
                );
            // `Pending` was just cleared, so this drops `IsBusy` to false, but only for a session
            // that is still live.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    // Must be called with `gate` held. An invalid payload becomes a failure with a null formation,
    // so only validated formations from the matching organization are cached.
    private PhysicalFormationResult PublishPhysicalFormationLocked(
        Session owner, string path, PhysicalFormationRequest intent, PhysicalFormationSnapshot? previous,
        NativeSimulationContext? selection, Guid organization, long operation, PhysicalFormationResult result
    )
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return PhysicalFormationFailure("account_disconnected");
        if (!PhysicalFormationValidation.Matches(result, intent, path, previous)
            || result.Formation is not null && result.Formation.OrganizationId != organization)
            result = PhysicalFormationFailure("account_payload_invalid");
        var formation = result.Formation;
        if (formation is not null)
        {
            // The cached formation is tagged with its session so that a later session does not
            // reuse it.
            physicalFormationObserved = formation;
            physicalFormationOwner = owner;
        }
        // A successful save is turned into `auth_account_changed` in three cases: local operation
        // no longer holds, the native selection moved, or the account operation counter advanced
        // since admission. The returned formation is kept.
        if (
            result.Success && path == "/api/v1/organization-files/physical-formation/save"
            && (
                !UserAccountOperating.OperatesLocally(current.Snapshot)
                || CurrentNativeSelectionLocked() != selection || owner.AccountOperation != operation
            )
        )
            result = new PhysicalFormationResult(false, result.Formation, "auth_account_changed");
        // On the early path `Pending` is still set, so `IsBusy` stays true until the final cleanup
        // clears it.
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    // Failures carry no formation, so publishing them never replaces the cached snapshot.
    internal static PhysicalFormationResult PhysicalFormationFailure(string reason)
        => new(false, null, reason);

    // The four freight calls differ only in the endpoint path, which `AdmitPhysicalFreight` uses
    // to decide which checks apply.
    public Task<PhysicalFreightResult> ReadPhysicalFreightAsync(
        PhysicalFreightRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalFreight("/api/v1/organization-files/physical-freight/read", request, cancellationToken);

    public Task<PhysicalFreightResult> SetoutPhysicalFreightAsync(
        PhysicalFreightRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalFreight("/api/v1/organization-files/physical-freight/setout", request, cancellationToken);

    public Task<PhysicalFreightResult> PickupPhysicalFreightAsync(
        PhysicalFreightRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalFreight("/api/v1/organization-files/physical-freight/pickup", request, cancellationToken);

    public Task<PhysicalFreightResult> BeginPhysicalFreightCouplingAsync(
        PhysicalFreightRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalFreight("/api/v1/organization-files/physical-freight/begin-coupling", request, cancellationToken);

    public Task DrainPhysicalFreightAsync()
    {
        // Returns the most recently started freight worker, which includes its cleanup, so
        // awaiting it waits for that run to finish entirely.
        lock (gate) return physicalFreightWorker;
    }

    private Task<PhysicalFreightResult> AdmitPhysicalFreight(
        string path, PhysicalFreightRequest request, CancellationToken token)
    {
        // Cancellation is only checked here, before admission. Afterwards the token can only
        // abandon the caller's wait.
        token.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            // Rejections return completed failure results instead of throwing. The order of the
            // checks decides which reason is reported when several apply.
            if (session is not { Closing: false } owner)
                return Task.FromResult(PhysicalFreightFailure("account_disconnected"));
            if (!PhysicalFreightProtocol.ValidRequest(request, path))
                return Task.FromResult(PhysicalFreightFailure("physical_freight_request_invalid"));
            if (owner.Pending is not null)
                return Task.FromResult(PhysicalFreightFailure("account_busy"));
            var startupIntent = request.Startup;
            // A startup snapshot counts only if the same session object observed it.
            PhysicalStartupSnapshot? startup = ReferenceEquals(physicalStartupObservationOwner, owner)
                ? physicalStartupObserved : null;
            // Needs a runtime-owning startup whose session id equals the request's expected id,
            // whose mount, layout, revisions and runtime match the request scope, and that lists
            // the requested train.
            if (startup is not { OwnsRuntime: true }
                || startupIntent.ExpectedSessionId is not { } sessionId || startup.SessionId != sessionId
                || !SamePhysicalStartupScope(new PhysicalStartupRequest(
                    startup.MountId, startup.LayoutId, startup.CatalogRevision,
                    startup.DefinitionRevision, startup.RuntimeId, null), startupIntent)
                || !startup.Trains.Any(train => train.TrainId == request.TrainId))
                return Task.FromResult(PhysicalFreightFailure("physical_startup_changed"));
            // A cached freight snapshot is reused only if it has the same owner, the same train
            // and the same scope. Otherwise it is null: reads still proceed, but every mutation
            // fails the revision check below.
            var previous = ReferenceEquals(physicalFreightOwner, owner)
                && physicalFreightObserved is { } observed
                && observed.Freight.TrainId == request.TrainId
                && PhysicalFreightValidation.SameScope(observed.Scope, startupIntent)
                ? observed : null;
            NativeSimulationContext? selection = null;
            // Every path except read changes freight, so those paths also require a local
            // signed-in operator and an unchanged layout selection and catalog revision.
            if (path != "/api/v1/organization-files/physical-freight/read")
            {
                if (!UserAccountOperating.OperatesLocally(current.Snapshot)
                    || current.Snapshot.UserId is null)
                    return Task.FromResult(PhysicalFreightFailure("auth_required"));
                selection = CurrentNativeSelectionLocked();
                if (selection is null || selection.MountId != startupIntent.MountId
                    || selection.LayoutId != startupIntent.LayoutId
                    || selection.DefinitionRevision != startupIntent.ExpectedDefinitionRevision
                    || currentFiles.CatalogRevision != startupIntent.ExpectedCatalogRevision)
                    return Task.FromResult(PhysicalFreightFailure("organization_layout_selection_changed"));
                // Concurrency check against the cached snapshot. For example, cached `Revision` 7
                // with `ExpectedRevision` 6 yields `physical_freight_changed`. Begin-coupling also
                // needs `CanCouple`, no active coupling cut, a known position, and the requested
                // cut among the cuts.
                if (previous is null || request.Change.ExpectedRevision != previous.Freight.Revision
                    || request.Change.ExpectedFormationRevision != previous.Freight.FormationRevision
                    || request.ExpectedControlRevision != previous.ControlRevision
                    || !PhysicalFreightValidation.ValidPosition(request.Position)
                    || path == "/api/v1/organization-files/physical-freight/begin-coupling"
                    && !(previous.CanCouple &&
                        previous.CouplingCutId is null && previous.Position is not null
                        && previous.Freight.Cuts.Any(row =>
                            row.CutId == request.Change.CutId)))
                    return Task.FromResult(PhysicalFreightFailure("physical_freight_changed"));
            }
            // Asynchronous continuations keep awaiting callers from running inline while
            // `TrySetResult` is called under `gate`.
            var completion = new TaskCompletionSource<PhysicalFreightResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // The operation counter is captured at admission so that publishing can detect an
            // account change made in between.
            var operation = owner.AccountOperation;
            // One task fills both `Pending`, which blocks other requests on this session, and the
            // freight drain handle. `startup` is non-null here because the check above passed.
            physicalFreightWorker = owner.Pending = Task.Run(() => RunPhysicalFreightAsync(
                owner, path, request, previous, selection, startup.OrganizationId, operation, completion));
            // The caller's token cancels only this wait; the worker still runs and publishes.
            return completion.Task.WaitAsync(token);
        }
    }

    // Follows the same send, early publish, cleanup and final publish sequence as the formation
    // runner, with freight failure reasons.
    private async Task RunPhysicalFreightAsync(
        Session owner, string path, PhysicalFreightRequest intent,
        PhysicalFreightSnapshot? previous, NativeSimulationContext? selection,
        Guid organization, long operation,
        TaskCompletionSource<PhysicalFreightResult> completion)
    {
        Task<PhysicalFreightResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        PhysicalFreightResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendPhysicalFreightAsync(path, intent, deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            result = PhysicalFreightFailure(
                owner.Stop.Token.IsCancellationRequested ? "account_disconnected"
                    : e is TimeoutException or OperationCanceledException ? "account_outcome_uncertain"
                    : "physical_freight_unavailable");
            verifyConnection?.Invoke();
            lock (gate)
                completion.TrySetResult(PublishPhysicalFreightLocked(
                    owner, path, intent, previous, selection, organization, operation, result));
            early = true;
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        // Send errors are ignored here because `result` was already chosen from the `WaitAsync`
        // outcome.
        if (request is not null) try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            owner.Pending = null;
            // Like formation, the cleanup failure reaches the caller only when nothing was
            // published early.
            if (!clean) result = PhysicalFreightFailure("account_cleanup_failed");
            if (!early)
                completion.TrySetResult(PublishPhysicalFreightLocked(
                    owner, path, intent, previous, selection, organization, operation, result));
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    // Must be called with `gate` held. The freight is cached only after it passes `Matches`
    // against the request, path and previous snapshot, and belongs to the organization captured at
    // admission.
    private PhysicalFreightResult PublishPhysicalFreightLocked(
        Session owner, string path, PhysicalFreightRequest intent,
        PhysicalFreightSnapshot? previous, NativeSimulationContext? selection,
        Guid organization, long operation, PhysicalFreightResult result)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return PhysicalFreightFailure("account_disconnected");
        if (!PhysicalFreightValidation.Matches(result, intent, path, previous)
            || result.Freight is not null && result.Freight.OrganizationId != organization)
            result = PhysicalFreightFailure("account_payload_invalid");
        var freight = result.Freight;
        if (freight is not null)
        {
            physicalFreightObserved = freight;
            physicalFreightOwner = owner;
        }
        // Every successful mutating path is rechecked against local operation, selection and
        // operation counter. A read is never downgraded.
        if (result.Success && path != "/api/v1/organization-files/physical-freight/read"
            && (!UserAccountOperating.OperatesLocally(current.Snapshot)
                || CurrentNativeSelectionLocked() != selection || owner.AccountOperation != operation))
            result = new PhysicalFreightResult(false, result.Freight, "auth_account_changed");
        current = current with { IsBusy = owner.Pending is not null };
        QueueNotificationLocked();
        return result;
    }

    internal static PhysicalFreightResult PhysicalFreightFailure(string reason)
        => new(false, null, reason);

    // Returns the cached snapshot only when all of these hold: the session is live and observed
    // it, the cache operation equals the current account operation, the snapshot is valid, and its
    // hosted identity matches. Otherwise it returns null.
    public PhysicalHostedTurnoutSnapshot? CurrentPhysicalHostedTurnouts
    {
        get
        {
            lock (gate)
                return session is { Closing: false } owner
                    && ReferenceEquals(physicalHostedTurnoutObservationOwner, owner)
                    && owner.AccountOperation == physicalHostedTurnoutCacheOperation
                    && physicalHostedTurnoutObserved is { } observed
                    && PhysicalHostedTurnoutValidation.ValidSnapshot(observed)
                    && HostedIdentityMatchesLocked(observed)
                    ? observed : null;
        }
    }

    public Task<PhysicalHostedTurnoutResult> ReadPhysicalHostedTurnoutsAsync(
        PhysicalHostedTurnoutRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalHostedTurnouts(
            "/api/v1/organization-files/physical-hosted-turnouts/read", request, cancellationToken, false);

    // The caller's path is passed through unchanged, and the final flag is false, as for a plain
    // read.
    public Task<PhysicalHostedTurnoutResult> SendPhysicalHostedTurnoutsAsync(
        string path, PhysicalHostedTurnoutRequest request,
        CancellationToken cancellationToken = default)
        => AdmitPhysicalHostedTurnouts(path, request, cancellationToken, false);

    // Uses the same read endpoint as `ReadPhysicalHostedTurnoutsAsync`; the two differ only in the
    // final flag.
    public Task<PhysicalHostedTurnoutResult> ObservePhysicalHostedTurnoutsAsync(
        PhysicalHostedTurnoutRequest request, CancellationToken cancellationToken = default)
        => AdmitPhysicalHostedTurnouts(
            "/api/v1/organization-files/physical-hosted-turnouts/read", request, cancellationToken, true);

    // Waits for both hosted-turnout workers, so a drain covers regular and observe requests
    // together.
    public Task DrainPhysicalHostedTurnoutsAsync()
    {
        lock (gate)
            return Task.WhenAll(physicalHostedTurnoutWorker, physicalHostedTurnoutObserveWorker);
    }

    // Must be called with `gate` held. Resetting the owner and the operation to 0 makes the
    // `CurrentPhysicalHostedTurnouts` getter return null until a new snapshot is stored.
    private void ClearPhysicalHostedTurnoutCacheLocked()
    {
        physicalHostedTurnoutObserved = null;
        physicalHostedTurnoutObservationOwner = null;
        physicalHostedTurnoutCacheUser = null;
        physicalHostedTurnoutCacheOperation = 0;
        physicalHostedTurnoutCacheSelection = null;
    }
}
