/*
 * Immutable records describe the edges and nodes of a runtime track graph, each holding its
 * settings beside a raw config string and a JsonElement of data.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record RuntimeGraphEdge(
    Guid Id,
    Guid SourceNodeId,
    Guid TargetNodeId,
    double LengthMm,
    double MaxSpeedMph,
    bool IsBidirectional,
    string TrackClass,
    string AuthoredTrackClass,
    bool UsesLegacyClass,
    string SourcePortName,
    string TargetPortName,
    string ConfigJson,
    IReadOnlyList<RuntimeTurnoutConstraint> RequiredTurnoutStates,
    JsonElement Data,
    decimal? GradePct = null)
{
    /// <summary>
    /// An edge counts as measured only when its length is positive, so a zero or negative length
    /// reads as unmeasured.
    /// </summary>
    internal bool IsMeasured => LengthMm > 0;
}

/// <summary>
/// The trailing parameters default to null or false, so callers may leave them out.
/// </summary>
internal sealed record RuntimeGraphNode(
    Guid Id,
    string Name,
    RuntimeGraphNodeKind Kind,
    string AuthoredKind,
    int GridX,
    int GridY,
    double WorldX,
    double WorldY,
    double WorldZ,
    double MaxSpeedMph,
    string ConfigJson,
    JsonElement Data,
    string? TrackClass = null,
    bool TrackClassSpecified = false,
    int? FraTrackClass = null);
