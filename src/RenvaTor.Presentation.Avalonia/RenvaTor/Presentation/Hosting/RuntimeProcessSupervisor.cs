/*
 * Runs one backend executable as a child process through a generation-numbered lifecycle, held as
 * an immutable view guarded by one lock. StartAsync bumps the generation and launches the process.
 * It then races the ready line parsed by ReadOutputAsync against process exit, the startup timeout
 * or cancellation, and a stop request. WatchAsync waits for exit and both output readers, then
 * marks an unprompted exit of a ready process. StopAsync shares one StopCoreAsync per process,
 * which waits for that drain and clears the process slot so another start can run. State writes
 * check generation and phase, so a late task from an older launch leaves a newer view alone.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using NorraTia.App.Services.EngineState;

namespace RenvaTor.Presentation.Hosting;

/// <summary>
/// Starts the backend process of one launch, keeps its standard input open while it runs, and reads
/// the one line in which the backend says where it listens. Closing standard input asks the
/// backend to stop; one that is still running after the shutdown timeout is killed.
/// </summary>
public sealed class RuntimeProcessSupervisor : IEngineProcessLivenessProbe, IAsyncDisposable
{
    /// <summary>
    /// The backend writes this, then the compact JSON of its endpoint, as one line of standard
    /// output when it listens. Every other line is ignored.
    /// </summary>
    internal const string ReadyLinePrefix = "renvator-runtime-ready ";

    /// <summary>
    /// Web defaults match the ready line's property names case-insensitively, using camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions ReadyJson = new(JsonSerializerDefaults.Web);

    private readonly RuntimeProcessLaunch launch;
    private readonly object gate = new();
    /// <summary>
    /// Generation 0 before any start; each StartAsync adds one, so views from different launches
    /// can be told apart.
    /// </summary>
    private RuntimeProcessView current = new(0, RuntimeProcessPhase.Stopped, null, null);
    private Process? process;
    /// <summary>
    /// Starts completed, so DrainAsync before any launch returns at once.
    /// </summary>
    private Task drain = Task.CompletedTask;
    /// <summary>
    /// Cleared by StartAsync so each launch gets its own shared stop task.
    /// </summary>
    private Task? stopping;
    /// <summary>
    /// Completed by StopAsync to wake a StartAsync that is still waiting for the ready line.
    /// </summary>
    private TaskCompletionSource? stopRequested;
    private bool disposed;

    public RuntimeProcessSupervisor(RuntimeProcessLaunch launch)
    {
        ArgumentNullException.ThrowIfNull(launch);
        this.launch = launch;
    }

    public RuntimeProcessView Current
    {
        get
        {
            lock (gate)
            {
                return current;
            }
        }
    }

    /// <summary>
    /// Reads the process under the lock but queries HasExited outside it. Any exception from that
    /// query yields Unknown.
    /// </summary>
    public EngineProcessLiveness Liveness
    {
        get
        {
            Process? running;
            lock (gate)
            {
                running = process;
            }

            if (running is null)
            {
                return EngineProcessLiveness.NotRunning;
            }

            try
            {
                return running.HasExited ? EngineProcessLiveness.NotRunning : EngineProcessLiveness.Running;
            }
            catch
            {
                return EngineProcessLiveness.Unknown;
            }
        }
    }

    public async Task<RuntimeProcessEndpoint> StartAsync(CancellationToken cancellationToken = default)
    {
        long generation;
        TaskCompletionSource stop;
        lock (gate)
        {
            if (disposed)
            {
                throw new RuntimeProcessException("runtime_start_disposed");
            }

            if (process is not null)
            {
                throw new RuntimeProcessException("runtime_start_busy");
            }

            // checked makes an overflowing generation throw OverflowException rather than wrap to
            // a negative number.
            generation = checked(current.Generation + 1);
            current = new RuntimeProcessView(generation, RuntimeProcessPhase.Starting, null, null);
            // TrySetResult runs under the lock in StopAsync. RunContinuationsAsynchronously keeps
            // StartAsync's continuation from running inline there while the lock is held.
            stop = stopRequested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            stopping = null;
        }

        // Falls back to the application root only when GetDirectoryName returns null.
        var info = new ProcessStartInfo(launch.ExecutablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(launch.ExecutablePath) ?? launch.ApplicationRoot,
        };
        foreach (var argument in launch.Arguments)
        {
            info.ArgumentList.Add(argument);
        }

        Process started;
        try
        {
            // A null from Process.Start is treated like a launch exception, and both mark this
            // generation Failed.
            started = Process.Start(info) ?? throw new InvalidOperationException();
        }
        catch
        {
            lock (gate)
            {
                current = new RuntimeProcessView(generation, RuntimeProcessPhase.Failed, null, "runtime_start_failed");
            }

            throw new RuntimeProcessException("runtime_start_failed");
        }

        var ready = new TaskCompletionSource<RuntimeProcessEndpoint?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both pipes are read from the start. Standard error is read only to be dropped.
        var output = Task.Run(() => ReadOutputAsync(started.StandardOutput, generation, ready));
        var errors = Task.Run(() => DiscardAsync(started.StandardError));
        var exited = started.WaitForExitAsync();
        lock (gate)
        {
            // process and drain are set together, so from here on StopAsync finds both the process
            // and the watcher it must wait for.
            process = started;
            drain = WatchAsync(started, generation, exited, output, errors);
        }

        // On cancellation this delay ends as a canceled task and wins WhenAny. The last branch
        // tells cancellation from a timeout by checking the token.
        var timeout = Task.Delay(launch.StartupTimeout, cancellationToken);
        var first = await Task.WhenAny(ready.Task, exited, timeout, stop.Task).ConfigureAwait(false);
        string reason;
        // The ready task has completed here, so Result does not block. A null result means the
        // line named no usable endpoint.
        if (first == ready.Task && ready.Task.Result is { } endpoint)
        {
            lock (gate)
            {
                // Re-checked under the lock. A stop or exit between the ready line and here
                // changes the phase or ends the process, and the start then fails instead.
                if (current.Generation == generation && current.Phase == RuntimeProcessPhase.Starting && !started.HasExited)
                {
                    current = new RuntimeProcessView(generation, RuntimeProcessPhase.Ready, endpoint, null);
                    return endpoint;
                }
            }

            reason = stop.Task.IsCompleted ? "runtime_start_stopped" : "runtime_start_exited";
        }
        else if (first == ready.Task)
        {
            reason = "runtime_start_invalid_ready";
        }
        else if (first == stop.Task)
        {
            reason = "runtime_start_stopped";
        }
        else if (first == exited)
        {
            reason = "runtime_start_exited";
        }
        else
        {
            reason = cancellationToken.IsCancellationRequested ? "runtime_start_cancelled" : "runtime_start_timeout";
        }

        lock (gate)
        {
            // Only a view still Starting is marked Failed. A stop that already moved it to
            // Stopping keeps that phase.
            if (current.Generation == generation && current.Phase == RuntimeProcessPhase.Starting)
            {
                current = new RuntimeProcessView(generation, RuntimeProcessPhase.Failed, null, reason);
            }
        }

        // When a stop woke this start, that stop is already running. Every other failure stops the
        // process here before throwing.
        if (reason != "runtime_start_stopped")
        {
            await StopAsync().ConfigureAwait(false);
        }

        throw new RuntimeProcessException(reason);
    }

    /// <summary>
    /// Closes standard input, waits the shutdown timeout for the process to leave, then kills it.
    /// Every caller of one stop shares the same wait.
    /// </summary>
    public Task StopAsync()
    {
        lock (gate)
        {
            if (process is null)
            {
                return Task.CompletedTask;
            }

            // Wakes a waiting StartAsync so it fails with runtime_start_stopped instead of waiting
            // out the timeout.
            stopRequested?.TrySetResult();
            // Failed and Exited views keep their phase and reason; only a live view turns to
            // Stopping and drops its endpoint.
            if (current.Phase is RuntimeProcessPhase.Starting or RuntimeProcessPhase.Ready)
            {
                current = current with { Phase = RuntimeProcessPhase.Stopping, Endpoint = null };
            }

            // ??= makes every call during one stop return the same task.
            return stopping ??= StopCoreAsync(process, current.Generation);
        }
    }

    /// <summary>
    /// Completes when the current process has exited and its output has been read to the end.
    /// </summary>
    public Task DrainAsync()
    {
        lock (gate)
        {
            return drain;
        }
    }

    /// <summary>
    /// disposed is set before the stop, so a StartAsync that takes the lock afterwards throws.
    /// Disposed then replaces whatever phase the stop left.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            disposed = true;
        }

        await StopAsync().ConfigureAwait(false);
        lock (gate)
        {
            current = current with { Phase = RuntimeProcessPhase.Disposed, Endpoint = null };
        }
    }

    private async Task StopCoreAsync(Process running, long generation)
    {
        try
        {
            // Errors from an already closed or exited pipe are ignored so the wait below still
            // runs.
            running.StandardInput.Close();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ObjectDisposedException)
        {
        }

        Task exited = running.WaitForExitAsync();
        // For example, with a 5 s shutdown timeout, a backend still running after 5 s is killed
        // with its whole process tree, and its exit is then awaited.
        if (await Task.WhenAny(exited, Task.Delay(launch.ShutdownTimeout)).ConfigureAwait(false) != exited)
        {
            try
            {
                running.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }

            await exited.ConfigureAwait(false);
        }

        // drain is read under the lock but awaited outside it, because the watcher also takes the
        // lock before it finishes.
        Task watched;
        lock (gate)
        {
            watched = drain;
        }

        await watched.ConfigureAwait(false);
        lock (gate)
        {
            if (current.Generation == generation && current.Phase == RuntimeProcessPhase.Stopping)
            {
                current = current with { Phase = RuntimeProcessPhase.Stopped };
            }

            // The slot is cleared only while it still holds this process, which lets the next
            // StartAsync proceed.
            if (ReferenceEquals(process, running))
            {
                process = null;
                stopRequested = null;
            }
        }

        // Disposed only after the drain, since the readers used its streams until then.
        running.Dispose();
    }

    /// <summary>
    /// A process that leaves while it is ready, without a stop, has exited on its own.
    /// </summary>
    private async Task WatchAsync(Process running, long generation, Task exited, Task output, Task errors)
    {
        // Any fault from either reader is swallowed, so it does not fault the drain that
        // StopCoreAsync and DrainAsync wait on.
        await exited.ConfigureAwait(false);
        try
        {
            await Task.WhenAll(output, errors).ConfigureAwait(false);
        }
        catch
        {
        }

        lock (gate)
        {
            // Only a Ready view of this generation becomes Exited. Exits during a start or a stop
            // are recorded by StartAsync or StopCoreAsync.
            if (current.Generation == generation && current.Phase == RuntimeProcessPhase.Ready)
            {
                current = new RuntimeProcessView(generation, RuntimeProcessPhase.Exited, null, "runtime_process_exited");
            }
        }
    }

    private async Task ReadOutputAsync(StreamReader reader, long generation, TaskCompletionSource<RuntimeProcessEndpoint?> ready)
    {
        // A closed or disposed stream ends the read quietly. Without a ready line the ready task
        // stays unset, and StartAsync learns of the exit from the process instead.
        try
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                // Only the first prefixed line counts. Later ones and all other lines are read and
                // dropped so the pipe keeps draining.
                if (!ready.Task.IsCompleted && line.StartsWith(ReadyLinePrefix, StringComparison.Ordinal))
                {
                    // The prefix is 23 characters, so everything after it, the JSON text, goes to
                    // ReadEndpoint.
                    ready.TrySetResult(ReadEndpoint(line[ReadyLinePrefix.Length..], generation));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
    }

    private static async Task DiscardAsync(StreamReader reader)
    {
        try
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is not null)
            {
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Null when the line does not name a usable endpoint.
    /// </summary>
    private static RuntimeProcessEndpoint? ReadEndpoint(string json, long generation)
    {
        try
        {
            var line = JsonSerializer.Deserialize<ReadyLine>(json, ReadyJson);
            // The instance id must be non-empty, the base address absolute and the version
            // non-empty. The cloud origin may be absent, but when present it must be absolute.
            if (line is null
                || line.InstanceId == Guid.Empty
                || !Uri.TryCreate(line.BaseAddress, UriKind.Absolute, out var baseAddress)
                || string.IsNullOrEmpty(line.Version))
            {
                return null;
            }

            Uri? cloudOrigin = null;
            if (line.CloudOrigin is not null && !Uri.TryCreate(line.CloudOrigin, UriKind.Absolute, out cloudOrigin))
            {
                return null;
            }

            // Carries the launch generation so an endpoint can be tied to the process that printed
            // it.
            return new RuntimeProcessEndpoint(generation, line.InstanceId, baseAddress, line.Version, line.ProcessId, line.NodeId, cloudOrigin);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// When the JSON omits a field, the constructor parameter gets its default: InstanceId becomes
    /// Guid.Empty and is rejected, ProcessId becomes 0, and NodeId becomes null.
    /// </summary>
    private sealed record ReadyLine(Guid InstanceId, string? BaseAddress, string? Version, int ProcessId, Guid? NodeId, string? CloudOrigin);
}
