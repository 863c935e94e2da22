/*
 * Holds the shared string vocabulary for the node capability endpoints: request paths, probe
 * names, run states, probe outcomes, reason codes, workload names and render limits. Outcome and
 * IsReason check a string against parts of this vocabulary. Probes and Workloads give the fixed,
 * ordered sets of names. Three records carry the data: a probe's result, a workload's placement
 * and the state of a capability report.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

public static class NodeCapabilityProtocol
{
    public const string ReadPath = "/api/v1/node/capability";
    public const string RunPath = "/api/v1/node/capability/run";
    public const string RenderPath = "/api/v1/node/capability/render";
    public const string PathfindingProbe = "cpu-pathfinding";
    public const string EventsProbe = "cpu-events";
    public const string RenderProbe = "gpu-render";
    public const string MemoryProbe = "memory";
    public const string NetworkProbe = "network-latency";
    public const string HardwareProbe = "hardware";
    /// <summary>
    /// Outcome rejects NotRun, Running and Complete; it accepts only Measured, Failed, Unavailable
    /// and Pending.
    /// </summary>
    public const string NotRun = "not_run";
    public const string Running = "running";
    public const string Complete = "complete";
    public const string Measured = "measured";
    public const string Failed = "failed";
    public const string Unavailable = "unavailable";
    public const string Pending = "pending";
    public const string NoMeshPeers = "mesh_peer_transport_not_implemented";
    public const string GpuContextUnavailable = "gpu_context_unavailable";
    public const string RendererUnavailable = "renderer_unavailable";
    public const string DisplayNotRendering = "display_not_rendering";
    public const string RenderAwaitingDisplay = "gpu_probe_awaiting_display";
    public const string MemoryUnavailable = "memory_probe_unavailable";
    public const string ProbeFaulted = "probe_faulted";
    public const string BenchmarkStopped = "benchmark_stopped";
    public const string NoCommandStation = "no_live_command_station";
    public const string AssignmentNotApplied = "mesh_workload_placement_not_implemented";
    public const string NoCapableNode = "no_capable_node";
    public const string RenderReportInvalid = "node_render_report_invalid";
    public const string Sequencer = "sequencer";
    public const string Compute = "compute";
    public const string Ai = "ai";
    public const string Presentation = "presentation";
    public const string HardwareIo = "hardware_io";
    /// <summary>
    /// AutoTier is the only constant here with an uppercase letter, so IsReason rejects it.
    /// </summary>
    public const string AutoTier = "Auto";
    public const int MaximumRenderFrames = 10000;
    public const double MaximumRenderFramesPerSecond = 1000000.0;

    /// <summary>
    /// Accepts 1 to 64 lowercase ASCII letters, digits and underscores. Null, empty, uppercase,
    /// hyphens and spaces fail: "probe_faulted" passes, "Probe-Faulted" does not.
    /// </summary>
    /// <summary>A probe's outcome: measured, failed, unavailable or pending.</summary>
    public static bool Outcome(string? value) => value is Measured or Failed or Unavailable or Pending;

    public static bool IsReason(string? value)
    {
        // The property pattern rejects null and any length outside 1 to 64 before All runs, so All
        // never sees null. An empty string fails on its length, not through All returning true for
        // no characters.
        return value is { Length: >= 1 and <= 64 } && value.All(character =>
            character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
    }

    /// <summary>
    /// Six probe names in a fixed order; ImmutableArray stops callers from changing this shared
    /// list.
    /// </summary>
    public static ImmutableArray<string> Probes { get; } = ImmutableArray.Create(
        PathfindingProbe, EventsProbe, RenderProbe, MemoryProbe, NetworkProbe, HardwareProbe);

    public static ImmutableArray<string> Workloads { get; } = ImmutableArray.Create(
        Sequencer, Compute, Ai, Presentation, HardwareIo);
}

/// <summary>
/// Outcome is a plain string, and only NodeCapabilityProtocol.Outcome tells whether it is one of
/// the four probe outcomes.
/// </summary>
public sealed record NodeCapabilityProbeResult(
    string Name,
    string Outcome,
    double? Value,
    string? Unit,
    string? Reason);

public sealed record NodeWorkloadPlacement(string Workload, bool Placed, string? Reason);

public sealed record NodeCapabilityReportState(
    string State,
    string? Reason,
    DateTimeOffset? ReportedAtUtc)
{
    /// <summary>
    /// Report states, kept apart from the probe outcomes and run states in NodeCapabilityProtocol.
    /// </summary>
    public const string Waiting = "waiting";
    public const string Recorded = "recorded";
    public const string Refused = "refused";
}
