/*
 * Immutable record tying a geometry catalog to the mount, catalog revision and layout name it was
 * captured for.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationBlockStopGeometryCapture(
  Guid MountId,
  long CatalogRevision,
  string LayoutName,
  OrganizationBlockStopGeometryCatalog Catalog)
{
  /// <summary>
  /// Null unless set in an initializer or with-expression.
  /// </summary>
  internal OrganizationBlockStopGeometryEdit? Previous { get; init; }
}
