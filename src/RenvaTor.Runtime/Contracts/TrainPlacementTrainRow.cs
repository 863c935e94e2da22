using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>One train's placement on the layout: the block it is in, the blocks it occupies, which way
/// it faces and whether it is stopped.</summary>
public sealed record TrainPlacementTrainRow(
    Guid TrainId,
    string Name,
    Guid? CurrentBlockId,
    string CurrentBlockName,
    ImmutableArray<TrainPlacementBlockRow> OccupiedBlocks,
    bool FacingTowardBlockEnd,
    bool IsStopped);
