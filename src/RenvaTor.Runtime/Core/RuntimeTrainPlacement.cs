using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One train's physical placement: the directed chain's blocks (head first) and
/// the edge spans its body covers.
/// </summary>
internal sealed record RuntimeTrainPlacement(
    Guid HeadBlockId,
    ImmutableArray<Guid> BlockIds,
    ImmutableArray<RuntimeTrainPlacementSpan> Footprint);

/// <summary>
/// One edge's portion of a train body, from <see cref="FromMm"/> to
/// <see cref="ToMm"/> along that edge.
/// </summary>
internal sealed record RuntimeTrainPlacementSpan(
    Guid EdgeId,
    double FromMm,
    double ToMm);
