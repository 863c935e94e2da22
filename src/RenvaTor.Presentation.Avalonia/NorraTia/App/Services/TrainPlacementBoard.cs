using TrainFacingOrientation = RenvaTor.Runtime.Core.TrainFacingOrientation;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>A runtime-only object not present in the reviewed production layout.</summary>
public sealed record UnplacedHardwareObject(
    Guid TargetId,
    string Kind,
    string Name,
    int Address,
    string CanonicalAddress,
    string ConnectionName,
    string ProtocolId,
    string Origin);

/// <summary>Occupied block metadata from runtime starting-position state.</summary>
public sealed record TrainPlacementBlock(Guid BlockNodeId, string Name);

/// <summary>
/// Immutable snapshot of a live train's starting/current position and facing.
/// </summary>
public sealed record TrainPlacementTrain(
    Guid TrainId,
    string Name,
    Guid? CurrentBlockNodeId,
    string? CurrentBlockName,
    IReadOnlyList<TrainPlacementBlock> OccupiedBlocks,
    TrainFacingOrientation FacingOrientation,
    bool IsStopped)
{
    /// <summary>
    /// A blank or whitespace-only name shows as not placed, even when CurrentBlockNodeId is set.
    /// </summary>
    public string CurrentBlockDisplay =>
        string.IsNullOrWhiteSpace(CurrentBlockName) ? "Not placed" : CurrentBlockName;

    public string? FacingLabel { get; init; }

    /// <summary>
    /// A missing label shows as an empty string.
    /// </summary>
    public string FacingDisplay => FacingLabel ?? string.Empty;

    /// <summary>
    /// A false IsStopped covers both a moving train and an unconfirmed stop, so the label does not
    /// claim motion.
    /// </summary>
    public string MotionDisplay => IsStopped ? "Stopped" : "Moving or stop unconfirmed";

    /// <summary>
    /// Guid.Empty never counts as occupied, even when a listed block carries that id, so an unset
    /// block id cannot match.
    /// </summary>
    public bool Occupies(Guid blockNodeId) =>
        blockNodeId != Guid.Empty &&
        OccupiedBlocks.Any(b => b.BlockNodeId == blockNodeId);
}

/// <summary>
/// Read-only Train Placement board snapshot: live train starting positions and
/// the block-end structure.
/// </summary>
public sealed record TrainPlacementBoard(
    bool IsAvailable,
    string? Reason,
    IReadOnlyList<TrainPlacementTrain> Trains)
{
    /// <summary>
    /// Block-end projection for the reviewed start blocks.
    /// </summary>
    public BlockEndProjection? BlockEnds { get; init; }

    /// <summary>
    /// Per-scope/train starting-position selections, independent of any live
    /// train.
    /// </summary>
    public TrainStartingPositionReport? StartingPositions { get; init; }

    /// <summary>
    /// True when every reviewed block detector reads clear; false when
    /// at least one reads occupied; null when the detector inputs
    /// are not currently available.
    /// </summary>
    public bool? BlockDetectorReadsClear { get; init; }

    public static TrainPlacementBoard Ready(IReadOnlyList<TrainPlacementTrain> trains) =>
        new(true, null, trains);

    /// <summary>
    /// Trains is an empty list rather than null, so callers can enumerate without checking
    /// availability.
    /// </summary>
    public static TrainPlacementBoard Unavailable(string reason) =>
        new(false, reason, Array.Empty<TrainPlacementTrain>());
}
