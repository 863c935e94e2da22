/*
 * Defines immutable data contracts for a physical control call: a request that wraps a startup
 * request with optional train, speed, function, assignment and track position fields, a result
 * pairing success with a snapshot or error message, and a safety notice with related constants.
 */
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Forward defaults to true and FunctionOn to false, so callers that omit them get those values.
/// </summary>
public sealed record PhysicalControlRequest(
    PhysicalStartupRequest Startup,
    Guid? TrainId = null,
    int? SpeedStep = null,
    int? Function = null,
    bool Forward = true,
    bool FunctionOn = false)
{
    public PhysicalRestrictedReport? RestrictedReport { get; init; }

    public Guid? EngineerJobId { get; init; }

    public long? EngineerAssignmentGeneration { get; init; }

    public Guid? HostlerJobId { get; init; }

    public long? HostlerAssignmentGeneration { get; init; }

    public Guid? EdgeId { get; init; }

    public Guid? BlockId { get; init; }

    public Guid? BlockEntryEdgeId { get; init; }

    public double? OffsetMm { get; init; }

    public bool? FacingIncreasing { get; init; }

    /// <summary>
    /// When null, FunctionRole is left out of written JSON, while the other nullable properties are
    /// written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? FunctionRole { get; init; }
}

public sealed record PhysicalControlResult(
    bool Success,
    PhysicalControlSnapshot? Control,
    string? ErrorMessage)
{
    /// <summary>
    /// Movement and Receipt are always skipped by System.Text.Json, so they never leave the process
    /// through serialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public PhysicalControlMovementObservation? Movement { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public PhysicalControlReceipt? Receipt { get; init; }
}

public sealed record PhysicalControlSafetyNotice(
    string Text,
    string Cause,
    string Severity,
    bool Throttle,
    bool Dispatcher,
    bool LostPosition,
    string StopKind,
    DateTimeOffset AtUtc,
    long Sequence)
{
    /// <summary>
    /// The record itself neither checks nor trims Text against this limit.
    /// </summary>
    public const int MaximumTextLength = 480;
    public const string Alert = "alert";
    public const string Notice = "notice";
    public const string ServiceStop = "service";
    public const string EmergencyStop = "emergency";
}
