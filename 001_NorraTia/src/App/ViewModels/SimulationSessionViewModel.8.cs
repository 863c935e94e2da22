using System.Collections.ObjectModel;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private Task command = Task.CompletedTask;
    private bool disposed, busy, observed;
    private string[] trainSheetLines = [];
    private string engineerBriefing = "";
    private string engineerNote = "";
    private string operationsMessage = "Choose an inseparable engine-and-train arrangement, an itinerary, then prepare one Engineer job. The server assigns itinerary progress from live track occupancy.";


    // Translates the server's stable reason code into plain sentences rather than
    // surfacing the identifier; a found schedule leg's own sentence comes first.
    internal static string ExplainSchedule(string reason) => FoundLegSentence(reason) ?? reason switch
    {
        "simulation_schedule_start_pending" => "This schedule already has a waiting start request. Its original start window is unchanged.",
        "simulation_schedule_no_train_available" => "No train stands in any of this schedule's start blocks. Place a train in a start block to start it.",
        "simulation_schedule_start_train_unavailable" => "Every train in this schedule's start blocks is moving, on a throttle, busy with other work or faces away from its path.",
        "simulation_schedule_start_queue_full" => "This schedule already holds its most waiting start requests. It starts them as trains reach its start blocks.",
        "schedule_no_train_option_unsupported" => "This schedule's setting for when no train is available is not supported yet. Its original instructions are preserved.",
        "schedule_successor_fields_unsupported" => "This schedule's link to a next schedule includes settings that are not supported yet, so that next schedule does not start. Its original instructions are preserved.",
        "schedule_successor_selection_unsupported" or "schedule_successor_selection_mixed" => "This schedule's next schedules do not state one supported way to choose among them, in order or at random. Review them on the schedule builder.",
        "schedule_successor_delay_unsupported" => "A next schedule's delay is longer than this version supports, so it does not start. Shorten the delay on the schedule builder.",
        "schedule_successor_condition_unsupported" => "A next schedule's condition is not in a form this version evaluates, so that next schedule does not start. Its original condition is preserved.",
        "schedule_successor_train_description_unavailable" => "A next schedule asks for a train matching a train description, which layout packages do not carry yet, so it does not start.",
        "simulation_schedule_successor_spent" => "That next schedule runs only once per session, and it has already run.",
        "simulation_schedule_successor_condition_false" => "The next schedule's condition is not met, so it did not start.",
        "simulation_schedule_successor_condition_unknown" => "A railroad fact the next schedule's condition reads is not known yet, so it did not start.",
        "simulation_schedule_successor_start_block_mismatch" => "The train finished outside the next schedule's start blocks, so it cannot continue on it. Make the next schedule start where this one ends.",
        "simulation_schedule_successor_cancelled" => "The next schedule was cancelled before it started.",
        "simulation_schedule_successor_unknown" => "The next schedule is not in this layout. Export the layout again from the website.",
        "simulation_schedule_start_window_expired" => "The authored start window expired before departure. This run will not retry again.",
        "simulation_schedule_edit_mode" => "The railroad is being edited, so this schedule did not start. It can start once the railroad is operating again.",
        "simulation_schedule_all_locked" => "Every schedule is locked, so this schedule did not start. It can start once schedules are unlocked.",
        "simulation_schedule_decommissioned" => "This schedule is out of service, so it did not start. Return it to service, then start it.",
        "simulation_schedule_pending_limit" => "As many schedules are running or waiting to start as the railroad allows, so this one did not start. Start it again once one of them finishes.",
        "simulation_schedule_start_gate_unevaluable" => "RenvaTor could not decide by its start rules whether this schedule may start, so it did not start it. Report this with the layout file.",
        "simulation_schedule_no_waiting_start" => "This schedule has no waiting start to cancel.",
        "simulation_schedule_cycle_invalid" => "This cycle's lap instructions are invalid. Review the authored schedule before running it.",
        "simulation_schedule_cycle_geometry_invalid" =>
            "This cycle needs a verified closed track path that fits the train. Review its routes, measurements and stop positions.",
        "simulation_schedule_cycle_history_required" => "Saved progress for this cycle is incomplete. This run cannot resume; its previous state is preserved.",
        "simulation_schedule_cycle_history_changed" => "Saved cycle progress or its track path changed. This run cannot resume until the matching state is available.",
        "simulation_schedule_shuttle_history_required" => "Saved progress for this shuttle is incomplete. This run cannot resume; its previous state is preserved.",
        "simulation_schedule_shuttle_history_changed" => "Saved shuttle progress no longer matches its train, route or trip instructions. This run cannot resume; its previous state is preserved.",
        "simulation_schedule_shuttle_geometry_invalid" =>
            "This shuttle's track path and stop positions cannot be used with this train in both directions. Review the train length, routes and stop positions.",
        "simulation_schedule_turnback_target_behind_head" =>
            "After the train reverses, a required stop is already behind its leading end. Review the train length and stop positions.",
        "schedule_reverse_path_unsupported" or "simulation_schedule_reverse_path_required" =>
            "This shuttle's authored blocks do not allow the complete return trip. Review their reverse start, destination and travel settings.",
        "simulation_schedule_reverse_path_ambiguous" =>
            "More than one return path or signal connection matches this shuttle. Review the route and signal connections before running it.",
        "simulation_schedule_reverse_path_unresolved" => "A complete return path could not be identified for this shuttle. Review its route and track connections.",
        "simulation_schedule_reverse_gate_unresolved" => "The signals protecting this shuttle's return path could not be identified. Review their placement and facing direction.",
        "simulation_schedule_reverse_shared_anchor_unsupported" => "This shuttle uses multiple signals at the same track location. This simulation does not yet support that return arrangement.",
        "simulation_schedule_reverse_protection_unresolved" =>
            "This simulation cannot yet confirm route protection for this shuttle's complete return path and approaches. Its original route instructions are preserved.",
        "simulation_schedule_retained_path_limit" =>
            "This train's cycle cannot continue safely across the track it still occupies. Review the train length and cycle route.",
        "simulation_schedule_changed" => "Schedule progress changed before this action arrived. Review the current state, then choose again.",
        "schedule_retained_source_required" => "This layout was imported before schedules were included. Import its original layout file again to load the authored schedules.",
        "schedule_engine_version_unsupported" or "schedule_schema_unsupported" =>
            "These schedules need a newer schedule reader. Their original instructions are preserved in the layout file.",
        "schedule_type_unsupported" or "schedule_repetition_unsupported" =>
            "This authored operating pattern is not yet supported by this simulation. Its original instructions are preserved.",
        "schedule_retry_unsupported" => "This schedule has an authored retry window that this simulation does not yet support.",
        "schedule_condition_unsupported" => "This schedule depends on authored conditions that this simulation does not yet evaluate.",
        "schedule_operations_unsupported" =>
            "This schedule has operation lists in an older form that this version does not run. Export the layout again from the website.",
        "schedule_operation_list_unknown" =>
            "This schedule names an operation list the layout package does not carry, so it does not run. Export the layout again from the website.",
        "schedule_operation_list_unsupported" or "schedule_operation_list_fields_unsupported" or "schedule_operation_list_representation_mixed" =>
            "One of this schedule's operation lists uses steps this version does not run, so the schedule does not run. Its original instructions are preserved.",
        "schedule_operation_list_module_unresolved" =>
            "One of this schedule's operation lists calls a rule module the layout does not have, or gives it the wrong inputs, so the schedule does not run. Export the layout again from the website.",
        "schedule_operations_capacity" =>
            "This layout's schedules carry more operation lists than one session can run, so this schedule does not run. Remove lists it does not need on the website.",
        "schedule_brake_operations_unsupported" =>
            "This schedule runs operations when a train reaches a brake marker, which this version does not do yet, so the schedule does not run. Its original instructions are preserved.",
        "simulation_schedule_member_condition_false" =>
            "The train waits before the next block of its schedule: the schedule's condition for entering that block is not met. It goes on by itself once it is.",
        "simulation_schedule_member_condition_unknown" =>
            "The train waits before the next block of its schedule: a railroad fact the schedule's condition for that block reads is not known yet. It goes on by itself once the condition is known and met.",
        "simulation_schedule_run_to_stop_point_invalid" =>
            "The Run to names a point of the train it cannot place: give a marker and the head, middle or tail, or a coupler gap with its number and whether it counts every vehicle or the cars alone.",
        "simulation_schedule_run_to_stop_point_reference_unresolved" =>
            "The destination has no stop measured for the end the train enters by, so there is no marker to stop the train at. Measure the stop on the desktop first.",
        "simulation_schedule_run_to_stop_point_reference_unknown" =>
            "The marker named for the stop is not one of the destination's measured stops for the end the train enters by. Choose one of its markers.",
        "simulation_schedule_run_to_stop_point_length_unknown" =>
            "The length of one of this train's vehicles is not set, so where that point of the train is cannot be told. Set each vehicle's length on the website.",
        "simulation_schedule_run_to_stop_point_boundary_outside_train" =>
            "The train has no coupler gap at that number as it is now made up. Check the number and how it counts.",
        "simulation_schedule_run_to_stop_point_beyond_path" =>
            "Stopping that point of the train at the marker would put the train's front past the end of the track it arrives on. Choose another point or marker.",
        "simulation_schedule_run_to_stop_point_reversal_unsupported" =>
            "The way to the destination reverses on the way, and a stop at a marker is placed only on a run that does not. Run the train in two moves.",
        "simulation_schedule_run_to_stop_point_recovery_unconfirmed" =>
            "The run was restored with its train already in its destination, and whether the train's point stands at its marker was not seen, so the run ended with the train where it stands. Check where it stands before moving it.",
        "simulation_run_to_block_not_held" =>
            "The train stops short of the next block on its way until that block is held for it. It goes on by itself once it is, and Stop cancels it.",
        "simulation_schedule_block_condition_false" =>
            "The train waits before a block on its way: that block may be given to a train only while its condition is met, and it is not met now. It goes on by itself once it is, and Stop cancels it.",
        "simulation_schedule_block_condition_unknown" =>
            "The train waits before a block on its way: RenvaTor cannot tell yet whether that block's condition is met. It goes on by itself once what the condition reads is known and it is met, and Stop cancels it.",
        "schedule_critical_section_unsupported" => "This schedule needs additional route reservation rules that this simulation does not yet support.",
        "schedule_release_unsupported" => "This schedule has an authored route release policy that this simulation does not yet support.",
        "schedule_path_missing" => "This schedule has no authored route sequence. Add its connecting legs before running it.",
        "schedule_forward_path_unsupported" => "This schedule does not define a supported forward path from start to destination.",
        "schedule_bundle_fields_unsupported" or "schedule_member_fields_unsupported" or "schedule_fields_unsupported" or "schedule_leg_fields_unsupported" =>
            "This schedule includes authored settings that this simulation does not yet support. Its original instructions are preserved.",
        "simulation_schedule_resume_required" => "Recovered progress is stopped. Choose Resume to request a fresh route, or Cancel to finish this run.",
        "simulation_schedule_human_takeover" => "The operator took control. This schedule will not apply another throttle command.",
        "simulation_schedule_route_pending" or "simulation_schedule_route_owned" => "Waiting for the authored route to become available and line safely.",
        "simulation_schedule_release_pending" => "The train is stopped. Route protection remains until occupancy permits release.",
        "simulation_schedule_stop_geometry_unresolved" => "This schedule uses an authored stop marker that this simulation cannot yet follow accurately.",
        "simulation_schedule_forward_path_required" => "This simulation currently runs a single connected forward path with explicit intermediate stops.",
        "simulation_schedule_definition_changed" or "simulation_schedule_unknown" => "This schedule is missing or changed in the current layout. Import the matching layout before recovering its run.",
        "simulation_schedule_train_owned" => "This train is already controlled by a schedule. Cancel that run or take control with its throttle first.",
        "simulation_schedule_path_ambiguous" => "The authored route has more than one possible track path. Correct the route before running this schedule.",
        "simulation_schedule_route_invalid" or "simulation_schedule_path_unresolved" or "simulation_schedule_point_plan_required" or "simulation_schedule_route_membership_invalid" or "simulation_schedule_path_invalid" =>
            "The schedule's route and track connections are incomplete. Correct the layout before running it.",
        "simulation_schedule_direction_mismatch" => "The train faces away from the schedule's authored path. Check its placement and direction.",
        "simulation_schedule_train_invalid" or "simulation_train_unknown" => "The saved train is not available in the current roster. Review the layout and train before continuing.",
        "simulation_schedule_objective_changed" or "simulation_schedule_path_changed" => "The train's path or control changed. Refresh its position before continuing.",
        "simulation_schedule_arrival_changed" => "The train no longer stands at its saved arrival position. Review its placement before recovering the run.",
        "simulation_schedule_not_recovering" or "simulation_schedule_run_unknown" => "This run is no longer awaiting that action. Refresh its current progress.",
        "simulation_schedule_history_capacity" => "Saved schedule history is full. Starting additional schedules is unavailable; existing runs can still be reviewed.",
        "simulation_schedule_revision_capacity" => "This session has reached its schedule control limit. End and save the session before starting another.",
        "simulation_schedule_retired" => "This session's schedule controls have closed. Start a new simulation to run a schedule.",
        "simulation_schedule_command_invalid" => "Choose a schedule and a placed train, or select an available run action.",
        "simulation_session_paused" => "Resume the session before starting or recovering a schedule. Existing runs can still be cancelled.",
        "simulation_payload_invalid" or "simulation_outcome_uncertain" or "simulation_unavailable" or null =>
            "The schedule action's outcome is unknown. Refresh its current progress before choosing again.",
        _ when reason.StartsWith("authored_schedule_", StringComparison.Ordinal) =>
            "This authored schedule uses features not yet supported by this simulation. Its original instructions are preserved.",
        _ => ExplainDispatch(reason)
    };
    public ObservableCollection<SimulationEngineerJobObservation> EngineerJobs { get; } = [];
    public ObservableCollection<SimulationEngineerJobChoice> EngineerJobChoices { get; } = [];
    public SimulationEngineerJobChoice? SelectedEngineerJobChoice
    {
        get => selectedEngineerJobChoice;
        set
        {
            if (SetProperty(ref selectedEngineerJobChoice, value))
                SelectedEngineerJob = EngineerJobs.FirstOrDefault(job => job.JobId == value?.JobId);
        }
    }
    public string[] EngineerTrainSheetLines => trainSheetLines;
    public bool HasEngineerTrainSheetEvents => trainSheetLines.Length > 0;
    public ObservableCollection<SimulationScheduleObservation> EngineerItineraries { get; } = [];
    public bool? OperatingSession
    {
        get => operatingSession;
        set
        {
            Dispatcher.UIThread.VerifyAccess();
            if (!CanChooseSessionProfile)
            {
                OnPropertyChanged();
                return;
            }
            if (SetProperty(ref operatingSession, value)) NotifyOperations();
        }
    }
    private string? RequestedSessionProfile => operatingSession is null ? null :
        operatingSession.Value ? "OperatingSession" : "Arcade";
    public bool ShowSessionProfileChoice => session is null or { Status: "ended" };
    public bool CanChooseSessionProfile => CanStart;

    /// <summary>Start needs a startable page and a chosen session profile (arcade or operating session).</summary>
    public bool CanStartChosenSession => CanStart && RequestedSessionProfile is not null;
    public string SessionProfileOffLabel => operatingSession is not null ? "Arcade pickup" : "Not chosen";
    public string SessionProfileOnLabel => operatingSession is not null ? "Operating session" : "Not chosen";
    public string StartButtonText => operatingSession is true ? "Start operating session" :
        operatingSession is false ? "Start Arcade simulation" :
        "Choose Arcade or an operating session";
    public string SessionProfileDescription => operatingSession is true ?
        "Prepared jobs, briefings and recorded arrivals. You drive with the existing train controls." :
        operatingSession is false ? "Pickup operation. Drive trains without required jobs, roles or paperwork." :
        "Choose the kind of session before starting. A session's kind is fixed once it starts — to change it, end the session and start a new one.";
    public bool HasOperations => session is { Profile: "OperatingSession" } snapshot && snapshot.Operations is not null;
    public bool HasEngineerJobs => EngineerJobs.Count > 0;
    public bool HasEngineerItineraries => EngineerItineraries.Count > 0;
    public bool HasSelectedEngineerJob => SelectedEngineerJob is not null;
    public bool CanControlOperations => Active && observed && !IsBusy && HasOperations &&
        session!.Status is "running" or "paused";
    public string OperationsMessage => operationsMessage;
    public string OperationsSavedText
    {
        get
        {
            var operations = session?.Operations;
            if (operations is null) return "No job observation available.";
            if (operations.SavedRevision != operations.Revision)
                return operations.SavedRevision <= 0 ? "This work has not yet been saved locally." :
                    "Earlier work is saved locally. Current progress has unsaved changes.";
            return "Current work is saved locally.";
        }
    }
    public SimulationEngineerJobObservation? SelectedEngineerJob
    {
        get => selectedEngineerJob;
        set
        {
            var previousId = selectedEngineerJob?.JobId;
            if (!SetProperty(ref selectedEngineerJob, value)) return;
            if (previousId != value?.JobId)
            {
                engineerNote = value is not null && engineerNoteDrafts.TryGetValue(value.JobId, out var draft) ? draft : "";
                OnPropertyChanged(nameof(EngineerNote));
            }
            RefreshEngineerTrainSheet();
            NotifyOperations();
        }
    }
    public SimulationScheduleObservation? EngineerItinerary
    {
        get => engineerItinerary;
        set { if (SetProperty(ref engineerItinerary, value)) NotifyOperations(); }
    }
    public SimulationTrainViewModel? EngineerTrain
    {
        get => engineerTrain;
        set { if (SetProperty(ref engineerTrain, value)) NotifyOperations(); }
    }
    public string EngineerBriefing
    {
        get => engineerBriefing;
        set { if (SetProperty(ref engineerBriefing, value ?? "")) NotifyOperations(); }
    }
    public string EngineerNote
    {
        get => engineerNote;
        set
        {
            if (!SetProperty(ref engineerNote, value ?? "")) return;
            if (SelectedEngineerJob is { } job)
            {
                if (engineerNote.Length == 0) engineerNoteDrafts.Remove(job.JobId);
                else if (engineerNote.Length <= 240) engineerNoteDrafts[job.JobId] = engineerNote;
            }
            NotifyOperations();
        }
    }
    public string EngineerJobTitle
    {
        get
        {
            var job = SelectedEngineerJob;
            return job is null ? "Choose an Engineer job." : $"{job.ScheduleName} · {Trains.FirstOrDefault(row => row.TrainId == job.TrainId)?.Name ?? "Unavailable train"}";
        }
    }
    public string EngineerJobBriefing => SelectedEngineerJob?.Briefing ?? "";
    public string EngineerJobAssignment
    {
        get
        {
            var job = SelectedEngineerJob;
            if (job is null) return "";
            if (job.AssignedOperatorId == Context.Account.UserId && job.AssignedOperatorId is not null) return "Assigned to you.";
            return job.AssignedOperatorId is null
                ? (job.AssignmentRequired ? "A fresh assignment is required before this work can continue." : "This job has no current Engineer assignment.")
                : "Assigned to another operator.";
        }
    }
    public string EngineerJobProgress
    {
        get
        {
            var job = SelectedEngineerJob;
            if (job is null) return "";
            return "Itinerary leg " + Math.Clamp(job.LegIndex + 1, 1, job.LegCount).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " of " + job.LegCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (job.RemainingDistanceMm is { } distance ? ". Distance to stop: " + distance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm." : ".") +
                (job.RemainingDelayMs > 0 ? " Remaining wait: " + (job.RemainingDelayMs / 1000d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s." : "");
        }
    }
    public string EngineerJobStatus => SelectedEngineerJob?.Stage switch
    {
        "ready" => "Prepared itinerary",
        "driving" => "Engineer-controlled run in progress",
        "arrived" => "Itinerary stop reached",
        "completed" => "Job completed",
        "cancelled" => "Job cancelled",
        "exception" => "Work is held. Review its current reason.",
        null => "",
        _ => "Review the current work and available actions."
    };
    public string EngineerJobReason => ExplainOperations(SelectedEngineerJob?.Reason);
    public bool HasEngineerDuty => SelectedEngineerJob?.Duty is not null;
    public string EngineerDutySummary
    {
        get
        {
            var job = SelectedEngineerJob;
            var duty = job?.Duty;
            return duty is null ? "" : EngineerDutySummaryText(job!, duty);
        }
    }
    public string EngineerDutyDetail
    {
        get
        {
            var duty = SelectedEngineerJob?.Duty;
            return duty is null ? "" : EngineerDutyDetailText(duty);
        }
    }
    public string[] EngineerJobNotes => SelectedEngineerJob is { Notes.IsDefault: false } job
        ? job.Notes.ToArray() : [];
    public bool HasEngineerJobNotes => EngineerJobNotes.Length > 0;
    public bool CanCreateEngineerJob => CanControlOperations && EngineerItinerary is { RefusalReason: null, Pattern.Type: "none" } &&
        session!.Status == "running" && EngineerItineraries.Contains(EngineerItinerary) && EngineerTrain?.Observation.EdgeId is not null &&
        ScheduleTrains.Contains(EngineerTrain) && ActiveHostler(EngineerTrain.TrainId) is null &&
	        ValidEngineerText(EngineerBriefing) && EngineerJobs.Count < 128;
    public bool CanClaimEngineerJob => CanEngineerAction("claim");
    public bool CanReleaseEngineerJob => CanEngineerAction("release");
    public bool CanArriveEngineerJob => CanEngineerAction("arrive");
    public bool CanContinueEngineerJob => CanEngineerAction("continue");
    public bool CanCompleteEngineerJob => CanEngineerAction("complete");
    public bool CanCancelEngineerJob => CanEngineerAction("cancel");
    public bool CanNoteEngineerJob => CanEngineerAction("note") && ValidEngineerText(EngineerNote);
    public bool CanSelectEngineerTrain =>
        !disposed && ScopeCurrent && SelectedEngineerJob is { } job &&
        Trains.Any(row => row.TrainId == job.TrainId);
    public AsyncRelayCommand CreateEngineerJobCommand { get; private set; }
    public AsyncRelayCommand ClaimEngineerJobCommand { get; private set; }
    public AsyncRelayCommand ReleaseEngineerJobCommand { get; private set; }
}
