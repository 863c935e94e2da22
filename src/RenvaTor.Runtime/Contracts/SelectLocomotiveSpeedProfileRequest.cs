/*
 * Immutable request record naming a mount, locomotive and variant, with two expected revision
 * numbers.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record SelectLocomotiveSpeedProfileRequest(Guid MountId, Guid LocomotiveId, Guid VariantId, long ExpectedCatalogRevision, long ExpectedLibraryRevision);
