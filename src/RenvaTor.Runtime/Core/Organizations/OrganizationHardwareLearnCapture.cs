/*
 * Ties a hardware-learn store result to its mount and catalog/definition revisions.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationHardwareLearnCapture(
    Guid MountId,
    long CatalogRevision,
    long DefinitionRevision,
    HardwareLearnStoreResult Result);
