/*
 * Admits and runs rule-notification triage requests, and keeps a bounded cache of
 * sensor-calibration runs, with all shared state read and written under the gate lock. Triage
 * admission checks the session, request, auth and selection, marks the account busy and stores a
 * background run in the session's Pending slot. That run bounds the request by a timeout and the
 * session's stop token, delivers one result, waits for cleanup, then clears Pending and busy. The
 * calibration cache is bound to one session, account snapshot, organization and mount, and is
 * shown only while all still match. Receipts merge into it only under revision, identity,
 * pass-prefix and lifecycle rules.
 */
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Immutable;
using System.Linq;
namespace RenvaTor.Presentation.Accounts;
internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient, INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient, INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient
    , IUserAccountClient, ISimulationSessionClient, ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient, IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient, IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient, IPhysicalFreightClient
    , IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient
    , IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{
    /// <summary>
    /// Admits one timeout-bounded rule-notification triage request. Timeout or cancellation yields a failure without a receipt.
    /// </summary>
    private Task<RuleNotificationTriageResult> AdmitRuleNotificationTriage(string path, RuleNotificationTriageRequest intent, CancellationToken token)
    {
        // Caller cancellation is checked before any state is touched, so a request cancelled up
        // front never marks the account busy.
        token.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            // Checks run in a fixed order and the first failure names the reason. A closing
            // session with an invalid request reports account_disconnected, not
            // rule_notification_request_invalid.
            if (owner is null || owner.Closing) return Task.FromResult(NotificationFailure("account_disconnected"));
            if (!RuleNotificationProtocol.ValidRequest(intent)) return Task.FromResult(NotificationFailure("rule_notification_request_invalid"));
            // Only one Pending operation per session is admitted; a second caller gets
            // account_busy until the running one clears the slot.
            if (owner.Pending is not null) return Task.FromResult(NotificationFailure("account_busy"));
            if (!UserAccountOperating.OperatesLocally(current.Snapshot) || current.Snapshot.UserId is not { } actor || actor == Guid.Empty)
                return Task.FromResult(NotificationFailure("auth_required"));
            var selection = CurrentNativeSelectionLocked();
            // The native selection must still match the intent's mount, organization and layout
            // exactly, so a triage aimed at a previously selected layout is refused.
            if (selection is null || selection.MountId != intent.MountId || selection.OrganizationId != intent.OrganizationId || selection.LayoutId != intent.LayoutId)
                return Task.FromResult(NotificationFailure("organization_layout_selection_changed"));
            // Asynchronous continuations keep the caller's awaiting code from running inline when
            // the result is set inside the gate lock.
            var completion = new TaskCompletionSource<RuleNotificationTriageResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The session's operation counter is captured at admission and handed through to
            // delivery, tying the result to this admission.
            long operation = owner.AccountOperation;
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // Pending is assigned while the lock is still held, so no other admission can slip in
            // between the busy check and the start of the run.
            owner.Pending = Task.Run(() => RunRuleNotificationTriageAsync(owner, path, intent, selection, actor, operation, completion));
            // Cancelling the caller's token ends only this wait; the background run continues, and
            // the account stays busy until it finishes.
            return completion.Task.WaitAsync(token);
        }
    }

    private async Task RunRuleNotificationTriageAsync(Session owner, string path, RuleNotificationTriageRequest intent, NativeSimulationContext selection, Guid actor, long operation, TaskCompletionSource<RuleNotificationTriageResult> completion)
    {
        // The deadline token comes from the session's stop token and the timeout, and is what the
        // echo request itself observes.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        Task<RuleNotificationTriageResult>? request = null;
        bool early = false;
        RuleNotificationTriageResult result;
        try
        {
            // The request task is kept outside the try so that, after a timeout, cleanup can still
            // wait for it to actually stop.
            request = Task.Run(() => EchoRuleNotificationTriageAsync(owner, path, intent, selection, actor, operation, deadline.Token));
            // WaitAsync throws TimeoutException when the timeout elapses first, or
            // OperationCanceledException when the session is stopped.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A stopped session always reports account_disconnected. A timeout or cancellation
            // reports account_outcome_uncertain, since the request may already have been handled.
            // Any other exception reports rule_notification_unavailable.
            result = NotificationFailure(owner.Stop.Token.IsCancellationRequested ? "account_disconnected"
                : ex is TimeoutException or OperationCanceledException ? "account_outcome_uncertain" : "rule_notification_unavailable");
            verifyConnection?.Invoke();
            // On failure the caller is answered at once instead of waiting for cleanup, and early
            // stops the result from being delivered a second time.
            lock (gate) { completion.TrySetResult(DeliverNotificationTriage(owner, path, intent, actor, operation, Stable(selection), result)); early = true; }
        }
        bool clean = true;
        // Cancellation of the deadline is requested before the abandoned request is awaited, so a
        // timed-out request is told to stop rather than left to run on.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            // The request's own outcome is already decided or delivered, so its exceptions here
            // are ignored.
            try { await request.ConfigureAwait(false); } catch { }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            owner.Pending = null;
            // A cleanup failure replaces the result, but only reaches the caller when nothing was
            // delivered early.
            if (!clean) result = NotificationFailure("account_cleanup_failed");
            if (!early) completion.TrySetResult(DeliverNotificationTriage(owner, path, intent, actor, operation, Stable(selection), result));
            // Busy is reset only if this session is still current and open, so a replaced or
            // closing session does not touch the newer account state.
            if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = false };
                QueueNotificationLocked();
            }
        }
    }

    private static RuleNotificationTriageResult NotificationFailure(string reason) => new(false, null, null, reason);
    public ImmutableArray<SensorCalibrationSnapshot> CurrentSensorCalibrations { get { verifyConnection?.Invoke(); lock (gate) return VisibleSensorCalibrationsLocked(); } }

    // Returns the cached runs only when connected, when the cache belongs to the current session
    // and account snapshot, and when the current speed-profile files scope has the same
    // organization and mount. Otherwise it returns an empty array without clearing anything.
    private ImmutableArray<SensorCalibrationSnapshot> VisibleSensorCalibrationsLocked()
    {
        var owner = session;
        if (owner is null || owner.Closing || !current.IsConnected
            || !ReferenceEquals(sensorCalibrationCacheOwner, owner)
            || sensorCalibrationAccount != current.Snapshot)
            return ImmutableArray<SensorCalibrationSnapshot>.Empty;
        var files = CurrentSpeedProfileFilesLocked();
        return files.OrganizationId == sensorCalibrationOrganizationId
            && files.MountId == sensorCalibrationMountId
            ? sensorCalibrations
            : ImmutableArray<SensorCalibrationSnapshot>.Empty;
    }

    // Bumping the tenure makes every receipt captured before this clear fail the tenure check in
    // SensorCalibrationReceiptAcceptedLocked.
    private void ClearSensorCalibrationCacheLocked()
    {
        sensorCalibrationCacheOwner = null;
        sensorCalibrationAccount = null;
        sensorCalibrationOrganizationId = null;
        sensorCalibrationMountId = null;
        sensorCalibrations = ImmutableArray<SensorCalibrationSnapshot>.Empty;
        ++sensorCalibrationTenure;
    }

    private void BindSensorCalibrationCacheLocked(Session owner, UserAccountSnapshot account, Guid organizationId, Guid mountId)
    {
        // The first binding wins; moving to another owner or scope requires a clear first.
        if (sensorCalibrationCacheOwner is not null) return;
        sensorCalibrationCacheOwner = owner;
        sensorCalibrationAccount = account;
        sensorCalibrationOrganizationId = organizationId;
        sensorCalibrationMountId = mountId;
    }

    // Begin is admitted when the cache would not apply to this session anyway, when the table is
    // below its bound, or when at least one saved and retained run could be evicted to make room.
    // A full table of unsaved or unretained runs refuses it.
    private bool CanAdmitBeginSensorCalibrationLocked(Session owner)
    {
        return !SensorCalibrationCacheMatchesLocked(owner)
            || sensorCalibrations.Length < MaximumTracedConnections
            || sensorCalibrations.Any(row => row.Saved && row.Retained);
    }

    private SensorCalibrationSnapshot? FindSensorCalibrationLocked(Session owner, Guid runId)
    {
        if (!SensorCalibrationCacheMatchesLocked(owner)) return null;
        foreach (var row in sensorCalibrations)
            if (row.RunId == runId) return row;
        return null;
    }

    private bool SensorCalibrationCacheMatchesLocked(Session owner)
    {
        if (!ReferenceEquals(sensorCalibrationCacheOwner, owner) || sensorCalibrationAccount != current.Snapshot)
            return false;
        var files = CurrentSpeedProfileFilesLocked();
        return files.OrganizationId == sensorCalibrationOrganizationId && files.MountId == sensorCalibrationMountId;
    }

    // Only a completed complementary organization read may clear an existing binding. A recovery/mount/layout
    // response must not erase an unresolved begin/save cache merely because its file scope is incomplete.
    private void ForgetSensorCalibrationsOnFilesLocked(Session owner, OrganizationFilesResult result)
    {
        // Results for another session or a stale account snapshot are ignored, as is any result
        // when nothing is bound.
        if (!ReferenceEquals(sensorCalibrationCacheOwner, owner) || sensorCalibrationAccount is null || result.Account != current.Snapshot) return;
        var files = result.Files;
        if (files.MountId is { } mount && files.OrganizationId is { } organization)
        {
            // With a complete scope, the cache is cleared only when mount or organization differs;
            // the same scope keeps it intact.
            if (mount != sensorCalibrationMountId || organization != sensorCalibrationOrganizationId) ClearSensorCalibrationCacheLocked();
            return;
        }
        // A successful read that reports no mount clears the cache. A failed read, or one with a
        // mount but no organization, leaves it alone.
        if (result.Success && files.MountId is null) ClearSensorCalibrationCacheLocked();
    }

    /// <summary>
    /// A mutation receives a snapshot captured before dispatch. If another connection for the account
    /// in this process replaced the table while that request was outstanding, the older receipt is stale:
    /// committed rows, however, are immutably idempotent and are therefore merged without policy widening.
    /// </summary>
    private bool SensorCalibrationReceiptAcceptedLocked(Session owner, FileRequest pending, string path, SensorCalibrationSnapshot value, long tenure, bool apply = false)
    {
        // Any change since dispatch rejects the receipt: a clear (tenure), a replaced or closing
        // session, a new account snapshot, or a cache scope different from the receipt's.
        if (tenure != sensorCalibrationTenure || !ReferenceEquals(session, owner) || owner.Closing
            || pending.Account != current.Snapshot || !ReferenceEquals(sensorCalibrationCacheOwner, owner)
            || sensorCalibrationAccount != pending.Account
            || sensorCalibrationOrganizationId != value.Scope.OrganizationId || sensorCalibrationMountId != value.Scope.MountId)
            return false;
        var files = CurrentSpeedProfileFilesLocked();
        if (files.MountId != value.Scope.MountId || files.OrganizationId != value.Scope.OrganizationId) return false;
        int index = -1;
        for (int i = 0; i < sensorCalibrations.Length; ++i)
            if (sensorCalibrations[i].RunId == value.RunId) { index = i; break; }
        if (index < 0)
        {
            // A run not yet in the table cannot be introduced by an arm receipt, and is refused
            // once the runs that are not both saved and retained already fill the bound.
            if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/arm" || sensorCalibrations.Count(row => !row.Saved || !row.Retained) >= MaximumTracedConnections) return false;
            // Without apply this is only a check and leaves the table unchanged.
            if (!apply) return true;
            EvictSavedRetainedSensorCalibrationsLocked();
            // If eviction could not make room, the receipt is refused rather than letting the
            // table grow past its bound.
            if (sensorCalibrations.Length >= MaximumTracedConnections) return false;
            sensorCalibrations = sensorCalibrations.Add(value);
            return true;
        }
        var prior = sensorCalibrations[index];
        // For a known run, the revision may stay equal or rise, so a replayed receipt is accepted.
        // Identity fields must match, earlier passes must be a prefix of the new ones, and
        // lifecycle flags must not go back.
        if (value.Revision < prior.Revision || !SameImmutableSensorCalibration(prior, value)
            || !AcceptedPassPrefix(prior.AcceptedPasses, value.AcceptedPasses)
            || !ConsistentLifecycle(prior, value)) return false;
        if (apply) sensorCalibrations = sensorCalibrations.SetItem(index, value);
        return true;
    }

    /// <summary>
    /// The table has a fixed bound. Room is made only by dropping runs that are both saved and retained.
    /// </summary>
    private void EvictSavedRetainedSensorCalibrationsLocked()
    {
        // Each pass removes the first saved and retained row. The loop stops once below the bound,
        // or returns with the table still full when no such row remains.
        while (sensorCalibrations.Length >= MaximumTracedConnections)
        {
            int index = -1;
            for (int i = 0; i < sensorCalibrations.Length; ++i)
                if (sensorCalibrations[i].Saved && sensorCalibrations[i].Retained) { index = i; break; }
            if (index < 0) return;
            sensorCalibrations = sensorCalibrations.RemoveAt(index);
        }
    }

    // Compares every field that identifies a run and its scope. Revision, passes and lifecycle
    // flags are left to the other checks.
    private static bool SameImmutableSensorCalibration(SensorCalibrationSnapshot prior, SensorCalibrationSnapshot value) =>
        prior.RunId == value.RunId
        && prior.Scope.MountId == value.Scope.MountId && prior.Scope.OrganizationId == value.Scope.OrganizationId
        && prior.Scope.LayoutId == value.Scope.LayoutId && prior.Scope.CatalogRevision == value.Scope.CatalogRevision
        && prior.Scope.DefinitionRevision == value.Scope.DefinitionRevision && prior.Scope.RuntimeId == value.Scope.RuntimeId
        && prior.Scope.SessionId == value.Scope.SessionId && prior.Scope.TrainId == value.Scope.TrainId
        && prior.Scope.LocomotiveId == value.Scope.LocomotiveId && prior.Scope.OperatorId == value.Scope.OperatorId
        && prior.FirstDetector == value.FirstDetector && prior.SecondDetector == value.SecondDetector
        && prior.DistanceMm.Equals(value.DistanceMm) && prior.ScaleRatio.Equals(value.ScaleRatio)
        && prior.MetadataDigest == value.MetadataDigest && prior.StartedAtUtc == value.StartedAtUtc && prior.Origin == value.Origin;
    private static bool AcceptedPassPrefix(System.Collections.Immutable.ImmutableArray<SensorCalibrationPass> prior, System.Collections.Immutable.ImmutableArray<SensorCalibrationPass> current)
    {
        // Default arrays are rejected outright. For example, a prior [a,b] accepts [a,b] or
        // [a,b,c] but rejects [a,c] or [a].
        if (prior.IsDefault || current.IsDefault || prior.Length > current.Length) return false;
        for (int i = 0; i < prior.Length; ++i) if (prior[i] != current[i]) return false;
        return true;
    }
    // Finished, Retained and Saved may only turn on, never off. Once a completion time is set, a
    // later receipt must carry the same time.
    private static bool ConsistentLifecycle(SensorCalibrationSnapshot prior, SensorCalibrationSnapshot value) =>
        (!prior.Finished || value.Finished) && (!prior.Retained || value.Retained) && (!prior.Saved || value.Saved)
        && (prior.CompletedAtUtc is not { } priorTime || value.CompletedAtUtc == priorTime);

    // Every calibration call goes through AdmitSensorCalibration and differs only in the endpoint
    // path; the arm path is also matched verbatim in the receipt check.
    public Task<SensorCalibrationResult> BeginSensorCalibrationAsync(BeginSensorCalibrationRequest request, CancellationToken cancellationToken = default) =>
        AdmitSensorCalibration("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/begin", request, cancellationToken);
    public Task<SensorCalibrationResult> ArmSensorCalibrationAsync(ArmSensorCalibrationRequest request, CancellationToken cancellationToken = default) =>
        AdmitSensorCalibration("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/arm", request, cancellationToken);
    public Task<SensorCalibrationResult> ReadSensorCalibrationAsync(ReadSensorCalibrationRequest request, CancellationToken cancellationToken = default) =>
        AdmitSensorCalibration("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/read", request, cancellationToken);
    public Task<SensorCalibrationResult> FinishSensorCalibrationAsync(FinishSensorCalibrationRequest request, CancellationToken cancellationToken = default) =>
        AdmitSensorCalibration("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/finish", request, cancellationToken);
    public Task<SensorCalibrationResult> CancelSensorCalibrationAsync(CancelSensorCalibrationRequest request, CancellationToken cancellationToken = default) =>
        AdmitSensorCalibration("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/cancel", request, cancellationToken);
    public Task<SensorCalibrationResult> SaveSensorCalibrationAsync(SaveSensorCalibrationRequest request, CancellationToken cancellationToken = default) =>
        AdmitSensorCalibration("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/save", request, cancellationToken);
    // The worker task is read under the gate, so callers get the task that was current at that
    // moment.
    public Task DrainSensorCalibrationAsync() { lock (gate) return sensorCalibrationWorker; }
}
