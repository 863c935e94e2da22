using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativePhysicalScheduleDetectorTransition(
    Guid BlockId,
    Guid InputEpoch,
    long TickSequence,
    DateTimeOffset ObservedAtUtc,
    TimeSpan DetectionLatency);

/// <summary>Resolved runtime of one progression leg.</summary>
internal sealed record NativePhysicalScheduleLeg(
    int Index, Guid FromMemberId, Guid ToMemberId, Guid OriginBlockId, Guid DestinationBlockId,
    Guid? RouteId, bool Forward, ImmutableArray<NativePhysicalScheduleSpan> Spans, double StartDistanceMm,
    bool StopAtDestination, int WaitingTimeMs, int AdditionalStartDelayMs, OrganizationBlockStopGeometryTarget? StopTarget,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(NativePhysicalRequiredPointsJsonConverter))] ImmutableDictionary<TurnoutIdentity, string> RequiredPoints)
    : System.IEquatable<NativePhysicalScheduleLeg>
{
    /// <remarks>
    /// Physical leg length: sum of ordered spans (mm).
    /// </remarks>
    internal double DistanceMm =>
        Spans.Sum(static span => span.LengthMm);

    /// <remarks>
    /// Leg length shortened by the distance between the end of the last span and the stop target's offset.
    /// </remarks>
    internal double StopDistanceMm
    {
        get
        {
            OrganizationBlockStopGeometryTarget? target = StopTarget;
            // Without a stop target, the stop distance is the full span length.
            if (target is null) return DistanceMm;
            double spanDistanceMm = DistanceMm;
            // Needs at least one span, because Spans[^1] throws on an empty array. The offset gap
            // counts whether the stop lies before or beyond the last span's end: spans of 300 +
            // 200 mm with last ToMm 800 give 450 mm for offset 750 or 850. A gap larger than the
            // leg length gives a negative result.
            return spanDistanceMm - Math.Abs(Spans[^1].ToMm - target.StopOffsetMm);
        }
    }

    /// <remarks>
    /// Edge of the last span of the leg.
    /// </remarks>
    internal Guid EntryEdgeId => Spans[^1].EdgeId;

    /// <remarks>
    /// Whether the last span uses along-edge traversal.
    /// </remarks>
    internal bool AlongEdge => Spans[^1].AlongEdge;

    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationBlockMarkerStop? MarkerStop { get; init; }

    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<OrganizationBlockListedMarker>? ListedMarkers { get; init; }
}

internal sealed record NativePhysicalSchedulePlan(Guid ScheduleId, string SourceSha256, Guid TrainId, Guid ConsistId, Guid StartBlockId, Guid AnchorId, bool Forward, ImmutableArray<NativePhysicalScheduleLeg> Legs)
    : System.IEquatable<NativePhysicalSchedulePlan>
{
    internal Guid? HandOverDarkBlockId { get; init; }
}
