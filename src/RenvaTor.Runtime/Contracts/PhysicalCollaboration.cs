/*
 * Declares two immutable data records with value equality: a snapshot of a restricted encounter's
 * stop and visibility evidence plus permission flags, and a block arrival with its detector tick
 * and an optional estimated marker.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalRestrictedSnapshot(
    Guid EncounterId,
    long Revision,
    Guid? SignalId,
    Guid? BlockId,
    string TargetName,
    string Stage,
    bool StopRequired,
    bool VisibilityRequired,
    decimal? MaximumSpeedMph,
    double? DistanceToTargetMm,
    double? ProjectedStoppingDistanceMm,
    double? RemainingVisibleDistanceMm,
    string StopEvidenceKind,
    Guid? StopReportedBy,
    DateTimeOffset? StopReportedAtUtc,
    string VisibilityEvidenceKind,
    Guid? VisibilityReportedBy,
    DateTimeOffset? VisibilityReportedAtUtc,
    Guid? TargetTrainId,
    bool CanReportStop,
    bool CanReportVisibility,
    bool CanRevoke,
    ImmutableArray<string> SourceCitations,
    string Reason)
{
    /// <summary>
    /// Because this property sits outside the positional parameters, it defaults to false unless
    /// set through an object initializer or a `with` expression, yet it still counts in record
    /// equality.
    /// </summary>
    public bool CanRenewPassedStop { get; init; }
}

public sealed record PhysicalScheduleArrival(
    Guid BlockId,
    long DetectorTick,
    DateTimeOffset DetectedAtUtc,
    bool StopAcknowledged,
    PhysicalControlPosition? EstimatedMarker);
