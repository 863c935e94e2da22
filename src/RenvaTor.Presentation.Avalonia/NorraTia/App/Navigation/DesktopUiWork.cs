/*
 * Runs a delegate on the UI dispatcher and returns its eventual result to the awaiting caller.
 * Each call creates a Ticket, posts the ticket's Invoke through UiDispatch.PostTracked, and waits
 * for the posted task. It then closes the ticket and awaits the ticket's completion source, which
 * carries the operation's own result or failure. Close and Invoke share the ticket's lock, so a
 * ticket either runs once or is failed as not admitted. The caller therefore never waits on work
 * that never started.
 */
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// Correlates one provider callback with its admitted production UI request.
/// A provider cannot satisfy a retained Task while its request remains queued.
/// </summary>
internal sealed class DesktopUiWork
{
    private readonly object _gate = new();
    /// <summary>
    /// Set once a post throws; nothing here clears it, so every later call on this instance fails
    /// at the gate.
    /// </summary>
    private bool _unavailable;

    internal async Task<T> RunAsync<T>(Func<Task<T>> operation)
    {
        Ticket<T> ticket;
        lock (_gate)
        {
            if (_unavailable)
            {
                throw new InvalidOperationException("desktop_dispatch_unavailable");
            }

            ticket = new Ticket<T>(operation);
        }

        Exception? failure = null;
        try
        {
            Task posted;
            try
            {
                posted = UiDispatch.PostTracked(ticket.Invoke);
            }
            catch
            {
                // An availability refusal rejects one lease. The shell remembers
                // its abnormal state; it must not tear down another lease's work.
                lock (_gate) _unavailable = true;
                throw;
            }

            await posted.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            // Close runs after the posted task settles or the post failed; if Invoke has not taken
            // the operation by then, Done is faulted as not admitted instead of staying pending.
            ticket.Close();
        }

        // Trace for a post that throws: failure holds that exception, Close faults Done with
        // desktop_dispatch_not_admitted, the await throws that different exception, and the caller
        // receives an AggregateException holding both.
        try
        {
            T result = await ticket.Done.Task.ConfigureAwait(false);
            if (failure is not null) throw failure;
            return result;
        }
        catch (Exception exception) when (failure is not null && exception != failure)
        {
            throw new AggregateException(failure, exception);
        }
    }

    internal Task RunAsync(Func<Task> operation) => RunAsync(async () =>
    {
        await operation().ConfigureAwait(false);
        return true;
    });

    internal Task<T> ReadAsync<T>(Func<T> operation) => RunAsync(() => Task.FromResult(operation()));

    private sealed class Ticket<T>
    {
        private readonly object _gate;
        private Func<Task<T>>? _operation;
        private bool _admitted;

        public Ticket(Func<Task<T>> operation)
        {
            _gate = new object();
            _operation = operation;
            // Keeps the caller's continuation from running inline on the thread that completes
            // Done, such as the UI thread inside Invoke.
            Done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal TaskCompletionSource<T> Done { get; }

        internal void Invoke()
        {
            Func<Task<T>> operation;
            lock (_gate)
            {
                // Admits at most once: a repeated Invoke, or one arriving after Close cleared the
                // operation, does nothing.
                if (_admitted || _operation is null) return;
                _admitted = true;
                operation = _operation;
                _operation = null;
            }

            try
            {
                // The operation starts outside the lock; a synchronous throw, as from ReadAsync's
                // delegate, faults Done directly, while an async result is forwarded by
                // CompleteAsync.
                Task<T> work = operation();
                _ = CompleteAsync(work);
            }
            catch (Exception exception)
            {
                Done.TrySetException(exception);
            }
        }

        private async Task CompleteAsync(Task<T> work)
        {
            try { Done.TrySetResult(await work.ConfigureAwait(false)); }
            catch (Exception exception) { Done.TrySetException(exception); }
        }

        internal void Close()
        {
            lock (_gate)
            {
                _operation = null;
                if (!_admitted)
                    Done.TrySetException(new InvalidOperationException("desktop_dispatch_not_admitted"));
            }
        }
    }
}
