/*
 * Describes one train's simulated state: the positional fields give identity, requested and
 * effective steps, direction, edge position, speed and hold reason, while init-only properties add
 * speed limits, visible distance and optional detail; LengthMm is 0 unless supplied.
 */
using System.Text.Json.Serialization;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationTrainObservation(
    Guid TrainId, string Name, int RequestedStep, int EffectiveStep,
    bool Forward, Guid? EdgeId, double OffsetMm, double SpeedMmPerSecond,
    string? HoldReason, double LengthMm = 0)
{
    public CivilSpeedObservation? CivilSpeed { get; init; }
    public TurnoutSpeedObservation? TurnoutSpeed { get; init; }
    public double? SimulatedVisibleDistanceMm { get; init; }
    /// <summary>
    /// A default ImmutableArray is left out of the JSON, while the nullable properties below are
    /// omitted only when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<SimulationRestrictedObservation>
        RestrictedMovements { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Symbol { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainTagObservation? Tag { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainLapObservation? Lap { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainCouplingObservation? Coupling { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DriveRefusal { get; init; }
}
