using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One imported starting position: the block a train starts on, the end of
/// that block it faces, and how its head is placed there.
/// </summary>
sealed record TrainStartingPosition(
    Guid Id,
    string Source,
    string? SourceFileName,
    DateTimeOffset ImportedAt,
    Guid? BlockNodeId,
    Guid? BlockMarkerCellId,
    long BlockSourceUid,
    string? BlockName,
    Guid? TrainId,
    Guid? RollingStockId,
    string? TrainName,
    long SourceTrainUid,
    int? FacingEnd,
    string? FacingScreenDirection,
    string? SourceOrientation,
    string? NeedsReview,
    HeadPlacementRule HeadPlacement)
{
    /// <summary>
    /// Falls back to the rolling stock id, then to the empty Guid when neither id is set.
    /// </summary>
    internal Guid RuntimeTrainId => TrainId ?? RollingStockId ?? Guid.Empty;
    internal bool Confirmed { get; init; }
}

/// <summary>Distances, in inches, from the foul point and the block end at which a train's head is placed.</summary>
internal sealed record HeadPlacementRule(
    double FromFoulPointInches,
    double FromBlockEndInches)
{
    /// <summary>
    /// Owner default: head 1 inch from the foul point and 5 inches from the block end.
    /// </summary>
    internal static HeadPlacementRule Owner { get; } = new(1, 5);
}
