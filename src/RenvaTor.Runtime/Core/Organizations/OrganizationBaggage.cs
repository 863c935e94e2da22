using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// JsonRequired means LastAssignedOperatorId must appear in the JSON, even when null.
/// </summary>
internal sealed record OrganizationBaggageState(
    [property: JsonRequired] Guid BaggageJobId,
    [property: JsonRequired] ImmutableArray<SimulationBaggageCapacity> Capacity,
    [property: JsonRequired] ImmutableArray<SimulationBaggageItem> Items,
    [property: JsonRequired] ImmutableArray<SimulationBaggageHandling> Handling,
    [property: JsonRequired] Guid? LastAssignedOperatorId,
    [property: JsonRequired] long AssignmentGeneration,
    [property: JsonRequired] ImmutableArray<SimulationBaggageEvent> Events);

internal sealed record OrganizationBlockMarkerStop(
    Guid BlockId,
    int EntryEnd,
    string SourceSha256,
    double BlockLengthMm,
    ImmutableArray<OrganizationBlockEventMarker> Markers)
{
    public double ArrivalTrackMm { get; init; }

    /// <summary>
    /// Gets whether a stop marker is physically registered when the organization train
    /// traverses this block in the scheduled service direction.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? StopMarkerThisWay { get; init; }

    /// <summary>
    /// Without an explicit value, any marker of type "stop" counts.
    /// </summary>
    internal bool HasStopMarkerThisWay => StopMarkerThisWay ?? Markers.Any(row => row.Type == "stop");

    /// <summary>
    /// Gets whether this block belongs to the committed track topology.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? BlockMeasured { get; init; }

    /// <summary>
    /// An absent value is treated as measured.
    /// </summary>
    internal bool IsBlockMeasured => BlockMeasured ?? true;
}

// OrganizationBlockMarkerReset stands in OrganizationBlockMarkerReset.cs, so the records above build without the marker reset rules.
