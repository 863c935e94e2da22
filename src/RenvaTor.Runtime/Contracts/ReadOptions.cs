/*
 * Immutable positional records holding the arguments for read requests: every one names a mount,
 * four carry expected revision numbers, and three take an optional Offset and Filter that default
 * to 0 and null when omitted.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record ReadSensorCalibrationRequest(Guid MountId, Guid RunId);

/// <summary>
/// As records, two requests with the same values compare equal and share a hash code.
/// </summary>
public sealed record ReadHardwareLayoutFeedbackRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision,
    Guid ExpectedRuntimeId,
    int Offset = 0,
    string? Filter = null);

public sealed record ReadIndustrySpotsRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision);

public sealed record ReadTrackMeasurementsRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision,
    int Offset = 0,
    string? Filter = null);

public sealed record ReadLocomotiveSpeedProfilesRequest(
    Guid MountId,
    long ExpectedCatalogRevision,
    Guid? LocomotiveId = null,
    int Offset = 0,
    string? Filter = null);
