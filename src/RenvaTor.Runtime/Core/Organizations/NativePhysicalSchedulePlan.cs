using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

// NativePhysicalSchedulePlan itself stands in OrganizationPhysicalRuntimeEngine.cs (the copy its callers fit).

internal sealed record NativePhysicalSchedulePlanResult(
    bool Success,
    string Reason,
    NativePhysicalSchedulePlan? Plan)
{
    internal AuthoredScheduleGraphPath? GraphPath { get; init; }
    internal ImmutableArray<RunToPath> FoundLegs { get; init; } = ImmutableArray<RunToPath>.Empty;
    internal Guid? BlockId { get; init; }
}

/// <summary>
/// A one-directional occupancy interval on a physical edge.
/// </summary>
internal sealed record NativePhysicalScheduleSpan(
    Guid EdgeId,
    Guid SourceNodeId,
    Guid TargetNodeId,
    double FromMm,
    double ToMm)
{
    /// <summary>
    /// Compatibility for route payloads written before a span carried its
    /// traversal direction. New payloads always name it with FromMm and ToMm.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? UnmeasuredAlong { get; init; }

    /// <summary>
    /// Spans may run against the edge, so the length ignores direction: FromMm 300 and ToMm 100
    /// give 200 mm.
    /// </summary>
    internal double LengthMm => Math.Abs(ToMm - FromMm);
    /// <summary>
    /// A stored legacy flag overrides the measured direction. Equal FromMm and ToMm count as
    /// against the edge.
    /// </summary>
    internal bool AlongEdge => UnmeasuredAlong ?? ToMm > FromMm;
    /// <summary>
    /// For a span against the edge, the end is the edge's source node.
    /// </summary>
    internal Guid EndNodeId => AlongEdge ? TargetNodeId : SourceNodeId;
}
