/*
 * Immutable positional records hold a block's stop geometry, with its edges, references and
 * sources, and a binding that ties an edit to a definition revision, operator, timestamp and hash.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationBlockStopGeometry
{
}
/// <summary>
/// The ImmutableArray fields compare by their underlying array, not their contents, so two blocks
/// with equal items in separate arrays are unequal.
/// </summary>
internal sealed record OrganizationBlockStopGeometryBlock(Guid BlockId,string? Name,string? SourceSha256,bool HasSourceMarkers,int SourceMarkerCount,bool SourceConflict,string? SourceReason,ImmutableArray<OrganizationBlockStopGeometryEdge>Edges,ImmutableArray<OrganizationBlockStopGeometryReference>References,ImmutableArray<OrganizationBlockStopGeometrySource>Sources);
/// <summary>
/// Sources follows the same equality by array, so bindings built from separate arrays differ even
/// when their contents match.
/// </summary>
internal sealed record OrganizationBlockStopGeometryBinding(OrganizationBlockStopGeometryEdit Edit,long DefinitionRevision,Guid OperatorId,DateTimeOffset RecordedAtUtc,string BindingSha256,ImmutableArray<OrganizationBlockStopGeometrySource>Sources,string?Reason);
