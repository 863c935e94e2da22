/*
 * Immutable records describing a cloud roster snapshot: rolling stock items, consists with their
 * ordered members, and an optional truncation marker. Items and consists carry review entries that
 * are normalized at construction.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudRosterItem(
    Guid? Id,
    string? Name,
    string? RoadName,
    string? RoadNumber,
    int DccAddress,
    string? RollingStockType,
    string? Scale,
    string? DecoderFamily,
    string? DecoderModel,
    decimal OdometerMiles,
    bool HasSpeedProfile,
    bool HasPhoto,
    Guid? ActiveConsistId,
    ImmutableArray<CloudReviewEntry> NeedsReview = default) {
    /// <summary>
    /// This property replaces the positional parameter of the same name. A default ImmutableArray
    /// throws when enumerated, so an omitted or default value becomes Empty and callers can iterate
    /// without checking IsDefault.
    /// </summary>
    public ImmutableArray<CloudReviewEntry> NeedsReview { get; init; } =
        NeedsReview.IsDefault ? ImmutableArray<CloudReviewEntry>.Empty : NeedsReview;
}

public sealed record CloudRosterConsist(
    Guid? Id,
    string? Name,
    int? ConsistAddress,
    string? ConsistType,
    bool IsActive,
    Guid? LeadLocomotiveId,
    ImmutableArray<CloudRosterConsistMember> Members,
    ImmutableArray<CloudReviewEntry> NeedsReview = default) {
    /// <summary>
    /// Same normalization as on the roster item, applied only to NeedsReview here.
    /// </summary>
    public ImmutableArray<CloudReviewEntry> NeedsReview { get; init; } =
        NeedsReview.IsDefault ? ImmutableArray<CloudReviewEntry>.Empty : NeedsReview;
}

public sealed record CloudRosterConsistMember(
    Guid RollingStockId,
    int DccAddress,
    int Position,
    bool FacingForward);

/// <summary>
/// Truncated is null when the caller passes no truncation value.
/// </summary>
public sealed record CloudRosterSnapshot(
    ImmutableArray<CloudRosterItem> RollingStock,
    ImmutableArray<CloudRosterConsist> Consists,
    CloudCatalogTruncation Truncated = null);
