namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// A test gate in a braking capture's drive: one stop before the command is admitted and one
/// before it is dispatched; each waits until its side is released or the seam is disposed.
/// </summary>
internal sealed class NativeBrakingCommandSeam(NativePhysicalStartupOwner owner) : IDisposable
{
    private readonly TaskCompletionSource admissionReached = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource admissionReleased = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource dispatchReached = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource dispatchReleased = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task AdmissionReached => admissionReached.Task;

    internal Task DispatchReached => dispatchReached.Task;

    internal void ReleaseAdmission() => admissionReleased.TrySetResult();

    internal void ReleaseDispatch() => dispatchReleased.TrySetResult();

    internal Task AwaitAdmissionAsync(CancellationToken cancellation)
    {
        admissionReached.TrySetResult();
        return admissionReleased.Task.WaitAsync(cancellation);
    }

    internal Task AwaitDispatchAsync(CancellationToken cancellation)
    {
        dispatchReached.TrySetResult();
        return dispatchReleased.Task.WaitAsync(cancellation);
    }

    public void Dispose()
    {
        owner.DisarmBrakingCommandSeam(this);
        admissionReleased.TrySetResult();
        dispatchReleased.TrySetResult();
    }
}
