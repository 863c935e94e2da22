/*
 * Carries the mount, run and expected revision for a calibration request.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record ArmSensorCalibrationRequest(
    Guid MountId,
    Guid RunId,
    long ExpectedRevision,
    bool StartAtFirst);
