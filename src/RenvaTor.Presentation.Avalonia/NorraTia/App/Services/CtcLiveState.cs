/*
 * An immutable snapshot of live CTC state: signal aspects, turnout positions and block occupancy
 * keyed by Guid, with a source kind, a UTC timestamp and an optional reason. The other collections
 * are init-only and default to shared empty instances instead of null, so readers can enumerate
 * them without null checks. Two factories build empty snapshots, one marked physically unavailable
 * and one marked as local simulation, and IsUnavailable is derived from the source kind.
 */
namespace NorraTia.App.Services;

public sealed record CtcLiveState(
    CtcLiveStateKind Source,
    IReadOnlyDictionary<Guid, string> SignalAspects,
    IReadOnlyDictionary<Guid, string> TurnoutPositions,
    IReadOnlyDictionary<Guid, CtcBlockOccupancy> BlockStates,
    DateTime TimestampUtc,
    string? Reason = null)
{
    /// <summary>
    /// Defaults to 0 when the producer does not set it; nothing in this record assigns or compares
    /// it.
    /// </summary>
    public long StateSequence { get; init; }
    /// <summary>
    /// Stays null when no railroad clock was supplied with the snapshot.
    /// </summary>
    public DispatchRailroadClock? Clock { get; init; }
    public IReadOnlyList<SwitchRequestItem> SwitchRequests { get; init; } = Array.Empty<SwitchRequestItem>();
    public IReadOnlyDictionary<Guid, string> TurnoutControlTypes { get; init; } = EmptyControlTypes;
    public IReadOnlyDictionary<Guid, Guid> TurnoutPendingRequests { get; init; } = EmptyPendingRequests;
    public IReadOnlyDictionary<Guid, CtcControlState> ControlStates { get; init; } = EmptyControlStates;
    public IReadOnlyDictionary<Guid, bool> FlagmanStates { get; init; } = EmptyFlagmanStates;
    /// <summary>
    /// Reuses the flagman empty dictionary because both properties map Guid to bool.
    /// </summary>
    public IReadOnlyDictionary<Guid, bool> SensorStates { get; init; } = EmptyFlagmanStates;
    public IReadOnlyDictionary<Guid, CtcBlockExit> BlockExits { get; init; } = EmptyBlockExits;
    public IReadOnlyDictionary<Guid, CtcSignalControl> SignalControls { get; init; } = EmptySignalControls;
    public IReadOnlyList<global::RenvaTor.Runtime.Contracts.BlockEndLockObservation> BlockEndLocks { get; init; } = Array.Empty<global::RenvaTor.Runtime.Contracts.BlockEndLockObservation>();
    public IReadOnlyList<global::RenvaTor.Runtime.Contracts.DarkBlockHoldObservation> DarkHolds { get; init; } = Array.Empty<global::RenvaTor.Runtime.Contracts.DarkBlockHoldObservation>();
    public IReadOnlyList<global::RenvaTor.Runtime.Contracts.DispatcherClearanceObservation> Clearances { get; init; } = Array.Empty<global::RenvaTor.Runtime.Contracts.DispatcherClearanceObservation>();
    public IReadOnlyList<global::RenvaTor.Runtime.Contracts.YardRouteObservation> YardRoutes { get; init; } = Array.Empty<global::RenvaTor.Runtime.Contracts.YardRouteObservation>();
    /// <summary>
    /// Keys compare by value, so a lookup needs the same Guid and exactly matching strings,
    /// compared ordinally and case-sensitively.
    /// </summary>
    public IReadOnlyDictionary<(Guid Control, string Bag, string Logical), Guid> SignalSlots { get; init; } = EmptySignalSlots;
    public IReadOnlyDictionary<Guid, Guid> SignalCells { get; init; } = EmptySignalCells;
    public IReadOnlyList<CtcTrainTag> TrainTags { get; init; } = Array.Empty<CtcTrainTag>();
    /// <summary>
    /// True only for PhysicalUnavailable; LocalSim and any other kind give false.
    /// </summary>
    public bool IsUnavailable => Source == CtcLiveStateKind.PhysicalUnavailable;

    /// <summary>
    /// Static, so every record that omits a property shares one empty dictionary instead of
    /// allocating its own.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, bool> EmptyFlagmanStates = new Dictionary<Guid, bool>();
    private static readonly IReadOnlyDictionary<Guid, CtcBlockExit> EmptyBlockExits = new Dictionary<Guid, CtcBlockExit>();
    private static readonly IReadOnlyDictionary<Guid, CtcSignalControl> EmptySignalControls = new Dictionary<Guid, CtcSignalControl>();
    private static readonly IReadOnlyDictionary<(Guid Control, string Bag, string Logical), Guid> EmptySignalSlots = new Dictionary<(Guid, string, string), Guid>();
    private static readonly IReadOnlyDictionary<Guid, Guid> EmptySignalCells = new Dictionary<Guid, Guid>();
    private static readonly IReadOnlyDictionary<Guid, CtcControlState> EmptyControlStates = new Dictionary<Guid, CtcControlState>();
    private static readonly IReadOnlyDictionary<Guid, string> EmptyControlTypes = new Dictionary<Guid, string>();
    private static readonly IReadOnlyDictionary<Guid, Guid> EmptyPendingRequests = new Dictionary<Guid, Guid>();

    /// <summary>
    /// Each call creates new empty core maps and stamps the current UTC time. Only a null reason is
    /// replaced by the default text, so an empty string is kept as given.
    /// </summary>
    public static CtcLiveState Unavailable(string? reason = null)
    {
        return new CtcLiveState(
            CtcLiveStateKind.PhysicalUnavailable,
            new Dictionary<Guid, string>(),
            new Dictionary<Guid, string>(),
            new Dictionary<Guid, CtcBlockOccupancy>(),
            DateTime.UtcNow,
            reason ?? "Physical feed unavailable");
    }

    /// <summary>
    /// Reason stays null and every optional collection keeps its shared empty default.
    /// </summary>
    public static CtcLiveState EmptySim()
    {
        return new CtcLiveState(
            CtcLiveStateKind.LocalSim,
            new Dictionary<Guid, string>(),
            new Dictionary<Guid, string>(),
            new Dictionary<Guid, CtcBlockOccupancy>(),
            DateTime.UtcNow);
    }
}
