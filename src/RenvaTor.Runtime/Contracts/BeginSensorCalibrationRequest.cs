/*
 * Holds the startup request, run, train, two detectors and a millimetre distance that a sensor
 * calibration begins with.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record BeginSensorCalibrationRequest(
    PhysicalStartupRequest Startup,
    Guid RunId,
    Guid TrainId,
    SensorCalibrationDetector FirstDetector,
    SensorCalibrationDetector SecondDetector,
    double DistanceMm);
