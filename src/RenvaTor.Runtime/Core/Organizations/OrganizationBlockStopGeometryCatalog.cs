/*
 * Immutable snapshot of an organization layout's block stop geometry, identified by a revision and
 * a SHA-256 string, holding blocks and bindings, with placements, pending markers and the layout
 * definition as optional extras.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationBlockStopGeometryCatalog(
  Guid OrganizationId,
  Guid LayoutId,
  long DefinitionRevision,
  string GeometrySha256,
  ImmutableArray<OrganizationBlockStopGeometryBlock> Blocks,
  ImmutableArray<OrganizationBlockStopGeometryBinding> Bindings)
{
  /// <summary>
  /// Defaults to empty; record equality compares arrays by identity, not contents.
  /// </summary>
  internal ImmutableArray<OrganizationBlockStopPlacementEntry> Placements { get; init; } = [];

  /// <summary>
  /// Pending marker uploads keyed by Guid, empty by default.
  /// </summary>
  internal ImmutableDictionary<Guid, ImmutableArray<OrganizationBlockStopMarkerUpload>> PendingMarkers { get; init; }  = ImmutableDictionary<Guid, ImmutableArray<OrganizationBlockStopMarkerUpload>>.Empty;

  internal LayoutRuntimeDefinition Layout { get; init; }
}
