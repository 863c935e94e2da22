namespace RenvaTor.Runtime.Core;

/// <summary>
/// A live capture of two sensors. Drain hands over the transitions seen so far; disposing the capture
/// frees its slot in the store.
/// </summary>
internal sealed class SensorFeedbackCapture : IDisposable
{
    private readonly Func<SensorFeedbackCaptureBatch> drain;
    private readonly Action retire;

    internal SensorFeedbackCapture(SensorFeedbackCaptureScope scope, Func<SensorFeedbackCaptureBatch> drain, Action retire)
    {
        Scope = scope;
        this.drain = drain;
        this.retire = retire;
    }

    internal SensorFeedbackCaptureScope Scope { get; }

    internal SensorFeedbackCaptureBatch Drain() => drain();

    public void Dispose() => retire();
}
