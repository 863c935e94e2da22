/*
 * Admits sensor-calibration requests for locomotive speed profiles, runs each one on a background
 * worker, and publishes its outcome into the shared account, organization-files and native
 * layout-selection state. AdmitSensorCalibration runs its checks under gate, marks the account
 * busy and starts RunSensorCalibrationAsync. The worker sends through the session transport with a
 * timeout, cleans up its deadline, then clears owner.Pending under gate and hands its result to
 * PublishSensorCalibrationLocked. Publishing re-validates the receipt and records files through
 * RecordNativeFilesLocked, which refreshes, restores or clears nativeSelection. The closing
 * methods forward simulation-session calls to AdmitSimulation, each with its own endpoint path.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Presentation.Accounts;
internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient, INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient, INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient, ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient, IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient, IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{
    // Every refusal returns an already-completed task, so nothing is sent and no state changes
    // until all checks pass. The returned task is the completion's task behind WaitAsync, so a
    // cancelled caller stops waiting but the worker still runs to the end.
    private Task<SensorCalibrationResult> AdmitSensorCalibration(string path, object? intent, CancellationToken cancellationToken)
    {
        // Cancellation is checked before verifyConnection and before taking gate, so a cancelled
        // caller never waits on the lock.
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The session is read once into owner, so the checks and the worker refer to one
            // Session even if the session field is later replaced.
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(UserAccountHttpTransport.SensorCalibrationFailure("account_disconnected"));
            // On success exactly one out request is non-null, and its type matches the endpoint
            // path.
            if (!ValidTypedSensorCalibration(
                    path,
                    intent,
                    out var begin,
                    out var arm,
                    out var read,
                    out var finish,
                    out var cancel,
                    out var save))
                return Task.FromResult(SensorCalibrationRefusal("sensor_calibration_request_invalid", null));
            // A session admits one operation at a time; owner.Pending is set when the worker
            // starts and cleared in the worker's final locked block.
            if (owner.Pending is not null)
                return Task.FromResult(SensorCalibrationRefusal("account_busy", MountOf(begin, arm, read, finish, cancel, save)));
            // Sending needs a connected, locally operating account with both a user id and an
            // authorized organization.
            if (!current.IsConnected || !UserAccountOperating.OperatesLocally(current.Snapshot) ||
                current.Snapshot.UserId is null || current.Snapshot.AuthorizedOrganizationId is null)
                return Task.FromResult(SensorCalibrationRefusal("auth_required", MountOf(begin, arm, read, finish, cancel, save)));

            // MountOf is called only after validation succeeded, because it falls through to
            // save!.MountId when every other request is null.
            var mount = MountOf(begin, arm, read, finish, cancel, save);
            var files = CurrentSpeedProfileFilesLocked();
            // The request's mount must be the one the captured files belong to, under the
            // organization the account is authorized for.
            if (files.OrganizationId != current.Snapshot.AuthorizedOrganizationId || files.MountId != mount)
                return Task.FromResult(SensorCalibrationRefusal("organization_mount_changed", mount));
            // Files that are changing or stopping refuse all six kinds of calibration call.
            if (files.IsChanging)
                return Task.FromResult(SensorCalibrationRefusal("organization_files_changing", mount));
            if (files.IsStopping)
                return Task.FromResult(SensorCalibrationRefusal("organization_files_stopping", mount));
            // Begin needs the native layout selection to match the startup's mount, layout,
            // definition revision and organization, and the files' catalog revision to match the
            // expected one.
            if (begin is not null)
            {
                var startup = begin.Startup;
                var native = CurrentNativeSelectionLocked();
                if (native is null || native.MountId != startup.MountId || native.LayoutId != startup.LayoutId ||
                    native.DefinitionRevision != startup.ExpectedDefinitionRevision || native.OrganizationId != current.Snapshot.AuthorizedOrganizationId ||
                    files.CatalogRevision != startup.ExpectedCatalogRevision)
                    return Task.FromResult(SensorCalibrationRefusal("organization_layout_selection_changed", mount));
                if (!OwnsPhysicalStartupLocked(owner, startup))
                    return Task.FromResult(SensorCalibrationRefusal("physical_startup_changed", mount));
                // Ownership of the startup is checked before capacity, so a changed startup is
                // reported as such even when capacity is also exhausted.
                if (!CanAdmitBeginSensorCalibrationLocked(owner))
                    return Task.FromResult(SensorCalibrationRefusal("sensor_calibration_capacity", mount));
            }
            else if (arm is not null)
            {
                // Arm looks up its run by id; a run recorded under a different mount counts as
                // missing.
                var found = FindSensorCalibrationLocked(owner, arm.RunId);
                if (found is null || found.Scope.MountId != arm.MountId)
                    return Task.FromResult(SensorCalibrationRefusal("sensor_calibration_run_missing", mount));
                if (found.Retained)
                    return Task.FromResult(SensorCalibrationRefusal("sensor_calibration_released", mount));
                if (!OwnsPhysicalScopeLocked(owner, found.Scope))
                    return Task.FromResult(SensorCalibrationRefusal("physical_startup_changed", mount));
            }
            else if (save is not null && files.CatalogRevision != save.ExpectedCatalogRevision)
            {
                // Only save carries an expected catalog revision and is refused on a mismatch
                // before sending; read, finish and cancel reach the send with only the common
                // checks.
                return Task.FromResult(SensorCalibrationRefusal("organization_catalog_revision_conflict", mount));
            }
            // files.OrganizationId and files.MountId are non-null here because both were compared
            // equal to non-null values above.
            BindSensorCalibrationCacheLocked(owner, current.Snapshot, files.OrganizationId!.Value, files.MountId!.Value);
            // Tenure is read after binding, and PublishSensorCalibrationLocked rejects the reply
            // if sensorCalibrationTenure has moved on by then.
            var tenure = sensorCalibrationTenure;
            // The selection as it stood before the call travels with the pending request so a
            // failed reply can bring it back.
            var nativeBefore = CurrentNativeSelectionLocked();
            if (save is not null)
            {
                // A save advances the account operation count and drops the native selection at
                // once, so SimulationContext returns null while the save is in flight.
                owner.AccountOperation++;
                nativeSelection = null;
            }
            // The expected catalog revision is the save's own when saving and otherwise the
            // current files' revision.
            var pending = new FileRequest("/api/v1/organization-files", null, mount, null, current.Snapshot, owner.AccountOperation, null, save?.ExpectedCatalogRevision ?? files.CatalogRevision, nativeBefore);
            // RunContinuationsAsynchronously keeps the caller's continuations from running inline
            // when the worker sets the result while holding gate.
            var completion = new TaskCompletionSource<SensorCalibrationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // intent is non-null because validation matched it to a typed request; Task.Run starts
            // the worker without holding gate for its sends.
            sensorCalibrationWorker = owner.Pending = Task.Run(() => RunSensorCalibrationAsync(owner, pending, path, intent!, tenure, completion));
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // A reply is delivered either early, from the catch block while cleanup is still pending, or
    // late, after cleanup; earlyResult ensures only one publish happens.
    private async Task RunSensorCalibrationAsync(Session owner, FileRequest pending, string path, object intent, long tenure, TaskCompletionSource<SensorCalibrationResult> completion)
    {
        Task<SensorCalibrationResult>? request = null;
        // The deadline's token is built from the session stop token and the timeout, and is the
        // token passed to the transport.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var earlyResult = false;
        SensorCalibrationResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendSensorCalibrationAsync(path, intent, deadline.Token));
            // WaitAsync can stop waiting on timeout or session stop while the send keeps running;
            // that is why request is awaited again during cleanup.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Session stop maps to account_disconnected; a timeout or cancellation means the send
            // did not finish, so its outcome is uncertain; any other exception maps to
            // organization_files_unavailable.
            result = UserAccountHttpTransport.SensorCalibrationFailure(owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException ? "account_outcome_uncertain" : "organization_files_unavailable");
            // verifyConnection runs outside gate and its exceptions are swallowed so the failure
            // still reaches the caller.
            try { verifyConnection?.Invoke(); } catch { }
            lock (gate)
            {
                // Published with busy: true because cleanup has not run yet; the caller gets its
                // answer now and IsBusy is cleared after cleanup.
                try { completion.TrySetResult(PublishSensorCalibrationLocked(owner, pending, path, intent, tenure, result, busy: true)); }
                catch { completion.TrySetResult(UserAccountHttpTransport.SensorCalibrationFailure("account_cleanup_failed")); }
                earlyResult = true;
            }
        }
        // clean records whether cancelling, disposing the deadline and verifying the connection
        // all succeeded; the send's own exception is ignored here because its result was already
        // taken.
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        try { verifyConnection?.Invoke(); } catch { clean = false; }
        lock (gate)
        {
            // Pending is cleared before anything else so a later throw in this block cannot leave
            // the session refusing every call as busy.
            owner.Pending = null;
            try
            {
                if (earlyResult)
                {
                    // After an early result only the busy flag is left to reset, and only while
                    // this session is still the current one.
                    if (session == owner && !owner.Closing)
                    {
                        current = current with { IsBusy = false };
                        QueueNotificationLocked();
                    }
                }
                else
                {
                    // A reply received normally is still turned into account_cleanup_failed when
                    // any cleanup step failed.
                    if (!clean)
                        result = UserAccountHttpTransport.SensorCalibrationFailure("account_cleanup_failed");
                    completion.TrySetResult(PublishSensorCalibrationLocked(owner, pending, path, intent, tenure, result, busy: false));
                }
            }
            catch { completion.TrySetResult(UserAccountHttpTransport.SensorCalibrationFailure("account_cleanup_failed")); }
        }
    }

    // Only success or a sensor_calibration_revision_conflict may keep calibration data. For
    // example, a failure with organization_files_unavailable passes the checks, has Calibration
    // and Profiles cleared, and still has its account and files published.
    private SensorCalibrationResult PublishSensorCalibrationLocked(Session owner, FileRequest pending, string path, object? intent, long tenure, SensorCalibrationResult result, bool busy)
    {
        // A reply for a replaced or closing session changes no state.
        if (session != owner || owner.Closing)
            return UserAccountHttpTransport.SensorCalibrationFailure("account_disconnected");
        // A tenure change since admission means the calibration cache was rebound, so the receipt
        // is treated as invalid.
        if (tenure != sensorCalibrationTenure)
            return SensorCalibrationReceiptFailure("account_payload_invalid", busy);
        var conflict = !result.Success && result.ErrorMessage == "sensor_calibration_revision_conflict";
        // A success must match its path and intent; a conflict is checked only when it carries a
        // calibration.
        if (result.Success && !SensorCalibrationValidation.Matches(result, path, intent) ||
            conflict && result.Calibration is not null && !SensorCalibrationValidation.Matches(result, path, intent))
            return SensorCalibrationReceiptFailure("account_payload_invalid", busy);
        if ((result.Success || conflict) &&
            result.Calibration is { } calibration &&
            !SensorCalibrationReceiptAcceptedLocked(owner, pending, path, calibration, tenure))
            return SensorCalibrationReceiptFailure("account_payload_invalid", busy);
        // Failures other than a conflict drop calibration and profiles before the files are
        // published.
        if (!result.Success && !conflict)
            result = result with { Calibration = null, Profiles = null };
        // Files are published and recorded even for a failed reply, so account and file state
        // follow the server's answer.
        var applied = PublishFilesLocked(owner, pending, new OrganizationFilesResult(result.Success, result.Account, result.Files, result.ErrorMessage), busy);
        var applyResult = RecordNativeFilesLocked(owner, pending, applied);
        // Profiles survive only if recording the files succeeded.
        var profiles = applyResult.Success ? result.Profiles : null;
        var publish = new SensorCalibrationResult(applyResult.Success, applyResult.Account, applyResult.Files, result.Calibration, profiles, applyResult.ErrorMessage);
        // Recomputed because recording may have changed success and error message.
        conflict = !publish.Success && publish.ErrorMessage == "sensor_calibration_revision_conflict";
        // The receipt checks are repeated on the recorded result, this time with apply: true.
        if (publish.Calibration is not null && (publish.Success || conflict) &&
            (!SensorCalibrationValidation.Matches(publish, path, intent) ||
             !SensorCalibrationReceiptAcceptedLocked(owner, pending, path, publish.Calibration, tenure, apply: true)))
            publish = new SensorCalibrationResult(false, publish.Account, publish.Files, null, null, "account_payload_invalid");
        if (!publish.Success && !conflict)
            publish = publish with { Calibration = null, Profiles = null };
        return publish;
    }

    // Sets IsBusy from busy: the early path keeps it true until the worker's cleanup clears it,
    // the late path sets it false.
    private SensorCalibrationResult SensorCalibrationReceiptFailure(string reason, bool busy)
    {
        current = current with { IsBusy = busy };
        QueueNotificationLocked();
        var files = CurrentSpeedProfileFilesLocked();
        return new SensorCalibrationResult(false, current.Snapshot, files, null, null, reason);
    }

    // The observed startup must belong to this session and own the runtime; it is rebuilt as a
    // request, compared by SamePhysicalStartupScope, and the expected session id must also match.
    private bool OwnsPhysicalStartupLocked(Session owner, PhysicalStartupRequest startup)
    {
        if (physicalStartupObservationOwner != owner || physicalStartupObserved is not { OwnsRuntime: true } observed ||
            !SamePhysicalStartupScope(new PhysicalStartupRequest(
                    observed.MountId,
                    observed.LayoutId,
                    observed.CatalogRevision,
                    observed.DefinitionRevision,
                    observed.RuntimeId,
                    observed.SessionId),
                startup))
            return false;
        return startup.ExpectedSessionId == observed.SessionId;
    }

    private bool OwnsPhysicalScopeLocked(Session owner, SensorCalibrationScope scope)
    {
        // A run's scope is still owned only when all six fields equal the observed startup owned
        // by this session.
        return physicalStartupObservationOwner == owner && physicalStartupObserved is { OwnsRuntime: true } observed &&
               observed.MountId == scope.MountId && observed.LayoutId == scope.LayoutId &&
               observed.CatalogRevision == scope.CatalogRevision &&
               observed.DefinitionRevision == scope.DefinitionRevision &&
               observed.RuntimeId == scope.RuntimeId && observed.SessionId == scope.SessionId;
    }

    // The first non-null request supplies the mount, in the order begin, arm, read, finish,
    // cancel, save.
    private static Guid MountOf(
        BeginSensorCalibrationRequest? begin,
        ArmSensorCalibrationRequest? arm,
        ReadSensorCalibrationRequest? read,
        FinishSensorCalibrationRequest? finish,
        CancelSensorCalibrationRequest? cancel,
        SaveSensorCalibrationRequest? save)
        => begin?.Startup.MountId ?? arm?.MountId ?? read?.MountId ?? finish?.MountId ?? cancel?.MountId ?? save!.MountId;

    // Each endpoint path accepts only its own request type, and only if that request passes
    // SensorCalibrationValidation; any other pairing returns false.
    private static bool ValidTypedSensorCalibration(string path, object? intent,
        out BeginSensorCalibrationRequest? begin,
        out ArmSensorCalibrationRequest? arm,
        out ReadSensorCalibrationRequest? read,
        out FinishSensorCalibrationRequest? finish,
        out CancelSensorCalibrationRequest? cancel,
        out SaveSensorCalibrationRequest? save)
    {
        // All outs are reset first so a false return leaves every request null.
        begin = null;
        arm = null;
        read = null;
        finish = null;
        cancel = null;
        save = null;
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/begin" && intent is BeginSensorCalibrationRequest beginRequest && SensorCalibrationValidation.ValidRequest(beginRequest))
        {
            begin = beginRequest;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/arm" && intent is ArmSensorCalibrationRequest armRequest && SensorCalibrationValidation.ValidRequest(armRequest))
        {
            arm = armRequest;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/read" && intent is ReadSensorCalibrationRequest readRequest && SensorCalibrationValidation.ValidRequest(readRequest))
        {
            read = readRequest;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/finish" && intent is FinishSensorCalibrationRequest finishRequest && SensorCalibrationValidation.ValidRequest(finishRequest))
        {
            finish = finishRequest;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/cancel" && intent is CancelSensorCalibrationRequest cancelRequest && SensorCalibrationValidation.ValidRequest(cancelRequest))
        {
            cancel = cancelRequest;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/save" && intent is SaveSensorCalibrationRequest saveRequest && SensorCalibrationValidation.ValidRequest(saveRequest))
        {
            save = saveRequest;
            return true;
        }
        return false;
    }

    /// <summary>Gets the latest account observation.</summary>
    public UserAccountObservation AccountObservation => Current;

    /// <summary>Gets the native layout selection only for the current account, organization, and runtime instance.</summary>
    public NativeSimulationContext? SimulationContext
    {
        get
        {
            // verifyConnection runs before taking gate, as in the other entry points.
            verifyConnection?.Invoke();
            lock (gate) return CurrentNativeSelectionLocked();
        }
    }

    // A stored selection counts only for the current runtime instance and the exact current
    // account snapshot; otherwise callers see null.
    private NativeSimulationContext? CurrentNativeSelectionLocked()
    {
        var owner = session;
        if (owner is null || owner.Closing || !current.IsConnected || nativeSelection is not { } native ||
            native.RuntimeInstanceId != owner.InstanceId || native.Account != current.Snapshot)
            return null;
        return native;
    }

    private OrganizationFilesSnapshot CurrentSpeedProfileFilesLocked()
    {
        var owner = session;
        // Captured files count only for a connected, locally operating account whose snapshot and
        // runtime instance match those recorded at capture, and whose authorized organization
        // matches the files.
        if (owner is null || owner.Closing || !current.IsConnected || !UserAccountOperating.OperatesLocally(current.Snapshot) ||
            capturedRuntimeInstanceId != owner.InstanceId || capturedAccount != current.Snapshot ||
            currentFiles?.OrganizationId != current.Snapshot.AuthorizedOrganizationId)
            return OrganizationFilesSnapshot.Empty;
        return currentFiles;
    }

    private OrganizationFilesResult RecordNativeFilesLocked(Session owner, FileRequest pending, OrganizationFilesResult result)
    {
        // A stale owner's result is returned without touching files, calibrations or selection.
        if (session != owner || owner.Closing)
            return result;

        var files = result.Files;
        // Files are kept only when the reply's account equals the current snapshot; otherwise the
        // capture is cleared completely.
        if (result.Account == current.Snapshot)
        {
            currentFiles = files;
            capturedRuntimeInstanceId = owner.InstanceId;
            capturedAccount = current.Snapshot;
        }
        else
        {
            currentFiles = OrganizationFilesSnapshot.Empty;
            capturedRuntimeInstanceId = null;
            capturedAccount = null;
        }
        ForgetSensorCalibrationsOnFilesLocked(owner, result);
        // The IsDefault check avoids enumerating an uninitialized immutable array.
        var selectedLayout = files.Layouts.IsDefault ? null : files.Layouts.FirstOrDefault(row =>
            row.LayoutId == files.SelectedLayoutId);
        if (result.Account == current.Snapshot && UserAccountOperating.OperatesLocally(current.Snapshot) &&
            files.OrganizationId.HasValue && files.OrganizationId == current.Snapshot.AuthorizedOrganizationId &&
            files.MountId is { } mount && selectedLayout is not null &&
            !files.IsChanging && !files.IsStopping)
        {
            // The candidate uses the current revision counter, so an unchanged selection compares
            // equal to the stored one.
            var next = new NativeSimulationContext(
                nativeSelectionRevision,
                owner.InstanceId,
                current.Snapshot,
                current.Snapshot.AuthorizedOrganizationId.Value,
                mount,
                selectedLayout.LayoutId,
                selectedLayout.DefinitionRevision,
                selectedLayout.Name)
            {
                OperatingStyle = selectedLayout.OperatingStyle
            };
            // A failed reply that reproduces the selection held before the call restores it with
            // its old revision. For example, a save clears nativeSelection at revision 4; if the
            // save fails and reloads the same layout, revision 4 comes back instead of a new one.
            if (!result.Success && pending.PriorSelection is { } priorNative &&
                next with { Revision = priorNative.Revision } == priorNative)
            {
                nativeSelection = priorNative;
            }
            else if (nativeSelection != next)
            {
                // Any real change gets the next revision: with the counter at 4 and a different
                // layout selected, the stored selection becomes revision 5.
                nativeSelection = next with { Revision = ++nativeSelectionRevision };
            }
        }
        else
        {
            // Without a matching account, organization, mount and selected layout, or while files
            // are changing or stopping, no native selection is offered.
            nativeSelection = null;
        }

        // Listeners are notified on every recorded result, whether or not the selection changed.
        QueueNotificationLocked();
        return result;
    }

    /// <inheritdoc />
    public Task<SimulationSessionResult> GetSimulationSessionAsync(CancellationToken cancellationToken = default)
        => AdmitSimulation("/api/v1/simulation-session", null, cancellationToken);

    /// <inheritdoc />
    public Task<SimulationSessionResult> StartSimulationSessionAsync(StartSimulationSessionRequest request, CancellationToken cancellationToken = default)
        => AdmitSimulation("/api/v1/simulation-session/start", request, cancellationToken);

    /// <inheritdoc />
    public Task<SimulationSessionResult> SendSimulationCommandAsync(SimulationSessionCommand command, CancellationToken cancellationToken = default)
        => AdmitSimulation("/api/v1/simulation-session/command", command, cancellationToken);

    /// <inheritdoc />
    public Task<SimulationSessionResult> SendSimulationDispatchAsync(SimulationDispatchCommand command, CancellationToken cancellationToken = default)
        => AdmitSimulation("/api/v1/simulation-session/dispatch", command, cancellationToken);

    /// <inheritdoc />
    public Task<SimulationSessionResult> SendSimulationClockAsync(SimulationClockCommand command, CancellationToken cancellationToken = default)
        => AdmitSimulation("/api/v1/simulation-session/clock", command, cancellationToken);

    /// <inheritdoc />
    public Task<SimulationSessionResult> SendSimulationScheduleAsync(SimulationScheduleCommand command, CancellationToken cancellationToken = default)
        => AdmitSimulation("/api/v1/simulation-session/schedules", command, cancellationToken);
}
