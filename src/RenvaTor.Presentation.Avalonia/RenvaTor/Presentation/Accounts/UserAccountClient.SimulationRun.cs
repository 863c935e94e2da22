/*
 * Validates simulation schedule and step-answer commands, runs one simulation request against the
 * account transport, and admits block stop geometry reads and saves. RunSimulationAsync starts the
 * transport call on a background task, bounds the wait by a timeout and the session's stop token,
 * and then cleans up the deadline. FilterSimulationLocked checks every result under the gate lock
 * against the session, selection, account and intent captured at admission. Failures become
 * refusals, and the caller's completion is set exactly once. AdmitStopGeometry shares the
 * session's single Pending slot and busy flag with other account work, so only one such operation
 * runs per session at a time.
 */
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
    // Every action needs a non-empty session and a positive expected revision, and any unknown
    // action is rejected. Each action then fixes which optional fields must be present and which
    // must be null. "start" needs a schedule, a train and a speed step from 2 to 128, so a step of
    // 1 or 129 fails. "run-to" needs a train and a destination, and its speed step may be null or
    // 2..128. "cancel" takes exactly one of run or schedule, and "resume" takes only a run.
    private static bool ValidSimulationSchedule(SimulationScheduleCommand command)
    {
        return command.SessionId != Guid.Empty
            && command.ExpectedRevision > 0
            && command.Action switch
            {
                "start" => command.ScheduleId is Guid scheduleId
                    && scheduleId != Guid.Empty
                    && command.TrainId is Guid trainId
                    && trainId != Guid.Empty
                    && command.SpeedStep is int speedStep
                    && speedStep is >= 2 and <= 128
                    && command.RunId is null
                    && command.DestinationBlockId is null,
                "run-to" => command.TrainId is Guid trainId
                    && trainId != Guid.Empty
                    && command.DestinationBlockId is Guid destinationBlockId
                    && destinationBlockId != Guid.Empty
                    && command.ScheduleId is null
                    && command.RunId is null
                    && command.SpeedStep is null or >= 2 and <= 128,
                "cancel" => (command.RunId is Guid runId
                        && runId != Guid.Empty
                        && command.ScheduleId is null
                    || command.ScheduleId is Guid scheduleId
                        && scheduleId != Guid.Empty
                        && command.RunId is null)
                    && command.TrainId is null
                    && command.SpeedStep is null
                    && command.DestinationBlockId is null,
                "resume" => command.RunId is Guid runId
                    && runId != Guid.Empty
                    && command.TrainId is null
                    && command.ScheduleId is null
                    && command.SpeedStep is null
                    && command.DestinationBlockId is null,
                _ => false
            };
    }

    private async Task RunSimulationAsync(Session owner, SimulationRequest pending)
    {
        // This stays null if a failure happens before the task exists, and the cleanup await below
        // is then skipped.
        Task<SimulationSessionResult?>? request = null;
        // The transport gets this combined token, not the raw stop token, so it can be cancelled
        // during cleanup even when the session is not stopping.
        OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        // Set when the catch block has already answered the caller, so the normal path below does
        // not build a second result.
        var early = false;
        SimulationSessionResult? result;
        try
        {
            // CancellationToken.None makes sure the task always starts, so it can be awaited
            // during cleanup even if stop was already signalled.
            request = Task.Run(
                () => owner.Transport.SendSimulationAsync(pending.Path, pending.Intent, deadline.Token),
                CancellationToken.None);
            // WaitAsync gives up waiting on timeout or stop, but the transport call keeps running,
            // which is why it is awaited again after the try block.
            result = await request.WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A stop request takes priority and reports account_disconnected whatever the
            // exception was. Otherwise a timeout or cancellation maps to
            // simulation_outcome_uncertain, and any other exception maps to
            // simulation_unavailable.
            result = owner.Stop.Token.IsCancellationRequested
                ? UserAccountHttpTransport.SimulationFailure("account_disconnected")
                : UserAccountHttpTransport.SimulationFailure(
                    error is TimeoutException or OperationCanceledException
                        ? "simulation_outcome_uncertain"
                        : "simulation_unavailable");
            // The hook is invoked outside the gate lock, before the filter reads the shared state.
            verifyConnection?.Invoke();
            SimulationSessionResult? visible;
            string? line;
            lock (gate)
            {
                // Filtering happens under the gate because it reads and may publish the session,
                // selection and account state.
                visible = FilterSimulationLocked(owner, pending, result);
                line = SimulationTraceLocked(
                    pending.Path,
                    pending.Intent,
                    pending.Context.LayoutId,
                    visible);
                early = true;
            }
            // Tracing is done after the lock is released.
            if (line is not null)
            {
                RuntimeDiagnostics.Trace(line);
            }

            // On failure the caller is answered at once, without waiting for the transport task or
            // the deadline cleanup below.
            pending.Completion.TrySetResult(visible);
        }
        // Becomes false if cancelling or disposing the deadline throws. This only changes the
        // answer on the normal path.
        var clean = true;
        // The deadline's cancellation is requested before the transport task is awaited, so an
        // abandoned call is asked to finish.
        Task cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            // The transport's own exception was already turned into a result above, so here it is
            // ignored and only completion is awaited.
            try { await request.ConfigureAwait(false); }
            catch { }
        }

        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();

        SimulationSessionResult? visibleResult = null;
        string? resultLine = null;
        lock (gate)
        {
            // A null intent marks a read, which holds the separate SimulationRead slot. Commands
            // hold Pending and the busy flag instead.
            if (pending.Intent is null)
            {
                owner.SimulationRead = null;
            }
            else
            {
                owner.Pending = null;
                // Only the live, non-closing session may clear the shared busy state and queue a
                // notification. A replaced session only frees its own slot.
                if (ReferenceEquals(session, owner) && !owner.Closing)
                {
                    current = current with { IsBusy = false };
                    QueueNotificationLocked();
                }
            }
            // On the normal path the result is filtered only now, after cleanup, so a cleanup
            // failure can still replace it.
            if (!early)
            {
                // Even a successful transport result is replaced when the deadline could not be
                // cancelled or disposed.
                if (!clean) { result = UserAccountHttpTransport.SimulationFailure("account_cleanup_failed"); }

                visibleResult = FilterSimulationLocked(owner, pending, result);
                resultLine = SimulationTraceLocked(
                    pending.Path,
                    pending.Intent,
                    pending.Context.LayoutId,
                    visibleResult);
            }
        }
        if (resultLine is not null)
        {
            RuntimeDiagnostics.Trace(resultLine);
        }

        // visibleResult stays null when the catch block already answered, so the completion is
        // never set twice here.
        if (visibleResult is not null)
        {
            pending.Completion.TrySetResult(visibleResult);
        }
    }

    // The checks run in a fixed order, and the first one that fails returns a refusal. A result
    // that passes is returned unchanged, and track work is stored on the owner only after every
    // other check has passed.
    private SimulationSessionResult FilterSimulationLocked(
        Session owner,
        SimulationRequest pending,
        SimulationSessionResult result)
    {
        // The session was replaced or is closing while the request ran.
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return UserAccountHttpTransport.SimulationFailure("account_disconnected");
        }

        // A save such as AdmitStopGeometry increments AccountOperation. For example, a request
        // admitted at operation 3 is refused once the counter reaches 4, even if the selection is
        // unchanged.
        if (CurrentNativeSelectionLocked() != pending.Context
            || owner.AccountOperation != pending.AccountOperation)
        {
            return SimulationRefusal("auth_account_changed");
        }

        // A result naming a different account than the one captured at admission is never used as
        // a simulation answer.
        if (result.Account != pending.Context.Account)
        {
            // The returned account is published only when it is not local and is newer than the
            // owner's revision. With owner revision 4, a returned revision 5 is published and
            // revision 4 is only refused.
            if (!result.Account.OperatesLocally()
                && result.Account.Revision > owner.Revision)
            {
                PublishLocked(owner, new UserAccountResult(
                    false,
                    result.Account,
                    result.ErrorMessage), current.IsBusy);
            }

            return SimulationRefusal(result.ErrorMessage ?? "auth_account_changed");
        }

        // The returned session must match the organization, mount, layout and definition revision
        // captured at admission. Each command type must echo its session id. On success, clock and
        // schedule revisions must be strictly greater than expected, while dispatch allows an
        // equal revision: with ExpectedRevision 7, a clock at revision 7 is refused but a dispatch
        // at 7 passes. An engineer job must appear in Jobs or HostlerJobs with the same train,
        // this user as operator and the same assignment generation. A successful command that
        // returns no session is also refused.
        SimulationSessionSnapshot? returnedSession = result.Session;
        if (returnedSession is not null
            && (returnedSession.OrganizationId != pending.Context.OrganizationId
                || returnedSession.MountId != pending.Context.MountId
                || returnedSession.LayoutId != pending.Context.LayoutId
                || returnedSession.DefinitionRevision != pending.Context.DefinitionRevision
                || result.Success
                    && pending.Intent is StartSimulationSessionRequest startProfile
                    && returnedSession.Profile != startProfile.Profile
                || result.Success
                    && pending.Intent is StartFreshSimulationRequest freshProfile
                    && returnedSession.Profile != freshProfile.Profile
                || pending.Intent is SimulationOperationsCommand returnedOperations
                    && (returnedSession.SessionId != returnedOperations.SessionId
                        || result.Success
                            && !ValidOperationsAcknowledgement(
                                returnedSession,
                                returnedOperations,
                                pending.Context.Account.UserId,
                                result.Freight))
                || pending.Intent is SimulationSessionCommand returnedEngineer
                    && (returnedSession.SessionId != returnedEngineer.SessionId
                        || result.Success
                            && returnedEngineer.EngineerJobId is Guid engineerJob
                            && (returnedSession.Profile != "OperatingSession"
                                || returnedSession.Operations is null
                                || !returnedSession.Operations.Jobs.Any(row =>
                                    row.JobId == engineerJob
                                        && row.TrainId == returnedEngineer.TrainId
                                        && row.AssignedOperatorId == pending.Context.Account.UserId
                                        && row.AssignmentGeneration == returnedEngineer.EngineerAssignmentGeneration)
                                    && !returnedSession.Operations.HostlerJobs.Any(row =>
                                        row.HostlerJobId == engineerJob
                                            && row.TrainId == returnedEngineer.TrainId
                                            && row.AssignedOperatorId == pending.Context.Account.UserId
                                            && row.AssignedOperatorId is not null
                                            && row.AssignmentGeneration == returnedEngineer.EngineerAssignmentGeneration)))
                || pending.Intent is SimulationDispatchCommand returnedDispatch
                    && (returnedSession.SessionId != returnedDispatch.SessionId
                        || result.Success
                            && (returnedSession.Dispatch is null
                                || returnedSession.Dispatch.Revision < returnedDispatch.ExpectedRevision
                                || returnedDispatch.Action == "attest-turnout"
                                    && !SimulationManualSwitchValidation.MatchesAcknowledgement(
                                        returnedSession,
                                        returnedDispatch,
                                        pending.Context.Account.UserId,
                                        null)))
                || pending.Intent is SimulationClockCommand returnedClock
                    && (returnedSession.SessionId != returnedClock.SessionId
                        || result.Success
                            && (returnedSession.Clock is null
                                || returnedSession.Clock.Revision <= returnedClock.ExpectedRevision))
                || pending.Intent is SimulationScheduleCommand returnedSchedule
                    && (returnedSession.SessionId != returnedSchedule.SessionId
                        || result.Success
                            && (returnedSession.Schedules is null
                                || returnedSession.Schedules.Revision <= returnedSchedule.ExpectedRevision
                                || returnedSchedule.Action == "start"
                                    && !returnedSession.Schedules.Runs.Any(row =>
                                        row.ScheduleId == returnedSchedule.ScheduleId
                                            && row.TrainId == returnedSchedule.TrainId)
                                || returnedSchedule.Action == "run-to"
                                    && !returnedSession.Schedules.Runs.Any(row =>
                                        row.TrainId == returnedSchedule.TrainId
                                            && row.DestinationBlockId == returnedSchedule.DestinationBlockId)
                                || returnedSchedule.Action == "cancel"
                                    && returnedSchedule.RunId is null
                                    && returnedSession.Schedules.Schedules.Any(row =>
                                        row.ScheduleId == returnedSchedule.ScheduleId
                                            && (row.StartRetry is not null
                                                || row.QueuedStarts != 0))
                                || returnedSchedule.Action is not ("start" or "run-to")
                                    && returnedSchedule.RunId is not null
                                    && !returnedSession.Schedules.Runs.Any(row =>
                                        row.RunId == returnedSchedule.RunId))))
            || result.Success
                && pending.Intent is not null
                && returnedSession is null)
        {
            return SimulationRefusal("simulation_payload_invalid");
        }

        // Formation actions have an extra check that compares the acknowledgement in the result
        // with the command.
        if (pending.Intent is SimulationSessionCommand returnedRuntime
            && SimulationFormationValidation.IsAction(returnedRuntime.Action)
            && result.Success
            && !SimulationFormationValidation.MatchesAcknowledgement(result, returnedRuntime))
        {
            return SimulationRefusal("simulation_payload_invalid");
        }

        // Freight actions are matched against the acknowledgement for this user, with no prior
        // state passed in.
        if (pending.Intent is SimulationSessionCommand returnedFreight
            && SimulationFreightProtocol.IsAction(returnedFreight.Action)
            && result.Success
            && !SimulationFreightValidation.MatchesAcknowledgement(
                result,
                returnedFreight,
                pending.Context.Account.UserId,
                null))
        {
            return SimulationRefusal("simulation_payload_invalid");
        }
        // A result without a session also fails this check, because a null session id never equals
        // the command's id. That refusal happens even when the result was already a failure.
        if (pending.Intent is SimulationIndustryCommand returnedIndustry
            && (result.Session?.SessionId != returnedIndustry.SessionId
                || result.Success
                    && !SimulationIndustryValidation.MatchesAcknowledgement(
                        result,
                        returnedIndustry,
                        pending.Context.Account.UserId,
                        null)))
        {
            return SimulationRefusal("simulation_payload_invalid");
        }
        if (pending.Intent is SimulationInspectionCommand returnedInspection
            && (result.Session?.SessionId != returnedInspection.SessionId
                || result.Success
                    && !SimulationInspectionValidation.MatchesAcknowledgement(
                        result,
                        returnedInspection,
                        pending.Context.Account.UserId,
                        null)))
        {
            return SimulationRefusal("simulation_payload_invalid");
        }

        // A track work payload is accepted only in answer to a track work command. The usage,
        // mechanic and diagram payloads below follow the same rule.
        if (result.TrackWork is not null
            && pending.Intent is not SimulationTrackWorkCommand)
        {
            return SimulationRefusal("simulation_payload_invalid");
        }

        // A failed track work result may still carry a snapshot, but only if that snapshot
        // validates against the returned session.
        if (pending.Intent is SimulationTrackWorkCommand returnedTrackWork)
        {
            if (result.Session?.SessionId != returnedTrackWork.SessionId)
            {
                return SimulationRefusal("simulation_payload_invalid");
            }

            // The acknowledgement is checked against PriorTrackWork, the state captured when the
            // request was admitted.
            if (result.TrackWork is not null
                && result.TrackWork.SessionId != returnedTrackWork.SessionId
                || result.Success
                    && !SimulationTrackWorkValidation.MatchesAcknowledgement(
                        result,
                        returnedTrackWork,
                        pending.Context.Account.UserId,
                        pending.PriorTrackWork)
                || !result.Success
                    && result.TrackWork is not null
                    && (result.Session is null
                        || !SimulationTrackWorkValidation.IsValid(result.TrackWork, result.Session)))
            {
                return SimulationRefusal("simulation_payload_invalid");
            }
        }
        if (result.Usage is not null
            && pending.Intent is not SimulationUsageCommand)
        {
            return SimulationRefusal("simulation_payload_invalid");
        }
        // A usage payload must name the same train as the command.
        if (pending.Intent is SimulationUsageCommand returnedUsage
            && (result.Session?.SessionId != returnedUsage.SessionId
                || result.Usage is not null
                    && result.Usage.TrainId != returnedUsage.TrainId
                || result.Success
                    && !SimulationUsageValidation.MatchesAcknowledgement(
                        result,
                        returnedUsage,
                        pending.Context.Account.UserId,
                        null)))
        {
            return SimulationRefusal("simulation_payload_invalid");
        }
        if (result.Mechanic is not null
            && pending.Intent is not SimulationMechanicCommand)
        {
            return SimulationRefusal("simulation_payload_invalid");
        }
        // A mechanic payload must name the same train as the command.
        if (pending.Intent is SimulationMechanicCommand returnedMechanic
            && (result.Session?.SessionId != returnedMechanic.SessionId
                || result.Mechanic is not null
                    && result.Mechanic.TrainId != returnedMechanic.TrainId
                || result.Success
                    && !SimulationMechanicValidation.MatchesAcknowledgement(
                        result,
                        returnedMechanic,
                        pending.Context.Account.UserId,
                        null)))
        {
            return SimulationRefusal("simulation_payload_invalid");
        }
        if (result.Diagram is not null
            && pending.Intent is not SimulationDiagramRequest)
        {
            return SimulationRefusal("simulation_payload_invalid");
        }
        // Diagram reads are checked with MatchesRead, not against an acknowledgement.
        if (pending.Intent is SimulationDiagramRequest returnedDiagram
            && (result.Session?.SessionId != returnedDiagram.SessionId
                || result.Success
                    && !SimulationDiagramValidation.MatchesRead(result, returnedDiagram)))
        {
            return SimulationRefusal("simulation_payload_invalid");
        }
        // Track work for the same session may not move backwards. With stored revision 9, an
        // arrival at 8 is refused and an arrival at 9 or higher replaces it.
        if (pending.Intent is SimulationTrackWorkCommand
            && result.TrackWork is SimulationTrackWorkSnapshot arrivedTrackWork)
        {
            // Inside this block the local named current hides the field of the same name.
            SimulationTrackWorkSnapshot? current = owner.TrackWork;
            if (current is not null
                && current.SessionId == arrivedTrackWork.SessionId
                && current.Revision > arrivedTrackWork.Revision)
            {
                return SimulationRefusal("simulation_payload_invalid");
            }

            owner.TrackWork = arrivedTrackWork;
        }
        return result;
    }

    private SimulationSessionResult SimulationRefusal(string reason)
    {
        // A refusal carries the current account snapshot and no session, with the reason as its
        // error message.
        return new SimulationSessionResult(false, current.Snapshot, null, reason);
    }

    public Task<SimulationSessionResult> AnswerSimulationStepAsync(
        SimulationCompositionCommand command,
        CancellationToken cancellationToken = default)
    {
        // Step answers are admitted through the same simulation path, using the composition
        // endpoint.
        return AdmitSimulation(
            "/api/v1/simulation-session/composition",
            command,
            cancellationToken);
    }

    private static bool ValidStepAnswer(SimulationCompositionCommand command)
    {
        // Both ids must be non-empty, and the action must be one of the two step answers before
        // the composition protocol check runs.
        return command.SessionId != Guid.Empty
            && command.TrainId != Guid.Empty
            && command.Request is not null
            && command.Action is "confirm-step" or "decline-step"
            && TrainCompositionProtocol.Valid(command.Action, command.Request);
    }

    public Task<BlockStopGeometryResult> ReadBlockStopGeometryAsync(
        ReadBlockStopGeometryRequest request,
        CancellationToken cancellationToken = default)
    {
        // A read passes no save, so the admission logic handles both requests the same way.
        return AdmitStopGeometry(request, null, cancellationToken);
    }

    public Task<BlockStopGeometryResult> SaveBlockStopGeometryAsync(
        SaveBlockStopGeometryRequest request,
        CancellationToken cancellationToken = default)
    {
        // The read request is derived from the save, so a save faces the same mount, layout and
        // revision checks as a read. A null save gives a null read, which is refused as invalid.
        return AdmitStopGeometry(
            request is null ? null : BlockStopGeometryValidation.ReadRequest(request),
            request,
            cancellationToken);
    }

    // The caller gets the latest worker task, read under the lock, and awaits it outside the lock.
    // A finished or unset worker returns immediately.
    public Task DrainBlockStopGeometryAsync()
    {
        lock (gate)
        {
            return stopGeometryWorker;
        }
    }

    private Task<BlockStopGeometryResult> AdmitStopGeometry(
        ReadBlockStopGeometryRequest? read,
        SaveBlockStopGeometryRequest? save,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before any shared state is touched.
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session owner;
        FileRequest pending;
        TaskCompletionSource<BlockStopGeometryResult> completion;
        lock (gate)
        {
            // The null-forgiving operator only quiets the compiler, and the null case is handled
            // on the next line.
            owner = session!;
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(UserAccountHttpTransport.StopGeometryFailure("account_disconnected"));
            }

            if (read is null
                || !BlockStopGeometryValidation.ValidRequest(read)
                || save is not null && !BlockStopGeometryValidation.ValidRequest(save))
            {
                return Task.FromResult(StopGeometryRefusal("organization_stop_geometry_request_invalid"));
            }

            // Only one operation per session may hold Pending, so a second request is refused
            // rather than queued.
            if (owner.Pending is not null)
            {
                return Task.FromResult(StopGeometryRefusal("account_busy"));
            }

            NativeSimulationContext? context = CurrentNativeSelectionLocked();
            // The selection must still match the mount, layout, definition revision and catalog
            // revision the caller read. Otherwise the caller's view is stale.
            if (context is null
                || context.MountId != read.MountId
                || context.LayoutId != read.LayoutId
                || context.DefinitionRevision != read.ExpectedDefinitionRevision
                || currentFiles!.CatalogRevision != read.ExpectedCatalogRevision)
            {
                return Task.FromResult(StopGeometryRefusal("organization_layout_selection_changed"));
            }

            // Incrementing AccountOperation makes FilterSimulationLocked refuse any simulation
            // result admitted before this save. Clearing nativeSelection drops the cached
            // selection.
            if (save is not null)
            {
                owner.AccountOperation++;
                nativeSelection = null;
            }

            // The request captures the counter after the increment, so this save does not
            // invalidate itself.
            pending = new FileRequest(
                "/api/v1/organization-files",
                null,
                read.MountId,
                read.LayoutId,
                current.Snapshot,
                owner.AccountOperation,
                null,
                read.ExpectedCatalogRevision,
                context);
            // Continuations run asynchronously, so awaiting callers are not resumed inline on the
            // worker that sets the result.
            completion = new TaskCompletionSource<BlockStopGeometryResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            // The same task is stored as the drain target and in Pending, which blocks other
            // operations until it finishes.
            stopGeometryWorker = owner.Pending = Task.Run(
                () => RunStopGeometryAsync(owner, pending, read, save, completion));
            // Cancelling only ends the caller's wait. The worker keeps running and still clears
            // Pending when it finishes.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

}
