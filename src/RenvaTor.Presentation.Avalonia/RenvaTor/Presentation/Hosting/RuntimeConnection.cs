/*
 * Runs one sidecar runtime connection at a time. StartAsync reserves a numbered Run and queues
 * RunAsync, which starts the process through the supervisor, builds the HTTP clients, state
 * subscriber, workspace observer and account session, publishes a Connected view and completes the
 * run's readiness. The worker then waits until the run is closed or the process drains, and
 * RetireAsync tears the run down in a fixed order before the Stopped, Failed or Disposed view is
 * published. The active Run, the published view, the disposal flags and every mutable Run field
 * are guarded by the gate lock. Readers of Workspace and the account client close a connected run
 * as soon as the supervisor no longer reports its endpoint as ready.
 */
namespace RenvaTor.Presentation.Hosting;

using System.Runtime.ExceptionServices;
using System.Threading;
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services.EngineState;
using NorraTia.App.Services.Pairing;

public sealed class RuntimeConnection : IDisposable, IAsyncDisposable
{
    private readonly RuntimeProcessSupervisor supervisor;
    /// <summary>
    /// Guards run, current, disposed, disposal and every mutable Run field; every await in this
    /// class happens outside it.
    /// </summary>
    private readonly object gate = new();
    private readonly EngineStateProjectionCache cache = new();
    /// <summary>
    /// Shared across runs; each connected run calls Begin with its instance id to get the
    /// generation its WorkspaceObserver writes under.
    /// </summary>
    private readonly WorkspaceObservationOwner workspace = new();
    private readonly IWorkspaceObservationSource workspaceSource;
    private readonly UserAccountClient account;
    private readonly EngineReachabilityMonitor monitor;
    private readonly Func<HttpMessageHandler> handlerFactory;
    /// <summary>
    /// Latest reserved run. It stays set after retirement, so StopAsync and DrainAsync can still
    /// hand out its Completion task.
    /// </summary>
    private Run? run;
    /// <summary>
    /// Generation 0 and Stopped, so the first StartAsync reserves generation 1.
    /// </summary>
    private RuntimeConnectionView current = new(0, RuntimeConnectionPhase.Stopped, null, null);
    private bool disposed;
    /// <summary>
    /// Set once by Dispose. Later stop and drain calls wait on it instead of the run's completion,
    /// so they also wait for monitor and supervisor teardown.
    /// </summary>
    private Task? disposal;

    /// <summary>
    /// The default factory builds a SocketsHttpHandler with no redirects and no proxy; the factory
    /// is invoked once per run, in RunAsync.
    /// </summary>
    public RuntimeConnection(RuntimeProcessLaunch launch)
        : this(launch, static () => new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
        })
    {
    }

    internal RuntimeConnection(
        RuntimeProcessLaunch launch,
        Func<HttpMessageHandler> handlerFactory)
    {
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentNullException.ThrowIfNull(handlerFactory);
        this.handlerFactory = handlerFactory;
        workspaceSource = new ConnectionWorkspaceSource(this);
        // The account client gets VerifyAccountConnection, so its own calls can close a run whose
        // process has gone.
        account = new UserAccountClient(VerifyAccountConnection);
        supervisor = new RuntimeProcessSupervisor(launch);
        monitor = new EngineReachabilityMonitor(cache, supervisor);
        // Only this handler closes a connected run when the supervisor reports the process as no
        // longer running.
        monitor.Changed += OnReachabilityChanged;
    }

    public IEngineStateProjection Projection => cache;
    public IEngineReachability Reachability => monitor;
    public IWorkspaceObservationSource Workspace => workspaceSource;
    public IUserAccountClient Account => account;
    public ISimulationSessionClient Simulation => account;
    public RuntimeProcessView Process => supervisor.Current;

    public RuntimeConnectionView Current
    {
        get
        {
            lock (gate)
            {
                var view = current;
                // The view is adjusted for this read only and stored state is not changed, so a
                // caller never sees an endpoint the supervisor no longer reports as Ready.
                if (view.Endpoint is { } endpoint && !IsReady(endpoint))
                {
                    view = view with
                    {
                        Phase = RuntimeConnectionPhase.Stopping,
                        Endpoint = null,
                    };
                }

                return view;
            }
        }
    }

    /// <summary>
    /// While a run is live, a second call shares that run's readiness task rather than starting
    /// another process.
    /// </summary>
    public Task<RuntimeProcessEndpoint> StartAsync(CancellationToken cancellationToken = default)
    {
        Run reserved;
        Task<RuntimeProcessEndpoint> readiness;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (run is { Retired: false } existing)
            {
                // A connected run whose process is no longer ready is closed here, recording the
                // supervisor's reason or a default, so the caller gets the stopping error rather
                // than a stale endpoint.
                if (!existing.Closing
                    && existing.Endpoint is { } endpoint
                    && !IsReady(endpoint))
                {
                    existing.Failure ??= supervisor.Current.FailureReason
                        ?? "runtime_connection_exited";
                    CloseLocked(existing);
                }

                // A closing run that is not yet retired refuses new starts; callers have to wait
                // for StopAsync or DrainAsync and then call again.
                if (existing.Closing)
                {
                    return Task.FromException<RuntimeProcessEndpoint>(
                        new RuntimeProcessException("runtime_connection_stopping"));
                }

                readiness = existing.Readiness.Task;
            }
            else
            {
                // Example: after a retired run of generation 3 the published view carries 3, so
                // this run becomes 4; checked makes a long overflow throw rather than wrap.
                reserved = new Run(checked(current.Generation + 1));
                run = reserved;
                current = new RuntimeConnectionView(
                    reserved.Generation,
                    RuntimeConnectionPhase.Starting,
                    null,
                    null);
                // Queued while the lock is held; RunAsync's first step takes the same lock, so it
                // sees the reserved run only after this method releases it.
                reserved.Worker = Task.Run(() => RunAsync(reserved));
                readiness = reserved.Readiness.Task;
            }
        }

        // Cancellation only abandons this caller's wait; the run keeps starting. Readiness faults
        // with the failure reason, or runtime_connection_stopped, when the run retires without
        // connecting.
        return readiness.WaitAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        Task drain;
        lock (gate)
        {
            if (run is { Retired: false } owner)
            {
                CloseLocked(owner);
            }

            // After Dispose the disposal task is returned instead, so the caller also sees monitor
            // and supervisor teardown; with no run ever started the result is already complete.
            drain = disposal ?? run?.Completion.Task ?? Task.CompletedTask;
        }
        // A notification callback may request shutdown, but it cannot await the same shutdown.
        if (account.IsNotificationCallback)
        {
            return Task.FromException(new RuntimeProcessException(
                "runtime_connection_reentrant_drain"));
        }

        return drain.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Waits for the current run to finish without closing it, so for a connected run this lasts
    /// until the process exits or something else closes it.
    /// </summary>
    public Task DrainAsync(CancellationToken cancellationToken = default)
    {
        Task drain;
        lock (gate)
        {
            drain = disposal ?? run?.Completion.Task ?? Task.CompletedTask;
        }
        if (account.IsNotificationCallback)
        {
            return Task.FromException(new RuntimeProcessException(
                "runtime_connection_reentrant_drain"));
        }

        return drain.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns without waiting: it marks disposal, closes any live run, disposes the monitor and
    /// queues DisposeCoreAsync. A second call does nothing.
    /// </summary>
    public void Dispose()
    {
        Task completion;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (run is { Retired: false } owner)
            {
                CloseLocked(owner);
            }
            else
            {
                // With no live run no worker will publish a final view, so Disposed is set here.
                current = current with
                {
                    Phase = RuntimeConnectionPhase.Disposed,
                    Endpoint = null,
                };
            }

            // Disposed before teardown, so RetireAsync's ReevaluateOrDrainAsync sees disposed and
            // drains the monitor instead of reevaluating it.
            monitor.Dispose();
            completion = run?.Completion.Task ?? Task.CompletedTask;
            disposal = Task.Run(() => DisposeCoreAsync(completion));
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        // The returned task faults with runtime_connection_cleanup_failed if any teardown step in
        // DisposeCoreAsync threw.
        return new ValueTask(DrainAsync());
    }

    /// <summary>
    /// Waits for the run to finish before disposing the monitor and then the supervisor. Every step
    /// is attempted even after one fails, and a single cleanup error is raised at the end.
    /// </summary>
    private async Task DisposeCoreAsync(Task completion)
    {
        var clean = true;
        try
        {
            await completion.ConfigureAwait(false);
        }
        catch
        {
            clean = false;
        }

        try
        {
            await monitor.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            clean = false;
        }
        monitor.Changed -= OnReachabilityChanged;

        try
        {
            await supervisor.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            clean = false;
        }

        if (!clean)
        {
            throw new RuntimeProcessException("runtime_connection_cleanup_failed");
        }
    }

    /// <summary>
    /// Compares the endpoint a run recorded with the supervisor's current endpoint, so a process
    /// started again later with a different endpoint does not count as ready for the old run.
    /// </summary>
    private bool IsReady(RuntimeProcessEndpoint endpoint)
    {
        var process = supervisor.Current;
        return process.Phase == RuntimeProcessPhase.Ready
            && process.Endpoint == endpoint;
    }

    /// <summary>
    /// The caller must hold gate. It can run more than once for the same run, since a stop request
    /// and the worker's own exit both call it; TrySetResult keeps the Close signal one-shot, and
    /// AccountDrain holds the latest retire task.
    /// </summary>
    private void CloseLocked(Run owner)
    {
        owner.Closing = true;
        current = current with
        {
            Phase = RuntimeConnectionPhase.Stopping,
            Endpoint = null,
            FailureReason = owner.Failure,
        };
        // Disposed synchronously under the lock; RetireAsync later awaits their DisposeAsync
        // outside it.
        owner.Subscriber?.Dispose();
        owner.Workspace?.Dispose();
        owner.AccountDrain = account.Retire();
        // Wakes the worker waiting in RunAsync's WhenAny or in StartProcessAsync.
        owner.Close.TrySetResult();
    }

    private void OnReachabilityChanged(object? sender, EventArgs args)
    {
        lock (gate)
        {
            // Changes before Endpoint is set are ignored; a failure during startup surfaces
            // through StartProcessAsync instead.
            if (disposed
                || run is not { Retired: false, Closing: false } owner
                || owner.Endpoint is not { } endpoint)
            {
                return;
            }

            var process = supervisor.Current;
            // Only the process generation this run connected to, and only once it is reported as
            // NotRunning, closes the run.
            if (process.Generation != endpoint.Generation
                || supervisor.Liveness != EngineProcessLiveness.NotRunning)
            {
                return;
            }

            owner.Failure ??= process.FailureReason ?? "runtime_connection_exited";
            CloseLocked(owner);
        }
    }

    private async Task RunAsync(Run owner)
    {
        var cleanupSucceeded = true;
        try
        {
            lock (gate)
            {
                if (owner.Closing)
                {
                    throw new RuntimeProcessException("runtime_connection_stopped");
                }
            }

            // Startup is checked three times under the lock, for a close request and for process
            // readiness, before anything is published.
            var endpoint = await StartProcessAsync(owner).ConfigureAwait(false);
            // Taken right after the start, so a process exit while the clients are being built
            // still wakes the wait below.
            var processDrain = supervisor.DrainAsync();
            lock (gate)
            {
                if (owner.Closing)
                {
                    throw new RuntimeProcessException("runtime_connection_stopped");
                }

                if (!IsReady(endpoint))
                {
                    throw new RuntimeProcessException("runtime_connection_exited");
                }
            }

            // One handler serves both clients: Http owns and disposes it, StreamHttp does not. The
            // 12 second timeout and 4,194,304-byte buffer limit apply only to Http; streams never
            // time out.
            owner.Handler = handlerFactory()
                ?? throw new InvalidOperationException();
            owner.Http = new HttpClient(owner.Handler)
            {
                BaseAddress = endpoint.BaseAddress,
                Timeout = TimeSpan.FromSeconds(12),
                MaxResponseContentBufferSize = 4 * 1024 * 1024,
            };
            owner.StreamHttp = new HttpClient(owner.Handler, disposeHandler: false)
            {
                BaseAddress = endpoint.BaseAddress,
                Timeout = Timeout.InfiniteTimeSpan,
            };
            owner.Tokens = new SidecarTokenProvider(owner.Http);
            var transport = new OwnedRuntimeStateTransport(
                new SidecarEngineStateTransport(owner.Http, owner.Tokens),
                endpoint.InstanceId);
            lock (gate)
            {
                // Assigned before the checks below, so if one of them throws, RetireAsync still
                // disposes the subscriber.
                owner.Subscriber = new EngineStateSubscriber(transport, cache);
                if (owner.Closing)
                {
                    throw new RuntimeProcessException("runtime_connection_stopped");
                }

                if (!IsReady(endpoint))
                {
                    throw new RuntimeProcessException("runtime_connection_exited");
                }

                // Setting Endpoint marks the run as connected; the reachability handler and the
                // lazy liveness checks act only on runs that have one.
                owner.Endpoint = endpoint;
                var generation = workspace.Begin(endpoint.InstanceId);
                owner.Workspace = new WorkspaceObserver(
                    new WorkspaceHttpTransport(owner.Http, owner.Tokens),
                    workspace,
                    generation,
                    endpoint.InstanceId);
                owner.Subscriber.StartAsync();
                owner.Workspace.Start();
                account.Begin(
                    endpoint.InstanceId,
                    endpoint.CloudOrigin,
                    owner.Http,
                    owner.Tokens,
                    owner.StreamHttp);
                current = new RuntimeConnectionView(
                    owner.Generation,
                    RuntimeConnectionPhase.Connected,
                    endpoint,
                    null);
                // Completed last and inside the lock, so a waiter that resumes already sees the
                // Connected view.
                owner.Readiness.TrySetResult(endpoint);
            }

            monitor.Reevaluate();
            // If the process drain finishes first and nothing requested a close, the exit is
            // recorded as a failure below.
            await Task.WhenAny(owner.Close.Task, processDrain).ConfigureAwait(false);
            lock (gate)
            {
                if (!owner.Closing)
                {
                    owner.Failure ??= supervisor.Current.FailureReason
                        ?? "runtime_connection_exited";
                }

                CloseLocked(owner);
            }
        }
        catch (RuntimeProcessException exception)
        {
            lock (gate)
            {
                // A stop the caller requested is not a failure, so it ends as Stopped; any other
                // reason is kept unless an earlier failure was already recorded.
                if (exception.Reason != "runtime_connection_stopped")
                {
                    owner.Failure ??= exception.Reason;
                }

                CloseLocked(owner);
            }
        }
        catch
        {
            lock (gate)
            {
                // Any other exception, such as the InvalidOperationException from a handler
                // factory that returned null, becomes runtime_connection_start_failed.
                owner.Failure ??= "runtime_connection_start_failed";
                CloseLocked(owner);
            }
        }

        // Every path above reaches retirement, whether the run connected, failed or was stopped.
        cleanupSucceeded = await RetireAsync(owner).ConfigureAwait(false);
        lock (gate)
        {
            // On failed cleanup Retired stays false and the view keeps its Stopping phase, so
            // StartAsync keeps returning the stopping error for this connection.
            if (!cleanupSucceeded)
            {
                current = current with
                {
                    Endpoint = null,
                    FailureReason = "runtime_connection_cleanup_failed",
                };
                owner.Readiness.TrySetException(
                    new RuntimeProcessException("runtime_connection_cleanup_failed"));
                owner.Completion.TrySetException(
                    new RuntimeProcessException("runtime_connection_cleanup_failed"));
                return;
            }

            owner.Retired = true;
            // Example: a run that failed during Dispose ends as Disposed, a clean stop ends as
            // Stopped, and a recorded reason without disposal ends as Failed.
            current = new RuntimeConnectionView(
                owner.Generation,
                disposed ? RuntimeConnectionPhase.Disposed
                    : owner.Failure is null ? RuntimeConnectionPhase.Stopped
                    : RuntimeConnectionPhase.Failed,
                null,
                owner.Failure);
            // No effect on a run that already connected, because its readiness was completed
            // earlier.
            owner.Readiness.TrySetException(
                new RuntimeProcessException(owner.Failure ?? "runtime_connection_stopped"));
            owner.Completion.TrySetResult();
        }
    }

    /// <summary>
    /// Races the supervisor's start against the run's Close signal. If a close was requested, it
    /// stops the supervisor, waits for the start to end while ignoring only runtime_start_stopped,
    /// and rethrows any stop fault with its original stack; otherwise it reports
    /// runtime_connection_stopped.
    /// </summary>
    private async Task<RuntimeProcessEndpoint> StartProcessAsync(Run owner)
    {
        var supervisorStart = supervisor.StartAsync();
        var expectedStop = Task.WhenAny(supervisorStart, owner.Close.Task)
            .ConfigureAwait(false);
        await expectedStop;

        bool closing;
        lock (gate)
        {
            closing = owner.Closing;
        }

        if (!closing)
        {
            // Faults from the start itself pass through here to RunAsync's handlers.
            return await supervisorStart.ConfigureAwait(false);
        }

        Exception? cancellationFault = null;
        try
        {
            await supervisor.StopAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            cancellationFault = exception;
        }

        try
        {
            await supervisorStart.ConfigureAwait(false);
        }
        catch (RuntimeProcessException exception)
        when (exception.Reason == "runtime_start_stopped")
        {
        }

        if (cancellationFault is not null)
        {
            ExceptionDispatchInfo.Capture(cancellationFault).Throw();
        }

        throw new RuntimeProcessException("runtime_connection_stopped");
    }

    /// <summary>
    /// Runs each step in isolation so one failure never skips the rest. StreamHttp is disposed
    /// before Http because only Http owns the shared handler, and the handler is disposed directly
    /// only when Http was never created. Reachability is evaluated once before the supervisor stops
    /// and again after it has stopped.
    /// </summary>
    private async Task<bool> RetireAsync(Run owner)
    {
        var success = true;
        try
        {
            if (owner.Subscriber is not null)
            {
                await owner.Subscriber.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            success = false;
        }

        try
        {
            if (owner.Workspace is not null)
            {
                await owner.Workspace.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            success = false;
        }

        try
        {
            await owner.AccountDrain.ConfigureAwait(false);
        }
        catch
        {
            success = false;
        }

        try
        {
            await ReevaluateOrDrainAsync().ConfigureAwait(false);
        }
        catch
        {
            success = false;
        }

        try
        {
            owner.Tokens?.Dispose();
        }
        catch
        {
            success = false;
        }

        try
        {
            if (owner.StreamHttp is not null)
            {
                owner.StreamHttp.Dispose();
            }

            if (owner.Http is not null)
            {
                owner.Http.Dispose();
            }
            else
            {
                owner.Handler?.Dispose();
            }
        }
        catch
        {
            success = false;
        }

        try
        {
            await supervisor.StopAsync().ConfigureAwait(false);
        }
        catch
        {
            success = false;
        }

        try
        {
            await ReevaluateOrDrainAsync().ConfigureAwait(false);
        }
        catch
        {
            success = false;
        }

        return success;
    }

    /// <summary>
    /// After disposal the monitor can no longer reevaluate, so it is drained instead.
    /// </summary>
    private async Task ReevaluateOrDrainAsync()
    {
        bool disposedDuringCleanup;
        lock (gate)
        {
            disposedDuringCleanup = disposed;
        }

        if (disposedDuringCleanup)
        {
            await monitor.DrainAsync().ConfigureAwait(false);
            return;
        }

        try
        {
            await monitor.ReevaluateAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            lock (gate)
            {
                // Dispose may close the parent monitor between the outer check and task start.
                // That path owns cleanup; every other contract breach remains retry-visible.
                if (!disposed)
                {
                    throw;
                }
            }

            await monitor.DrainAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Used by the account client: closes a connected run whose endpoint the supervisor no longer
    /// reports as ready, recording runtime_connection_exited unless a failure is already set.
    /// </summary>
    private void VerifyAccountConnection()
    {
        lock (gate)
        {
            if (run is { Retired: false, Closing: false } owner
                && owner.Endpoint is { } endpoint
                && !IsReady(endpoint))
            {
                owner.Failure ??= "runtime_connection_exited";
                CloseLocked(owner);
            }
        }
    }

    /// <summary>
    /// Each read first closes a connected run whose process is gone, then returns the shared
    /// observation, which can still hold data from an earlier run.
    /// </summary>
    private sealed class ConnectionWorkspaceSource(RuntimeConnection owner)
        : IWorkspaceObservationSource
    {
        public WorkspaceObservation Current
        {
            get
            {
                lock (owner.gate)
                {
                    if (owner.run is { Retired: false, Closing: false } run
                        && run.Endpoint is { } endpoint
                        && !owner.IsReady(endpoint))
                    {
                        run.Failure ??= "runtime_connection_exited";
                        owner.CloseLocked(run);
                    }

                    return owner.workspace.Current;
                }
            }
        }
    }

    /// <summary>
    /// State for one StartAsync. RunContinuationsAsynchronously keeps awaiting code from running
    /// inline where these sources are completed, which is often inside the gate lock.
    /// </summary>
    private sealed class Run(long generation)
    {
        public long Generation { get; } = generation;
        public TaskCompletionSource<RuntimeProcessEndpoint> Readiness { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Close { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Worker { get; set; } = Task.CompletedTask;
        public HttpMessageHandler? Handler { get; set; }
        public HttpClient? Http { get; set; }
        public HttpClient? StreamHttp { get; set; }
        public SidecarTokenProvider? Tokens { get; set; }
        public EngineStateSubscriber? Subscriber { get; set; }
        public WorkspaceObserver? Workspace { get; set; }
        public Task AccountDrain { get; set; } = Task.CompletedTask;
        public RuntimeProcessEndpoint? Endpoint { get; set; }
        /// <summary>
        /// Closing is set by CloseLocked; Retired only after RetireAsync succeeds, and only a
        /// retired run lets StartAsync reserve a new one.
        /// </summary>
        public bool Closing { get; set; }
        public bool Retired { get; set; }
        /// <summary>
        /// The first recorded reason wins because every writer uses ??=; null means the run ended
        /// without a failure.
        /// </summary>
        public string? Failure { get; set; }
    }
}
