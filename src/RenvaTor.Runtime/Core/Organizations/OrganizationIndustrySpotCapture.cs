/*
 * Immutable record pairing a spot catalog with a mount id, a catalog revision and a layout name.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System;

internal sealed record OrganizationIndustrySpotCapture(
    Guid MountId,
    long CatalogRevision,
    string LayoutName,
    OrganizationIndustrySpotCatalog Catalog);
