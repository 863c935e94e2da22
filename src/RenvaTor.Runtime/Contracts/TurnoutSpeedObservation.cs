/*
 * Immutable record describing one turnout's speed-limit result, with positional nullable fields
 * for match, limit, source and edges, plus init-only turnout attributes set through object
 * initializers.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Per-point turnout observation from the shared speed governor.
/// </summary>
public sealed record TurnoutSpeedObservation(
    bool? Matched,
    decimal? MaximumSpeedMph,
    string? Reason,
    string? SourceKind,
    string? SourceDigest,
    string? LimitingPointId,
    string? LimitingPointName,
    Guid? IncomingEdgeId,
    Guid? OutgoingEdgeId,
    string? Phase,
    ImmutableArray<string> SourceCitations)
{
    public decimal? FrogNumber { get; init; }

    /// <summary>
    /// Set independently of FrogNumber; nothing in this record ties the two values together.
    /// </summary>
    public bool FrogNumberKnown { get; init; }

    public bool? DivergingRoute { get; init; }

    public bool? FacingPoint { get; init; }

    public string? OperatingClass { get; init; }

    public bool OperatingClassKnown { get; init; }
}
