/*
 * Admits, runs and publishes physical-operations requests for the current account session, and
 * exposes the physical-schedule entry points. AdmitPhysicalOperations checks under the gate lock
 * that the session, startup scope, layout selection, revisions and role assignments still agree
 * with the last observed snapshots. It then hands the send to RunPhysicalOperationsAsync on the
 * thread pool, which calls the session transport with a timeout, cleans up its cancellation and
 * passes the outcome to PublishPhysicalOperationsLocked to re-check the session and record newer
 * snapshots. Ordinary requests take the session's single Pending slot and drive IsBusy, while
 * observe requests run beside them and share one in-flight task when the same request repeats.
 */
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;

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
    // Rejections come back as completed failure results carrying a reason code rather than
    // exceptions. Cancelling the token only ends the caller's wait through WaitAsync and does not
    // stop a worker already started.
    private Task<PhysicalOperationsResult> AdmitPhysicalOperations(
        string path,
        PhysicalOperationsRequest request,
        CancellationToken token,
        bool observe = false)
    {
        // Cancellation is checked before the lock, so an already-cancelled call throws instead of
        // returning a failure result.
        token.ThrowIfCancellationRequested();
        // The optional verifyConnection callback runs just before gate is entered, here and in the
        // worker.
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The session is captured once and handed to the worker, so a later session swap is
            // caught by reference comparison with session.
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(OperationsFailure("account_disconnected"));
            if (!PhysicalOperationsProtocol.ValidRequest(request, path))
                return Task.FromResult(OperationsFailure(
                    "physical_operations_request_invalid"));
            // Only one ordinary operation may be pending per session; observe requests skip this
            // check, so they can run while a command is outstanding.
            if (!observe && owner.Pending is not null)
                return Task.FromResult(OperationsFailure("account_busy"));
            var startup = request.Startup;
            // Each retained snapshot counts only if it was recorded for this same session object;
            // snapshots left from an earlier session are treated as absent.
            var previous = physicalOperationsObservationOwner == owner
                ? physicalOperationsObserved
                : null;
            var known = physicalStartupObservationOwner == owner
                ? physicalStartupObserved
                : null;
            var control = physicalControlObservationOwner == owner
                ? physicalControlObserved
                : null;
            // The request's startup must match at least one source: the last operations snapshot's
            // control, the last control snapshot, or a startup snapshot that owns the runtime
            // under the expected session id. The startup snapshot is rebuilt as a request with a
            // null last argument so the same scope check can compare it.
            if (!((previous is not null && ControlScope(previous.Control, startup)) ||
                  (control is not null && ControlScope(control, startup)) ||
                  (known is { OwnsRuntime: true } &&
                   known.SessionId == startup.ExpectedSessionId &&
                   SamePhysicalStartupScope(
                       new PhysicalStartupRequest(
                           known.MountId,
                           known.LayoutId,
                           known.CatalogRevision,
                           known.DefinitionRevision,
                           known.RuntimeId,
                           null),
                       startup))))
                return Task.FromResult(OperationsFailure("physical_startup_changed"));
            // This check sits outside the IsPositive block, so ending always needs a retained
            // snapshot at exactly the expected revision.
            if (path == "/api/v1/organization-files/physical-operations/end" &&
                (previous is null || previous.Revision != request.ExpectedRevision))
                return Task.FromResult(OperationsFailure("physical_operations_changed"));
            // Selection and actor are captured so the publish step can compare them after the
            // response and demote a success if either changed meanwhile.
            NativeSimulationContext? selection = null;
            var actor = current.Snapshot.UserId;
            // Positive paths need a locally operating signed-in user, an unchanged layout
            // selection and catalog revision, and the retained snapshot at the expected revision.
            if (PhysicalOperationsProtocol.IsPositive(path))
            {
                if (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
                    actor is null)
                    return Task.FromResult(OperationsFailure("auth_required"));
                selection = CurrentNativeSelectionLocked();
                if (selection is null ||
                    selection.MountId != startup.MountId ||
                    selection.LayoutId != startup.LayoutId ||
                    selection.DefinitionRevision !=
                    startup.ExpectedDefinitionRevision ||
                    currentFiles.CatalogRevision != startup.ExpectedCatalogRevision)
                    return Task.FromResult(OperationsFailure(
                        "organization_layout_selection_changed"));
                // From here on previous is known to be non-null, which the command and start
                // checks below rely on.
                if (previous is null ||
                    !ControlScope(previous.Control, startup) ||
                    previous.Revision != request.ExpectedRevision)
                    return Task.FromResult(OperationsFailure("physical_operations_changed"));
                // A command must target the retained snapshot's operating session and carry the
                // retained operations revision.
                if (path == "/api/v1/organization-files/physical-operations/command" &&
                    (request.Command is null ||
                     request.Command.SessionId != previous.OperatingSessionId ||
                     request.Command.ExpectedRevision != previous.Operations?.Revision))
                    return Task.FromResult(OperationsFailure("physical_operations_changed"));
                var hostlerCommand =
                    path == "/api/v1/organization-files/physical-operations/command"
                        ? request.Command
                        : null;
                // Hostler commands other than create must name an existing hostler job at the same
                // assignment generation, and apart from claiming only the assigned operator may
                // act. For example, with a job at generation 3 assigned to user A, a command from
                // user B, or any command carrying generation 2, fails with assignment_changed.
                if (hostlerCommand is not null &&
                    PhysicalOperationsProtocol.IsHostlerAction(hostlerCommand.Action))
                {
                    if (previous.Status != "active" ||
                        previous.Profile != "OperatingSession" ||
                        previous.Operations is null)
                        return Task.FromResult(OperationsFailure(
                            "physical_operations_changed"));
                    if (hostlerCommand.Action != "create-hostler")
                    {
                        // IsDefaultOrEmpty is checked first because enumerating a default
                        // ImmutableArray throws.
                        var hostler = previous.Operations.HostlerJobs.IsDefaultOrEmpty
                            ? null
                            : previous.Operations.HostlerJobs.FirstOrDefault(
                                CommandHostlerJob(hostlerCommand));
                        if (hostler is null ||
                            hostler.AssignmentGeneration !=
                            hostlerCommand.HostlerAssignmentGeneration ||
                            (hostlerCommand.Action != "claim-hostler" &&
                             hostler.AssignedOperatorId != actor))
                            return Task.FromResult(OperationsFailure(
                                "physical_operations_assignment_changed"));
                    }
                }
                var yardmasterCommand =
                    path == "/api/v1/organization-files/physical-operations/command"
                        ? request.Command
                        : null;
                // Every yardmaster action, create included, needs the named engineer job to exist
                // and not be completed or cancelled.
                if (yardmasterCommand is not null &&
                    PhysicalOperationsProtocol.IsYardmasterAction(
                        yardmasterCommand.Action))
                {
                    if (previous.Status != "active" ||
                        previous.Profile != "OperatingSession" ||
                        previous.Operations is null)
                        return Task.FromResult(OperationsFailure(
                            "physical_operations_changed"));
                    var engineer = previous.Operations.Jobs.IsDefaultOrEmpty
                        ? null
                        : previous.Operations.Jobs.FirstOrDefault(
                            candidate => candidate.JobId ==
                                         yardmasterCommand.JobId);
                    if (engineer is null ||
                        engineer.Stage is "completed" or "cancelled")
                        return Task.FromResult(OperationsFailure(
                            "physical_operations_assignment_changed"));
                    if (yardmasterCommand.Action != "create-yardmaster")
                    {
                        var yardmaster = previous.Operations.YardmasterJobs.IsDefaultOrEmpty
                            ? null
                            : previous.Operations.YardmasterJobs.FirstOrDefault(
                                CommandYardmasterJob(yardmasterCommand));
                        // The yardmaster job must match the command's generation and must still
                        // record the engineer's current generation and operator, so work set up
                        // against an outdated engineer assignment is refused.
                        if (yardmaster is null ||
                            yardmaster.AssignmentGeneration !=
                            yardmasterCommand.YardmasterAssignmentGeneration ||
                            yardmaster.EngineerAssignmentGeneration !=
                            engineer.AssignmentGeneration ||
                            yardmaster.EngineerAssignedOperatorId !=
                            engineer.AssignedOperatorId)
                            return Task.FromResult(OperationsFailure(
                                "physical_operations_assignment_changed"));
                        // A handoff is accepted by the engineer, so the actor must be the
                        // engineer's operator and the command must carry the engineer's current
                        // generation. Claiming is open to anyone, and all other actions need the
                        // actor to be the assigned yardmaster.
                        if (yardmasterCommand.Action ==
                            "accept-yardmaster-handoff")
                        {
                            if (engineer.AssignedOperatorId != actor ||
                                yardmasterCommand.EngineerAssignmentGeneration !=
                                engineer.AssignmentGeneration)
                                return Task.FromResult(OperationsFailure(
                                    "physical_operations_assignment_changed"));
                        }
                        else if (yardmasterCommand.Action != "claim-yardmaster" &&
                                 yardmaster.AssignedOperatorId != actor)
                            return Task.FromResult(OperationsFailure(
                                "physical_operations_assignment_changed"));
                    }
                }
                var staffingCommand =
                    path == "/api/v1/organization-files/physical-operations/command"
                        ? request.Command
                        : null;
                if (staffingCommand is not null &&
                    PhysicalOperationsProtocol.IsDispatcherAction(
                        staffingCommand.Action))
                {
                    // Because && binds tighter than ||, the condition rejects on a wrong status or
                    // profile, a missing dispatcher block, or the failing branch for the action. A
                    // null Assignment does not block assign-dispatcher; only an assignment with
                    // AssignmentRequired false does.
                    var staffing = previous.Operations?.Dispatcher;
                    // Assigning a dispatcher needs an assignment that is still required and a
                    // candidate persona matching the command's persona. Every other dispatcher action
                    // must name the current assignment id in the job field.
                    if (previous.Status != "active" ||
                        previous.Profile != "OperatingSession" ||
                        staffing is null ||
                        staffingCommand.Action == "assign-dispatcher" &&
                        (staffing.Assignment is { AssignmentRequired: false } ||
                         !staffing.Candidates.Any(candidate =>
                             candidate.PersonaId ==
                             staffingCommand.NpcPersonaId)) ||
                        staffingCommand.Action != "assign-dispatcher" &&
                        staffing.Assignment?.AssignmentId != staffingCommand.JobId)
                        return Task.FromResult(OperationsFailure(
                            "simulation_dispatcher_assignment_required"));
                }
                // Starting prefers the separately observed control snapshot over the control
                // inside the operations snapshot, and is refused while control is inactive or its
                // output is held.
                if (path == "/api/v1/organization-files/physical-operations/start")
                {
                    PhysicalControlSnapshot lifecycleControl =
                        control ?? previous.Control;
                    if (lifecycleControl is null ||
                        !lifecycleControl.Active || lifecycleControl.OutputHeld)
                        return Task.FromResult(OperationsFailure(
                            "physical_operations_control_held"));
                }
            }
            // An observe call equal by == to the in-flight observation for this session joins that
            // task instead of sending again.
            if (observe &&
                physicalOperationsObservation is var activeObservation &&
                activeObservation is { } watched &&
                ReferenceEquals(watched.Session, owner) &&
                watched.Request == request)
            {
                return watched.Task.WaitAsync(token);
            }
            // RunContinuationsAsynchronously keeps callers' continuations off the worker thread,
            // which sets results while holding gate.
            var completion = new TaskCompletionSource<PhysicalOperationsResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (observe)
            {
                // The observation is recorded before the worker starts, so a concurrent identical
                // observe joins it.
                physicalOperationsObservation = (owner, request, completion.Task);
                var observation = Task.Run(() => RunPhysicalOperationsAsync(
                    owner,
                    path,
                    request,
                    previous,
                    selection,
                    actor,
                    owner.AccountOperation,
                    completion,
                    true));
                // Observe workers are combined with WhenAll unless the earlier one has finished,
                // so a drain waits for every observe still running.
                physicalOperationsObserveWorker =
                    physicalOperationsObserveWorker.IsCompleted
                        ? observation
                        : Task.WhenAll(
                            physicalOperationsObserveWorker,
                            observation);
                return completion.Task.WaitAsync(token);
            }
            // IsBusy, the notification and Pending are all set inside this one locked section. The
            // worker clears Pending before recomputing IsBusy from it.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // AccountOperation is captured at admission, so publishing can detect an account
            // operation that began afterwards.
            var operation = owner.AccountOperation;
            physicalOperationsWorker = owner.Pending = Task.Run(() =>
                RunPhysicalOperationsAsync(
                    owner,
                    path,
                    request,
                    previous,
                    selection,
                    actor,
                    operation,
                    completion));
            return completion.Task.WaitAsync(token);
        }
    }

    // Completes the caller's task exactly once: straight away after a transport failure, otherwise
    // only after cleanup has finished. Observe runs leave Pending and IsBusy alone.
    private async Task RunPhysicalOperationsAsync(
        Session owner,
        string path,
        PhysicalOperationsRequest intent,
        PhysicalOperationsSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor,
        long operation,
        TaskCompletionSource<PhysicalOperationsResult> completion,
        bool observe = false)
    {
        Task<PhysicalOperationsResult>? request = null;
        // The deadline combines the session's stop token with the timeout and is owned here until
        // it is disposed below.
        var deadline = new OwnedWorkspaceCancellation(
            owner.Stop.Token,
            timeout);
        var early = false;
        PhysicalOperationsResult result;
        try
        {
            // The awaited copy also uses WaitAsync, so the wait still ends at the timeout or
            // session stop even if the transport ignores its token.
            request = Task.Run(() =>
                owner.Transport.SendPhysicalOperationsAsync(
                    path,
                    intent,
                    deadline.Token));
            result = await request
                .WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A session stop is reported as a disconnect even if it surfaced as a timeout. A
            // timeout or other cancellation means the server may still have applied the change, so
            // the outcome is uncertain; anything else is reported as unavailable.
            result = OperationsFailure(owner.Stop.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "physical_operations_unavailable");
            verifyConnection?.Invoke();
            lock (gate)
            {
                // A failure is published at once so callers are not held up by cleanup; early
                // stops a second publication below.
                completion.TrySetResult(PublishPhysicalOperationsLocked(
                    owner,
                    path,
                    intent,
                    previous,
                    selection,
                    actor,
                    operation,
                    result,
                    observe));
                early = true;
            }
        }
        var clean = true;
        // Cleanup first requests cancellation of the deadline, then waits for the transport task
        // to finish whatever its outcome, then awaits the cancellation and disposes. Only a
        // failure in those last two steps marks the run unclean.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); } catch { }
        }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The observation is cleared only if it still refers to this completion, since a later
            // observation may have replaced it.
            if (observe)
            {
                if (physicalOperationsObservation?.Task ==
                    completion.Task)
                    physicalOperationsObservation = null;
            }
            else
            {
                owner.Pending = null;
            }
            // After an early publication callers already hold the earlier failure, so this
            // replacement only affects a result not yet published.
            if (!clean)
                result = OperationsFailure("account_cleanup_failed");
            if (!early)
                completion.TrySetResult(PublishPhysicalOperationsLocked(
                    owner,
                    path,
                    intent,
                    previous,
                    selection,
                    actor,
                    operation,
                    result,
                    observe));
            // Pending was cleared just above, so IsBusy drops here. This also covers the early
            // path, whose publication ran while Pending was still set.
            if (!observe &&
                ReferenceEquals(session, owner) &&
                !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    // Callers must hold gate. The result is checked against the request and the current account,
    // and any snapshot it carries is retained unless a newer one for the same control session is
    // already held.
    private PhysicalOperationsResult PublishPhysicalOperationsLocked(
        Session owner,
        string path,
        PhysicalOperationsRequest intent,
        PhysicalOperationsSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor,
        long operation,
        PhysicalOperationsResult result,
        bool observe = false)
    {
        // A response for a session that was replaced or is closing is discarded, and nothing is
        // retained from it.
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return OperationsFailure("account_disconnected");
        // A payload must match the request, path, actor and previous snapshot. Its organization
        // must also agree with this session's startup snapshot when both are present.
        if (!PhysicalOperationsValidation.Matches(
                result, intent, path, actor, previous) ||
            result.Operations is { } observed &&
            physicalStartupObservationOwner == owner &&
            physicalStartupObserved is { } startupObserved &&
            observed.Control.OrganizationId != startupObserved.OrganizationId)
            result = OperationsFailure("account_payload_invalid");
        if (result.Operations is { } snapshot)
        {
            // Equal revisions replace the retained snapshot, but older ones do not. With revision
            // 7 retained, a response at 5 is superseded and stores nothing, while a response at 7
            // replaces it.
            if (physicalOperationsObservationOwner == owner &&
                physicalOperationsObserved is { } retained &&
                retained.Control.SessionId == snapshot.Control.SessionId &&
                retained.Revision > snapshot.Revision)
                return OperationsFailure("physical_operations_response_superseded");
            physicalOperationsObservationOwner = owner;
            physicalOperationsObserved = snapshot;
            // The control snapshot is updated separately and is kept if the retained control for
            // the same session has a higher revision.
            if (!(physicalControlObservationOwner == owner &&
                  physicalControlObserved is { } retainedControl &&
                  retainedControl.SessionId == snapshot.Control.SessionId &&
                  snapshot.Control.Revision < retainedControl.Revision))
            {
                physicalControlObservationOwner = owner;
                physicalControlObserved = snapshot.Control;
            }
        }
        // A success is demoted when the user, local operation, selection or account operation
        // changed after admission. Its snapshot was already stored above and stays in the returned
        // result.
        if (result.Success && PhysicalOperationsProtocol.IsPositive(path) &&
            (!UserAccountOperating.OperatesLocally(current.Snapshot) ||
             current.Snapshot.UserId != actor ||
             CurrentNativeSelectionLocked() != selection ||
             owner.AccountOperation != operation))
            result = new PhysicalOperationsResult(
                false,
                result.Operations,
                "auth_account_changed");
        if (!observe)
        {
            current = current with { IsBusy = owner.Pending is not null };
            QueueNotificationLocked();
        }
        return result;
    }

    // Failure results never carry an operations snapshot.
    private static PhysicalOperationsResult OperationsFailure(
        string reason) => new(false, null, reason);

    // Returns the retained schedule only while the session that recorded it is still current and
    // not closing, and null otherwise.
    public PhysicalScheduleSnapshot? CurrentPhysicalSchedule
    {
        get
        {
            lock (gate)
                return session is { Closing: false } active &&
                       physicalScheduleObservationOwner == active
                    ? physicalScheduleObserved
                    : null;
        }
    }

    // Reads use the fixed read path and go through the same admission as sends.
    public Task<PhysicalScheduleResult> ReadPhysicalScheduleAsync(
        PhysicalScheduleRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalSchedule(
            "/api/v1/organization-files/physical-schedules/read",
            request,
            cancellationToken);

    public Task<PhysicalScheduleResult> SendPhysicalScheduleAsync(
        string path,
        PhysicalScheduleRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalSchedule(path, request, cancellationToken);

    // Uses the read path in observe mode.
    public Task<PhysicalScheduleResult> ObservePhysicalScheduleAsync(
        PhysicalScheduleRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalSchedule(
            "/api/v1/organization-files/physical-schedules/read",
            request,
            cancellationToken,
            observe: true);

    // Takes both worker tasks under gate, so a worker registered after this call is not included
    // in the returned task.
    public Task DrainPhysicalScheduleAsync()
    {
        lock (gate)
            return Task.WhenAll(
                physicalScheduleWorker,
                physicalScheduleObserveWorker);
    }
}
