using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Owner-selected terminal train point for Run until stopped.</summary>
public sealed partial record RunToStopPoint(Guid ReferenceMarkerId, string TrainPoint)
{
    /// <summary>
    /// Allowed TrainPoint values are plain strings, so the JSON form of TrainPoint is the name
    /// itself.
    /// </summary>
    public const string Head = "Head";
    public const string Middle = "Middle";
    public const string Tail = "Tail";
    public const string Boundary = "Boundary";
    public const string VehiclesFromLead = "VehiclesFromLead";
    public const string CarsFromLead = "CarsFromLead";

    /// <summary>
    /// All refusal codes share the simulation_schedule_run_to_stop_point prefix, and new codes
    /// should keep it so they group with these.
    /// </summary>
    public const string Invalid = "simulation_schedule_run_to_stop_point_invalid";
    public const string ReferenceUnresolved =
        "simulation_schedule_run_to_stop_point_reference_unresolved";
    public const string ReferenceUnknown =
        "simulation_schedule_run_to_stop_point_reference_unknown";
    public const string LengthUnknown = "simulation_schedule_run_to_stop_point_length_unknown";
    public const string BoundaryOutsideTrain =
        "simulation_schedule_run_to_stop_point_boundary_outside_train";
    public const string BeyondPath = "simulation_schedule_run_to_stop_point_beyond_path";
    public const string ReversalUnsupported =
        "simulation_schedule_run_to_stop_point_reversal_unsupported";
    public const string RecoveryUnconfirmed =
        "simulation_schedule_run_to_stop_point_recovery_unconfirmed";

    /// <summary>
    /// Null when the point is well formed: a reference marker, a known train point, and a boundary
    /// number and count exactly when the point is Boundary.
    /// </summary>
    [JsonIgnore]
    public string? Refusal =>
        ReferenceMarkerId == Guid.Empty
        || TrainPoint is not (Head or Middle or Tail or Boundary)
        || (TrainPoint == Boundary) != (BoundaryNumber is not null)
        || (TrainPoint == Boundary) != (BoundaryCount is not null)
        || BoundaryNumber is < 1
        || BoundaryCount is not (null or VehiclesFromLead or CarsFromLead)
            ? Invalid : null;

    /// <summary>One-based boundary number when <see cref="TrainPoint" /> is Boundary.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BoundaryNumber { get; init; }

    /// <summary>Two-token boundary count when it names a counted finite connection.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BoundaryCount { get; init; }
}
