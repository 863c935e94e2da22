namespace RenvaTor.Runtime.Core;

/// <summary>
/// Sensor readings captured for signal calculation together with the input epochs current at that
/// moment, all taken under one lock of the source store.
/// </summary>
internal sealed record SignalFeedbackSnapshot(
    SensorFeedbackStore Source,
    IReadOnlyDictionary<SensorAddress, SensorReading> Readings,
    IReadOnlyDictionary<SensorInputKey, Guid?> InputEpochs);
