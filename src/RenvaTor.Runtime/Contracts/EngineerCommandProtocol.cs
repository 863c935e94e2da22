/*
 * Defines immutable request records for saving a locomotive speed profile, a hardware connection,
 * an industry spot and a braking capture, each pairing a mount id with the expected revision
 * values it passes along.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SaveLocomotiveSpeedProfileRequest(
    Guid MountId,
    Guid LocomotiveId,
    long ExpectedCatalogRevision,
    long ExpectedLibraryRevision,
    string Name,
    ImmutableArray<LocomotiveSpeedTiming> Forward,
    ImmutableArray<LocomotiveSpeedTiming> Reverse
);

/// <summary>
/// Connection and ClearConnectionId both default to null, and the record does not require that
/// exactly one be set.
/// </summary>
public sealed record SaveHardwareConnectionRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision,
    HardwareConnectionSettings? Connection = null,
    Guid? ClearConnectionId = null
);

/// <summary>
/// Spot and RemoveSpotId follow the same optional pattern, with neither one required.
/// </summary>
public sealed record SaveIndustrySpotRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision,
    IndustrySpotDefinition? Spot = null,
    Guid? RemoveSpotId = null
);

public sealed record SaveBrakingCaptureRequest(
    Guid MountId,
    Guid RunId,
    long ExpectedRevision,
    long ExpectedCatalogRevision,
    long ExpectedLibraryRevision
);
