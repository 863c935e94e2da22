/*
 * Immutable records for sensor calibration: a scope of identifiers and revisions, a detector
 * address, one measured pass, and a result that bundles snapshots with an optional error message.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record SensorCalibrationScope(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    Guid RuntimeId,
    Guid SessionId,
    Guid TrainId,
    Guid LocomotiveId,
    Guid OperatorId);

/// <summary>
/// Only ConnectionId is required; each address field defaults to null.
/// </summary>
public sealed record SensorCalibrationDetector(
    Guid ConnectionId,
    int? NumericAddress = null,
    string? Protocol = null,
    string? NodeId = null,
    string? SymbolicAddress = null);

public sealed record SensorCalibrationPass(
    Guid CaptureId,
    int DecoderSpeedStep,
    bool DecoderForward,
    double DistanceMm,
    double ElapsedSeconds);

/// <summary>
/// ErrorMessage stays null unless a caller supplies it.
/// </summary>
public sealed record SensorCalibrationResult(
    bool Success,
    UserAccountSnapshot Account,
    OrganizationFilesSnapshot Files,
    SensorCalibrationSnapshot Calibration,
    LocomotiveSpeedProfilesSnapshot Profiles,
    string? ErrorMessage = null);
