/*
 * Identifies the sensor calibration run to cancel by mount, run and expected revision.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record CancelSensorCalibrationRequest(
    Guid MountId,
    Guid RunId,
    long ExpectedRevision);
