namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// A test gate in the owner's control observation pass: the pass stops at the seam, reports what
/// it had captured, and goes on once the seam is released or disposed.
/// </summary>
internal sealed class NativePhysicalControlObservationSeam(NativePhysicalStartupOwner owner) : IDisposable
{
    private readonly TaskCompletionSource<NativePhysicalControlObservationCapture> reached =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes with the capture of the first pass that reaches the seam.</summary>
    internal Task<NativePhysicalControlObservationCapture> Reached => reached.Task;

    internal void Release() => released.TrySetResult();

    internal Task AwaitAsync(NativePhysicalControlObservationCapture capture, CancellationToken cancellation)
    {
        reached.TrySetResult(capture);
        return released.Task.WaitAsync(cancellation);
    }

    public void Dispose()
    {
        // Disarmed first, so no later pass stops here, then any waiting pass is let go.
        owner.DisarmControlObservationProbeSeam(this);
        released.TrySetResult();
    }
}
