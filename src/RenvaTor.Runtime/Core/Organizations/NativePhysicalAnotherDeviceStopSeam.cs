namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// A test gate before the owner checks for a stop made by another device: the check waits at the
/// seam until the seam is released or disposed.
/// </summary>
internal sealed class NativePhysicalAnotherDeviceStopSeam(NativePhysicalStartupOwner owner) : IDisposable
{
    private readonly TaskCompletionSource reached = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes when a check first reaches the seam.</summary>
    internal Task Reached => reached.Task;

    internal void Release() => released.TrySetResult();

    internal Task AwaitAsync(CancellationToken cancellation)
    {
        reached.TrySetResult();
        return released.Task.WaitAsync(cancellation);
    }

    public void Dispose()
    {
        owner.DisarmAnotherDeviceStopCheckSeam(this);
        released.TrySetResult();
    }
}
