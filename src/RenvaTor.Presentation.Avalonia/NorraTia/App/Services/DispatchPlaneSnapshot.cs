using System.Text.Json.Serialization;

namespace NorraTia.App.Services;

/// <summary>
/// A Dispatcher Plane-owned snapshot of the current authored dispatch vocabulary.
/// This first v1 shape deliberately carries only typed sub-maps already needed by
/// existing view-models. Further fields must be added when their consumers are wired;
/// this type must never proxy Workbench UI models or document mutation.
/// </summary>
public sealed record DispatchPlaneSnapshot
{
    public Guid SessionId { get; init; }

    public Guid LayoutId { get; init; }

    /// <summary>
    /// An opaque generation of the host within the process.
    /// </summary>
    public long HostGeneration { get; init; }

    public long StateSequence { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    public DateTimeOffset FreshnessDeadlineUtc { get; init; }

    public int SchemaVersion { get; init; }

    /// <summary>
    /// The clock is left out of the JSON when null, so a reader must treat a missing "clock"
    /// property as no clock.
    /// </summary>
    [JsonPropertyName("clock")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DispatchRailroadClock? Clock { get; init; }

    public DispatchPlaneSourceKind Source { get; init; }

    // Empty-map defaults rather than null: a missing entry means unavailable/default.
    private static readonly IReadOnlyDictionary<Guid, string> EmptyStrings = new Dictionary<Guid, string>();
    /// <summary>
    /// The shared empty maps are read-only views, so one instance can back every snapshot without
    /// being mutated through the default.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, Guid> EmptyPendingRequests = new Dictionary<Guid, Guid>();
    private static readonly IReadOnlyDictionary<Guid, DispatchBlockState> EmptyBlockStates = new Dictionary<Guid, DispatchBlockState>();
    private static readonly IReadOnlyDictionary<Guid, DispatchSensorState> EmptySensorStates = new Dictionary<Guid, DispatchSensorState>();

    public IReadOnlyDictionary<Guid, string> SignalAspects { get; init; } = EmptyStrings;

    /// <summary>
    /// A turnout's position by turnout id.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> TurnoutPositions { get; init; } = EmptyStrings;
    public IReadOnlyDictionary<Guid, string> TurnoutControlTypes { get; init; } = EmptyStrings;
    /// <summary>
    /// Maps a turnout id to the id of its outstanding request; a turnout with no entry has no
    /// pending request.
    /// </summary>
    public IReadOnlyDictionary<Guid, Guid> TurnoutPendingRequests { get; init; } = EmptyPendingRequests;
    public IReadOnlyDictionary<Guid, DispatchBlockState> BlockStates { get; init; } = EmptyBlockStates;
    /// <summary>
    /// Defaults to an empty list, never null, so consumers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<DispatchSwitchRequest> SwitchRequests { get; init; } = [];

    public IReadOnlyDictionary<Guid, DispatchSensorState> SensorStates { get; init; } = EmptySensorStates;

    /// <summary>
    /// Only PhysicalUnavailable counts as unavailable; every other source kind reads as available,
    /// even with empty maps.
    /// </summary>
    public bool IsUnavailable => Source == DispatchPlaneSourceKind.PhysicalUnavailable;
}

/// <summary>
/// IsOccupied false with OccupancyUnknown true means unknown, not clear; check OccupancyUnknown
/// first.
/// </summary>
public sealed record DispatchBlockState(
    bool IsOccupied,
    string? OccupyingTrainName = null,
    Guid? OccupyingTrainId = null)
{
    /// <summary>
    /// The tag of the train sitting on this block (null when not occupied
    /// or no train was attributed).
    /// </summary>
    public DispatchTrainTag? TrainTag { get; init; }

    /// <summary>
    /// True when occupancy for this block is not known. Presentation must
    /// not read this map entry as empty.
    /// </summary>
    public bool OccupancyUnknown { get; init; }
}

/// <summary>
/// Active carries meaning only when Known is true; a sensor with Known false must not be read as
/// inactive.
/// </summary>
public sealed record DispatchSensorState(bool Known, bool Active);
