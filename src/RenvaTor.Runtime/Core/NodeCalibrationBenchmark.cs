/*
 * Runs one calibration pass: a timed pathfinding probe over a 500-node synthetic graph, a timed
 * event-processing probe, then a memory sample. It packs their three results, with start and end
 * times, into one measurement. Both CPU probes share the local Probe routine, which splits its
 * budget into busy slices separated by paced rests and reports units per second of busy time only.
 * The local functions share the options, the cancellation token and the slices counter, which
 * every slice of either probe increments. Each read first passes the optional BeforeProbe hook. A
 * hook or probe fault yields a failed result, while cancellation escapes the whole run.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The probe suite one calibration run executes. It touches neither the network nor
/// the workspace.
/// </summary>
internal static class NodeCalibrationBenchmark
{
    internal const string IterationsUnit = "iterations/s";

    internal const string EventsUnit = "events/s";

    internal const string MegabytesUnit = "MB";

    internal static NodeCalibrationMeasurement Run(
        long run,
        NodeCalibrationOptions options,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(options);

        var startedAt = options.Clock.GetUtcNow();
        var slices = 0;

        // The graph is built once, outside every probe's clock.
        var graph = new NodeBenchmarkWorkloads.SyntheticGraph(500);
        var source = 0;
        // Each unit runs Dijkstra from the next source node, wrapping modulo NodeCount, so
        // repeated units start from different nodes. The returned relaxation count, not the number
        // of calls, is what gets summed.
        var pathfinding = Probe("cpu-pathfinding", IterationsUnit, () =>
        {
            var relaxations = graph.RunDijkstra(source);
            source = (source + 1) % graph.NodeCount;
            return relaxations;
        });

        // A fresh stream per run.
        var stream = new NodeBenchmarkWorkloads.EventStream();
        var events = Probe("cpu-events", EventsUnit, stream.ProcessBatch);

        var memory = SampleMemory();

        // The memory value is narrowed to int for MemoryMb. Probes keeps the fixed order
        // pathfinding, events, memory.
        return new NodeCalibrationMeasurement(
            run,
            startedAt,
            options.Clock.GetUtcNow(),
            pathfinding.Value,
            events.Value,
            memory.Value is not null ? (int)memory.Value : null,
            ImmutableCollectionsMarshal.AsImmutableArray([pathfinding, events, memory]),
            slices);

        NodeCapabilityProbeResult Probe(string probe, string unit, Func<int> unitOfWork)
        {
            var hook = HookFault(probe);
            if (hook is not null)
            {
                // A hook failure carries an empty unit, so the probe's own unit is filled in here.
                return hook with { Unit = unit };
            }

            var completed = 0L;
            var busy = 0L;
            var clock = options.Clock.GetTimestamp();
            try
            {
                // The overall budget is read from the injected clock, while each slice below is
                // timed with Stopwatch.
                while (options.Clock.GetElapsedTime(clock) < options.ProbeBudget)
                {
                    cancellation.ThrowIfCancellationRequested();

                    // One slice: real work up to the busy ceiling, measured apart from
                    // its own bookkeeping.
                    var sliceClock = Stopwatch.GetTimestamp();
                    var sliceUnits = 0;
                    // The do-while guarantees at least one unit per slice, even when SliceBusy is
                    // zero.
                    do
                    {
                        completed += unitOfWork();
                        sliceUnits++;
                    }
                    while (sliceUnits < options.MaximumUnitsPerSlice
                        && Stopwatch.GetElapsedTime(sliceClock) < options.SliceBusy);
                    // Only busy ticks are summed, so rest time never lowers the reported rate.
                    busy += Stopwatch.GetTimestamp() - sliceClock;
                    slices++;

                    // Then rest, so one benchmark leaves the processor mostly idle.
                    options.Pacer.Pause(NodeBenchmarkPause.Rest, probe, options.Rest, cancellation);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                RuntimeTrace.Write("node benchmark probe " + probe + " faulted: " + exception.GetType().Name);
                return new NodeCapabilityProbeResult(probe, "failed", null, unit, "probe_faulted");
            }

            // For example, 20,000 units over busy ticks worth 0.2 s gives 100,000 per second. Zero
            // units or zero busy time is reported as a fault rather than as a zero rate.
            var seconds = (double)busy / Stopwatch.Frequency;
            return completed <= 0 || seconds <= 0
                ? new NodeCapabilityProbeResult(probe, "failed", null, unit, "probe_faulted")
                : new NodeCapabilityProbeResult(probe, "measured", completed / seconds, unit, null);
        }

        NodeCapabilityProbeResult SampleMemory()
        {
            var hook = HookFault("memory");
            if (hook is not null)
            {
                return hook with { Unit = MegabytesUnit };
            }

            try
            {
                var megabytes = options.SampleMemoryMb();
                // A null or negative reading is reported as unavailable, not failed.
                return megabytes is >= 0
                    ? new NodeCapabilityProbeResult("memory", "measured", megabytes, MegabytesUnit, null)
                    : new NodeCapabilityProbeResult(
                        "memory",
                        "unavailable",
                        null,
                        MegabytesUnit,
                        "memory_probe_unavailable");
            }
            catch (Exception exception)
            {
                RuntimeTrace.Write("node benchmark probe memory faulted: " + exception.GetType().Name);
                return new NodeCapabilityProbeResult("memory", "failed", null, MegabytesUnit, "probe_faulted");
            }
        }

        NodeCapabilityProbeResult? HookFault(string probe)
        {
            // Cancellation is checked before the hook, so a cancelled run stops before each probe
            // or memory read begins.
            cancellation.ThrowIfCancellationRequested();

            var before = options.BeforeProbe;
            if (before is null)
            {
                return null;
            }

            try
            {
                before(probe);
                return null;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A hook that throws fails only this one read; the other probes and the
                // memory sample still get their chance.
                RuntimeTrace.Write(
                    "node benchmark probe " + probe + " faulted before it ran: " + exception.GetType().Name);
                return new NodeCapabilityProbeResult(probe, "failed", null, string.Empty, "probe_faulted");
            }
        }
    }
}
