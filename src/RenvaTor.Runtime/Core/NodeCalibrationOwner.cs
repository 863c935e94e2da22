/*
 * Runs node benchmarks on one low-priority background thread and combines their results with GPU
 * frame-rate reports, mesh latency and live station counts into capability snapshots.
 * StartAtStartup starts the thread with a settle pause, and RequestRun queues a run, starting the
 * thread if needed. The thread waits on a one-slot semaphore, runs NodeCalibrationBenchmark,
 * stores the result and notifies Changed. Run state is changed under one lock, while the benchmark
 * and the latency and station callbacks run outside it. DisposeAsync sets stopping, cancels the
 * shared stop token and waits for the thread to end.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

sealed class NodeCalibrationOwner : IAsyncDisposable
{
    readonly object gate = new();
    readonly NodeCalibrationOptions options;
    readonly Func<int> liveCommandStations;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Holds at most one pending wake-up, so several requests made before the thread wakes collapse
    /// into one; the thread checks runRequested under the lock before waiting, so a release landing
    /// between that check and Wait is not lost.
    /// </summary>
    readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// Completes when the thread leaves Loop; continuations run asynchronously, so awaiting code
    /// does not resume on the benchmark thread.
    /// </summary>
    readonly TaskCompletionSource exited =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// RequestRun cancels this to cut the startup settle pause short; Loop swaps in a fresh source
    /// when a run begins after a cancellation.
    /// </summary>
    CancellationTokenSource settle = new();
    Thread? worker;
    bool runRequested, running, stopping;
    /// <summary>
    /// Number of the latest run started; Loop increments it once per run, so a queued run is
    /// reported as run + 1.
    /// </summary>
    long run;
    DateTimeOffset? runningSince;
    NodeCalibrationMeasurement? last;
    NodeRenderReport? render;
    internal const string RenderUnit = "frames/s";

    internal NodeCalibrationOwner(Guid nodeId, string nodeName,
        NodeCalibrationOptions options, Func<int> liveCommandStations) {
        if (nodeId == Guid.Empty)
            throw new ArgumentException("A node id is required.", nameof(nodeId));
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeName);
        NodeId = nodeId;
        NodeName = nodeName;
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.liveCommandStations = liveCommandStations
            ?? throw new ArgumentNullException(nameof(liveCommandStations));
    }

    internal Guid NodeId { get; }
    internal string NodeName { get; }
    internal Func<NodeNetworkLatency>? NetworkLatency { get; set; }
    internal Action? Changed { get; set; }
    internal Task Exited {
        // When stopping began before any thread started, nothing will complete exited, so a
        // finished task is returned instead.
        get { lock (gate) return worker is null && stopping ? Task.CompletedTask : exited.Task; }
    }

    internal void StartAtStartup() {
        lock (gate) {
            if (stopping || worker is not null) return;
            StartWorker(settleFirst: true);
        }
    }

    // A request made while the startup settle pause is pending cancels that
    // pause, so the run starts without waiting for the full settle time.
    internal NodeCapabilityReceipt RequestRun() {
        CancellationTokenSource? interrupt = null;
        long token;
        lock (gate) {
            // A stopped owner refuses; an executing run reports its own number; a queued run
            // reports the number it will take, so duplicate requests share one run.
            if (stopping) return new NodeCapabilityReceipt(false, run, "benchmark_stopped");
            if (running) return new NodeCapabilityReceipt(true, run, "benchmark_running");
            if (runRequested) return new NodeCapabilityReceipt(true, run + 1, "benchmark_running");
            runRequested = true;
            token = run + 1;
            // With no thread yet, the run starts without a settle pause; otherwise the settle
            // source is captured and cancelled after the lock is released.
            if (worker is null) StartWorker(settleFirst: false);
            else interrupt = settle;
        }
        interrupt?.Cancel();
        // Releasing past the single slot throws SemaphoreFullException, which only means a wake-up
        // is already pending.
        try { wake.Release(); } catch (SemaphoreFullException) {}
        return new NodeCapabilityReceipt(true, token, null);
    }

    internal NodeCapabilityReceipt ReportRender(NodeRenderReport report) {
        ArgumentNullException.ThrowIfNull(report);
        // Validation needs no state, so it runs before the lock, and run is read with
        // Volatile.Read outside it; for example 60 fps over 120 frames with no reason passes, but
        // 60 fps with 0 frames fails.
        if (!Valid(report))
            return new NodeCapabilityReceipt(false, Volatile.Read(ref run), "node_render_report_invalid");
        lock (gate) {
            if (stopping)
                return new NodeCapabilityReceipt(false, run, "benchmark_stopped");
            render = report;
        }
        Notify();
        return new NodeCapabilityReceipt(true, Volatile.Read(ref run), null);
    }

    // Every failure is a reason. A GPU measures a frame rate or says why it
    // cannot.
    internal static bool Valid(NodeRenderReport report) =>
        report.Frames is >= 0 and <= 10_000
        && (report.Backend is null
            || report.Backend is { Length: >= 1 and <= 32 } backend
               && backend.All(char.IsAsciiLetterOrDigit))
        && ((report.FramesPerSecond is { } fps
            ? double.IsFinite(fps) && fps is > 0 and <= 1_000_000
                && report.Frames is > 0 && report.Reason is null
            : report.Reason is "gpu_context_unavailable" or "renderer_unavailable"
                or "display_not_rendering" or "probe_faulted"));

    /// <summary>
    /// The node's capability as the head shows it: the last benchmark (or the one running), the
    /// frame rate the head's renderer reported, the mesh latency and the live command stations,
    /// each as a probe in protocol order, and the workload plan of this node on its own. The cloud
    /// report state comes from the caller.
    /// </summary>
    internal NodeCapabilitySnapshot Snapshot(NodeCapabilityReportState report) {
        // State is copied under the lock; the latency and station callbacks run after it is
        // released.
        NodeCalibrationMeasurement? measured;
        NodeRenderReport? gpu;
        bool busy, stopped, claimed;
        long number;
        DateTimeOffset? since;
        lock (gate) {
            measured = last;
            gpu = render;
            claimed = running;
            busy = running || runRequested;
            stopped = stopping;
            number = run;
            since = runningSince;
        }
        var latency = NetworkLatency?.Invoke() ?? NodeNetworkLatency.NotConfigured;
        var stations = liveCommandStations();
        var probes = ImmutableArray.CreateBuilder<NodeCapabilityProbeResult>(NodeCapabilityProtocol.Probes.Length);
        // Render, network and hardware probes come from current inputs; any other probe is taken
        // by name from the last measurement, or is pending and not run.
        foreach (var name in NodeCapabilityProtocol.Probes) {
            probes.Add(name switch {
                NodeCapabilityProtocol.RenderProbe => gpu is null
                    ? new(name, NodeCapabilityProtocol.Pending, null, RenderUnit, NodeCapabilityProtocol.RenderAwaitingDisplay)
                    : gpu.FramesPerSecond is { } fps
                        ? new(name, NodeCapabilityProtocol.Measured, fps, RenderUnit, null)
                        : new(name, NodeCapabilityProtocol.Unavailable, null, RenderUnit, gpu.Reason),
                NodeCapabilityProtocol.NetworkProbe => latency.MedianMs is { } ms
                    ? new(name, NodeCapabilityProtocol.Measured, ms, "ms", null)
                    : new(name, NodeCapabilityProtocol.Unavailable, null, "ms",
                        latency.Reason ?? NodeCapabilityProtocol.NoMeshPeers),
                NodeCapabilityProtocol.HardwareProbe => stations > 0
                    ? new(name, NodeCapabilityProtocol.Measured, stations, "stations", null)
                    : new(name, NodeCapabilityProtocol.Unavailable, null, "stations", NodeCapabilityProtocol.NoCommandStation),
                _ => measured?.Probes.FirstOrDefault(row => row.Name == name)
                    ?? new(name, NodeCapabilityProtocol.Pending, null, null, NodeCapabilityProtocol.NotRun),
            });
        }
        var cpu = measured?.CpuScore;
        // Plans with this node alone: without a CPU score it is uncalibrated and every workload
        // comes back as node_not_calibrated; once calibrated it leads, so it takes the sequencer,
        // and presentation needs a frame rate above zero.
        var workloads = NodeWorkloadPlanner.PlanFor(NodeId, [new NodeWorkloadCandidate(
            NodeId, cpu is not null, cpu ?? 0, gpu?.FramesPerSecond ?? 0, measured?.MemoryMb ?? 0,
            latency.MedianMs, stations > 0)]);
        // busy includes a queued run but claimed only an executing one, so a queued run shows the
        // running status while its number and times still come from the last measurement.
        return new NodeCapabilitySnapshot(
            !stopped, stopped ? NodeCapabilityProtocol.BenchmarkStopped : null,
            NodeId, NodeName, NodeCapabilityProtocol.AutoTier,
            busy ? NodeCapabilityProtocol.Running : measured is null ? NodeCapabilityProtocol.NotRun : NodeCapabilityProtocol.Complete,
            claimed ? number : measured?.Run ?? number,
            claimed ? since : measured?.StartedAtUtc,
            claimed ? null : measured?.CompletedAtUtc,
            cpu, gpu?.FramesPerSecond, measured?.MemoryMb, latency.MedianMs, stations > 0,
            probes.MoveToImmutable(), workloads,
            false, NodeCapabilityProtocol.AssignmentNotApplied, report);
    }

    internal bool Measured { get { lock (gate) return last is not null; } }

    /// <summary>
    /// Called with the lock held; as a background thread it does not keep the process alive.
    /// </summary>
    void StartWorker(bool settleFirst) {
        var thread = new Thread(() => Loop(settleFirst)) {
            IsBackground = true,
            Name = "RenvaTor node benchmark"
        };
        // Lowering the priority is best effort; a failure is only traced.
        try { thread.Priority = ThreadPriority.Lowest; }
        catch (Exception exception) when (exception is PlatformNotSupportedException
            or ThreadStateException)
        {
            RuntimeTrace.Write($"node benchmark priority not set: {exception.GetType().Name}");
        }
        // Never cleared, so neither StartAtStartup nor RequestRun starts a second thread.
        worker = thread;
        thread.Start();
    }

    void Loop(bool settleFirst) {
        try {
            if (settleFirst) {
                CancellationTokenSource revisable;
                // Read under the lock because RequestRun may cancel this source and Loop may
                // replace it.
                lock (gate) revisable = settle;
                using var interrupt = CancellationTokenSource
                    .CreateLinkedTokenSource(stop.Token, revisable.Token);
                // Only a settle cancellation is absorbed here; a stop cancellation reaches the
                // outer handler and ends the thread.
                try {
                    options.Pacer.Pause(NodeBenchmarkPause.Settle, "",
                        options.StartupSettle, interrupt.Token);
                } catch (OperationCanceledException) when (!stop.IsCancellationRequested) {
                }
                // The startup run is queued whether the pause ran out or was cut short.
                lock (gate) runRequested = true;
            }
            while (true) {
                long token;
                lock (gate) {
                    if (stopping) return;
                    if (!runRequested) {
                        token = -1;
                    } else {
                        runRequested = false;
                        running = true;
                        token = ++run;
                        runningSince = options.Clock.GetUtcNow();
                        if (settle.IsCancellationRequested) settle = new CancellationTokenSource();
                    }
                }
                if (token < 0) {
                    // On stop, Wait throws OperationCanceledException, which the outer handler
                    // absorbs.
                    wake.Wait(stop.Token);
                    continue;
                }
                NodeCalibrationMeasurement measurement;
                try {
                    measurement = NodeCalibrationBenchmark.Run(token, options, stop.Token);
                } catch (Exception exception) {
                    // Clears the running state so later requests queue a new run instead of
                    // reporting one in progress; the thread exits only when stopping.
                    lock (gate) { running = false; runningSince = null; }
                    if (stop.IsCancellationRequested) throw;
                    RuntimeTrace.Write($"node benchmark run {token} failed: {exception.GetType().Name}");
                    continue;
                }
                lock (gate) {
                    running = false;
                    runningSince = null;
                    last = measurement;
                    // Changed runs here while this thread holds the lock; Monitor is reentrant, so
                    // an observer calling Snapshot does not block.
                    Notify();
                }
                RuntimeTrace.Write($"node benchmark run {token} complete: cpu "
                    + $"{measurement.CpuScore?.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) ?? "-"}, memory "
                    + $"{measurement.MemoryMb?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} MB, "
                    + $"{measurement.Slices} slices");
            }
        } catch (OperationCanceledException) when (stop.IsCancellationRequested) {
        } catch (Exception exception) {
            RuntimeTrace.Write($"node benchmark thread failed: {exception.GetType().Name}");
        } finally {
            // Runs on every exit path, so Exited and DisposeAsync complete even after an
            // unexpected failure.
            exited.TrySetResult();
        }
    }

    void Notify() {
        // Observer exceptions are traced and swallowed so they cannot fail a run or a render
        // report.
        try { Changed?.Invoke(); }
        catch (Exception exception) {
            RuntimeTrace.Write($"node capability observer failed: {exception.GetType().Name}");
        }
    }

    public async ValueTask DisposeAsync() {
        Task join;
        // Setting stopping makes later RequestRun, ReportRender and StartAtStartup calls refuse.
        lock (gate) { if (stopping && worker is null) return; stopping = true;
            join = worker is null ? Task.CompletedTask : exited.Task; }
        // Cancelled outside the lock; this token reaches the settle pause, the semaphore wait and
        // the benchmark.
        stop.Cancel();
        await join.ConfigureAwait(false);
    }
}
