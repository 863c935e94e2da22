using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// A cut of cars standing without a locomotive: the train it was left as, the train that left it
/// (LeftBy), its cars in order, its length, the blocks it occupies and the spans of its footprint.
/// IsSet is true once the cut has been set (secured) where it stands.
/// </summary>
internal sealed record NativeEnginelessTrain(
    Guid TrainId,
    Guid? LeftBy,
    ImmutableArray<Guid> CarIds,
    double LengthMm,
    Guid CurrentBlockId,
    ImmutableArray<Guid> BlockIds,
    ImmutableArray<NativeSimulationTrackSpan> Footprint,
    bool IsSet);
