using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One block's placement board: the layout and block it belongs to, its source ("physical" or
/// "simulation"), the block's name and the trains on it; with the block's ends, the starting
/// positions offered there and, where a detector reads the block, whether it reads clear.
/// </summary>
public sealed record TrainPlacementBoardSnapshot(
    Guid LayoutId,
    string Source,
    Guid BlockNodeId,
    string BlockName,
    ImmutableArray<TrainPlacementTrainRow> Trains)
{
    public BlockEndProjection? BlockEnds { get; init; }
    public TrainStartingPositionReport? StartingPositions { get; init; }
    public bool? BlockDetectorReadsClear { get; init; }
}
