using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The locomotives a mounted organization's catalog revision offers for speed profiles, each with
/// the binding a profile must match, together with the stored speed profile libraries.
/// </summary>
internal sealed record OrganizationLocomotiveSpeedInventory(
    Guid MountId,
    Guid OrganizationId,
    long CatalogRevision,
    ImmutableArray<OrganizationLocomotiveSpeedSource> Sources,
    ImmutableArray<NativeLocomotiveSpeedLibrary> Libraries);
