using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// Filled by a sensor calibration step: the projection of the run as the step left it, also on a
/// refusal, so the caller can resync.
/// </summary>
internal sealed class SensorCalibrationOutput
{
    internal SensorCalibrationSnapshot? Calibration;
}
