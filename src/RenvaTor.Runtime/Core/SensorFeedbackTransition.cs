namespace RenvaTor.Runtime.Core;

/// <summary>One change of a watched sensor seen by a capture, in capture order.</summary>
internal sealed record SensorFeedbackTransition(
    long Sequence,
    SensorAddress Address,
    SensorReading Before,
    SensorReading After,
    long Timestamp,
    DateTimeOffset ReceivedAtUtc,
    SensorTransportReceipt? TransportReceipt);
