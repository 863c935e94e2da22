/*
 * Admits simulation requests for the account's current session. Each request is checked against
 * the selected layout and a path-specific rule, and a failing check returns a refusal at once.
 * Otherwise the request is handed to a background worker, and the caller awaits that worker's
 * completion source. Commands (non-null intent) run one at a time through owner.Pending and mark
 * the account busy. Reads (null intent) share one in-flight request. Refusals already complete on
 * return are traced, with repeats of the same read refusal suppressed. The gate lock guards
 * session, current and lastSimulationReadRefusal.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient, INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient, INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient, ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient, IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient, IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{
    // The path string chosen here decides which clause of the validity check in
    // AdmitSimulationCore applies to the command.
    public Task<SimulationSessionResult> SendSimulationIndustryAsync(
        SimulationIndustryCommand command,
        CancellationToken cancellationToken = default) =>
        AdmitSimulation("/api/v1/simulation-session/industry", command, cancellationToken);

    public Task<SimulationSessionResult> SendSimulationUsageAsync(
        SimulationUsageCommand command,
        CancellationToken cancellationToken = default) =>
        AdmitSimulation("/api/v1/simulation-session/usage", command, cancellationToken);

    public Task<SimulationSessionResult> SendSimulationMechanicAsync(
        SimulationMechanicCommand command,
        CancellationToken cancellationToken = default) =>
        AdmitSimulation("/api/v1/simulation-session/mechanic", command, cancellationToken);

    public Task<SimulationSessionResult> SendSimulationInspectionAsync(
        SimulationInspectionCommand command,
        CancellationToken cancellationToken = default) =>
        AdmitSimulation("/api/v1/simulation-session/inspection", command, cancellationToken);

    // Goes through the same admission path as commands, so a diagram request with a non-null
    // intent also waits for the single-command slot and sets the busy flag.
    public Task<SimulationSessionResult> GetSimulationDiagramAsync(
        SimulationDiagramRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitSimulation("/api/v1/simulation-session/diagram", request, cancellationToken);

    /// <summary>Waits until the current session has no pending simulation work.</summary>
    public Task DrainSimulationAsync(bool includeRead = true)
    {
        // The session is read under the gate so the returned tasks belong to one consistent
        // session; work admitted after this call returns is not included in the wait.
        lock (gate)
        {
            var owner = session;
            // Missing pending or read work becomes a completed task, so WhenAll finishes at once
            // for an idle session; with includeRead false only the command worker is awaited.
            return owner is null ? Task.CompletedTask : Task.WhenAll(
                owner.Pending ?? Task.CompletedTask,
                includeRead ? owner.SimulationRead?.Worker ?? Task.CompletedTask : Task.CompletedTask);
        }
    }

    // Wraps admission with diagnostics; only results already finished on return are inspected, so
    // refusals produced later by the worker are not traced here.
    private Task<SimulationSessionResult> AdmitSimulation(
        string path,
        object? intent,
        CancellationToken cancellationToken)
    {
        var task = AdmitSimulationCore(path, intent, cancellationToken);
        if (task.IsCompletedSuccessfully && !task.Result.Success)
        {
            string? trace;
            // The lock is held because the trace step reads the current selection and may update
            // the remembered read refusal.
            lock (gate) { trace = SimulationTraceLocked(path, intent, CurrentNativeSelectionLocked()?.LayoutId, task.Result); }
            if (trace is not null)
            {
                Hosting.RuntimeDiagnostics.Trace(trace);
            }
        }
        return task;
    }

    // Returns the trace line for a refused request, or null when nothing should be logged. Refused
    // reads are remembered so that a polling loop hitting the same refusal logs it only once, and
    // a successful read clears that memory so the next refusal is logged again.
    private string? SimulationTraceLocked(
        string path,
        object? intent,
        Guid? layoutId,
        SimulationSessionResult result)
    {
        if (result.Success)
        {
            if (intent is null)
            {
                lastSimulationReadRefusal = null;
            }
            return null;
        }
        // For example a usage command refused with account_busy yields "simulation
        // /api/v1/simulation-session/usage refused account_busy action <action> layout <id>",
        // where both tokens pass through TraceToken first.
        var trace = $"simulation {path} refused {TraceToken(result.ErrorMessage)} " +
            $"action {TraceToken(SimulationAction(intent))} layout {Id(layoutId)}";
        if (intent is null)
        {
            if (string.Equals(trace, lastSimulationReadRefusal, StringComparison.Ordinal))
            {
                return null;
            }
            lastSimulationReadRefusal = trace;
        }
        return trace;
    }

    // Maps the intent to a short action label for traces; start requests add a fixed profile
    // token, a null intent is a read, and any other type becomes "-".
    private static string SimulationAction(object? intent) => intent switch
    {
        null => "read",
        StartSimulationSessionRequest request => "start-" + ProfileToken(request.Profile),
        StartFreshSimulationRequest request => "start-fresh-" + ProfileToken(request.Profile),
        SimulationSessionCommand command => command.Action,
        SimulationDispatchCommand command => command.Action,
        SimulationClockCommand command => command.Action,
        SimulationScheduleCommand command => command.Action,
        SimulationOperationsCommand command => command.Action,
        SimulationIndustryCommand command => command.Action,
        SimulationInspectionCommand command => command.Action,
        SimulationTrackWorkCommand command => command.Action,
        SimulationMechanicCommand command => command.Action,
        SimulationUsageCommand command => command.Action,
        SimulationDiagramRequest => "diagram",
        SimulationCompositionCommand command => command.Action,
        _ => "-",
    };

    // Only the two known profile names map to tokens; any other string, including case variants,
    // is traced as "unknown".
    private static string ProfileToken(string profile) => profile switch
    {
        "Arcade" => "arcade",
        "OperatingSession" => "operating-session",
        _ => "unknown",
    };

    // A value is copied into a trace only if it is 1 to 160 characters of lowercase ASCII letters,
    // digits, underscore or hyphen. For example "account_busy" passes, while "Account Busy" and
    // the empty string both become "unreadable", and null becomes "-".
    private static string TraceToken(string? value) =>
        value is { Length: > 0 and <= 160 } && value.All(character =>
            character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-')
            ? value
            : value is null ? "-" : "unreadable";

    // Cancellation is checked before any state changes, so a request cancelled up front takes no
    // slot and never sets the busy flag.
    private Task<SimulationSessionResult> AdmitSimulationCore(
        string path,
        object? intent,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The optional connection check runs outside the gate.
        verifyConnection?.Invoke();
        Session owner;
        SimulationRequest pending;
        lock (gate)
        {
            owner = session!;
            // A missing or closing session is reported through the transport's failure result
            // rather than as a refusal.
            if (owner is null || owner.Closing)
            {
                return Task.FromResult(UserAccountHttpTransport.SimulationFailure("account_disconnected"));
            }
            var selected = CurrentNativeSelectionLocked();
            if (selected is null)
            {
                return Task.FromResult(SimulationRefusal("simulation_layout_selection_required"));
            }
            // Each clause has the form "path is not X, or the intent has X's type and passes X's
            // validator", so paths without a clause pass unchecked. Any start request must match
            // the selected organization, mount, layout and definition revision on every path. A
            // track-work action other than read must also match the session's prior track-work
            // state, so one without prior state is refused.
            var validIntent =
                (intent is not StartSimulationSessionRequest start ||
                    start.OrganizationId == selected.OrganizationId &&
                    start.MountId == selected.MountId &&
                    start.LayoutId == selected.LayoutId &&
                    start.DefinitionRevision == selected.DefinitionRevision &&
                    ValidSimulationProfile(start.Profile)) &&
                (path != "/api/v1/simulation-session/recovery/start" ||
                    intent is StartFreshSimulationRequest fresh &&
                    fresh.OrganizationId == selected.OrganizationId &&
                    fresh.MountId == selected.MountId &&
                    fresh.LayoutId == selected.LayoutId &&
                    fresh.DefinitionRevision == selected.DefinitionRevision &&
                    SimulationRecoveryValidation.ValidChoice(fresh.Choice, selected.DefinitionRevision) &&
                    ValidSimulationProfile(fresh.Profile)) &&
                (path != "/api/v1/simulation-session/start" || intent is StartSimulationSessionRequest) &&
                (path != "/api/v1/simulation-session/command" ||
                    intent is SimulationSessionCommand sessionCommand && ValidSimulationCommand(sessionCommand)) &&
                (path != "/api/v1/simulation-session/dispatch" ||
                    intent is SimulationDispatchCommand dispatch && ValidSimulationDispatch(dispatch)) &&
                (path != "/api/v1/simulation-session/clock" ||
                    intent is SimulationClockCommand clock && ValidSimulationClock(clock)) &&
                (path != "/api/v1/simulation-session/schedules" ||
                    intent is SimulationScheduleCommand schedule && ValidSimulationSchedule(schedule)) &&
                (path != "/api/v1/simulation-session/usage" ||
                    intent is SimulationUsageCommand usage && SimulationUsageProtocol.ValidCommand(usage)) &&
                (path != "/api/v1/simulation-session/mechanic" ||
                    intent is SimulationMechanicCommand mechanic && SimulationMechanicProtocol.ValidCommand(mechanic)) &&
                (path != "/api/v1/simulation-session/inspection" ||
                    intent is SimulationInspectionCommand inspection && SimulationInspectionProtocol.ValidCommand(inspection)) &&
                (path != "/api/v1/simulation-session/track-work" ||
                    intent is SimulationTrackWorkCommand trackWork && SimulationTrackWorkProtocol.ValidCommand(trackWork) &&
                    (trackWork.Action is "read" ||
                        owner.TrackWork is { } priorWork && SimulationTrackWorkValidation.MatchesPrior(priorWork, trackWork))) &&
                (path != "/api/v1/simulation-session/diagram" ||
                    intent is SimulationDiagramRequest diagram && diagram.SessionId != Guid.Empty) &&
                (path != "/api/v1/simulation-session/industry" ||
                    intent is SimulationIndustryCommand industry && SimulationIndustryValidation.ValidCommand(industry)) &&
                (path != "/api/v1/simulation-session/operations" ||
                    intent is SimulationOperationsCommand operations && ValidSimulationOperations(operations)) &&
                (path != "/api/v1/simulation-session/composition" ||
                    intent is SimulationCompositionCommand composition && ValidStepAnswer(composition));
            if (!validIntent)
            {
                return Task.FromResult(SimulationRefusal("simulation_request_invalid"));
            }
            // Only one command may be in flight per session; reads skip this check and can run
            // alongside a command.
            if (intent is not null && owner.Pending is not null)
            {
                return Task.FromResult(SimulationRefusal("account_busy"));
            }
            // A second read while one is in flight receives the first read's result, even if it
            // named a different path, and starts no new worker.
            if (intent is null && owner.SimulationRead is { } duplicate)
            {
                return duplicate.Completion.Task.WaitAsync(cancellationToken);
            }
            // The operation counter is bumped before the request is built, so the request carries
            // the new generation value.
            if (intent is not null)
            {
                owner.AccountOperation++;
                current = current with { IsBusy = true };
                QueueNotificationLocked();
            }
            pending = new SimulationRequest(
                path,
                intent,
                selected,
                owner.AccountOperation)
            {
                PriorTrackWork = intent is SimulationTrackWorkCommand command &&
                    owner.TrackWork is { } prior && prior.SessionId == command.SessionId
                    ? prior
                    : null,
            };
            if (intent is null)
            {
                // Registering the read before its worker starts lets concurrent readers find it
                // under the gate and join it.
                owner.SimulationRead = pending;
            }
            // The worker is created and stored under the gate, so DrainSimulationAsync never sees
            // a registered request without its worker task.
            pending.Worker = Task.Run(() => RunSimulationAsync(owner, pending));
            if (intent is not null)
            {
                owner.Pending = pending.Worker;
            }
        }

        // WaitAsync cancels only this caller's wait; the worker keeps running and still completes
        // for any other waiters.
        return pending.Completion.Task.WaitAsync(cancellationToken);
    }

    // Checks a session command in two stages. First the optional fields must fit the action. Then
    // each action must carry exactly its own fields, and unknown actions are rejected.
    private static bool ValidSimulationCommand(SimulationSessionCommand command)
    {
        // Optional fields tie a command to one action: Symbol only with train-symbol, Formation
        // and Freight only with their own actions, and engineer job fields only with a throttle or
        // a restricted report that has a non-empty job id and a generation between 1 and
        // long.MaxValue - 1.
        if (command.SessionId == Guid.Empty ||
            command.Symbol is not null && command.Action != "train-symbol" ||
            command.Formation is not null && !SimulationFormationValidation.IsAction(command.Action) ||
            command.Freight is not null &&
                !RenvaTor.Runtime.Contracts.SimulationFreightProtocol.IsAction(command.Action) ||
            (command.EngineerJobId.HasValue || command.EngineerAssignmentGeneration.HasValue) &&
                (command.Action is not ("throttle" or "restricted-report") ||
                    command.EngineerJobId is not { } jobId || jobId == Guid.Empty ||
                    command.EngineerAssignmentGeneration is not (> 0 and < long.MaxValue)))
        {
            return false;
        }
        // For example "throttle" with a non-empty TrainId, SpeedStep 128 and Forward set, with no
        // edge, offset or length, is valid, while SpeedStep 129 fails. "place" accepts a missing
        // length or one from just above 0 up to 1_000_000, but rejects 0.
        return command.Action switch
        {
            "read-formation" or "save-formation" => SimulationFormationValidation.ValidCommand(command),
            "read-freight" or "setout-cars" or "pickup-cars" =>
                SimulationFreightValidation.ValidCommand(command),
            "train-symbol" => command.TrainId is { } symbolTrainId && symbolTrainId != Guid.Empty &&
                command.EdgeId is null && command.OffsetMm is null &&
                command.Forward is null && command.SpeedStep is null &&
                command.LengthMm is null && command.RestrictedReport is null &&
                command.Formation is null && command.Freight is null &&
                Runtime.Contracts.TrainSymbolProtocol.Normalize(command.Symbol) == command.Symbol &&
                Runtime.Contracts.TrainSymbolProtocol.IsValid(command.Symbol),
            "place" => command.TrainId is { } placedTrainId && placedTrainId != Guid.Empty &&
                command.EdgeId is { } edgeId && edgeId != Guid.Empty &&
                command.OffsetMm is { } offset && double.IsFinite(offset) && offset >= 0 &&
                command.Forward is not null && command.SpeedStep is null &&
                (command.LengthMm is not { } length || length > 0 && length <= 1_000_000 &&
                double.IsFinite(length)),
            "throttle" => command.TrainId is { } throttleTrainId && throttleTrainId != Guid.Empty &&
                command.SpeedStep is >= 0 and <= 128 && command.Forward is not null &&
                command.EdgeId is null && command.OffsetMm is null && command.LengthMm is null,
            // A clear view reported or withdrawn where the stopped train stands; the report carries
            // the place, the train no other.
            "restricted-report" => command.TrainId is { } reportTrainId && reportTrainId != Guid.Empty &&
                command.RestrictedReport is { EdgeId: var reportEdge, OffsetMm: var reportOffset } &&
                reportEdge != Guid.Empty && double.IsFinite(reportOffset) && reportOffset >= 0 &&
                command.EdgeId is null && command.OffsetMm is null && command.Forward is null &&
                command.SpeedStep is null && command.LengthMm is null,
            "lap-stop" or "lap-start" or "lap-reset" =>
                Runtime.Contracts.TrainLapProtocol.ValidSimulationCommand(command),
            "stop" => command.TrainId != Guid.Empty && command.EdgeId is null &&
                command.OffsetMm is null && command.Forward is null &&
                command.SpeedStep is null && command.LengthMm is null,
            "pause" or "save" or "resume" or "end" or "refresh-episode" or
                "place-starting-positions" or "place-first-train" => command.TrainId is null &&
                command.EdgeId is null && command.OffsetMm is null &&
                command.Forward is null && command.SpeedStep is null &&
                command.LengthMm is null,
            _ => false,
        };
    }

    // A clock command needs a session id and a positive expected revision. "set" takes a UTC time
    // in whole milliseconds and a finite ratio from 0 to 60; for example 12:00:00.0005 carries
    // 5000 spare ticks and is rejected. "start" and "stop" must carry neither time nor ratio.
    private static bool ValidSimulationClock(SimulationClockCommand command) =>
        command.SessionId != Guid.Empty && command.ExpectedRevision > 0 && command.Action switch
        {
            "set" => command.Time is { } time && time != DateTimeOffset.MinValue &&
                time.Offset == TimeSpan.Zero && time.UtcTicks % TimeSpan.TicksPerMillisecond == 0 &&
                command.Ratio is { } ratio && float.IsFinite(ratio) && ratio >= 0f && ratio <= 60f,
            "start" or "stop" => command.Time is null && command.Ratio is null,
            _ => false,
        };
}
