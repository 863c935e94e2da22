/*
 * Immutable records describe stop geometry: a source marker whose optional init members are
 * omitted from JSON when null or false, a target linking a binding, block and edge to offsets and
 * a marker array, and an update pairing a change flag with a design.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;
internal sealed record OrganizationBlockStopGeometrySourceMarker(
    int Index,
    string Sha256,
    int ByteLength,
    string Type,
    int? Direction,
    Guid? ParentIndicatorId,
    double? DistanceMm,
    double? RampMm,
    string Alignment,
    string Reason)
{
    /// <summary>
    /// Carries no ignore condition, so it is serialized even when zero.
    /// </summary>
    public int DisplayLossCount { get; init; }
    /// <summary>
    /// Omitted from JSON while null, so it appears only once assigned.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? AnchorEnd { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? TravelEnd { get; init; }
    /// <summary>
    /// WhenWritingDefault drops a false value, so only true is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Imported { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? Id { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationBlockMarkerReset? Reset { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Conditioned { get; init; }
}
internal sealed record OrganizationBlockStopGeometryTarget(
    Guid BindingId,
    string BindingSha256,
    string SourceSha256,
    Guid BlockId,
    Guid EdgeId,
    bool AlongEdge,
    double EntryOffsetMm,
    double ExitOffsetMm,
    double ReferenceOffsetMm,
    double StopOffsetMm,
    double? BrakeOffsetMm,
    ImmutableArray<OrganizationBlockStopGeometryMarker> Markers);
internal sealed record OrganizationBlockStopGeometryUpdate(
    bool Changed,
    OrganizationLayoutDesign Design);
