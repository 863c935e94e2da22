/*
 * Immutable value holding travelled segments, an ending edge offset with direction flag, travelled
 * and remaining millimetres, crossings and a reason.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalManualPath(
    ImmutableArray<NativePhysicalManualPathSegment> Segments,
    Guid EdgeId,
    double OffsetMm,
    bool AlongMovement,
    double TravelledMm,
    double RemainingMm,
    ImmutableArray<NativePhysicalPositionCrossing> Crossings,
    string Reason)
{
    internal Guid? ReasonNodeId { get; init; }
}
