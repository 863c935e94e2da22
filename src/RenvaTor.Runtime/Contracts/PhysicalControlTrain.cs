/*
 * Holds one train's physical control state as immutable records for JSON serialization. The
 * constructor fields must always be supplied, while the observations, notices and extras are
 * optional init-only properties set by object initializers or `with` expressions. Extras marked
 * with ignore conditions drop out of the output when unset, so readers must treat a missing field
 * as null or false.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalControlTrain(
    Guid TrainId,
    string Name,
    Guid? ControllerUserId,
    int RequestedSpeedStep,
    int AppliedSpeedStep,
    bool Forward,
    string LastDispatchStatus,
    string LastDispatchReason,
    PhysicalControlPosition Position)
{
    public CivilSpeedObservation? CivilSpeed { get; init; }

    public TurnoutSpeedObservation? TurnoutSpeed { get; init; }

    /// <summary>
    /// Starts as Empty rather than a default ImmutableArray, because enumerating a default
    /// ImmutableArray throws.
    /// </summary>
    public ImmutableArray<PhysicalRestrictedSnapshot> RestrictedEncounters { get; init; } = ImmutableArray<PhysicalRestrictedSnapshot>.Empty;

    public PhysicalRestrictedSnapshot? Restricted { get; init; }

    public Guid? CurrentBlockId { get; init; }

    public PhysicalDynamicCalibrationObservation? DynamicCalibration { get; init; }

    public PhysicalControlSafetyNotice? SafetyNotice { get; init; }

    public PhysicalControlKnownPosition? KnownPosition { get; init; }

    /// <summary>
    /// From here down, each property is left out of the JSON when unset, unlike the unattributed
    /// properties above.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Symbol { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainTagObservation? Tag { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainLapObservation? Lap { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BrakingNote { get; init; }

    /// <summary>
    /// The nullable wrapper lets null be omitted, while an empty array is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<string>? FunctionDecoderCars { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ObservedTick { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ObservedAgeMs { get; init; }

    /// <summary>
    /// WhenWritingDefault omits false, so this field appears only when true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ObservedStale { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<PhysicalControlFunctionMacro>? FunctionMacros { get; init; }
}

public sealed record PhysicalControlFunctionMacro(
    string Role,
    string Label,
    bool Momentary,
    bool? On);
