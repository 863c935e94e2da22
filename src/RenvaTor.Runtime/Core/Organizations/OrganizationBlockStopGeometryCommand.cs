using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// One explicit lifecycle-owned movement-rule binding. <see cref="EntryEnd"/>
/// is not set by the constructor and is left out of serialized output while
/// it has no value.
/// </summary>
internal sealed record OrganizationBlockStopGeometryEdit(
    Guid BindingId,
    Guid BlockId,
    Guid EdgeId,
    Guid SourceNodeId,
    Guid TargetNodeId,
    double EdgeLengthMm,
    double EntryOffsetMm,
    double ExitOffsetMm,
    string ReferenceKind,
    Guid? ReferenceId,
    double ReferenceOffsetMm,
    string? ExpectedSourceSha256,
    bool ExplicitlyReplacesSource,
    ImmutableArray<OrganizationBlockStopGeometryMarker> Markers)
{
    /// <summary>
    /// With no value the key is not written, and data without it reads back as null. Being
    /// init-only, it is set only by an initializer or a with-expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EntryEnd { get; init; }
}

internal sealed record OrganizationBlockStopGeometryMarker(
    Guid MarkerId,
    string Type,
    double DistanceMm,
    double RampMm);

/// <summary>
/// Record equality compares the Markers arrays by reference, so equal markers held in separate
/// arrays make two sources unequal.
/// </summary>
internal sealed record OrganizationBlockStopGeometrySource(
    string ArtifactPath,
    Guid GraphNodeId,
    Guid? PanelId,
    Guid? CellId,
    string ConfigSha256,
    int ConfigLength,
    string RawConfigJson,
    ImmutableArray<OrganizationBlockStopGeometrySourceMarker> Markers,
    string? Reason);

internal sealed record OrganizationBlockStopGeometryReference(
    Guid ReferenceId,
    string Name);
