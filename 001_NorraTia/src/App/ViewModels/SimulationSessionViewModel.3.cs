using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Presentation.Placement;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>View of the authenticated account-backed simulation.</summary>
public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>Returns final visible words for the closed organization operation reasons.</summary>
    public static string Explain(string reason) => reason switch
    {
        _ when BlockEndLockProtocol.Words(reason) is { } restriction => restriction,
        _ when BlockTrainsProtocol.Words(reason) is { } occupancy => occupancy,
        _ when FoundLegSentence(reason) is { } leg => leg,
        _ when RunToRefusalText.MarkerOwnRefusal(reason) is { } ownRefusal =>
            "A block marker does not run: " + ownRefusal,
        _ when BlockStopGeometryProtocol.LayoutWords(reason) is { } geometry => geometry,
        _ when TrainReversalText.Sentence(reason) is { } consist => consist,
        _ when StepConfirmationText.Sentence(reason) is { } action => action,
        "episode_era_selection_required" => "Choose an episode era before starting these rules.",
        "episode_context_unavailable" => "No shared or pinned episode is available for the selected era.",
        "episode_context_stale" or "episode_context_conflict" =>
            "The episode source conflicts with the saved boundary. Refresh from the shared world.",
        "episode_context_save_required" => "Save the admitted episode boundary before resuming operations.",
        "episode_stop_operations_required" =>
            "Stop and end train control before refreshing the episode.",
        null => "",
        "restricted_speed_stop_required" => "Stop at this signal before proceeding.",
        "restricted_speed_observation_renewal_required" or
            "restricted_speed_visibility_required" =>
            "A fresh simulated clear-view setting is required.",
        "restricted_speed_visibility_insufficient" =>
            "The available clear view is too short for this stopping distance.",
        "restricted_speed_pzb_provider_required" =>
            "This source requires PZB evidence. No PZB provider is available in this simulation.",
        "restricted_speed_mainline_scope_required" =>
            "This rule requires proof that the movement stays outside mainline authority. That scope is not established.",
        "restricted_speed_no_mainline_authority" =>
            "This restricted permission does not allow the requested mainline authority.",
        "restricted_speed_report_stop_required" =>
            "Stop and set the requested throttle to zero before changing simulated visibility.",
        "restricted_speed_report_changed" =>
            "The train or encounter changed. Refresh before reporting visibility.",
        "restricted_speed_stopping_distance_insufficient" =>
            "This train cannot stop within the restricted movement boundary.",
        _ when reason.StartsWith("simulation_ticket_", StringComparison.Ordinal) =>
            ExplainPassengerTickets(reason),
        _ when reason.StartsWith("simulation_station_", StringComparison.Ordinal) =>
            ExplainStationPassenger(reason),
        _ when reason.StartsWith("simulation_passenger_", StringComparison.Ordinal) =>
            ExplainPassenger(reason),
        _ when reason.StartsWith("simulation_mechanic_", StringComparison.Ordinal) =>
            ExplainMechanic(reason),
        _ when reason.StartsWith("simulation_hostler_", StringComparison.Ordinal) =>
            ExplainHostler(reason),
        "organization_mount_changed" or "organization_session_active" or
            "simulation_definition_changed" or "simulation_recovery_choice_invalid" or
            "simulation_recovery_not_required" or "simulation_recovery_predecessor_changed" or
            "simulation_recovery_predecessor_invalid" or
            "simulation_state_definition_changed" => ExplainRecovery(reason),
        _ when reason.StartsWith("simulation_inspection_", StringComparison.Ordinal) =>
            ExplainInspection(reason),
        _ when reason.StartsWith("simulation_track_work_", StringComparison.Ordinal) =>
            ExplainTrackWork(reason, null),
        _ when reason.StartsWith("simulation_operations_", StringComparison.Ordinal) =>
            ExplainOperations(reason),
        "simulation_first_train_no_fit" or "simulation_first_train_no_trains" =>
            "No train was placed. Try it on your layout, above, says what to do next.",
        "simulation_placement_required" =>
            "Place this train on a track before applying throttle.",
        "simulation_placement_invalid" =>
            "Choose a valid track position within its length.",
        "simulation_train_length_required" =>
            "This train needs an authored length before it can be placed.",
        "simulation_speed_profile_unresolved" =>
            "This train needs a usable speed profile before it can move.",
        "train_must_be_stopped" =>
            "Stop the train before changing its placement.",
        "train_no_engine" =>
            "This train has no engine. Add a locomotive to it to drive it.",
        "simulation_block_location_required" =>
            "Choose a track with an authored block location.",
        "simulation_signal_stop" =>
            "This train is held at a restrictive signal. Check its route and signal in Dispatch.",
        "simulation_turnout_alignment_required" or
        "simulation_turnout_position_required" =>
            "This train is held at a turnout. Check its current position and route in Dispatch.",
        "simulation_emergency_stop" or "simulation_stopped" => "Stopped by the operator.",
        "simulation_layout_selection_required" or "auth_account_changed" =>
            "The account or selected layout changed. Reopen the layout to continue.",
        "account_busy" or "auth_account_busy" =>
            "Another action is still completing. Wait for its acknowledgement.",
        "simulation_busy" =>
            "RenvaTor was finishing another action, so this one was not applied. Choose it again.",
        "simulation_cloud_save_pending" or "organization_upload_pending" or
            "simulation_cloud_upload_pending" =>
            "Saved locally. Cloud upload is pending.",
        "simulation_outcome_uncertain" or "account_disconnected" =>
            "The backend response is unavailable. Refresh to reconcile the session.",
        "simulation_unavailable" => "The backend's answer could not be read (code: simulation_unavailable). Refresh to see the session as it is now. If this comes back, send this code and the layout's name to support@layout-help.example.",
        "simulation_edge_length_required" =>
            "RenvaTor cannot simulate a run across the track between these blocks yet. Run the train on the layout instead.",
        "simulation_start_failed" => Reported(reason, "RenvaTor could not start a simulation from this layout's file"),
        "organization_operation_failed" => "RenvaTor hit an unexpected error while doing this (code: organization_operation_failed). Refresh to see the session as it is now, and send this code and the layout's name to support@layout-help.example.",
        "simulation_payload_invalid" => "The backend's answer could not be verified, so this screen did not use it. Refresh to see the session as it is now.",
        "simulation_layout_invalid" => Reported(reason, "This layout is too large or incomplete for the simulation to load"),
        "simulation_graph_invalid" => Reported(reason, "A track piece in this layout does not join two places correctly, so the simulation cannot load it"),
        "simulation_blocks_invalid" => Reported(reason, "A block in this layout is listed twice or is not on the track, so the simulation cannot load it"),
        "simulation_train_catalog_invalid" => Reported(reason, "A train in this layout's roster has no name, or the roster holds more trains than the simulation can"),
        "simulation_consist_roster_unresolved" => "The simulation cannot start: a consist in this layout lists a car or locomotive the roster does not have (code: simulation_consist_roster_unresolved). Open it in the roster to fix its members, or remove it.",
        "simulation_power_unit_invalid" => "The simulation cannot start: a train in this layout lists a power unit that is not a locomotive in the roster, or lists one twice (code: simulation_power_unit_invalid). Open it in the roster to fix its locomotives, or remove it.",
        "simulation_train_identity_duplicate" => Reported(reason, "Two trains in this layout's roster have the same identity, so the simulation cannot tell them apart"),
        "simulation_state_invalid" => Reported(reason, "The simulation saved for this layout could not be read"),
        "simulation_dispatch_state_invalid" => Reported(reason, "The dispatcher state saved for this layout could not be read"),
        "simulation_schedule_edit_mode" or "simulation_run_to_block_not_held" or
            "simulation_schedule_decommissioned" or "simulation_schedule_no_waiting_start" or
            "simulation_schedule_pending_limit" or "simulation_schedule_all_locked" or
            "simulation_schedule_block_condition_false" or "simulation_schedule_block_condition_unknown" or
            "simulation_schedule_run_to_stop_point_beyond_path" or
            "simulation_schedule_run_to_stop_point_boundary_outside_train" or
            "simulation_schedule_run_to_stop_point_invalid" or
            "simulation_schedule_run_to_stop_point_length_unknown" or
            "simulation_schedule_run_to_stop_point_recovery_unconfirmed" or
            "simulation_schedule_run_to_stop_point_reference_unresolved" or
            "simulation_schedule_run_to_stop_point_reversal_unsupported" or
            "simulation_schedule_run_to_stop_point_reference_unknown" or
            "simulation_schedule_start_gate_unevaluable" => ExplainSchedule(reason),
        _ => Unexplained(reason),
    };

    /// <summary>Names a problem by its code and hands the code over to support.</summary>
    private static string Reported(string code, string happened) =>
        happened + " (code: " + code + "). Send this code and the layout's name to support@layout-help.example.";

    /// <summary>Words why a consist was left out of this run; any other reason falls to a generic line
    /// that echoes only a code-shaped reason.</summary>
    public static string ExcludedSentence(SimulationExcludedTrain train)
    {
        // A blank or whitespace name becomes "A consist with no name", and a real name is trimmed,
        // so every sentence opens with a readable subject.
        ArgumentNullException.ThrowIfNull(train);
        var who = string.IsNullOrWhiteSpace(train.Name) ? "A consist with no name" : train.Name.Trim();
        // The two roster codes get full sentences. Any other reason is echoed only when it passes
        // IsReasonToken; otherwise "unreadable" is shown, so free text from the server never
        // reaches the operator.
        return train.Reason switch
        {
            "simulation_consist_roster_unresolved" =>
                who + " was left out of this run: it lists a car or locomotive the roster does not have. Open it in the roster to fix its members, or remove it.",
            "simulation_power_unit_invalid" =>
                who + " was left out of this run: it lists a power unit that is not a locomotive in the roster, or lists one twice. Open it in the roster to fix its locomotives, or remove it.",
            var reason =>
                who + " was left out of this run (code: " + (IsReasonToken(reason) ? reason : "unreadable") + "). Open it in the roster to check its members, or remove it.",
        };
    }

    /// <summary>The honest shell for an answer this screen has no sentence for, so a real new
    /// fault reaches the operator in words instead of silence.</summary>
    public static string Unexplained(string reason) =>
        "RenvaTor stopped this action for a reason this screen does not explain yet (code: " +
        (IsReasonToken(reason) ? reason : "unreadable") +
        "). Send this code and the layout's name to support@layout-help.example.";

    /// <summary>A closed code-shaped token is safe to echo; free text — possibly a path, a name,
    /// a log tail — is not.</summary>
    private static bool IsReasonToken(string value) =>
        value is { Length: > 0 } && value.Length <= 160
        && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>
    /// Closes observation, cancels local waits, and waits for bounded notifications and requests.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Disposal touches bindable state and event subscriptions, so it must run on the UI
        // thread.
        Dispatcher.UIThread.VerifyAccess();
        // A second or later call returns the same stored task, so callers can await disposal any
        // number of times and the teardown runs once.
        if (disposal != null)
        {
            return new ValueTask(disposal);
        }
        // The flag is set under the notification gate so that a notification handler holding that
        // lock sees either the old state or disposed, never a half-finished teardown.
        lock (notificationGate)
        {
            disposed = true;
        }
        // Placement and block-end observation are closed, and the Changed handler is removed,
        // before cancellation. That way no new client change can start work after the lifetime
        // token fires.
        TrainPlacement?.Close();
        DetachBlockEndLocks();
        client.Changed -= OnClientChanged;
        // Cancelling first lets the local waits end promptly, so DisposeCoreAsync does not sit on
        // work that would otherwise run to completion.
        lifetime.Cancel();
        // The task is stored before it is returned, so a re-entrant call takes the early path
        // above instead of starting a second teardown.
        return new ValueTask(disposal = DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Every local task is awaited before the client is drained. A polling or command task
        // still in flight could otherwise issue a request after the drain had finished.
        await Task.WhenAll([polling, read, command, queuedStop, notification, paperworkWork, tryItWork]);
        // Recovery and paperwork draining happen only when the client implements those interfaces;
        // a client without them has nothing of that kind to drain.
        await client.DrainSimulationAsync(true);
        if (client is ISimulationRecoveryClient recovery)
        {
            await recovery.DrainSimulationRecoveryAsync();
        }
        if (client is ICrewPaperworkClient paperwork)
        {
            await paperwork.DrainCrewPaperworkAsync();
        }
        // The token source is disposed last, because the tasks awaited above may still read its
        // token until they finish.
        lifetime.Dispose();
    }

    /// <summary>Where each train stands now, an empty list until the diagram has been read.</summary>
    public ObservableCollection<SimulationStartingPositionLine> StartingPositionLines { get; }

    /// <summary>The starting-position order. Disposal waits for it like any command.</summary>
    public AsyncRelayCommand PlaceStartingPositionsCommand { get; private set; } = default!;

    /// <summary>True once the server has decided an order for this layout.</summary>
    public bool HasStartingPositions => session?.StartingPositions is not null;

    /// <summary>Who is placed, who was never placed, and who to ask — the form's prose, once the rows are
    /// read.</summary>
    public string StartingPositionSummary =>
        RenvaTor.Presentation.Placement.StartingPositionText.Summary(session?.StartingPositions);

    /// <summary>True once state has been read and a decided order exists to apply.</summary>
    public bool CanPlaceStartingPositions =>
        Active && observed && !IsBusy
        && session is { Status: "running" or "paused" }
        && session.StartingPositions is { Rows.IsDefaultOrEmpty: false };

    private void InitializeStartingPositions()
    {
        PlaceStartingPositionsCommand = new AsyncRelayCommand(
            PlaceStartingPositionsAsync,
            () => CanPlaceStartingPositions);
    }

    /// <summary>Orders the place of every placeable train at its document starting position.</summary>
    public Task PlaceStartingPositionsAsync()
    {
        // The guard is repeated here because the method is public and can be called without going
        // through the command's CanExecute check.
        if (!CanPlaceStartingPositions)
        {
            return Task.CompletedTask;
        }
        var intent = new global::RenvaTor.Runtime.Contracts.SimulationSessionCommand(
            session.SessionId, "place-starting-positions");
        // The send receives no cancellation token, so closing the view does not abort a placement
        // the server may already be applying. Disposal waits for the command instead.
        return BeginCommand(() => client.SendSimulationCommandAsync(
                intent, CancellationToken.None), null, false);
    }

    /// <summary>Renders the server's state of every placeable train, failed rows first.</summary>
    private void ApplyStartingPositions(global::RenvaTor.Runtime.Contracts.TrainStartingPositionReport? report)
    {
        // A null report gives an empty list. Otherwise rows with status needs_review or refused
        // sort first. OrderBy is stable, so server order holds within each group. For example,
        // rows placed, refused, placed, needs_review show as refused, needs_review, placed,
        // placed.
        var lines = report == null
            ? System.Array.Empty<SimulationStartingPositionLine>()
            : report.Rows
                .OrderBy(row => row.Status is "needs_review" or "refused" ? 0 : 1)
                .Select(row =>
                {
                    var text = RenvaTor.Presentation.Placement.StartingPositionText.Row(row, ExplainStartingRefusal);
                    var failed = row.Status is "needs_review" or "refused";
                    return new SimulationStartingPositionLine(text, failed);
                })
                .ToArray();
        // The collection is rebuilt only when the new lines differ. A repeat of the same report
        // then raises no collection reset, so the bound list does not flicker or lose scroll
        // position on every poll.
        if (StartingPositionLines.SequenceEqual(lines))
        {
            return;
        }
        StartingPositionLines.Clear();
        foreach (var line in lines)
        {
            StartingPositionLines.Add(line);
        }
    }

    /// <summary>The words for a refusal reason a starting-position row may cite.</summary>
    private static string ExplainStartingRefusal(string reason) => reason switch
    {
        "block_occupied_by_other_train" or "simulation_train_collision_boundary" =>
            "Another train is in the way. Move it, then choose Place trains at starting positions again.",
        "simulation_train_does_not_fit" or "simulation_track_end" or "simulation_footprint_limit" =>
            "The train does not fit on the track behind its starting position. Place it from the diagram.",
        "simulation_turnout_position_required" or "simulation_turnout_alignment_required"
            or "simulation_path_alignment_required" =>
            "The track behind it runs through a turnout that is not set for it. Set the turnout, then try again.",
        "simulation_edge_length_required" =>
            "The track behind its starting position has no recorded length. Record the block lengths on the website.",
        "simulation_placement_facing_unavailable" =>
            "The simulation has no track behind the train when it faces that way in this block. Place it from the diagram.",
        _ => Explain(reason),
    };

    /// <summary>
    /// Every property derived from the session's starting positions is raised together, and the
    /// command's CanExecute is refreshed. The null check covers a call made before
    /// InitializeStartingPositions has created the command.
    /// </summary>
    private void NotifyStartingPositions()
    {
        OnPropertyChanged(nameof(HasStartingPositions));
        OnPropertyChanged(nameof(StartingPositionSummary));
        OnPropertyChanged(nameof(CanPlaceStartingPositions));
        PlaceStartingPositionsCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>Raised on the UI thread once a Try It actually put a train on the layout and named what to do next.</summary>
    public event EventHandler TryItReady;

    /// <summary>What the backend said about the first-train attempt, or the screen's own account of why it undertook none.</summary>
    public string TryItMessage => tryItMessage;

    /// <summary>True once there is something to read — and then it stays on screen until the next attempt replaces it.</summary>
    public bool HasTryItMessage => tryItMessage.Length > 0;

    /// <summary>
    /// True once a train is actually on the layout and throttle belongs to them: the report says it was placed
    /// and that train is selected.
    /// </summary>
    public bool TryItReadyToDrive =>
        tryItReport is { Status: "placed" or "already_placed" }
        && SelectedTrain?.TrainId == tryItReport.TrainId
        && HasTrains;

    /// <summary>True when a Try It attempt's outcome is still on screen and throttle does not own its failure.</summary>
    public bool ShowTryItNotice => HasTryItMessage && !TryItReadyToDrive;

    /// <summary>The running Try It attempt, or a completed one when none has been made.</summary>
    public Task TryItWork => tryItWork;

    /// <summary>
    /// Starts the simulation when it is not running, then puts its first train on track.
    /// Returns the attempt already running, if any.
    /// </summary>
    public Task TryItAsync()
    {
        // This is single-flight: while an attempt is running, callers get that same task, so a
        // double click cannot place two trains.
        Dispatcher.UIThread.VerifyAccess();
        return tryItWork.IsCompleted ? (tryItWork = TryItCoreAsync()) : tryItWork;
    }

    private async Task TryItCoreAsync()
    {
        // Disposal or departure can happen during any await below, so the check is repeated after
        // each one and the method then returns without touching the screen.
        if (disposed || departing)
        {
            return;
        }
        if (!observed)
        {
            await RefreshAsync();
        }
        if (disposed || departing)
        {
            return;
        }
        // An ended session counts as no session, so Try It starts a new one instead of commanding
        // a finished run.
        if (session is null or { Status: "ended" })
        {
            if (!CanStart)
            {
                // The message differs when a saved session needs review, because Start is blocked
                // until the operator chooses Start fresh simulation.
                SetTryIt(null, recoveryRequired
                    ? "This layout has a saved session to review before a new one starts. Review the saved state below, then choose Start fresh simulation."
                    : "The simulation cannot start yet. " + StatusText);
                return;
            }
            OperatingSession = false;
            await StartAsync();
            if (disposed || departing)
            {
                return;
            }
            // StartAsync can return without a live session. Its own message is shown when there is
            // one; otherwise a generic prompt to refresh is shown.
            if (session is not { Status: "running" or "paused" })
            {
                SetTryIt(null, message.Length == 0
                    ? "The simulation did not start. Choose Refresh status to see why."
                    : message);
                return;
            }
        }
        // The session is captured once so the command targets the SessionId that was checked, even
        // if the session field changes while the send is awaited.
        var current = session;
        if (current is not { Status: "running" or "paused" })
        {
            SetTryIt(null, "The simulation is not running. " + StatusText);
            return;
        }
        await BeginCommand(() => client.SendSimulationCommandAsync(
            new SimulationSessionCommand(current.SessionId, "place-first-train"), CancellationToken.None), null, false);
        if (disposed || departing)
        {
            return;
        }
        // The first-train report is read from the session after the command completes, on the
        // assumption that the command's result has refreshed the session.
        var report = session?.FirstTrain;
        if (report?.TrainId is { } trainId &&
            Trains.FirstOrDefault(row => row.TrainId == trainId) is { } train)
        {
            SelectedTrain = train;
            // A train already holding power or being moved keeps the operator's own state.
            if (train.Observation.RequestedStep <= 1 && train.Observation.EffectiveStep <= 1
                && train.RequestedSpeed <= 0)
            {
                train.RequestedSpeed = TryItRequestedSpeed;
                train.RequestedForward = true;
            }
        }
        // The report's own message wins. Without one, the command's message is used, and when that
        // is empty a generic prompt to refresh is shown.
        SetTryIt(report, report?.Message ??
            (message.Length == 0 ? "No train could be placed. Choose Refresh status to see why." : message));
        // The event fires only for a placed or already-placed train that is now selected, so
        // listeners can hand focus to the throttle.
        if (TryItReadyToDrive)
        {
            TryItReady?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Passing a null report clears any earlier readiness, so TryItReadyToDrive turns false
    /// whenever a new failure message is set.
    /// </summary>
    private void SetTryIt(SimulationFirstTrainReport report, string text)
    {
        tryItReport = report;
        tryItMessage = text;
        NotifyTryIt();
    }

    private void NotifyTryIt()
    {
        OnPropertyChanged(nameof(TryItMessage));
        OnPropertyChanged(nameof(HasTryItMessage));
        OnPropertyChanged(nameof(TryItReadyToDrive));
        OnPropertyChanged(nameof(ShowTryItNotice));
    }

    /// <summary>Positive millimeters of simulated clear view.</summary>
    public decimal? SimulatedVisibleDistance
    {
        get => simulatedVisibleDistance;
        set
        {
            // Dependent state is refreshed only when the value actually changed, which avoids
            // redundant CanExecute churn while the operator types.
            if (SetProperty(ref simulatedVisibleDistance, value))
            {
                NotifyRestricted();
            }
        }
    }

    /// <summary>Permits only a locally valid, non-busy report while the selected layout's work is open.</summary>
    public bool CanSetSimulatedVisibility => Active && observed && !IsBusy
        && SelectedTrain?.Observation is
        {
            // EdgeId must be set so the train is on track. Both steps at or below 1 treat it as
            // stationary. The distance must lie in (0, 1,000,000] mm, that is up to 1 km; 0 or a
            // negative value disables the command.
            EdgeId: not null,
            RequestedStep: <= 1,
            EffectiveStep: <= 1
        }
        && SimulatedVisibleDistance is { } distance
        && distance > 0m
        && distance <= 1_000_000m
        && CanDriveEngineerTrain(SelectedTrain.TrainId);

    /// <summary>Permits withdrawal only for a known, retained stationary report.</summary>
    public bool CanRevokeSimulatedVisibility => Active && observed && !IsBusy
        && SelectedTrain?.Observation is
        {
            // Withdrawal also requires a recorded distance on the observation, so there is never a
            // revoke with nothing to withdraw.
            EdgeId: not null,
            RequestedStep: <= 1,
            EffectiveStep: <= 1,
            SimulatedVisibleDistanceMm: not null
        }
        && CanDriveEngineerTrain(SelectedTrain.TrainId);

    /// <summary>Accounting observation text, or an explicit clear absence.</summary>
    public string SimulatedVisibilityText
    {
        get
        {
            // A missing distance is shown as unknown, never as zero, because zero would read as a
            // real clear-view value.
            if (SelectedTrain?.Observation.SimulatedVisibleDistanceMm is not { } visible)
            {
                return "Simulated clear view is unknown. Stop the train and enter a distance before restricted movement.";
            }
            // Format "0" rounds to whole millimeters in the user's culture. For example, 1234.4 is
            // shown as "1234" and 1234.6 as "1235".
            return "Simulated clear view remaining: " +
                visible.ToString("0", CultureInfo.CurrentCulture) +
                " mm. This is an operator scenario setting, not a sensor observation.";
        }
    }

    /// <summary>Restricted movement rows for the selected train, with any missing obligations explained.</summary>
    public string RestrictedMovementText =>
        SelectedTrain?.Observation.RestrictedMovements is not { IsDefaultOrEmpty: false } rows
            ? ""
            : string.Join("\n", rows.Select(row =>
                row.Phase + ": " +
                string.Join("; ", row.Sources) +
                (row.StopEvidenceKind == "historical-simulation-stop"
                    ? "\nCompleted stop retained from the saved simulation. Fresh visibility is required."
                    : "") +
                (row.MissingObligations.IsEmpty
                    ? ""
                    : "\n" + string.Join("; ", row.MissingObligations.Select(Explain)))));

    /// <summary>Submits a distinct local observation message. It never changes speed or physics locally.</summary>
    public AsyncRelayCommand SetSimulatedVisibilityCommand { get; private set; } = default!;

    /// <summary>Withdraws only the selected train's current observation in the active episode.</summary>
    public AsyncRelayCommand RevokeSimulatedVisibilityCommand { get; private set; } = default!;

    private void InitializeRestricted()
    {
        // Both commands go through the same sender; the flag chooses withdrawal (true) or a new
        // report (false).
        SetSimulatedVisibilityCommand = new AsyncRelayCommand(() => SendSimulatedVisibility(false), () => CanSetSimulatedVisibility);
        RevokeSimulatedVisibilityCommand = new AsyncRelayCommand(() => SendSimulatedVisibility(true), () => CanRevokeSimulatedVisibility);
    }
}
