using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>Snapshot of a layout's turnout, block, signal and train state during operations.</summary>
public sealed record OpsLayoutState(
    IReadOnlyDictionary<Guid, string> TurnoutPositions,
    IReadOnlyDictionary<Guid, bool> BlockOccupancy,
    IReadOnlyDictionary<Guid, string> SignalAspects,
    IReadOnlyList<OpsTrainState> Trains,
    IReadOnlyDictionary<Guid, string>? TurnoutControlTypes = null)
{
    /// <summary>
    /// The optional maps here are null when a snapshot does not carry them; treat null as absent,
    /// not as empty.
    /// </summary>
    public IReadOnlyDictionary<Guid, string>? TurnoutNames { get; init; }

    /// <summary>Each sensor's state, keyed by id.</summary>
    public IReadOnlyDictionary<Guid, bool>? SensorStates { get; init; }

    /// <summary>Each block's configured block-end exit, keyed by block id.</summary>
    public IReadOnlyDictionary<Guid, CtcBlockExit>? BlockExits { get; init; }

    /// <summary>Observed block-end locks.</summary>
    public IReadOnlyList<BlockEndLockObservation>? BlockEndLocks { get; init; }

    /// <summary>Signal slots: (asset, aspect, head) to node id.</summary>
    public IReadOnlyDictionary<(Guid AssetId, string Aspect, string Head), Guid>? SignalSlots { get; init; }

    public IReadOnlyDictionary<Guid, Guid>? SignalCells { get; init; }

    /// <summary>Each train's tag, keyed by train id.</summary>
    public IReadOnlyDictionary<Guid, OpsTrainTag>? TrainTags { get; init; }

    /// <summary>
    /// Shared instance: the four required collections are empty and every optional map, including
    /// TurnoutControlTypes, is null, so readers still need null checks.
    /// </summary>
    public static OpsLayoutState Empty { get; } = new(
        new Dictionary<Guid, string>(),
        new Dictionary<Guid, bool>(),
        new Dictionary<Guid, string>(),
        Array.Empty<OpsTrainState>());
}
