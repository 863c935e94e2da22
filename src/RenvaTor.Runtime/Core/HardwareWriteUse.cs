namespace RenvaTor.Runtime.Core;

/// <summary>
/// One admitted hardware write, held by its writer until the write has ended. Disposing it ends the
/// write once; Completion then completes.
/// </summary>
internal sealed class HardwareWriteUse : IDisposable
{
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Action<HardwareWriteUse> ended;
    private int disposed;

    internal HardwareWriteUse(Action<HardwareWriteUse> ended) => this.ended = ended;

    internal Task Completion => completion.Task;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        ended(this);
        completion.TrySetResult();
    }
}
