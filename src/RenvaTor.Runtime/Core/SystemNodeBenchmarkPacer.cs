namespace RenvaTor.Runtime.Core;

internal sealed class SystemNodeBenchmarkPacer : INodeBenchmarkPacer
{
    internal static SystemNodeBenchmarkPacer Instance { get; } = new();

    public void Pause(NodeBenchmarkPause kind, string probe, TimeSpan duration, CancellationToken cancellation)
    {
        // The wait is what makes the benchmark idle the processor. Cancellation ends
        // the wait early and is thrown afterwards.
        if (duration > TimeSpan.Zero)
        {
            // The result is ignored: a set handle only means cancellation, which the check below
            // turns into an exception.
            cancellation.WaitHandle.WaitOne(duration);
        }

        cancellation.ThrowIfCancellationRequested();
    }
}
