using System.Collections.Concurrent;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>An authority event raised by the membership node, with its time and detail.</summary>
internal sealed record MeshAuthorityEvent(MeshAuthorityEventKind Kind, DateTimeOffset AtUtc, string Detail);

/// <summary>An operator's mesh-takeover request.</summary>
internal sealed record MeshTakeoverRequest(
    string OperatorName,
    string Statement,
    bool AcceptLoss = false,
    string? Attestation = null);

/// <summary>Outcome of the host's mesh-takeover forwarding.</summary>
internal sealed record MeshTakeoverResult(
    bool Accepted,
    string Reason,
    MeshTakeoverRecord? Record);

/// <summary>The mesh composition the host assembles at manager construction.</summary>
internal sealed record MeshAuthorityComposition(
    IMeshAuthorityStore Store,
    MeshAuthorityInputs Inputs,
    MeshAuthorityOptions Options);

/// <summary>
/// The bound authority service's agreement loop and single-node interface.
/// One task owns everything: every inbound frame, every outbound emission, and the store's
/// writes happen here in order. Tasks calling the public operator methods hand a closure
/// through a queue and await the result.
/// </summary>
internal sealed class MeshMembershipService : IMeshAuthorityService
{
    private readonly MeshHostContext context;
    private readonly IMeshTransport transport;
    private readonly MeshMembershipNode node;
    private readonly MeshAuthorityInputs inputs;
    private readonly TimeSpan pace;
    private readonly ConcurrentQueue<Action<DateTimeOffset>> commands = new();
    private readonly ConcurrentQueue<string> stopOutcomes = new();
    private readonly CancellationTokenSource stop = new();
    private volatile MeshStatusSnapshot status;
    private Task? loop;
    private int started;

    // Liveness counter for fakes: the loop's current generation increments after each full
    // iteration (receive, drain, command, tick, events, flush) so a test can observe that
    // the production loop has advanced since before a forwarded command without guessing
    // with a sleep.
    private long passes;

    /// <summary>Completed loop iterations; observable for tests that must await progress.</summary>
    internal long Passes { get => Interlocked.Read(ref passes); }

    // Registry membership reporting: the fire-and-forget send in flight (next report
    // waits), the shape reported last, that send's outcome, and when it went out (a
    // shape identical to the last needs no send until the refresh interval). Driven by the
    // loop only: no timer lives here, so a stopped loop stops sending reports.
    private Task? report;
    private string? reportedShape;
    private DateTimeOffset reportedAt;
    private volatile string? registryOutcome;

    internal static TimeSpan RegistryRefresh { get; } = TimeSpan.FromSeconds(60);

    internal MeshMembershipService(MeshHostContext context, MeshAuthorityComposition authority)
    {
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        ArgumentNullException.ThrowIfNull(authority);
        transport = context.Transport
            ?? throw new ArgumentException("mesh_transport_not_configured", nameof(context));
        // Claim signing is required; a transport without it cannot build the node.
        if (transport is not IMeshClaimSigning signer)
        {
            throw new ArgumentException("mesh_claim_signing_not_configured", nameof(context));
        }

        inputs = authority.Inputs;
        // The local identity carries the signer's fingerprint, so the node announces the same
        // certificate it signs claims with.
        var localIdentity = context.Local with { CertificateFingerprint = signer.Signer.Fingerprint };
        node = new(
            localIdentity, context.Timing, authority.Options, signer.Signer, signer.Peers,
            authority.Store, authority.Inputs, context.Clock, context.Clock.GetUtcNow());
        // Pace is a fifth of the heartbeat with a 5 ms floor: a 100 ms heartbeat gives 20 ms, a 20
        // ms heartbeat would give 4 ms and is raised to 5 ms.
        pace = context.Timing.HeartbeatInterval / 5 > TimeSpan.FromMilliseconds(5)
            ? context.Timing.HeartbeatInterval / 5 : TimeSpan.FromMilliseconds(5);
        status = node.Status(context.Clock.GetUtcNow());
    }

    public MeshStatusSnapshot Status { get => status; }

    public IMeshActuationGate Gate { get => node.Gate; }

    public void Start()
    {
        // Only the first Start launches the loop; later calls return without effect.
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            return;
        }

        loop = Task.Run(() => RunAsync(stop.Token));
    }

    public void RequestStop()
    {
        try
        {
            // Cancel can run after DisposeAsync disposed the source; that case is ignored so
            // RequestStop stays callable.
            stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Forwards an operator takeover to the loop. Returns the outcome.</summary>
    public Task<MeshTakeoverResult> TakeoverAsync(
        MeshTakeoverRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Enqueue(now => node.Takeover(request, now),
            new MeshTakeoverResult(false, "mesh_stopping", null), cancellationToken);
    }

    /// <summary>
    /// Operator restart of the mesh, run on the loop. Returns an
    /// error code or <c>null</c>.
    /// </summary>
    public Task<string?> RestartAsync(string operatorName, CancellationToken cancellationToken = default)
        => Enqueue(now => node.RestartMesh(operatorName, now), "mesh_stopping", cancellationToken);

    private Task<T> Enqueue<T>(Func<DateTimeOffset, T> command, T whenStopped, CancellationToken cancellationToken)
    {
        // A stopped or never-started service answers at once with the caller's stopped value,
        // since no loop would ever drain the queue.
        if (stop.IsCancellationRequested || Volatile.Read(ref started) == 0)
        {
            return Task.FromResult(whenStopped);
        }

        // Continuations run asynchronously so a caller's await resumes off the loop task and
        // cannot stall the loop inside TrySetResult.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        commands.Enqueue(now =>
        {
            // A throwing command faults only its own caller's task, never the loop.
            try { completion.TrySetResult(command(now)); }
            catch (Exception exception) { completion.TrySetException(exception); }
        });
        // Cancelling only ends the caller's wait; the closure stays queued and still runs on the
        // loop.
        return completion.Task.WaitAsync(cancellationToken);
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                var now = context.Clock.GetUtcNow();
                // Frames are drained before commands and ticks so an operator command sees every
                // frame that had arrived by this pass's time.
                while (transport.Inbound.TryRead(out var frame))
                {
                    node.Receive(frame, now);
                }

                while (commands.TryDequeue(out var command))
                {
                    command(now);
                }

                // Stop outcomes come from detached tasks; draining them here keeps every node
                // write on the loop task.
                while (stopOutcomes.TryDequeue(out var stopOutcome))
                {
                    node.RecordLayoutStopOutcome(stopOutcome);
                }

                node.Tick(now);
                HandleEvents();
                await FlushAsync(cancellation).ConfigureAwait(false);
                ReportMembership(now, cancellation);
                // The registry outcome is written by the detached report task, so it is merged
                // into each snapshot rather than held by the node.
                status = WithRegistry(node.Status(now));
                Interlocked.Increment(ref passes);
                // The loop wakes on the first inbound frame or after one pace interval, whichever
                // comes first, so ticks still run when no frames arrive.
                await Task.WhenAny(
                    transport.Inbound.WaitToReadAsync(cancellation).AsTask(),
                    Task.Delay(pace, context.Clock, cancellation))
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            RuntimeTrace.Write("mesh membership loop stopped: " + exception.GetType().Name);
            // The loop is gone, so later commands must be answered at once instead of queued.
            RequestStop();
        }
        finally
        {
            // Commands queued after the loop stopped are still run here, so a caller awaiting
            // Enqueue gets the node's answer instead of waiting forever; the clock is read per
            // command because the loop's own time is gone.
            while (commands.TryDequeue(out var pending))
            {
                pending(context.Clock.GetUtcNow());
            }
        }
    }

    private void HandleEvents()
    {
        foreach (var authorityEvent in node.TakeEvents())
        {
            RuntimeTrace.Write($"mesh {authorityEvent.Kind}: {authorityEvent.Detail}");
            // Demotion (this node displaced) and session conflict both engage a layout-wide stop, each with its own hold
            // reason; other events are only traced.
            if (authorityEvent.Kind is MeshAuthorityEventKind.Displaced or MeshAuthorityEventKind.SessionConflict
                && inputs.EngageLayoutStop is { } engage)
            {
                var hold = authorityEvent.Kind is MeshAuthorityEventKind.SessionConflict
                    ? "mesh_sequencer_conflict"
                    : "mesh_failover_hard_stop";
                // The stop runs detached so the loop keeps exchanging frames while the layout
                // stops; its outcome returns through stopOutcomes.
                _ = EngageLayoutStopAsync(() => engage(hold));
            }

            if (authorityEvent.Kind == MeshAuthorityEventKind.Displaced
                && inputs.OnDisplaced is { } displaced)
            {
                _ = OnDisplacedAsync(displaced);
            }
        }
    }

    private void ReportMembership(DateTimeOffset now, CancellationToken cancellation)
    {
        // At most one report is in flight; while the previous send runs, this pass skips reporting
        // and a later pass retries.
        if (inputs.ReportMembership is not { } send || report is { IsCompleted: false })
        {
            return;
        }

        // No shape: no report and no bookkeeping.
        var current = node.RegistryReport(now, ended: false);
        if (current is null)
        {
            return;
        }

        var reportedKey = current.Shape;
        // An unchanged shape is resent only after RegistryRefresh, so with 60 s an idle node
        // reports about once a minute.
        if (reportedKey == reportedShape && now - reportedAt < RegistryRefresh)
        {
            return;
        }

        // Bookkeeping is updated before the send, so a failed send is retried only on a shape
        // change or after the refresh interval.
        reportedShape = reportedKey;
        reportedAt = now;

        report = SendReportAsync(send, current, cancellation);
    }

    // Fire-and-forget registry report. A failure is recorded and surfaced through the next
    // status snapshot; it never stops the mesh, and a later report retries after the shape
    // changes or the refresh interval passes.
    private async Task SendReportAsync(
        Func<MeshRegistryReport, CancellationToken, Task<string?>> send,
        MeshRegistryReport current,
        CancellationToken cancellation)
    {
        try
        {
            // A null answer from the registry counts as "recorded"; any string is kept as the
            // outcome.
            registryOutcome = await send(current, cancellation).ConfigureAwait(false) ?? "recorded";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            registryOutcome = "mesh_registry_report_failed";
            RuntimeTrace.Write("mesh registry report failed: " + exception.GetType().Name);
        }
    }

    private MeshStatusSnapshot WithRegistry(MeshStatusSnapshot snapshot)
        => snapshot.Authority is { } authority
            ? snapshot with { Authority = authority with { RegistryOutcome = registryOutcome } }
            : snapshot;

    // Run detached with failures contained: a thrown handler must not fault the loop task.
    private static async Task OnDisplacedAsync(Func<Task> displaced)
    {
        try
        {
            await displaced().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            RuntimeTrace.Write("mesh displacement handling failed: " + exception.GetType().Name);
        }
    }

    // One stop, its outcome enqueued so the node records it on the loop's next pass rather
    // than the loop awaiting the task.
    private async Task EngageLayoutStopAsync(Func<Task<string?>> engage)
    {
        string? outcome;
        try
        {
            outcome = await engage().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The exception type name is lowercased into the outcome code, so a TimeoutException
            // gives "mesh_layout_stop_failed_timeoutexception".
            outcome = "mesh_layout_stop_failed_" + exception.GetType().Name.ToLowerInvariant();
        }

        stopOutcomes.Enqueue(outcome!);
    }

    private async Task FlushAsync(CancellationToken cancellation)
    {
        foreach (var (target, bytes) in node.TakeOutbox())
        {
            try
            {
                await transport.SendAsync(target, bytes, cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancellation of the loop ends the flush and the loop; any other send error drops
                // only that frame.
                throw;
            }
            catch (Exception exception)
            {
                // Send failures are tolerated as packet loss.
                RuntimeTrace.Write("mesh send failed: " + exception.GetType().Name);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        RequestStop();
        // Leave and the end report run only if the loop was started, and only after it has exited,
        // so the node is no longer touched by the loop.
        if (loop is not null)
        {
            try
            {
                await loop.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                RuntimeTrace.Write("mesh membership loop join failed: " + exception.GetType().Name);
            }

            // One best-effort LEAVE attempt on the way down, flushed once without retries.
            // Before it, one bounded end report to the registry.
            var leftAt = context.Clock.GetUtcNow();
            if (inputs.ReportMembership is { } send)
            {
                var ended = node.RegistryReport(leftAt, ended: true);
                if (ended is not null)
                {
                    // One 5 s budget covers both waiting for the in-flight report and sending the
                    // end report.
                    using var bound = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    try
                    {
                        // The end report waits for the in-flight one so the registry receives them
                        // in order; a timeout or failure here is ignored.
                        await (report ?? Task.CompletedTask).WaitAsync(bound.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        await send(ended, bound.Token).WaitAsync(bound.Token).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        RuntimeTrace.Write("mesh registry end report failed: " + exception.GetType().Name);
                    }
                }
            }

            node.Leave(leftAt);
            foreach (var (target, bytes) in node.TakeOutbox())
            {
                try
                {
                    // The goodbye uses no token because the stop token is already cancelled; each
                    // frame is tried once.
                    await transport.SendAsync(target, bytes, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    RuntimeTrace.Write("mesh goodbye failed: " + exception.GetType().Name);
                }
            }
        }

        // The transport is disposed even when the loop never started.
        await transport.DisposeAsync().ConfigureAwait(false);
        stop.Dispose();
    }
}
