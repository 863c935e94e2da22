namespace RenvaTor.Runtime.Core;

/// <summary>
/// What one sensor capture watches: two addresses, their readings when the capture began, and the
/// clock it measures transitions with.
/// </summary>
internal sealed record SensorFeedbackCaptureScope(
    Guid CaptureId,
    SensorAddress FirstAddress,
    SensorAddress SecondAddress,
    SensorReading FirstBaseline,
    SensorReading SecondBaseline,
    long TimestampFrequency,
    long StartedTimestamp,
    DateTimeOffset StartedAtUtc);
