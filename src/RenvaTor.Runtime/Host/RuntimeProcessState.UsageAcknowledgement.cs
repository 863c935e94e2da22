using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.DriverUsage;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    public async Task AcknowledgeRuntimeFeedbackAsync(ImmutableArray<long> sequences,
        CancellationToken cancellationToken)
    {
        // With no sequences there is nothing to queue, so the method returns before creating any
        // wait state.
        if (sequences.IsEmpty)
        {
            return;
        }

        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on
        // whichever thread completes this source, including the thread holding driverUsageGate
        // below.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration registration = driverUsageStop.Token.Register(() =>
            completion.TrySetCanceled(driverUsageStop.Token));
        // The queued work marks the returned records exported in the driver-usage store and then
        // completes the source; the stop registration and the released check below end the wait
        // when the queue never runs it.
        EnqueueDriverUsage(async token =>
        {
            try
            {
                var store = await OpenDriverUsageStoreAsync(token).ConfigureAwait(false);
                if (store is not null)
                    await store.MarkExportedAsync(sequences,
                        DriverUsageRecorder.Truncate(driverUsageClock.GetUtcNow()), token).ConfigureAwait(false);
                completion.TrySetResult();
            }
            catch (Exception error)
            {
                completion.TrySetException(error);
            }
        });
        // Checking the released flag under the gate after enqueueing means a release that has
        // already happened still completes the wait.
        lock (driverUsageGate)
        {
            if (driverUsageReleased)
            {
                completion.TrySetResult();
            }
        }

        await completion.Task.ConfigureAwait(false);
    }
}
