/*
 * Collects the constants shared by the simulation and physical run-to paths: an action name, an
 * HTTP route, a fixed schedule id and a set of reason codes. Most codes come in pairs with one
 * suffix, prefixed simulation_schedule_run_to_ or native_physical_schedule_run_to_, so the same
 * outcome can be reported under whichever host produced it. A few codes have no host prefix, and
 * some exist for one host only. All are plain strings compared by value, so editing a literal
 * changes what every caller receives and matches against.
 */
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Generic applicability-negotiated schedule target automation. The action is deliberately
/// declarative: the physical host resolves mount -> detector -> stop contact -> calibration ->
/// distance and uses dynamics only for an explicitly characterized bounded brake.
/// </summary>
public static class ScheduleRunToProtocol
{
    /// <summary>
    /// Action identifier for the simulation host; the physical host is addressed by the route in
    /// PhysicalPath rather than by an action name.
    /// </summary>
    public const string SimulationAction = "run-to";

    public const string PhysicalPath =
        "/api/v1/organization-files/physical-schedules/run-to";

    /// <summary>Deterministic id for the native host's non-overlapping direct-path run.</summary>
    public static readonly Guid DirectPathScheduleId =
        new("5c1a0131-0000-4000-8000-000000000131");

    /// <summary>
    /// Keep each Simulation/Physical pair from here on in step: the two differ only in prefix and
    /// share one suffix.
    /// </summary>
    public const string SimulationNoPath = "simulation_schedule_run_to_no_path";
    public const string PhysicalNoPath = "native_physical_schedule_run_to_no_path";
    public const string SimulationAlreadyThere = "simulation_schedule_run_to_already_there";
    public const string PhysicalAlreadyThere = "native_physical_schedule_run_to_already_there";
    public const string SimulationTrainNotPlaced = "simulation_schedule_run_to_train_not_placed";
    public const string PhysicalTrainNotPlaced = "native_physical_schedule_run_to_train_not_placed";
    public const string SimulationReverseRequired = "simulation_schedule_run_to_reverse_required";
    public const string PhysicalReverseRequired = "native_physical_schedule_run_to_reverse_required";
    public const string SimulationReversalNotPermitted =
        "simulation_schedule_run_to_reversal_not_permitted";
    public const string PhysicalReversalNotPermitted =
        "native_physical_schedule_run_to_reversal_not_permitted";
    public const string SimulationDarkBoundary = "simulation_schedule_run_to_dark_boundary";
    public const string PhysicalDarkBoundary = "native_physical_schedule_run_to_dark_boundary";
    public const string SimulationTrailingPointOnly =
        "simulation_schedule_run_to_turnout_trailing_point_only";
    public const string PhysicalTrailingPointOnly =
        "native_physical_schedule_run_to_turnout_trailing_point_only";
    /// <summary>
    /// Host-neutral form of the trailing-point outcome, next to its two prefixed variants.
    /// </summary>
    public const string TrailingPointOnly = "turnout_trailing_point_only";
    public const string SimulationBlockedAhead = "simulation_schedule_run_to_blocked_ahead";
    public const string PhysicalBlockedAhead = "native_physical_schedule_run_to_blocked_ahead";
    /// <summary>
    /// Simulation only, and its literal lacks the schedule_ segment that the other simulation codes
    /// carry.
    /// </summary>
    public const string SimulationBlockNotHeld = "simulation_run_to_block_not_held";
    public const string SimulationNoPlaceToReverse = "simulation_schedule_run_to_no_place_to_reverse";
    public const string PhysicalNoPlaceToReverse = "native_physical_schedule_run_to_no_place_to_reverse";
    public const string SimulationBlockLengthRequired = "simulation_schedule_run_to_block_length_required";
    public const string PhysicalBlockLengthRequired = "native_physical_schedule_run_to_block_length_required";
    /// <summary>
    /// These three arrival codes are physical only, with no simulation counterpart.
    /// </summary>
    public const string PhysicalComposedArrival = "native_physical_schedule_composed_arrival";
    public const string PhysicalUnknownLengthArrival = "native_physical_schedule_unknown_length_arrival";
    public const string PhysicalStopContactSearchArrival = "native_physical_schedule_stop_contact_search_arrival";
    /// <summary>
    /// Host-neutral form of the block-length-required pair just above.
    /// </summary>
    public const string BlockLengthRequired = "schedule_block_length_required";
    public const string SimulationBlockLengthUnusable = "simulation_schedule_run_to_block_length_unusable";
    public const string PhysicalBlockLengthUnusable = "native_physical_schedule_run_to_block_length_unusable";
    /// <summary>
    /// Host-neutral form of the block-length-unusable pair just above.
    /// </summary>
    public const string BlockLengthUnusable = "schedule_block_length_unusable";
    public const string SimulationReversing = "simulation_schedule_run_to_reversing";
    public const string PhysicalReversing = "native_physical_schedule_run_to_reversing";
    public const string SimulationReverseNotClear = "simulation_schedule_run_to_reverse_not_clear";
    public const string PhysicalReverseNotClear = "native_physical_schedule_run_to_reverse_not_clear";
}
