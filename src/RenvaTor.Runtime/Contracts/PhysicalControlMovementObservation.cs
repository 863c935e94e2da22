/*
 * Immutable snapshot of a movement evaluation, with nullable fields so missing data differs from
 * zero.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// EvidenceReasons is an ImmutableArray struct, so a default instance holds no array rather than an
/// empty one.
/// </summary>
public sealed record PhysicalControlMovementObservation(
    bool? Rejected,
    string? Reason,
    string? Phase,
    string? ReevaluationCause,
    decimal? ProjectedSpeedMph,
    string? ProjectedSpeedProvenance,
    Guid? BlockId,
    string? BlockRelation,
    decimal? BlockSpeedLimitMph,
    Guid? CurrentBlockId,
    decimal? LengthMm,
    string? LengthSource,
    int? RequestedSpeedStep,
    int? CandidateSpeedStep,
    int? PreviousAcknowledgedSpeedStep,
    string? SelectedRuleSourceDigest,
    ImmutableArray<string> EvidenceReasons);
