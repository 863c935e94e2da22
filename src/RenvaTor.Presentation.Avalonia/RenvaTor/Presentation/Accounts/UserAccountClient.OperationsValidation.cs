/*
 * Checks simulation operations commands before they are sent and checks that a returned session
 * snapshot acknowledges them. It also relays ops-realtime attach, command and invocation-result
 * calls through the current realtime transport, and serves the organizations directory. The
 * validation methods are static: ValidSimulationOperations first rejects fields that belong to
 * another action family and then hands each family to that family's validator, and
 * ValidOperationsAcknowledgement routes the same families to matching acknowledgement checks. The
 * realtime and directory members use the instance's gate lock, reading the transport or session
 * under it and doing the network work outside it. Organization reads are shared per session: the
 * first caller starts one worker, later callers join it, and the worker completes a single result
 * for all of them before clearing the slot.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text.Json;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient
    : INativeRosterCatalogClient,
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
    // Returns true only when the command passes the shared guard below and then the
    // family-specific check chosen by its Action; any unknown action ends in the final false arm.
    private static bool ValidSimulationOperations(SimulationOperationsCommand command)
    {
        // Because && binds tighter than ||, each clause reads "action outside family X and
        // carrying X's fields", so a field from another family rejects the command.
        // ExpectedRevision must lie in 1..long.MaxValue-1. For example, "note" with a FreightPlan
        // fails because its action is not "save-conductor-orders". "issue-baggage-check" may carry
        // TicketAssignmentGeneration even though it is outside the ticket-book family.
        if (command.SessionId == Guid.Empty ||
            command.ExpectedRevision is <= 0 or long.MaxValue ||
            command.JobId == Guid.Empty ||
            command.Action is not
                ("request-dispatcher" or "reply-dispatcher" or "close-dispatcher-request") &&
                command.DispatcherRequestId.HasValue ||
            !SimulationConductorValidation.IsAction(command.Action) &&
            !SimulationConductorFreightProtocol.IsAction(command.Action) &&
            !SimulationPassengerProtocol.IsAction(command.Action) &&
            !SimulationStationPassengerProtocol.IsAction(command.Action) &&
            !SimulationTicketBookProtocol.IsAction(command.Action) &&
            !SimulationBaggageProtocol.IsAction(command.Action) &&
            !SimulationStationCargoProtocol.IsAction(command.Action) &&
            command.Action != "secure-conductor-service-cut" &&
            !SimulationGroundProtocol.IsAction(command.Action) &&
            command.ConductorJobId.HasValue ||
            command.Action != "save-conductor-orders" &&
                command.FreightPlan is not null ||
            command.Action != "execute-conductor-order" &&
                command.FreightExecution is not null ||
            !SimulationYardmasterProtocol.IsAction(command.Action) &&
                (command.YardmasterJobId.HasValue ||
                    command.YardmasterAssignmentGeneration.HasValue ||
                    command.YardmasterPlan is not null ||
                    command.InspectionId.HasValue ||
                    command.EngineerAssignmentGeneration.HasValue) ||
            !SimulationHostlerProtocol.IsAction(command.Action) &&
                (command.HostlerPlan is not null ||
                    command.HostlerAssignmentGeneration.HasValue ||
                    command.HostlerRollingStockId.HasValue ||
                    command.HostlerService is not null) ||
            !SimulationPassengerProtocol.IsAction(command.Action) &&
                (command.PassengerPlan is not null ||
                    command.PassengerGroupId.HasValue ||
                    command.PassengerAllocations.HasValue ||
                    command.PassengerCutId.HasValue) ||
            !SimulationStationPassengerProtocol.IsAction(command.Action) &&
                (command.StationJobId.HasValue ||
                    command.StationAssignmentGeneration.HasValue ||
                    command.StationPlan is not null ||
                    command.StationReport is not null) ||
            !SimulationTicketBookProtocol.IsAction(command.Action) &&
                (command.TicketBookId.HasValue ||
                    command.Action != "issue-baggage-check" && command.TicketAssignmentGeneration.HasValue ||
                    command.TicketPlan is not null ||
                    command.TicketGroupId.HasValue ||
                    command.TicketId.HasValue ||
                    command.TicketCollectionEvidence is not null ||
                    command.TicketReconciliation is not null) ||
            !SimulationBaggageProtocol.IsAction(command.Action) &&
                SimulationBaggageProtocol.HasFields(command) ||
            !SimulationStationCargoProtocol.IsAction(command.Action) &&
                SimulationStationCargoProtocol.HasFields(command) ||
            command.Action != "secure-conductor-service-cut" && command.ServiceCutId.HasValue ||
            !SimulationGroundProtocol.IsAction(command.Action) &&
                SimulationGroundProtocol.HasFields(command))
            return false;
        // Arms are tried from top to bottom and the first match decides. Protocol families are
        // matched through IsAction, and the conductor, hostler, yardmaster and passenger families
        // through the literal action names listed.
        return command.Action switch
        {
            var action when SimulationGroundProtocol.IsAction(action) =>
                SimulationGroundProtocol.ValidCommand(command),
            var action when SimulationStationCargoProtocol.IsAction(action) =>
                SimulationStationCargoProtocol.ValidCommand(command),
            "secure-conductor-service-cut" =>
                SimulationStationCargoProtocol.ValidSecureCut(command),
            var action when SimulationBaggageProtocol.IsAction(action) =>
                SimulationBaggageProtocol.ValidCommand(command),
            var action when SimulationTicketBookProtocol.IsAction(action) =>
                SimulationTicketBookProtocol.ValidCommand(command),
            "create-station-passenger-work" or "claim-station-passenger-work" or
            "report-station-passengers" or "accept-station-passengers" or
            "release-station-passenger-work" =>
                SimulationStationPassengerProtocol.ValidCommand(command),
            "allocate-conductor-passengers" or "save-conductor-passengers" or
            "board-conductor-passengers" or "alight-conductor-passengers" or
            "clear-conductor-platform" or "secure-conductor-platform-for-switching" or
            "secure-conductor-parked-coaches" =>
                SimulationPassengerProtocol.ValidCommand(command),
            "create-hostler" or "claim-hostler" or "ready-hostler" or
            "begin-hostler-service" or "record-hostler-service" or
            "end-hostler-service" or "handoff-hostler" or "release-hostler" =>
                SimulationHostlerProtocol.ValidCommand(command),
            "accept-yardmaster-handoff" or "plan-yardmaster" or "create-yardmaster" or
            "claim-yardmaster" or "ready-yardmaster" or "release-yardmaster" =>
                SimulationYardmasterProtocol.ValidCommand(command),
            "begin-conductor-switching" or "finish-conductor-switching" or
            "save-conductor-orders" or "return-conductor-stop" or
            "execute-conductor-order" =>
                SimulationConductorFreightValidation.ValidCommand(command),
            "review-conductor-briefing" or "confirm-conductor-consist" or
            "hold-conductor" or "claim-conductor" or "ready-conductor" or
            "release-conductor" or "create-conductor" or "cancel-conductor" or
            "complete-conductor" =>
                command.ConductorJobId is { } id && id != Guid.Empty &&
                id != command.JobId &&
                (!command.ScheduleId.HasValue && !command.TrainId.HasValue &&
                    !command.NpcPersonaId.HasValue && command.NpcEra is null) &&
                (command.Action is "hold-conductor" or "complete-conductor" or "cancel-conductor"
                    ? ValidOperationsText(command.Text)
                    : command.Action is "ready-conductor" ? command.Text is null ||
                        ValidOperationsText(command.Text) : command.Text is null),
            "close-dispatcher-request" or "reply-dispatcher" or "request-dispatcher" =>
                command.DispatcherRequestId is { } request && request != Guid.Empty &&
                (!command.NpcPersonaId.HasValue && command.NpcEra is null &&
                    !command.ScheduleId.HasValue && !command.TrainId.HasValue) &&
                (command.Action == "close-dispatcher-request"
                    ? command.Text is null
                    : ValidOperationsText(command.Text)),
            "create" => command is { NpcPersonaId: null, NpcEra: null,
                ScheduleId: { } schedule, TrainId: { } train }
                && schedule != Guid.Empty && train != Guid.Empty &&
                ValidOperationsText(command.Text),
            "note" => command is
            {
                // A plain note must not reference an NPC, schedule or train; only its text is
                // checked.
                NpcPersonaId: null,
                NpcEra: null,
                ScheduleId: null,
                TrainId: null
            } && ValidOperationsText(command.Text),
            "arrive" or "cancel" or "claim" or "release" or "continue" or
            "complete" => command is
            {
                // These job state changes take no text, because the acknowledgement check finds
                // them by event kind alone.
                NpcPersonaId: null, NpcEra: null, ScheduleId: null, TrainId: null
            } && command.Text is null,
            "assign-dispatcher" => command is
            {
                // Assigning a dispatcher needs a non-empty persona and an era of 1 to 32
                // characters with no control characters; schedule, train and text must be absent.
                ScheduleId: null, TrainId: null, Text: null, NpcPersonaId: { } persona
            } && persona != Guid.Empty && command.NpcEra is { Length: > 0 and <= 32 } &&
                command.NpcEra.All(character => !char.IsControl(character)),
            "release-dispatcher" or "take-over-dispatcher" => command is
            {
                NpcPersonaId: null, NpcEra: null, ScheduleId: null, TrainId: null
            } && command.Text is null,
            _ => false,
        };
    }

    // Text must have some non-whitespace, be at most 240 UTF-16 units, and contain no control or
    // surrogate characters. So "Set out 3 cars" passes, while text containing a newline or any
    // character outside the Basic Multilingual Plane fails.
    internal static bool ValidOperationsText(string? text)
        => !string.IsNullOrWhiteSpace(text) && text.Length <= 240 &&
            !text.Any(character => char.IsControl(character) || char.IsSurrogate(character));

    // Decides whether a snapshot returned after sending a command shows that command applied. The
    // freight snapshot is only consulted by the ground and conductor freight matchers.
    private static bool ValidOperationsAcknowledgement(
        SimulationSessionSnapshot state,
        SimulationOperationsCommand command,
        Guid? operatorId,
        SimulationFreightSnapshot? freight = null)
    {
        // Both the live and the saved revision must have moved past ExpectedRevision. With
        // expected 7, a snapshot at Revision 8 but SavedRevision 7 is not yet an acknowledgement.
        if (state.Profile != "OperatingSession" ||
            state.Operations is not { } operations ||
            operations.Revision <= command.ExpectedRevision ||
            operations.SavedRevision <= command.ExpectedRevision)
            return false;
        // Families are matched in the same order the command validator uses, so an action reaches
        // the same family here as it did there.
        if (SimulationGroundProtocol.IsAction(command.Action))
            return SimulationGroundValidation.MatchesAcknowledgement(
                state,
                freight,
                command,
                operatorId);
        if (SimulationStationCargoProtocol.IsAction(command.Action))
            return SimulationStationCargoValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        if (command.Action == "secure-conductor-service-cut")
            return SimulationServiceEquipmentValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        if (SimulationBaggageProtocol.IsAction(command.Action))
            return SimulationBaggageValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        if (SimulationTicketBookProtocol.IsAction(command.Action))
            return SimulationTicketBookValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        if (SimulationStationPassengerProtocol.IsAction(command.Action))
            return SimulationStationPassengerValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        if (SimulationPassengerProtocol.IsAction(command.Action))
            return SimulationPassengerValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        if (SimulationHostlerProtocol.IsAction(command.Action))
            return SimulationHostlerValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        if (SimulationYardmasterProtocol.IsAction(command.Action))
            return SimulationYardmasterValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        if (SimulationConductorFreightProtocol.IsAction(command.Action))
            return SimulationConductorFreightValidation.MatchesAcknowledgement(
                state,
                freight,
                command,
                operatorId);
        if (SimulationConductorValidation.IsAction(command.Action))
            return SimulationConductorValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        // Dispatcher-request actions are matched by name here, after every protocol family has
        // been checked.
        if (command.Action
            is "request-dispatcher" or "reply-dispatcher" or "close-dispatcher-request")
            return SimulationDispatcherRequestValidation.MatchesAcknowledgement(
                state,
                command,
                operatorId);
        // For dispatcher assignment actions, JobId holds the assignment id rather than a job id.
        if (command.Action is "assign-dispatcher" or "release-dispatcher" or
            "take-over-dispatcher")
        {
            var dispatcher = operations.Dispatcher?.Assignment;
            // Assigning is acknowledged when the assignment is no longer required and carries the
            // sent persona and era. Releasing or taking over is acknowledged when the assignment
            // is required again.
            return dispatcher is not null && dispatcher.AssignmentId == command.JobId &&
                (command.Action == "assign-dispatcher"
                    ? !dispatcher.AssignmentRequired &&
                        dispatcher.PersonaId == command.NpcPersonaId && dispatcher.Era == command.NpcEra
                    : dispatcher.AssignmentRequired);
        }
        // The remaining actions act on a job row. A missing row means the command has not landed,
        // and "create" also needs the row's schedule, train and briefing to equal what was sent.
        var job = operations.Jobs.FirstOrDefault(row => row.JobId == command.JobId);
        if (job is null ||
            command.Action == "create" && (job.ScheduleId != command.ScheduleId ||
                job.TrainId != command.TrainId || job.Briefing != command.Text))
            return false;
        // Maps each job action to the event kind it should append. Any other action maps to null,
        // which makes the method return false.
        string? kind = command.Action switch
        {
            "create" => "ready",
            "claim" => "claimed",
            "release" => "released",
            "arrive" => "arrival-acknowledged",
            "continue" => "continued",
            "complete" => "completed",
            "cancel" => "cancelled",
            "note" => "note",
            _ => null,
        };
        // Requires an event from this session with the expected kind and the same operator;
        // Nullable.Equals treats two nulls as equal. Only "create" and "note" also compare the
        // event text.
        return kind is not null && job.Events.Any(entry =>
            entry.SessionId == command.SessionId &&
            entry.Kind == kind &&
            Nullable.Equals(entry.OperatorId, operatorId) &&
            (command.Action is not ("create" or "note") || entry.Text == command.Text));
    }

    // Empty string when no realtime transport is present; the transport reference is read under
    // gate.
    public string MirrorUrl
    {
        get
        {
            lock (gate) return opsRealtime?.MirrorUrl ?? string.Empty;
        }
    }

    // Attaches to the realtime stream through the transport captured under gate, resuming from
    // lastEventId. Without a transport it completes at once with a "cloud_unreachable" attachment
    // that has no stream.
    public Task<NativeOpsRealtimeAttachment> AttachAsync(
        string lastEventId,
        CancellationToken cancellationToken = default)
    {
        // A cancelled token throws synchronously, before the hook runs or the transport is read.
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        UserAccountOpsRealtimeTransport? transport;
        // The transport is copied under the lock and called outside it, so the lock is not held
        // during the attach call.
        lock (gate) transport = opsRealtime;
        return transport is null
            ? Task.FromResult(new NativeOpsRealtimeAttachment(null, "cloud_unreachable", false))
            : transport.AttachAsync(lastEventId, cancellationToken);
    }

    // Sends one realtime operation as a body with "op" and an optional "arguments" array, through
    // PostAsync.
    public Task<NativeOpsRealtimeOutcome> SendCommandAsync(
        string op,
        IReadOnlyDictionary<string, object?>? args,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty or null op is refused locally as invalid_request/unknown_op, without running
        // the hook or reaching the transport.
        if (string.IsNullOrEmpty(op))
            return Task.FromResult(new NativeOpsRealtimeOutcome(
                "invalid_request", null, "unknown_op"));
        verifyConnection?.Invoke();
        // Keys are compared ordinally, so "op" and "arguments" match only with exact casing.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal) { ["op"] = op };
        if (args is not null)
        {
            // The mirror takes the Hub method's arguments in order (the caller's dictionary holds
            // them in parameter order), copied now, so later changes to that dictionary do not
            // alter this body. Values are shared, not copied. A null args omits the key.
            body["arguments"] = args.Values.ToArray();
        }
        return PostAsync(body, cancellationToken);
    }

    // Returns the caller's answer to a server invocation as an "invocation_result" body.
    public Task<NativeOpsRealtimeOutcome> AnswerInvocationAsync(
        string invocationId,
        object? result,
        string? error,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing invocation id is refused locally, before the hook runs.
        if (string.IsNullOrEmpty(invocationId))
            return Task.FromResult(new NativeOpsRealtimeOutcome(
                "invalid_request", null, "missing_parameter:invocation_id"));
        verifyConnection?.Invoke();
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["op"] = "invocation_result",
            ["invocation_id"] = invocationId,
        };
        // A non-empty error replaces the result entirely. With error null or "", the "result" key
        // is sent even when result is null.
        if (error is { Length: > 0 }) body["error"] = error;
        else body["result"] = result;
        return PostAsync(body, cancellationToken);
    }

    // Shared send path for both realtime posts: the transport is captured under gate, and without
    // one the call completes as cloud_unreachable/backend_unreachable.
    private Task<NativeOpsRealtimeOutcome> PostAsync(
        Dictionary<string, object?> body,
        CancellationToken cancellationToken)
    {
        UserAccountOpsRealtimeTransport? transport;
        lock (gate) transport = opsRealtime;
        return transport is null
            ? Task.FromResult(new NativeOpsRealtimeOutcome(
                "cloud_unreachable", null, "backend_unreachable"))
            : transport.PostAsync(body, cancellationToken);
    }

    // Admission checks run under gate in order: session present and not closing, account
    // authenticated, no account operation busy. A caller that passes either starts the shared
    // directory worker or joins the one already running.
    public Task<UserOrganizationsResult> GetOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        Session owner;
        DirectoryRequest pending;
        lock (gate)
        {
            // The null-forgiving operator only silences the compiler warning; the null check on
            // the next line still runs.
            owner = session!;
            if (owner is null || owner.Closing)
                return Task.FromResult(UserAccountHttpTransport.DirectoryFailure(
                    "account_disconnected"));
            // Refusals report the current snapshot with an empty organization list.
            if (current.Snapshot.Status != UserAccountStatus.Authenticated)
                return Task.FromResult(new UserOrganizationsResult(
                    false,
                    current.Snapshot,
                    ImmutableArray<UserOrganizationSummary>.Empty,
                    "auth_required"));
            // While an account operation is in flight, directory reads are refused and traced
            // rather than queued.
            if (current.IsBusy)
            {
                RuntimeDiagnostics.Trace(
                    "organizations refused account_busy at admission (an account operation is in flight)");
                return Task.FromResult(new UserOrganizationsResult(
                    false,
                    current.Snapshot,
                    ImmutableArray<UserOrganizationSummary>.Empty,
                    "account_busy"));
            }
            // One DirectoryRequest per session lets concurrent callers share a single network
            // read. It is created and cleared under gate, so at most one worker exists at a time.
            pending = owner.Directory;
            if (pending is null)
            {
                // The request records the account snapshot and operation it was started for, so
                // later joiners can be compared against them.
                pending = new DirectoryRequest(current.Snapshot, owner.AccountOperation);
                owner.Directory = pending;
                // The worker starts while the lock is still held. Its own gate sections wait until
                // this caller releases the lock.
                pending.Worker = Task.Run(() => ReadOrganizationsAsync(owner, pending));
            }
            // A joiner whose account snapshot or operation differs from the running request's is
            // refused, so it cannot receive a directory read for another account state.
            if (pending.Account != current.Snapshot ||
                pending.AccountOperation != owner.AccountOperation)
                return Task.FromResult(new UserOrganizationsResult(
                    false,
                    current.Snapshot,
                    ImmutableArray<UserOrganizationSummary>.Empty,
                    "auth_account_changed"));
            // WaitAsync cancels only this caller's wait; the shared worker and the other waiters
            // keep running.
            return pending.Completion.Task.WaitAsync(cancellationToken);
        }
    }

    // Runs one directory read, completes the shared request exactly once, then cleans up and
    // clears the session's directory slot.
    private async Task ReadOrganizationsAsync(Session owner, DirectoryRequest pending)
    {
        Task<UserOrganizationsResult>? request = null;
        // This token combines the session stop token with the timeout and is the one given to the
        // transport.
        var deadline = new OwnedWorkspaceCancellation(
            owner.Stop.Token,
            timeout);
        bool earlyResult = false;
        UserOrganizationsResult result;
        try
        {
            // Task.Run keeps any synchronous part of the transport call off the caller. WaitAsync
            // bounds the wait by the timeout and the stop token independently of the transport.
            request = Task.Run(() => owner.Transport.GetOrganizationsAsync(deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token)
                .ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // Error mapping: if the session is stopping the error is account_disconnected; a
            // timeout or cancellation gives auth_organizations_unavailable; any other exception
            // gives account_unavailable.
            result = UserAccountHttpTransport.DirectoryFailure(
                owner.Stop.Token.IsCancellationRequested
                    ? "account_disconnected"
                    : failure is TimeoutException or OperationCanceledException
                        ? "auth_organizations_unavailable"
                        : "account_unavailable");
            verifyConnection?.Invoke();
            lock (gate)
            {
                // On failure, waiters get the result at once instead of waiting for cleanup.
                // earlyResult stops the result from being completed a second time below.
                pending.Completion.TrySetResult(
                    FilterOrganizationsLocked(owner, pending, result));
                earlyResult = true;
            }
        }
        // Cleanup always runs: cancel the transport token, wait for the abandoned request (its
        // outcome is ignored), then wait for the cancellation and the disposal. A fault in either
        // of the last two marks cleanup as not clean.
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
            try { await request.ConfigureAwait(false); } catch { }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        UserOrganizationsResult? filtered = null;
        lock (gate)
        {
            // Clearing the slot under gate lets the next GetOrganizationsAsync call start a fresh
            // worker.
            owner.Directory = null;
            if (!earlyResult)
            {
                // Without an early result, a failed cleanup turns even a successful read into
                // account_cleanup_failed.
                if (!clean)
                    result = UserAccountHttpTransport.DirectoryFailure(
                        "account_cleanup_failed");
                // The result passes through FilterOrganizationsLocked under gate before any waiter
                // sees it.
                filtered = FilterOrganizationsLocked(owner, pending, result);
                pending.Completion.TrySetResult(filtered);
            }
        }
        // The trace uses the filtered result when one was produced here, and otherwise the
        // unfiltered early failure.
        var outcome = filtered ?? result;
        // When filtering turned a successful cloud reply into a refusal, the trace adds the row
        // count. For example, if the cloud returned 4 rows and the filter refused them, the trace
        // ends "(cloud returned 4 rows)".
        RuntimeDiagnostics.Trace(
            "organizations " +
            (outcome.Success ? "ok " + outcome.Organizations.Length : "refused " + (outcome.ErrorMessage ?? "-")) +
            (filtered is { Success: false } && result.Success
                ? $" (cloud returned {result.Organizations.Length} rows)"
                : ""));
    }
}
