using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The stored form of "roster/learned-materializations.json": the schema version, the layout it
/// belongs to and the learned materializations that replay onto its roster.
/// </summary>
internal sealed record HardwareLearnReplayArtifact(
    int SchemaVersion,
    Guid OrganizationId,
    Guid LayoutId,
    ImmutableArray<HardwareLearnMaterialization> Materializations);
