/*
 * Immutable records carry a physical schedule request, the state of one schedule run, and the
 * outcome of a schedule operation, shaped for JSON exchange. Optional properties marked to be
 * ignored when null are left out of the serialized output.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalScheduleRequest(
    PhysicalStartupRequest Startup,
    long ExpectedRevision = 0,
    Guid? ScheduleId = null,
    Guid? TrainId = null,
    Guid? RunId = null,
    int? SpeedStep = null)
{
    /// <summary>
    /// These init-only values can be set only in an object initializer or a with-expression, and
    /// they stay null when the JSON omits them.
    /// </summary>
    public Guid? EdgeId { get; init; }

    public double? OffsetMm { get; init; }

    public bool? FacingIncreasing { get; init; }

    /// <summary>
    /// Null is skipped only when writing; reading still accepts the property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? DestinationBlockId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Reverse { get; init; }
}

public sealed record PhysicalScheduleRun(
    Guid RunId,
    Guid ScheduleId,
    Guid TrainId,
    string Status,
    int LegIndex,
    int LegCount,
    Guid? CurrentBlockId,
    Guid? TargetBlockId,
    Guid? RouteId,
    int RemainingDelayMs,
    int RequestedSpeedStep,
    PhysicalScheduleArrival LastArrival,
    ImmutableArray<string> AllowedActions,
    string Reason)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? RunToDestinationBlockId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScheduleSuccessorObservation? Successor { get; init; }

    /// <summary>
    /// Because the array itself is nullable, null is omitted from JSON while an empty array is
    /// still written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<PhysicalScheduleMarkerNote>? MarkerNotes { get; init; }
}

public sealed record PhysicalScheduleResult(
    bool Success,
    PhysicalScheduleSnapshot Schedules,
    string? ErrorMessage)
{
    /// <summary>
    /// When null, BlockId is left out of the response.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? BlockId { get; init; }
}
