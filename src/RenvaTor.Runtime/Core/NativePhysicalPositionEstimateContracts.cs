/*
 * Immutable records describing a position estimate: where it was anchored (edge, offset,
 * direction, time), where it is now (edge, offset, direction, time), distance since the anchor,
 * and the node crossings along the way.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalPositionEstimate(
    Guid TrainId,
    Guid LocomotiveId,
    Guid AnchorId,
    Guid AnchorEdgeId,
    double AnchorOffsetMm,
    bool AnchorForwardAlongEdge,
    DateTimeOffset AnchoredAtUtc,
    Guid EdgeId,
    double OffsetMm,
    bool ForwardAlongEdge,
    DateTimeOffset EstimatedAtUtc,
    double DistanceSinceAnchorMm,
    int EstimatedSpeedStep,
    bool EstimatedForward,
    ImmutableArray<NativePhysicalPositionCrossing> Crossings,
    string? Reason = null)
{
    internal Guid? BlockId { get; init; }

    internal Guid? BlockEntryEdgeId { get; init; }

    internal bool AwaitingBlockEntry { get; init; }

    internal bool TransitionIncreasing { get; init; }

    internal double TransitionTravelMm { get; init; }

    internal double UnresolvedTravelMm { get; init; }

    internal double SubTickSeconds { get; init; }

    internal Guid? HeldBlockId { get; init; }

    internal Guid? HeldEntryEdgeId { get; init; }

    internal double HeldLegMm { get; init; }

    internal double HeldTravelMm { get; init; }

    internal bool EnteredAcrossUnmeasured { get; init; }

    internal bool EnteredAtUnknownDepth { get; init; }

    internal NativePhysicalMarkerRoom? MarkerRoom { get; init; }

    internal NativePhysicalUnmeasuredRoom? UnmeasuredRoom { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than a default ImmutableArray, so enumerating or reading
    /// Length on a record built without it does not throw.
    /// </summary>
    internal ImmutableArray<NativePhysicalPositionCrossing> PassedAhead { get; init; } = ImmutableArray<NativePhysicalPositionCrossing>.Empty;

    /// <summary>
    /// False when both timestamps are equal, such as a record whose estimate time is still its
    /// anchor time.
    /// </summary>
    internal bool IsEstimated => EstimatedAtUtc != AnchoredAtUtc;
}

/// <summary>
/// OutgoingEdgeId is nullable, so a crossing may have no outgoing edge; DistanceSinceAnchorMm is
/// the distance measured from the anchor.
/// </summary>
internal sealed record NativePhysicalPositionCrossing(
    Guid NodeId,
    Guid IncomingEdgeId,
    Guid? OutgoingEdgeId,
    double DistanceSinceAnchorMm)
{
    /// <summary>
    /// Stays null unless set, which is distinct from an explicit false.
    /// </summary>
    internal bool? TravelForward { get; init; }
}
