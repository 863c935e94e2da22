/*
 * Groups an organization's layout designs under one revision number.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationDesignCatalog(
    Guid OrganizationId,
    long Revision,
    ImmutableArray<OrganizationLayoutDesign> Layouts);
