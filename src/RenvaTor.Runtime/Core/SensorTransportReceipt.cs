namespace RenvaTor.Runtime.Core;

/// <summary>
/// Acknowledges one transport read for a sensor input. The store mints it for the current tenure, so a
/// report can prove it came from that read.
/// </summary>
internal sealed class SensorTransportReceipt
{
    private readonly SensorFeedbackStore store;
    private readonly SensorInputTenure tenure;

    internal SensorTransportReceipt(SensorFeedbackStore store, SensorInputTenure tenure, long readSequence,
        long timestamp, long timestampFrequency, DateTimeOffset receivedAtUtc)
    {
        this.store = store;
        this.tenure = tenure;
        ReadSequence = readSequence;
        Timestamp = timestamp;
        TimestampFrequency = timestampFrequency;
        ReceivedAtUtc = receivedAtUtc;
    }

    internal Guid InputEpoch => tenure.Epoch;

    internal long ReadSequence { get; }

    internal long Timestamp { get; }

    internal long TimestampFrequency { get; }

    internal DateTimeOffset ReceivedAtUtc { get; }

    internal bool Matches(SensorFeedbackStore store, SensorInputTenure tenure) =>
        ReferenceEquals(this.store, store) && ReferenceEquals(this.tenure, tenure);
}
