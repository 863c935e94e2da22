/*
 * Maps a train movement or throttle refusal cause token to a presentation category string, such as
 * "route_hold" or "safety_stop". Classify first tries an exact ordinal lookup in Exact. If that
 * misses, it walks Families from the longest prefix down and returns the first match. It returns
 * "unclassified" for null, empty or unmatched tokens. ClassifyTraced wraps Classify and writes one
 * RuntimeTrace line per distinct unclassified token, remembering seen tokens in the process-wide
 * Traced set. Exact and Families are built once during type initialization and only read after
 * that, so Traced is the only state that changes while the program runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Derived classification of a train's last movement/throttle refusal, authored once here.
/// <para>
/// Every movement/throttle cause token classifies to one presentation category, either by an
/// exact match or by its longest matching prefix; anything else classifies as unclassified.
/// </para>
/// </summary>
internal static class TrainMovementCauseCatalog
{
    /// <summary>
    /// Cause tokens that other code names directly. ConnectionNotConnected, ConnectionMissing and
    /// the three track power constants are keys of Exact, and a combined form with a suffix after
    /// them falls through to the "hardware_" prefixes in Families, which give the same category as
    /// the exact entry.
    /// </summary>
    internal const string ConnectionNotConnected = "hardware_connection_not_connected";
    internal const string ConnectionMissing = "hardware_connection_missing";
    /// <summary>
    /// RuleWorkLimit and RulesWorkLimit differ only by the s in "rule" and "rules", yet Exact maps
    /// them to different categories (signal_ahead versus rule_hold), so swapping or merging them
    /// would change what the user sees for one of the two causes.
    /// </summary>
    internal const string RuleWorkLimit = "automation_rule_work_limit";
    internal const string RulesWorkLimit = "automation_rules_work_limit";
    internal const string TrackPowerOff = "hardware_track_power_off";
    internal const string TrackPowerUnknown = "hardware_track_power_unknown";
    internal const string TrackPowerIdle = "hardware_track_power_idle";
    internal const string ThrottleAtStop = "train_throttle_at_stop";
    internal const string LookAheadUnavailable = "train_look_ahead_unavailable";
    /// <summary>
    /// Resolves to session through Exact, and any longer token starting with "simulation_session_"
    /// also reaches session through its family prefix.
    /// </summary>
    internal const string SimulationSessionPaused = "simulation_session_paused";
    internal const string DrivenElsewhere = "train_driven_by_other_operator";

    /// <summary>
    /// Checked before any prefix, so an entry here overrides the family its spelling would
    /// otherwise fall into. For example, "route_path_block_condition_false" is rule_hold here
    /// although the "route_" prefix gives route_hold. Likewise
    /// "native_physical_manual_block_speed_limit" is speed_limit although
    /// "native_physical_manual_block_" gives block_ahead. Keys compare ordinally, so lookups are
    /// case-sensitive and culture-independent. The indexer initializer lets a repeated key
    /// overwrite the earlier value instead of throwing. Freezing makes the table immutable once the
    /// type is initialized, so concurrent Classify calls read it without any lock.
    /// </summary>
    private static readonly FrozenDictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [ConnectionNotConnected] = "connection",
        [ConnectionMissing] = "connection",
        [RuleWorkLimit] = "signal_ahead",
        [RulesWorkLimit] = "rule_hold",
        ["native_manual_output_held"] = "connection",
        ["native_physical_source_changed"] = "connection",
        ["cab_throttle_bus_not_connected"] = "connection",
        [TrackPowerOff] = "track_power",
        [TrackPowerUnknown] = "track_power",
        [TrackPowerIdle] = "track_power",
        [SimulationSessionPaused] = "session",
        ["native_physical_control_inactive"] = "session",
        ["native_physical_control_ending"] = "session",
        ["native_physical_stopped_by_another_device_power_off"] = "session",
        ["native_physical_stopped_by_another_device_idle"] = "session",
        ["native_physical_train_placement_required"] = "session",
        ["native_physical_manual_observation_required"] = "session",
        ["native_physical_movement_authority_required"] = "session",
        ["native_physical_manual_not_manual"] = "session",
        ["simulation_placement_required"] = "session",
        ["simulation_block_location_required"] = "session",
        ["simulation_dispatch_changing"] = "session",
        ["simulation_dispatch_retired"] = "session",
        ["block_trains_ambiguous"] = "session",
        ["block_trains_ambiguous_approach"] = "session",
        ["simulation_train_unknown"] = "session",
        ["simulation_train_catalog_invalid"] = "session",
        ["episode_context_save_required"] = "session",
        ["physical_control_response_superseded"] = "session",
        ["native_manual_train_command_pending"] = "session",
        ["native_physical_turnout_command_pending"] = "session",
        ["native_physical_operations_command_pending"] = "session",
        ["native_physical_schedule_response_superseded"] = "session",
        ["simulation_operations_assignment_required"] = "crew_authority",
        ["simulation_operations_assignment_changed"] = "crew_authority",
        ["simulation_hostler_assignment_required"] = "crew_authority",
        ["dispatcher_assignment_changed"] = "route_hold",
        [DrivenElsewhere] = "throttle_assignment",
        ["native_physical_control_claim_required"] = "throttle_assignment",
        ["simulation_operations_train_owned"] = "throttle_assignment",
        ["simulation_schedule_train_owned"] = "throttle_assignment",
        ["virtual_address_pool_exhausted"] = "throttle_assignment",
        ["simulation_hostler_train_owned"] = "throttle_assignment",
        ["simulation_schedule_start_train_driven"] = "throttle_assignment",
        ["simulation_formation_train_owned"] = "throttle_assignment",
        ["braking_capture_command_unavailable"] = "throttle_assignment",
        ["dynamic_calibration_formation_invalid"] = "throttle_assignment",
        ["simulation_emergency_stop"] = "safety_stop",
        ["simulation_stopped"] = "safety_stop",
        ["native_physical_manual_safety_stop"] = "safety_stop",
        ["native_physical_manual_stopped"] = "safety_stop",
        ["native_physical_phone_stopped"] = "safety_stop",
        ["mesh_failover_hard_stop"] = "safety_stop",
        ["mesh_sequencer_conflict"] = "safety_stop",
        ["native_physical_stop_confirmation_required"] = "safety_stop",
        ["native_physical_stop_unconfirmed"] = "safety_stop",
        ["native_physical_command_refused"] = "safety_stop",
        ["native_physical_manual_direction_change_stop_required"] = "safety_stop",
        ["native_physical_manual_anchor_block_mismatch"] = "safety_stop",
        ["native_physical_manual_detector_anchor_required"] = "safety_stop",
        ["native_physical_schedule_destination_uncredited"] = "safety_stop",
        ["native_physical_train_stalled"] = "safety_stop",
        ["native_physical_train_stalled_unseen"] = "safety_stop",
        ["native_physical_manual_motion_unknown"] = "safety_stop",
        ["native_physical_manual_speed_step_invalid"] = "safety_stop",
        ["native_physical_manual_speed_unresolved"] = "safety_stop",
        ["native_physical_manual_braking_unresolved"] = "safety_stop",
        ["native_physical_manual_equipment_required"] = "safety_stop",
        ["native_physical_manual_protection_invalid"] = "safety_stop",
        ["simulation_speed_profile_unresolved"] = "safety_stop",
        ["train_no_engine"] = "safety_stop",
        ["simulation_consist_roster_unresolved"] = "session",
        ["simulation_speed_step_invalid"] = "safety_stop",
        ["simulation_footprint_limit"] = "safety_stop",
        ["simulation_world_footprint_limit"] = "safety_stop",
        ["simulation_train_length_required"] = "safety_stop",
        ["speed_scale_unresolved"] = "safety_stop",
        ["scale_ratio_unresolved"] = "safety_stop",
        ["target_speed_unresolved"] = "safety_stop",
        ["train_must_be_stopped"] = "safety_stop",
        ["physical_cab_real_address_contested"] = "decoder_slot",
        ["loconet_consist_linked"] = "decoder_slot",
        ["loconet_consist_link_broken"] = "decoder_slot",
        ["simulation_schedule_waiting_route"] = "route_hold",
        ["simulation_schedule_run_to_blocked_ahead"] = "route_hold",
        ["native_physical_schedule_run_to_blocked_ahead"] = "route_hold",
        ["simulation_run_to_block_not_held"] = "route_hold",
        ["simulation_schedule_run_to_no_path"] = "route_hold",
        ["native_physical_schedule_run_to_no_path"] = "route_hold",
        ["simulation_schedule_run_to_reverse_required"] = "route_hold",
        ["native_physical_schedule_run_to_reverse_required"] = "route_hold",
        ["simulation_schedule_run_to_dark_boundary"] = "block_ahead",
        ["native_physical_schedule_run_to_dark_boundary"] = "block_ahead",
        ["simulation_schedule_dark_hand_over"] = "block_ahead",
        ["native_physical_schedule_dark_hand_over"] = "block_ahead",
        ["simulation_schedule_run_to_train_not_placed"] = "session",
        ["native_physical_schedule_run_to_train_not_placed"] = "session",
        ["simulation_schedule_run_to_turnout_trailing_point_only"] = "route_hold",
        ["native_physical_schedule_run_to_turnout_trailing_point_only"] = "route_hold",
        ["turnout_trailing_point_only"] = "route_hold",
        ["simulation_schedule_run_to_block_length_required"] = "route_hold",
        ["native_physical_schedule_run_to_block_length_required"] = "route_hold",
        ["schedule_block_length_required"] = "route_hold",
        ["simulation_schedule_run_to_block_length_unusable"] = "route_hold",
        ["native_physical_schedule_run_to_block_length_unusable"] = "route_hold",
        ["schedule_block_length_unusable"] = "route_hold",
        ["simulation_schedule_run_to_no_place_to_reverse"] = "route_hold",
        ["native_physical_schedule_run_to_no_place_to_reverse"] = "route_hold",
        ["simulation_schedule_run_to_reversing"] = "stop_marker",
        ["native_physical_schedule_run_to_reversing"] = "stop_marker",
        ["simulation_schedule_run_to_reverse_not_clear"] = "route_hold",
        ["native_physical_schedule_run_to_reverse_not_clear"] = "route_hold",
        ["native_physical_turnout_path_held"] = "route_hold",
        ["simulation_schedule_destination_unavailable"] = "route_hold",
        ["simulation_schedule_complete_path_unavailable"] = "route_hold",
        ["native_physical_schedule_destination_unavailable"] = "route_hold",
        ["native_physical_schedule_complete_path_unavailable"] = "route_hold",
        ["native_physical_turnout_occupied"] = "route_hold",
        ["native_physical_turnout_unconfirmed_under_train"] = "route_hold",
        ["turnout_not_reset_since_connection_came_online"] = "route_hold",
        ["turnout_occupied"] = "route_hold",
        ["turnout_occupancy_unknown"] = "route_hold",
        ["turnout_shared_address_conflict"] = "route_hold",
        ["automation_route_authority_invalid"] = "route_hold",
        ["automation_turnout_authority_invalid"] = "route_hold",
        ["native_physical_operations_route_required"] = "route_hold",
        ["native_physical_operations_itinerary_direction"] = "route_hold",
        ["simulation_direction_not_allowed"] = "route_hold",
        ["simulation_track_end"] = "route_hold",
        ["simulation_lookahead_limit"] = "route_hold",
        ["simulation_edge_length_required"] = "route_hold",
        ["native_physical_manual_track_end"] = "route_hold",
        ["native_physical_manual_track_direction"] = "route_hold",
        ["native_physical_manual_movable_alignment_required"] = "route_hold",
        ["native_composition_route_through_coupling"] = "route_hold",
        ["block_occupied_by_other_train"] = "block_ahead",
        ["simulation_train_collision_boundary"] = "block_ahead",
        ["simulation_braking_boundary"] = "block_ahead",
        ["native_physical_manual_braking_boundary"] = "block_ahead",
        ["native_physical_freight_cut_ahead"] = "block_ahead",
        ["native_physical_freight_cut_occupied"] = "block_ahead",
        ["simulation_freight_cut_occupied"] = "block_ahead",
        ["native_composition_partner_ahead"] = "block_ahead",
        ["native_composition_coupling_boundary"] = "block_ahead",
        ["native_composition_coupling_allowance"] = "block_ahead",
        ["native_physical_manual_prepared_stop"] = "signal_ahead",
        ["native_physical_manual_speed_limit_invalid"] = "speed_limit",
        ["native_physical_manual_operating_mode_limit"] = "speed_limit",
        ["native_physical_manual_work_speed_limit"] = "speed_limit",
        ["native_physical_manual_block_speed_limit"] = "speed_limit",
        ["native_physical_manual_track_speed_limit"] = "speed_limit",
        ["native_physical_manual_signal_speed_limit"] = "speed_limit",
        ["native_physical_manual_authored_signal_limit"] = "speed_limit",
        ["simulation_hostler_terminal_boundary"] = "stop_marker",
        ["simulation_hostler_terminal_required"] = "stop_marker",
        ["simulation_hostler_power_required"] = "stop_marker",
        ["simulation_hostler_track_fit_required"] = "stop_marker",
        ["simulation_operations_arrival_acknowledgement_required"] = "stop_marker",
        ["simulation_operations_not_arrived"] = "stop_marker",
        ["simulation_operations_capacity"] = "stop_marker",
        ["native_physical_manual_worker_protection"] = "stop_marker",
        ["native_physical_operations_braking"] = "stop_marker",
        ["simulation_schedule_no_train_available"] = "stop_marker",
        ["simulation_schedule_start_train_unavailable"] = "stop_marker",
        ["simulation_schedule_start_train_moving"] = "stop_marker",
        ["simulation_schedule_start_queued"] = "stop_marker",
        ["simulation_schedule_start_queue_full"] = "stop_marker",
        ["native_physical_schedule_no_train_available"] = "stop_marker",
        ["native_physical_schedule_start_train_unavailable"] = "stop_marker",
        ["native_physical_schedule_start_queued"] = "stop_marker",
        ["native_physical_schedule_start_queue_full"] = "stop_marker",
        ["schedule_no_train_option_unsupported"] = "stop_marker",
        ["schedule_successor_fields_unsupported"] = "stop_marker",
        ["schedule_successor_selection_unsupported"] = "stop_marker",
        ["schedule_successor_selection_mixed"] = "stop_marker",
        ["schedule_successor_delay_unsupported"] = "stop_marker",
        ["schedule_successor_condition_unsupported"] = "stop_marker",
        ["schedule_successor_train_description_unavailable"] = "stop_marker",
        ["simulation_schedule_successor_spent"] = "stop_marker",
        ["simulation_schedule_successor_condition_false"] = "stop_marker",
        ["simulation_schedule_successor_condition_unknown"] = "stop_marker",
        ["simulation_schedule_successor_start_block_mismatch"] = "stop_marker",
        ["simulation_schedule_successor_unknown"] = "stop_marker",
        ["simulation_schedule_successor_cancelled"] = "stop_marker",
        ["native_physical_schedule_successor_spent"] = "stop_marker",
        ["native_physical_schedule_successor_condition_false"] = "stop_marker",
        ["native_physical_schedule_successor_condition_unknown"] = "stop_marker",
        ["native_physical_schedule_successor_start_block_mismatch"] = "stop_marker",
        ["native_physical_schedule_successor_unknown"] = "stop_marker",
        ["native_physical_schedule_successor_cancelled"] = "stop_marker",
        ["simulation_schedule_train_description_mismatch"] = "stop_marker",
        ["native_physical_schedule_train_description_mismatch"] = "stop_marker",
        ["simulation_schedule_successor_train_description_mismatch"] = "stop_marker",
        ["native_physical_schedule_successor_train_description_mismatch"] = "stop_marker",
        ["simulation_schedule_condition_false"] = "stop_marker",
        ["simulation_schedule_condition_unknown"] = "stop_marker",
        ["native_physical_schedule_condition_false"] = "stop_marker",
        ["native_physical_schedule_condition_unknown"] = "stop_marker",
        ["simulation_schedule_edit_mode"] = "stop_marker",
        ["native_physical_schedule_edit_mode"] = "stop_marker",
        ["simulation_schedule_all_locked"] = "stop_marker",
        ["native_physical_schedule_all_locked"] = "stop_marker",
        ["simulation_schedule_decommissioned"] = "stop_marker",
        ["native_physical_schedule_decommissioned"] = "stop_marker",
        ["simulation_schedule_pending_limit"] = "stop_marker",
        ["native_physical_schedule_pending_limit"] = "stop_marker",
        ["simulation_schedule_start_gate_unevaluable"] = "stop_marker",
        ["native_physical_schedule_start_gate_unevaluable"] = "stop_marker",
        ["simulation_schedule_not_in_start_block"] = "stop_marker",
        ["native_physical_schedule_start_block_mismatch"] = "stop_marker",
        ["schedule_link_fields_unsupported"] = "stop_marker",
        ["schedule_train_description_fields_unsupported"] = "stop_marker",
        ["schedule_train_description_match_unsupported"] = "stop_marker",
        ["schedule_train_description_entry_unsupported"] = "stop_marker",
        ["simulation_schedule_branches_blocked"] = "route_hold",
        ["native_physical_schedule_branches_blocked"] = "route_hold",
        ["simulation_schedule_member_condition_false"] = "route_hold",
        ["simulation_schedule_member_condition_unknown"] = "route_hold",
        ["native_physical_schedule_member_condition_false"] = "route_hold",
        ["native_physical_schedule_member_condition_unknown"] = "route_hold",
        ["simulation_schedule_block_condition_false"] = "rule_hold",
        ["simulation_schedule_block_condition_unknown"] = "rule_hold",
        ["native_physical_schedule_block_condition_false"] = "rule_hold",
        ["native_physical_schedule_block_condition_unknown"] = "rule_hold",
        ["route_path_block_condition_false"] = "rule_hold",
        ["route_path_block_condition_unknown"] = "rule_hold",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    // Longest-prefix-first. Combined tokens ("hardware_connection_not_connected:
    // ...", "hardware_track_power_idle:...") classify here rather than silently returning unclassified.
    private static readonly (string Prefix, string Category)[] Families = new (string Prefix, string Category)[]
    {
        ("hardware_track_power_", "track_power"),
        ("track_power_", "track_power"),
        ("hardware_", "connection"),
        ("loconet_input_", "connection"),
        ("native_physical_startup_", "session"),
        ("native_physical_observation_", "session"),
        ("native_physical_state_save_", "session"),
        ("device_reset_", "session"),
        ("detector_settling_", "session"),
        ("simulation_session_", "session"),
        ("simulation_scope_", "session"),
        ("simulation_scheduler_", "session"),
        ("crew_", "crew_authority"),
        ("native_crew_", "crew_authority"),
        ("physical_cab_", "throttle_assignment"),
        ("cab_", "throttle_assignment"),
        ("braking_capture_", "throttle_assignment"),
        ("dynamic_calibration_", "throttle_assignment"),
        ("sensor_calibration_", "throttle_assignment"),
        ("loconet_takeover_", "decoder_slot"),
        ("loconet_consist_", "decoder_slot"),
        ("native_physical_manual_position_", "safety_stop"),
        ("native_physical_manual_estimate_", "safety_stop"),
        ("native_physical_manual_anchor_", "safety_stop"),
        ("native_physical_manual_graph_", "safety_stop"),
        ("native_physical_manual_route_", "route_hold"),
        ("native_physical_manual_point_", "route_hold"),
        ("native_physical_manual_path_", "route_hold"),
        ("simulation_route_", "route_hold"),
        ("simulation_turnout_", "route_hold"),
        ("simulation_path_", "route_hold"),
        ("interlocking_", "route_hold"),
        ("route_", "route_hold"),
        ("native_physical_manual_block_", "block_ahead"),
        ("simulation_block_", "block_ahead"),
        ("simulation_track_work_", "block_ahead"),
        ("native_physical_manual_signal_", "signal_ahead"),
        ("native_physical_manual_authored_signal_", "signal_ahead"),
        ("simulation_signal_", "signal_ahead"),
        ("signal_speed_", "signal_ahead"),
        ("signal_", "signal_ahead"),
        ("civil_speed_", "speed_limit"),
        ("turnout_speed_", "speed_limit"),
        ("train_speed_limit_", "speed_limit"),
        ("restricted_", "speed_limit"),
        ("movement_speed_", "speed_limit"),
        ("train_movement_", "rule_hold"),
        ("turnout_movement_rule_", "rule_hold"),
        ("operating_rule_", "rule_hold"),
        ("rule_", "rule_hold"),
        ("automation_control_", "rule_hold"),
        ("automation_switch_", "rule_hold"),
        ("control_output_", "connection"),
        ("automation_signal_", "rule_hold"),
        ("simulation_schedule_", "stop_marker"),
        ("simulation_conductor_", "stop_marker"),
        ("simulation_operations_", "stop_marker"),
        ("simulation_freight_", "stop_marker"),
        ("simulation_industry_", "stop_marker"),
        ("simulation_usage_", "stop_marker"),
        ("simulation_formation_", "stop_marker"),
        ("simulation_passenger_", "stop_marker"),
        ("simulation_baggage_", "stop_marker"),
        ("simulation_station_", "stop_marker"),
        ("simulation_ground_", "stop_marker"),
        ("simulation_mechanic_", "stop_marker"),
        ("simulation_inspection_", "stop_marker"),
        ("simulation_hostler_", "stop_marker"),
        ("native_physical_operations_", "stop_marker"),
        ("native_physical_schedule_", "stop_marker"),
        ("native_physical_freight_", "stop_marker"),
        ("native_physical_conductor_", "stop_marker"),
        ("native_physical_ground_", "stop_marker"),
        ("native_physical_passenger_", "stop_marker"),
        ("native_physical_inspection_", "stop_marker"),
        ("native_physical_mechanic_", "stop_marker"),
        ("native_physical_hostler_", "stop_marker"),
        ("native_composition_", "stop_marker"),
        ("inspection_", "stop_marker"),
        ("mechanic_", "stop_marker"),
    }.OrderByDescending(row => row.Prefix.Length).ToArray();

    // Each token traces once so a journaled bare token cannot flood the ring.
    private static readonly ConcurrentDictionary<string, byte> Traced = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns one of the category strings stored in Exact or Families, or "unclassified". It never
    /// returns null and changes no state. Example: "hardware_track_power_idle:extra" misses Exact.
    /// Of its two matching prefixes, "hardware_track_power_" (21 characters) sorts ahead of
    /// "hardware_" (9 characters), so the result is track_power rather than connection.
    /// </summary>
    internal static string Classify(string token)
    {
        // Rejected up front because a null key would make the dictionary lookup throw. An empty
        // token could neither equal a key nor start with any of the non-empty family prefixes
        // anyway.
        if (string.IsNullOrEmpty(token))
        {
            // Same value as the unmatched case at the end, so callers cannot tell an empty token
            // from an unknown one by the result alone.
            return "unclassified";
        }

        // An exact hit wins even when a longer family prefix would also match the token, which is
        // what lets single tokens be filed under a category different from their family.
        if (Exact.TryGetValue(token, out var category))
        {
            return category;
        }

        // Families is sorted by descending prefix length, so the first hit is the longest matching
        // prefix. Two different prefixes of equal length can never both start the same token, so
        // the order among equal-length rows never changes the result. Nested pairs that share a
        // category, such as "signal_speed_" and "signal_", give the same answer either way.
        foreach (var (prefix, family) in Families)
        {
            // The ordinal comparison keeps prefix matching case-sensitive and independent of the
            // current culture, so a token beginning "Signal_" with a capital letter matches no
            // family.
            if (token.StartsWith(prefix, StringComparison.Ordinal))
            {
                // Returning on the first hit means shorter prefixes that also match, such as
                // "hardware_" under "hardware_track_power_", are never consulted.
                return family;
            }
        }

        // Reached for any non-empty token that is neither an Exact key nor starts with a family
        // prefix, including tokens that differ from a known one only in letter case.
        return "unclassified";
    }

    /// <summary>
    /// Gives the same result as Classify and adds a one-time trace for tokens that classify as
    /// unclassified. The source argument goes into the trace line so the caller that produced the
    /// unknown token can be identified.
    /// </summary>
    internal static string ClassifyTraced(string token, string source)
    {
        // Classification is identical to Classify, including the empty-token short-circuit, so a
        // null token is accepted here. The Length pattern below then keeps null out of Traced,
        // whose key lookup would throw on null.
        var category = Classify(token);
        // A trace is written only when every test holds: the token is unclassified, non-empty,
        // Traced holds fewer than 256 entries, and TryAdd inserts it. TryAdd returns false for a
        // token already present, so repeats of the same token, even from concurrent callers, trace
        // once. Once 256 distinct tokens are recorded, further unknown tokens still classify
        // normally but are no longer traced. Nothing removes entries, so a token traced once stays
        // silent for the rest of the process.
        if (category == "unclassified" && token is { Length: > 0 } && Traced.Count < 256 && Traced.TryAdd(token, 0))
        {
            // Only the token passes through RuntimeTrace.Bounded. The source text is concatenated
            // into the line as given.
            RuntimeTrace.Write("train-movement unclassified cause source=" + source + " token=" + RuntimeTrace.Bounded(token));
        }

        // The category is returned whether or not a trace was written, so tracing never changes
        // what callers receive.
        return category;
    }

    /// <summary>
    /// Exposes only the keys of Exact, not the Families prefixes, so a token matched only by prefix
    /// never appears in this sequence. The frozen table cannot change, so repeated enumeration
    /// always yields the same set of keys.
    /// </summary>
    internal static IEnumerable<string> ExactTokens => Exact.Keys;
}
