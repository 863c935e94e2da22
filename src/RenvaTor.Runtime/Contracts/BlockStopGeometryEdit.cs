using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One train stop judgement for a block: the edge it lies on, the entry and exit offsets, the
/// reference it is measured from, and its markers.
/// </summary>
public sealed record BlockStopGeometryEdit(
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
    ImmutableArray<BlockStopGeometryMarker> Markers)
{
    /// <summary>With no value the key is not written, and data without it reads back as null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EntryEnd { get; init; }
}

/// <summary>One stop marker of an edit, at a distance along the edge.</summary>
public sealed record BlockStopGeometryMarker(Guid MarkerId, string Type, double DistanceMm, double RampMm);

/// <summary>A named reference point that an edit may measure from.</summary>
public sealed record BlockStopGeometryReference(Guid ReferenceId, string Name);
