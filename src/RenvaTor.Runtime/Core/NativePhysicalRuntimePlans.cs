/*
 * Immutable value records describing blocks with their lengths and ends, and block paths as
 * ordered steps carrying distances, connector uncertainty and a reason.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalBlockSpan(
    Guid BlockId,
    string Name,
    double LengthMm,
    ImmutableArray<NativePhysicalBlockEnd> Ends,
    bool Measured = true)
{
    /// <summary>
    /// Null when unset; init-only, so it is assigned only via an object initializer or
    /// with-expression.
    /// </summary>
    internal double? MaximumTrainLengthMm { get; init; }
}

internal sealed record NativePhysicalBlockPath(
    ImmutableArray<NativePhysicalBlockPathStep> Steps,
    double TravelledMm,
    double RemainingMm,
    bool HasUnknownConnector,
    string Reason);

internal sealed record NativePhysicalBlockPathStep(
    Guid? BlockId,
    Guid? EntryEdgeId,
    Guid? EdgeId,
    double FromMm,
    double ToMm,
    Guid? EndNodeId,
    double StartDistanceMm,
    double EndDistanceMm,
    bool DistanceKnown);
