/*
 * Turns backend reason codes into the sentences the operator reads, with Explain as the entry
 * point. Explain first asks shared text helpers and FoundLegSentence, then matches exact codes,
 * then hands whole code families by prefix to their own explainers: tickets, station, passenger,
 * mechanic, hostler, inspection, track work, operations, recovery and schedule. Those explainers
 * chain into each other through their last arms, and several end back at Explain,
 * ExplainOperations or ExplainConductor for codes outside their family. Every code Explain routes
 * onward is caught by an arm of its target before any call back to Explain, so the chain ends.
 * Codes that nothing matches reach Unexplained, which echoes only token-shaped codes.
 */
using System;
using System.Globalization;
using System.Linq;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Placement;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>The reason texts of the simulation session: each turns a backend reason code into the
/// words the operator reads. They stand in one piece so the services that word a simulation's
/// refusal can use them.</summary>
public sealed partial class SimulationSessionViewModel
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

    /// <summary>Words why a consist was left out of this run; any other reason falls to a generic line
    /// that echoes only a code-shaped reason.</summary>
    public static string ExcludedSentence(SimulationExcludedTrain train)
    {
        // A blank or whitespace name becomes "A consist with no name", and a real name is trimmed,
        // so every sentence opens with a readable subject.
        ArgumentNullException.ThrowIfNull(train);
        // Worked example: a train named "  Yard 2 " whose Reason is "simulation_timeout" yields
        // "Yard 2 was left out of this run (code: simulation_timeout). Open it in the roster to
        // check its members, or remove it." A reason that is null, empty or longer than 160
        // characters fails IsReasonToken. So does any reason holding an uppercase letter, a space,
        // a hyphen or a dot. In each of those cases the same sentence shows "(code: unreadable)"
        // instead. Only Name is trimmed. Reason is compared exactly, so a roster code with
        // surrounding spaces misses its full sentence and, failing the token check, is shown as
        // unreadable.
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

    /// <summary>Names a problem by its code and hands the code over to support.</summary>
    private static string Reported(string code, string happened) =>
        happened + " (code: " + code + "). Send this code and the layout's name to support@layout-help.example.";

    /// <summary>A closed code-shaped token is safe to echo; free text — possibly a path, a name,
    /// a log tail — is not.</summary>
    private static bool IsReasonToken(string value) =>
        value is { Length: > 0 } && value.Length <= 160
        && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>
    /// Specific codes are matched first. Remaining Hostler codes get a generic hint, inspection
    /// codes go to ExplainInspection, and anything else goes to ExplainOperations. The codes are
    /// compared ordinally.
    /// </summary>
    private static string ExplainHostler(string? reason) => reason switch
    {
        null => "",
        "simulation_hostler_equipment_required" or
            "simulation_hostler_power_required" =>
            "Hostler work requires an actual locomotive-only train. Review " +
            "its makeup before creating work.",
        "simulation_hostler_service_track_required" =>
            "Stop the whole power body inside the measured service interval " +
            "before beginning or recording service.",
        "simulation_hostler_ready_track_required" =>
            "Stop the whole power body inside the measured ready interval " +
            "before declaring ready.",
        "simulation_hostler_services_required" =>
            "Record an observed note for every required service on every " +
            "assigned locomotive before finishing service.",
        "simulation_hostler_assignment_required" or
            "simulation_hostler_assignment_changed" =>
            "Take the current Hostler assignment before moving or changing " +
            "this work.",
        "simulation_hostler_terminal_required" or
            "simulation_hostler_terminal_limit" =>
            "The requested movement leaves the saved terminal tracks. " +
            "Review the plan and actual position.",
        "simulation_hostler_service_hold" =>
            "Service-track work holds this power stopped. Finish the required " +
            "observed services before staging it.",
        "simulation_hostler_ready_hold" =>
            "Ready power is held for handoff. Hand it off before the next " +
            "crew takes work.",
        "simulation_hostler_track_fit_required" =>
            "The measured intervals must fit the whole power body on their " +
            "selected tracks.",
        "simulation_hostler_terminal_disconnected" =>
            "Choose a connected set of terminal tracks containing the power, " +
            "service track and ready track.",
        "simulation_hostler_train_owned" =>
            "This power already has active work. Finish or hand off its " +
            "existing assignment first.",
        "simulation_hostler_service_recorded" =>
            "This locomotive and service already have a saved note. Choose a " +
            "remaining service requirement.",
        "simulation_hostler_source_changed" =>
            "The actual power changed. Refresh its makeup and retained " +
            "Hostler work before continuing.",
        "simulation_hostler_speed_limit" =>
            "Use a lower throttle request within the saved terminal speed " +
            "ceiling.",
        _ when reason.StartsWith("simulation_hostler_", StringComparison.Ordinal) =>
            "Review the saved terminal plan, actual power position, service " +
            "evidence and current Hostler assignment.",
        _ when reason.StartsWith("simulation_inspection_", StringComparison.Ordinal) =>
            ExplainInspection(reason),
        _ => ExplainOperations(reason)
    };

    /// <summary>
    /// Arm order decides the result. Broad substring arms run before exact codes, so a code
    /// containing "assignment" or "source" reaches those arms and never its own exact text.
    /// </summary>
    internal static string ExplainInspection(string reason) => reason switch
    {
        null => "",
        "simulation_payload_invalid" => "The saved inspection response could not be verified. Refresh inspection work before choosing again.",
        _ when reason.Contains("blue_flag", StringComparison.Ordinal) || reason.Contains("protection", StringComparison.Ordinal) => "Blue-flag protection prevents movement. Only its owner can remove that protection explicitly.",
        _ when reason.Contains("defect", StringComparison.Ordinal) || reason.Contains("bad_order", StringComparison.Ordinal) => "An unresolved mechanical finding prevents departure. Record observed correction and a separate clear reinspection.",
        _ when reason.Contains("assignment", StringComparison.Ordinal) => "Take the inspection assignment with its current generation before recording work.",
        _ when reason.Contains("source", StringComparison.Ordinal) || reason.Contains("equipment_changed", StringComparison.Ordinal) => "The actual train makeup changed. Refresh its inspection and review the captured equipment.",
        _ when reason.Contains("stopped", StringComparison.Ordinal) => "Stop the actual train before starting or changing inspection work.",
        "simulation_inspection_report_required" => "Record each captured car observation and submit the inspection report before departure.",
        "simulation_inspection_work_active" => "This train already has inspection work. Select its saved inspection to continue.",
        "simulation_inspection_resolution_required" => "Record the correction or return-to-service observation before a separate reinspection.",
        "simulation_inspection_focus_required" => "Begin the selected car and focus check before submitting its observation.",
        "simulation_inspection_observations_required" => "Record an explicit observation for each captured car before completing this report.",
        "simulation_inspection_cars_required" => "This train needs actual cars for a Car Inspector report. Locomotive service is separate work.",
        "simulation_inspection_assignment_changed" or "simulation_inspection_revision_changed" => "Inspection work or assignment changed. Refresh before choosing the next action.",
        _ when reason.Contains("capacity", StringComparison.Ordinal) => "The saved inspection ledger cannot accept more work. Existing reports and restrictions remain retained.",
        _ => "The inspection action is unavailable. Refresh its assignment, protection and recorded findings, then review the required next step."
    };

    /// <summary>
    /// Exact codes are matched first, then substring rules in order, so a code containing both
    /// "protection" and "test" gets the protection text; other codes with the mechanic prefix fall
    /// to a generic refresh message.
    /// </summary>
    internal static string ExplainMechanic(string? reason) => reason switch
    {
        null => "",
        "simulation_payload_invalid" => "The saved mechanical response could not be verified. Refresh work before choosing again.",
        "simulation_mechanic_protection_required" => "Apply your worker protection before diagnosing, recording repair or testing the actual unit.",
        "simulation_mechanic_diagnosis_required" => "Record your diagnosis before repair or testing.",
        "simulation_mechanic_release_to_service_required" => "A passed test does not release the power. Record an explicit serviceability decision after removing your own protection.",
        _ when reason?.Contains("protection", StringComparison.Ordinal) == true || reason?.Contains("blue_flag", StringComparison.Ordinal) == true => "Mechanical worker protection holds this power. Only the original owner can remove their protection.",
        _ when reason?.Contains("assignment", StringComparison.Ordinal) == true => "Take the current mechanic assignment before recording work. Prior protection does not transfer.",
        _ when reason?.Contains("stopped", StringComparison.Ordinal) == true => "Stop the actual train before changing mechanical work.",
        _ when reason?.Contains("test", StringComparison.Ordinal) == true => "Record the observed test result after repair. A passed test still requires an explicit release to service.",
        _ when reason?.Contains("repair", StringComparison.Ordinal) == true => "Record what repair or maintenance you observed after diagnosis, then test the actual unit.",
        _ when reason?.Contains("held", StringComparison.Ordinal) == true || reason?.Contains("work_active", StringComparison.Ordinal) == true => "Unresolved mechanical work holds this power. Review its diagnosis, observed repair, test and explicit release requirements.",
        _ when reason?.StartsWith("simulation_mechanic_", StringComparison.Ordinal) == true => "Refresh actual power and review its mechanical work, worker protection and current serviceability decision.",
        _ => Explain(reason)
    };

    /// <summary>
    /// The exact reason codes are matched first. Prefix fallbacks catch any other operations,
    /// schedule, conductor and duty-rule codes, so each new exact case must go above its prefix arm or it will
    /// never be reached.
    /// </summary>
    internal static string ExplainOperations(string reason) => reason switch
    {
        "account_disconnected" or "simulation_outcome_uncertain" or "simulation_unavailable"
            => "The job action's outcome is unknown. Refresh the train sheet before choosing again.",
        "simulation_payload_invalid" => "The job response could not be verified. Refresh before choosing another action.",
        "simulation_operations_changed" => "Work changed before this action arrived. Review the current train sheet, then choose again.",
        "simulation_operations_profile_required" => "Start an operating session to use Engineer jobs.",
        "simulation_operations_profile_changed" or "simulation_operations_profile_invalid"
            => "The session type changed or could not be verified. Refresh and choose the intended session type.",
        "simulation_operations_assignment_required" => "Take this job before driving its train. Saved assignments do not resume automatically.",
        "simulation_operations_assignment_changed" => "The Engineer assignment changed. Review who holds the job before applying throttle again.",
        "simulation_operations_not_arrived" => "The train has not reached its verified stop. Review its actual position and route before acknowledging arrival.",
        "simulation_operations_action_unavailable" => "This action is not currently available. Review the assignment, train position, wait and route status.",
        "simulation_operations_capacity" => "This session cannot retain more work history. Save and finish the current work before preparing another session.",
        "simulation_operations_train_owned" => "This train already has active work. Review its current job or schedule before preparing another assignment.",
        "simulation_operations_source_changed" or "simulation_operations_state_invalid"
            => "The saved work could not be matched to this itinerary and layout. Its history is retained; review the matching source before continuing.",
        "simulation_operations_direction_changed" => "The requested direction differs from this job's itinerary. Stop and review the assignment before changing direction.",
        "simulation_operations_departure_required" => "Acknowledge the stop and choose Continue itinerary before applying the next departure throttle.",
        "simulation_operations_delay_unsupported" or "simulation_operations_itinerary_unsupported"
            => "This job cannot use the selected itinerary's operating instructions. Choose a supported one-shot itinerary.",
        "simulation_operations_itinerary_path_graph_unsupported"
            => "This schedule branches, so a crew cannot follow it as an itinerary. Start it as a schedule run instead; the run chooses its way at each branch as it goes.",
        "simulation_operations_job_exists" => "This job is already recorded. Refresh the train sheet before preparing another job.",
        "simulation_operations_job_unknown" => "This job is no longer in the current work observation. Refresh the train sheet.",
        "simulation_operations_retired" or "simulation_operations_scope_invalid"
            or "simulation_operations_stale"
            => "This job's operating context ended or changed. Reopen the selected layout and review its saved work.",
        not null when reason.StartsWith("simulation_operations_", StringComparison.Ordinal)
            => "The work request could not be accepted. Review the current job and its inputs, then refresh.",
        not null when reason.StartsWith("simulation_schedule_", StringComparison.Ordinal)
            => ExplainSchedule(reason),
        not null when reason.StartsWith("simulation_conductor_", StringComparison.Ordinal)
            => ExplainConductor(reason),
        "crew_duty_expired" => "Observed duty ended. Review the current assignment and remaining work before claiming again.",
        "crew_duty_rule_denied" => "Duty rules do not currently allow this assignment. Review the observed duty status in the train sheet.",
        "crew_duty_rule_context_invalid" => "Duty timing or facts could not be evaluated. Review duty details, then try again.",
        "crew_duty_rule_capture_required" => "Duty rules are unavailable for this layout. Review the train sheet source details.",
        not null when reason.StartsWith("crew_duty_rule_", StringComparison.Ordinal)
            => "Duty rules could not authorize this action. Review the observed duty status and source details.",
        null => "",
        _ => Explain(reason)
    };

    /// <summary>
    /// Order matters: exact reason codes are matched first, then substring rules ("capacity",
    /// "dwell", "freight") in listed order, so a code containing both "capacity" and "dwell" gets
    /// the capacity text. Exact cases listed after a substring rule are only reached when that
    /// substring is absent. Any other "simulation_passenger_" code gets the generic refresh text;
    /// everything else falls through to ExplainConductor.
    /// </summary>
    internal static string ExplainPassenger(string reason) => reason switch
    {
        "simulation_payload_invalid" =>
            "The saved passenger service receipt could not be verified. Refresh trip work before choosing again.",
        "simulation_passenger_platform_clear_required" =>
            "Complete passenger work and the authored dwell, then confirm doors closed and platform clear before departure.",
        "simulation_passenger_alight_first_required" =>
            "Alight the required groups first and check declared seating before boarding another group.",
        "simulation_passenger_group_stop_required" =>
            "Choose a group boarding or alighting at the current acknowledged stop.",
        "simulation_passenger_plan_invalid" =>
            "Check declared seats, group counts and stop order. Every group must have enough seating throughout its trip.",
        "simulation_passenger_capacity_equipment_required" =>
            "Keep every declared passenger coach accounted for. Assign parties to actual coaches before parking, and plan the actual pickup and full rejoin before finishing.",
        "simulation_passenger_allocation_unavailable" =>
            "Allocate a waiting party at an eligible coach service location, or locate an unallocated onboard party once while all coaches are attached and stopped.",
        "simulation_passenger_allocation_count_required" =>
            "Allocate the party's full current passenger count to actual declared coaches.",
        "simulation_passenger_allocation_capacity_exceeded" =>
            "These coach allocations exceed declared seating on part of the journey. Review the parties sharing each coach.",
        "simulation_passenger_service_location_required" =>
            "Every coach allocated to this party must be at its actual passenger service stop.",
        "simulation_passenger_parked_location_required" =>
            "Select the actual reserved parked cut at its recorded service stop before confirming it secure for coupling.",
        { } value when value.Contains(
                "capacity", StringComparison.Ordinal) =>
            "Check actual declared seats and alight the required groups before boarding more passengers.",
        { } value when value.Contains(
                "dwell", StringComparison.Ordinal) =>
            "Wait for the authored stop dwell before confirming the platform clear.",
        "simulation_passenger_switching_clearance_required" =>
            "At the actual stopped service location, secure passengers and the platform before beginning freight switching.",
        "simulation_passenger_stop_history_locked" =>
            "Keep established service stops in the plan. Already-cleared stop work cannot be rewritten.",
        { } value when value.Contains(
                "freight", StringComparison.Ordinal) =>
            "Finish local freight work and return to the actual stop before final passenger platform clearance.",
        { } value when value.StartsWith(
                "simulation_passenger_", StringComparison.Ordinal) =>
            "Refresh this passenger trip and check both crew assignments, current stop and saved manifest before choosing again.",

        _ => ExplainConductor(reason)
    };

        /// <summary>
        /// Arms are tried in order and match on substrings, so a reason containing both "onboard"
        /// and "collection" gets the onboard advice; reordering the arms changes the text shown.
        /// </summary>
        internal static string ExplainPassengerTickets(string? reason) => reason switch
        {
            null => "",
            "simulation_payload_invalid" => "The saved ticket response could not be verified. Refresh trip work before choosing again.",
            _ when reason is { } value && value.Contains("onboard", StringComparison.Ordinal) => "The assigned Conductor can validate only a collected ticket for its actual onboard group.",
            _ when reason is { } value && value.Contains("collection", StringComparison.Ordinal) => "Enter your explicit scenario collection report for the ticket's full stated amount.",
            _ when reason is { } value && (value.Contains("reconcil", StringComparison.Ordinal) || value.Contains("difference", StringComparison.Ordinal)) => "Issue and report collection for every eligible group, then enter the independent collection total and explain any difference from sales.",
            _ when reason is { } value && value.Contains("assignment", StringComparison.Ordinal) => "Take the current Ticket Agent book assignment. Onboard validation belongs to the assigned Conductor.",
            _ when reason is { } value && value.StartsWith("simulation_ticket_", StringComparison.Ordinal) => "Review the accepted station report, saved tariff, passenger journey and current ticket actions before choosing again.",
            _ => ExplainPassenger(reason),
        };

    /// <summary>
    /// Gives the recovery and saved-state sentences for the eight codes that Explain lists in its
    /// recovery arm, and each of those codes has an exact arm here. Unlike most explainers in this
    /// class there is no null arm. A null or unlisted code therefore gets the connection-check
    /// sentence from the default arm, rather than an empty string or a hand-off to another
    /// explainer. The default never calls back into Explain or any family explainer, so this method
    /// always ends the chain.
    /// </summary>
    private static string ExplainRecovery(string? reason) => reason switch
    {
        "simulation_state_definition_changed" => "The saved simulation belongs to an earlier version of this layout. Review it before starting fresh.",
        "simulation_recovery_predecessor_changed" => "The previous saved state changed. Review the current state before choosing again.",
        "simulation_recovery_not_required" => "An older saved state no longer needs this choice. Refresh the session, then use the normal Start action.",
        "simulation_recovery_predecessor_invalid" => "The previous saved state could not be verified. Starting fresh is unavailable until the file is repaired or replaced.",
        "organization_session_active" => "A session is already active. Refresh to review it before continuing.",
        "simulation_definition_changed" or "organization_mount_changed" or "auth_account_changed" =>
            "The selected layout or account changed. Reopen the current layout.",
        "simulation_request_invalid" or "simulation_recovery_choice_invalid" => "That saved-state choice is no longer valid. Review the current state again.",
        _ => "The previous saved state could not be confirmed. Check the connection and review it again."
    };

    /// <summary>
    /// Asks FoundLegSentence first and uses its sentence whenever it returns one. A leg code, or
    /// any code the shared block-length text recognises, therefore overrides the switch below. That
    /// matters when a code arrives from ExplainOperations, which does not ask FoundLegSentence
    /// itself. A null reason gets the outcome-unknown sentence rather than an empty string. Codes
    /// with no arm go to ExplainDispatch and then, if they fail there too, to Explain. For example,
    /// "simulation_schedule_foo" from ExplainOperations passes through both switches and ends in
    /// Unexplained with its code echoed, unless one of Explain's shared text helpers recognises it.
    /// </summary>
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

    /// <summary>
    /// The order of the checks matters because a reason can contain several keywords. "capacity"
    /// wins over "assignment", which wins over "stop" or "arrival", then "report", then the generic
    /// station prefix. Anything else falls through to the general passenger explanations.
    /// </summary>
    internal static string ExplainStationPassenger(string reason) => reason switch
    {
        null => "",
        "simulation_payload_invalid" => "The saved station passenger receipt could not be verified. Refresh trip work before choosing again.",
        _ => reason.Contains("capacity", StringComparison.Ordinal) ? "The reported attendance does not fit the declared seating. Review the saved report and actual capacity before acceptance."
            : reason.Contains("assignment", StringComparison.Ordinal) ? "Take the current station assignment to report attendance. Only the assigned Conductor can accept the saved report."
            : reason is var observed && (observed.Contains("stop", StringComparison.Ordinal) || observed.Contains("arrival", StringComparison.Ordinal)) ? "The Conductor must accept at this actual stopped boarding stop with the Engineer assignment and arrival acknowledged."
            : reason.Contains("report", StringComparison.Ordinal) ? "Enter attendance and accommodation notes for every boarding group, send the report, then let the Conductor accept the latest saved report."
            : reason.StartsWith("simulation_station_", StringComparison.Ordinal) ? "Refresh station passenger work and review its current assignment, boarding groups and saved report."
            : ExplainPassenger(reason)
    };

    /// <summary>
    /// The status argument matters only on the protection arm, where TrackWorkRefusalStatus turns
    /// it into a second sentence; every other arm ignores it. Explain calls this with a null
    /// status, so a protection refusal reached from Explain ends with "Review the current protected
    /// status." Worked example: a code containing "protect" with status "working" gives "The action
    /// was refused. Work is in progress and protection remains in force." Codes that match no arm
    /// go back to Explain. Any code carrying the track-work prefix is stopped by the prefix arm
    /// first, so that hand-off happens only for codes without it.
    /// </summary>
    internal static string ExplainTrackWork(string reason, string? status = null)
    {
        // Arm order matters: the first matching pattern wins. "revision" is tested before
        // "assignment"/"generation", and "protect" excludes "unprotected" so an
        // unprotected-request reason falls through to later arms instead of being reported as a
        // protection refusal.
        var message = reason switch
        {
            null => "",
            "simulation_payload_invalid" =>
                "The saved Maintenance-of-way acknowledgement could not be verified. Refresh before choosing again.",
            "auth_account_changed" or "simulation_layout_selection_required" =>
                "The account or selected layout changed. Reopen the layout to continue.",
            "simulation_session_changed" =>
                "The session changed. Refresh Maintenance-of-way before choosing again.",
            "organization_upload_pending" or "simulation_cloud_save_pending" or "simulation_cloud_upload_pending" =>
                "Saved locally. Cloud upload is pending.",
            "account_disconnected" or "simulation_outcome_uncertain" =>
                "The Maintenance-of-way outcome is unknown. Refresh before choosing again.",
            _ when reason.Contains("revision", StringComparison.Ordinal) =>
                "Track work changed. Refresh its current limits and generation before continuing.",
            _ when reason.Contains("assignment", StringComparison.Ordinal)
                || reason.Contains("generation", StringComparison.Ordinal) =>
                "Claim the current foreman assignment before further work. Saved actors do not restore an assignment.",
            _ when reason.Contains("protect", StringComparison.Ordinal)
                && !reason.Contains("unprotected", StringComparison.Ordinal) =>
                "The action was refused. " + TrackWorkRefusalStatus(status),
            _ when reason.Contains("capacity", StringComparison.Ordinal) =>
                "The track-work ledger cannot accept a new request. Existing work and protection remain.",
            _ when reason.Contains("cancel", StringComparison.Ordinal) =>
                "Cancellation is allowed only while the request is unprotected.",
            _ when reason.StartsWith("simulation_track_work_", StringComparison.Ordinal) =>
                "Review the selected limits, assignment, protection and backend-allowed action, then refresh.",
            _ => Explain(reason)
        };

        // Every arm yields text, and a null reason maps to an empty string. The message is
        // returned as built, with no trimming and no status sentence added outside the protection
        // arm.
        return message;
    }

        /// <summary>
        /// Returns null for a null or unrecognised reason, so callers can fall back to other
        /// wording. Reasons the shared block-length text knows take precedence over the local
        /// turnout and found-leg sentences.
        /// </summary>
        public static string? FoundLegSentence(string reason)
        {
            // The three leg codes are matched exactly before anything else. Every other non-null
            // code goes to RunToRefusalText.BlockLengthRefusal, called with null and a callback
            // that always yields null, and whatever text it returns is used as is. Only when it
            // returns null are the trailing-point, points-behind-train and repeat codes checked.
            // If the shared text ever recognises one of those codes, its wording replaces the
            // local sentence. The null result for everything else is what lets Explain's guard arm
            // and ExplainSchedule's ?? move on to their next choice.
            return reason switch
            {
                "schedule_leg_path_through_block" => "One leg of this schedule reaches its next block only through another block. RenvaTor finds the way between two schedule blocks over track and turnouts, never through a third block, so add the block in between to the schedule as a stop.",
                "schedule_leg_no_path" => "RenvaTor found no track joining two blocks that follow each other in this schedule, in the direction it runs. Check the schedule's blocks and the track between them.",
                "schedule_leg_reverse_required" => "One leg of this schedule reaches its next block only by reversing, which a schedule never does. Change the schedule so each block lies ahead of the one before.",
                null => null,
                _ => RunToRefusalText.BlockLengthRefusal(reason, null, _ => null) switch
                {
                    { } shared => shared,
                    null when reason == "turnout_trailing_point_only" => "The only way between two blocks of this schedule runs through a switch from its points' side, and that switch allows trailing-point moves only. Change the schedule, or the switch's restrictions in the Layout Editor.",
                    null when reason == "schedule_found_leg_points_behind_train" => "The train waits to clear a turnout it has just run over, because its next leg needs that turnout set the other way. It goes on by itself once it is clear.",
                    null when reason == "schedule_found_leg_repeat_unsupported" => "This shuttle or cycle has legs RenvaTor finds the way for, which the simulation does not repeat yet. Run it as a one-way schedule, or give its legs interlocking routes on the website.",
                    _ => null
                }
            };
        }

    /// <summary>
    /// Specific conductor codes are matched first. Prefix arms then route ground, cargo or service,
    /// station, and passenger codes to their own explainers. "simulation_station_cargo_" must stay
    /// above the broader "simulation_station_" arm, or cargo codes would get passenger text.
    /// Unknown conductor codes get generic text; everything else falls through to the operations
    /// explainer.
    /// </summary>
    private static string ExplainConductor(string reason) => reason switch
    {
        null => "",
        "simulation_conductor_review_required" => "Acknowledge the briefing and declared consist for your current assignment before declaring ready.",
        "simulation_conductor_readiness_required" or "simulation_conductor_assignment_required" =>
            "Take Conductor work and declare ready before the Engineer departs.",
        "simulation_conductor_resolution_required" or "simulation_conductor_hold_active" =>
            "Resolve the crew hold and record what changed before declaring ready.",
        "simulation_conductor_origin_work_required" =>
            "Begin and finish the saved origin freight work before departing on the first itinerary leg.",
        "simulation_conductor_origin_required" => "Origin work must begin at the original placement before the trip has departed. Refresh the train and its work.",
        "simulation_conductor_arrival_required" =>
            "The Engineer must acknowledge the actual itinerary stop before beginning or finishing its work. Trip tie-up also requires the final arrival.",
        "simulation_conductor_closeout_required" =>
            "Close Conductor work with its trip or cancellation report before closing the Engineer job.",
        "simulation_conductor_source_changed" =>
            "The declared train equipment changed. Refresh and review the current source before continuing.",
        "simulation_conductor_stopped_job_required" => "Stop the assigned trip train before changing its freight work.",
        "simulation_conductor_order_cars_changed" or "simulation_conductor_orders_invalid" =>
            "Refresh the actual cars and cuts, then check instruction order, eligible stops and tail-car identities before saving.",
        "simulation_conductor_switching_required" or "simulation_conductor_order_required" => "Refresh this stop's work and execute its next pending instruction.",
        "simulation_conductor_order_receipt_changed" or "simulation_conductor_freight_receipt_changed"
            or "simulation_conductor_order_location_required" or "simulation_conductor_order_equipment_changed" =>
            "The move did not match the saved instruction. Check its car order and exact coupler-face track location before confirming again.",
        "simulation_conductor_return_required" or "simulation_conductor_return_path_required" => "Choose the Return action, then drive the trip train back to its work starting position before finishing.",
        "simulation_conductor_return_body_does_not_fit" => "The changed train no longer fits the return path. Review its measured length and work with Dispatch before continuing.",
        "simulation_conductor_stop_changed" => "The stop-work position changed. Refresh the train and its stop work before continuing.",
        "simulation_conductor_job_unknown" or "simulation_conductor_job_exists" => "Refresh this Engineer job's Conductor work before choosing again.",
        "simulation_payload_invalid" => "The saved Conductor acknowledgement could not be verified. Refresh trip work before choosing again.",
        var other when other.StartsWith("simulation_ground_", StringComparison.Ordinal) => ExplainGround(other),
        var other when other.StartsWith("simulation_station_cargo_", StringComparison.Ordinal)
            || other.StartsWith("simulation_service_", StringComparison.Ordinal) => ExplainStationCargo(other),
        var other when other.StartsWith("simulation_station_", StringComparison.Ordinal) => ExplainStationPassenger(other),
        var other when other.StartsWith("simulation_passenger_", StringComparison.Ordinal) => ExplainPassenger(other),
        var other when other.StartsWith("simulation_conductor_", StringComparison.Ordinal) =>
            "Review the current Conductor assignment, train and trip work before choosing again.",
        _ => ExplainOperations(reason)
    };

    /// <summary>
    /// Null maps to an empty message. Specific codes are matched before the prefix families, so the
    /// prefix cases only catch unlisted codes of each family. Anything else falls through to
    /// Explain.
    /// </summary>
    private static string ExplainDispatch(string reason)=>reason switch
    {
        null=>"",
        "simulation_manual_report_required"=>"Use Manual switch work to submit an explicit observed position report.",
        "simulation_dispatch_changed" or "simulation_dispatch_revision_changed"
            or "simulation_dispatch_revision_conflict"=>"Dispatch changed before this action arrived. Review the current state and choose again.",
        "simulation_route_occupied" or "route_blocks_occupied_or_unknown" or "route_foreign_occupancy"=>
            "The route is occupied or its clearance is unknown. Wait for confirmed clearance before requesting or releasing it.",
        "route_explicit_conflict" or "route_block_claim_conflict" or "route_turnout_conflict"
            or "route_already_claimed"=>"Another route protects this track or turnout. Review the current route before choosing again.",
        "simulation_turnout_occupied" or "simulation_turnout_locked" or "simulation_turnout_route_claimed"
            or "turnout_locked"=>
            "This turnout is locked by a route or occupied track. Release the protection safely before changing it.",
        "simulation_signal_calculation_pending"=>"The signal is restrictive while its current indication is calculated.",
        "route_mast_unresolved" or "simulation_signal_unresolved"=>
            "The signal configuration is incomplete. It remains restrictive until the layout is corrected.",
        "simulation_operator_hold"=>"Your signal hold is applied.",
        "route_definition_invalid" or "route_turnout_unresolved" or "route_movable_alignment_unavailable"=>
            "This route has an unresolved track or turnout configuration. Correct the layout before requesting it.",
        "simulation_turnout_invalid" or "simulation_route_unknown" or "simulation_train_unknown"=>
            "This resource is no longer available. Refresh the layout's current dispatch choices.",
        "route_rule_denied"=>"Operating rules currently prevent this route.",
        "route_rule_input_missing"=>"Required train or layout information is unavailable.",
        "route_rule_capture_required"=>"Operating rules are not ready. Reload the layout before requesting this route.",
        "route_rule_scope_changed"=>
            "The operating rules no longer match this layout. Reload the layout before requesting this route.",
        "route_rule_source_changed"=>"Operating rules could not be loaded. Reload the layout and try again.",
        _ when reason.StartsWith("route_rule_",StringComparison.Ordinal)=>
            "Operating rules could not be loaded. Reload the layout and try again.",
        "native_rulebook_absent"=>"No operating rulebook was found for this layout.",
        _ when reason.StartsWith("native_rulebook_",StringComparison.Ordinal)=>
            "The operating rulebook could not be loaded. Reload the layout and try again.",
        "organization_rulebook_source_unobserved"=>
            "This organization's operating rules are not ready. Reload the organization file and try again.",
        _ when reason.StartsWith("organization_rulebook_",StringComparison.Ordinal)=>
            "This organization's operating rules could not be loaded. Reload the organization file and try again.",
        "dispatcher_route_takeover_required"=>
            "A dispatcher assignment currently owns this route. Take over dispatcher control before requesting it as the human operator.",
        "simulation_schedule_route_owned"=>"A running schedule currently owns this route. Wait for that run to release it, or use schedule controls.",
        "automation_route_takeover_required"=>"Take over automation on this route before releasing it.",
        "automation_route_suspended"=>
            "Automation acquisition is suspended on this route. Resume automation while it is idle, or request it as the human dispatcher.",
        "automation_route_claim_changed"=>"Automation no longer owns this route. Refresh before choosing again.",
        "automation_route_resume_not_idle"=>"Resume automation only while the route is idle.",
        "automation_human_takeover_required"=>
            "Sign in as the current session operator before taking over this automation route.",
        "automation_route_authority_invalid" or "automation_route_call_changed"=>
            "The automation route action is no longer current. Refresh before choosing again.",
        "simulation_busy"=>"Another session action is completing. Wait for its result before choosing again.",
        "simulation_dispatch_retired" or "simulation_session_ended"=>
            "This session has closed. Start a new simulation before dispatching.",
        "simulation_dispatch_unavailable"=>
            "This layout's dispatch configuration is unavailable. Check its authored routes, turnouts and signals.",
        "simulation_session_changed" or "simulation_scope_changed"=>
            "The session changed. Refresh before choosing another dispatch action.",
        "simulation_payload_invalid" or "simulation_outcome_uncertain" or "simulation_unavailable"=>
            "The dispatch outcome is unknown. Refresh the current state before choosing again.",
        _=>Explain(reason)
    };

    /// <summary>
    /// Maps the track-work status to one trailing sentence for ExplainTrackWork's protection arm.
    /// The match is exact and case-sensitive, so "clear-reported" needs its hyphen, and "Protected"
    /// or "clear_reported" fall to the default. A null status, which is what Explain passes through
    /// ExplainTrackWork, and any unlisted status both give "Review the current protected status.",
    /// so the refusal always carries a second sentence. Example: status "requested" yields "The
    /// action was refused. The unprotected request is unchanged."
    /// </summary>
    private static string TrackWorkRefusalStatus(string? status)
        => status switch
        {
            "protected" => "These limits remain protected.",
            "working" => "Work is in progress and protection remains in force.",
            "clear-reported" => "Protection is retained awaiting dispatcher release.",
            "requested" => "The unprotected request is unchanged.",
            _ => "Review the current protected status."
        };

    /// <summary>
    /// Reason codes are matched by substring in this order, so a code containing both "protection"
    /// and "assignment" gets the protection text; reordering the cases changes which message
    /// appears.
    /// </summary>
    private static string ExplainGround(string? reason) => reason switch
    {
        null => "",
        "simulation_payload_invalid" => "The saved ground-work receipt could not be verified. Refresh trip work before choosing again.",
        var text when text.Contains("protection", StringComparison.Ordinal) => "Review the worker-protection owner. Assignment release does not clear protection. Only its original owner can submit the workers-clear or cancellation report.",
        var text when text.Contains("assignment", StringComparison.Ordinal) => "Take the current Switchman or Brakeman assignment. Final report acceptance uses the live Conductor assignment separately.",
        var text when text.Contains("evidence", StringComparison.Ordinal) || text.Contains("report", StringComparison.Ordinal) => "Enter the setup or workers-clear conditions you actually observed. No brake, handbrake or clearance result is assumed.",
        var text when text.Contains("accept", StringComparison.Ordinal) => "The current Conductor must accept the saved actual exchange and workers-clear report before the next move or return.",
        var text when text.Contains("source", StringComparison.Ordinal) || text.Contains("revision", StringComparison.Ordinal) => "Actual cars, freight instructions or position changed. Refresh the cars, then review the exact bound instruction before choosing again.",
        _ => "Review the bound instruction, actual stationary position, ground assignment, worker protection and available actions. Existing Engineer and Dispatcher authority still applies.",
    };

    /// <summary>
    /// Keys are tested in order with ordinal substring checks, so a reason containing both
    /// "capacity" and "reference" gets the capacity text. A null reason gives an empty string.
    /// </summary>
    internal static string ExplainStationCargo(string reason) => reason switch
    {
        null => "",
        "simulation_payload_invalid" => "The saved mail and express receipt could not be verified. Refresh trip work before choosing again.",
        _ when reason.Contains("capacity", StringComparison.Ordinal) || reason.Contains("allowance", StringComparison.Ordinal) =>
            "Check the actual car's shared handling-unit allowance. Baggage and cargo declarations for this car must match; all loaded baggage, mail and express use that same count allowance.",
        _ when reason.Contains("reference", StringComparison.Ordinal) || reason.Contains("recipient", StringComparison.Ordinal) =>
            "Enter the presented reference and destination recipient exactly as supplied in the saved carrying instructions.",
        _ when reason.Contains("pieces", StringComparison.Ordinal) || reason.Contains("evidence", StringComparison.Ordinal) =>
            "Confirm the complete consignment's actual handled-unit count and record what you observed.",
        _ when reason.Contains("assignment", StringComparison.Ordinal) => "Take the current mail and express Handler assignment for custody work. Conductor pickup clearance uses the trip's Conductor assignment.",
        _ when reason.Contains("handling", StringComparison.Ordinal) => "Open handling at the actual car's service location before loading or unloading. Close all baggage and cargo handling before Conductor pickup clearance.",
        _ when reason.Contains("location", StringComparison.Ordinal) || reason.Contains("stop", StringComparison.Ordinal) =>
            "Review the actual carrying car's attached or parked service location and the consignment's origin or destination.",
        _ => "Review the saved carrying instructions, current custody, actual service-car location and available actions, then refresh before choosing again."
    };
}
