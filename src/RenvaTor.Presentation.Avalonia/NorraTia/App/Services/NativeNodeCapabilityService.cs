/*
 * Turns the node capability client's snapshots into display text and starts benchmark runs.
 * GetLocalNodeCapabilityAsync reads one snapshot and passes it through Map. Map builds the
 * benchmark figures, placed workload categories, per-probe details, and the assignment and report
 * notes. Detail, Assignment, Words and Report turn outcome and reason codes into sentences, and
 * most unknown codes pass through as they stand. RunBenchmarkAsync asks the client for a
 * calibration run. When a render measurement delegate was supplied and the run is accepted, it
 * then measures and reports the display's render speed.
 */
using System.Globalization;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// Runtime-backed capability surface. Every figure arrives from the node
/// capability client. The shell supplies the authenticated node client and
/// the local offscreen-render measurement.
/// </summary>
/// <param name="client">The authenticated node capability client.</param>
/// <param name="measureRender">
/// Measures the display's offscreen render speed. The report is sent through
/// the node client after a benchmark run starts.
/// </param>
public sealed class NativeNodeCapabilityService : INodeCapabilityService
{
    private readonly INodeCapabilityClient client;
    /// <summary>
    /// Optional; when null, a benchmark run skips the render measurement and its report.
    /// </summary>
    private readonly Func<CancellationToken, Task<NodeRenderReport>>? measureRender;

    public NativeNodeCapabilityService(
        INodeCapabilityClient client,
        Func<CancellationToken, Task<NodeRenderReport>>? measureRender = null)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.measureRender = measureRender;
    }

    public async Task<NodeCapabilityView> GetLocalNodeCapabilityAsync(CancellationToken cancellationToken = default)
    {
        NodeCapabilitySnapshot read = await client.ReadNodeCapabilityAsync(cancellationToken).ConfigureAwait(false);
        // A failed read throws, with the client's error text or "unknown" in the message, rather
        // than mapping partial data.
        if (!read.Success)
        {
            throw new InvalidOperationException(
                "This computer's capability could not be read (" + (read.ErrorMessage ?? "unknown") + ").");
        }

        return Map(read);
    }

    public async Task<NodeCalibrationRequest> RunBenchmarkAsync(CancellationToken cancellationToken = default)
    {
        NodeCapabilityReceipt receipt =
            await client.RequestNodeCalibrationRunAsync(cancellationToken).ConfigureAwait(false);
        // A refused run comes back as a result rather than an exception, and no render measurement
        // is taken.
        if (!receipt.Accepted)
        {
            return new NodeCalibrationRequest(false,
                "The benchmark could not be started (" + (receipt.Reason ?? "unknown") + ").");
        }

        var note = receipt.Reason == "benchmark_running"
            ? $"Benchmark run {receipt.Run} is already measuring this computer."
            : $"Benchmark run {receipt.Run} started. It takes about five seconds.";
        if (measureRender is null) return new NodeCalibrationRequest(true, note);

        // Exceptions from the measurement or the report call are not caught here and reach the
        // caller.
        NodeRenderReport report = await measureRender(cancellationToken).ConfigureAwait(false);
        NodeCapabilityReceipt rendered = await client.ReportNodeRenderAsync(report, cancellationToken).ConfigureAwait(false);
        // The run still counts as started when the render report is refused; only the appended
        // sentence differs.
        return rendered.Accepted
            ? new NodeCalibrationRequest(true, note + " The display's render speed was measured again.")
            : new NodeCalibrationRequest(true,
                note + " The display's render speed could not be reported (" + (rendered.Reason ?? "unknown") + ").");
    }

    internal static NodeCapabilityView Map(NodeCapabilitySnapshot read)
    {
        // Benchmark figures exist only once a CPU score is present; missing GPU, memory and
        // latency values then fall back to 0.
        var benchmark = read.CpuScore is { } cpu
            ? new NodeBenchmark((double)cpu, (double)(read.GpuScore ?? 0), (int)(read.MemoryMb ?? 0),
                (double)(read.NetworkLatencyMs ?? 0), read.HasHardware)
            : null;

        // Only placed rows count; names Category does not know become null and OfType drops them,
        // so a placed "ai" row yields Ai and an unknown name vanishes.
        var placed = read.Workloads.Where(row => row.Placed)
            .Select(row => Category(row.Workload))
            .OfType<MeshWorkloadCategory>()
            .ToList();

        // Used only for the GPU score text; if several probes share this name, the first one wins.
        NodeCapabilityProbeResult? renderProbe =
            read.Probes.FirstOrDefault(probe => probe.Name == "gpu-render");

        // GPU text has three cases: a positive score prints with one decimal in the current
        // culture (1234.56 gives 1,234.6 in en-US); a score of 0 is explained from the render
        // probe's reason; with no score, a failed render probe points to the detail row, otherwise
        // "Not measured yet".
        return new NodeCapabilityView(read.NodeName, read.ConfigTier, benchmark, placed)
        {
            Details = read.Probes.Select(Detail).ToList(),
            AssignmentNote = Assignment(read),
            ReportNote = Report(read.Report),
            IsRunning = read.State == "running",
            CpuScoreText = read.CpuScore is { } cpuRead
                ? ((double)cpuRead).ToString("N1", CultureInfo.CurrentCulture)
                : "Not measured yet",
            GpuScoreText = read.GpuScore is { } gpuRead
                ? gpuRead > 0
                    ? ((double)gpuRead).ToString("N1", CultureInfo.CurrentCulture)
                    : (renderProbe?.Reason switch
                    {
                        "gpu_context_unavailable" => "0, no GPU context",
                        "renderer_unavailable" => "0, no offscreen surface",
                        "display_not_rendering" => "0, the window was not drawn",
                        _ => "0, the render probe failed",
                    })
                : renderProbe?.Outcome == "failed"
                    ? "Not measured (see Offscreen render below)"
                    : "Not measured yet",
        };
    }

    /// <summary>
    /// Unknown workload names give null rather than throwing, so Map can skip them.
    /// </summary>
    private static MeshWorkloadCategory? Category(string workload) => workload switch
    {
        "sequencer" => MeshWorkloadCategory.Sequencer,
        "compute" => MeshWorkloadCategory.Compute,
        "ai" => MeshWorkloadCategory.Ai,
        "presentation" => MeshWorkloadCategory.Presentation,
        "hardware_io" => MeshWorkloadCategory.HardwareIo,
        _ => null,
    };

    private static NodeCapabilityDetail Detail(NodeCapabilityProbeResult probe)
    {
        string label = probe.Name switch
        {
            "cpu-pathfinding" => "Graph pathfinding",
            "cpu-events" => "Operations events",
            "gpu-render" => "Offscreen render",
            "memory" => "Available memory",
            "network-latency" => "Network latency",
            "hardware" => "Command station",
            _ => probe.Name,
        };

        // The hardware probe's value is a connection count: 1 gives "1 live connection", 3 gives
        // "3 live connections", and 0 or less gives "None connected" with the reason as the note.
        // A hardware probe without a value falls through to the generic wording.
        if (probe.Name == "hardware" && probe.Value is { } connections)
        {
            return connections <= 0
                ? new NodeCapabilityDetail(label, "None connected", Words(probe.Reason))
                : new NodeCapabilityDetail(label,
                    connections == 1 ? "1 live connection" : $"{connections:N0} live connections");
        }

        // Memory prints as whole megabytes; other measured values use one decimal below 100 and
        // none from 100 up, then the unit, so 42.37 gives "42.4 ms" and 250.6 gives "251 ms". A
        // measured outcome with no value falls to "Not measured".
        string value = probe.Outcome switch
        {
            "measured" when probe.Value is { } measured => probe.Name == "memory"
                ? $"{measured:N0} MB"
                : measured.ToString(measured >= 100 ? "N0" : "N1", CultureInfo.CurrentCulture) + " " + probe.Unit,
            "pending" => "Not measured yet",
            "failed" => "Failed",
            _ => "Not measured",
        };

        // A pending probe with no reason gets a fixed note; otherwise the note is the reason
        // through Words, which may be null.
        return new NodeCapabilityDetail(label, value,
            probe.Reason is null && probe.Outcome == "pending"
                ? "Measured shortly after RenvaTor starts."
                : Words(probe.Reason));
    }

    private static string? Assignment(NodeCapabilitySnapshot read)
    {
        // Returning null means no assignment note is shown.
        if (read.AssignmentApplied) return null;

        // A workload refused because this node is not calibrated yet is
        // already shown as not-yet-measured, and appending the refusal would
        // contradict "measured shortly after RenvaTor starts". Only real
        // refusals are named.
        var whyNotApplied = read.Workloads.Where(row => !row.Placed)
            .Select(row => row.Workload switch
            {
                "presentation" when row.Reason == "no_capable_node" =>
                    "Presentation needs a measured GPU",
                "hardware_io" when row.Reason == "no_capable_node" =>
                    "Hardware I/O needs a live command station",
                _ when row.Reason == "node_not_calibrated" => null,
                _ => row.Workload + " is not placed here (" + row.Reason + ")",
            })
            .OfType<string>()
            .ToList();

        // Arms are tried in order, so a presentation row refused as node_not_calibrated is
        // dropped. Worked case: unplaced presentation (no_capable_node) and compute (reason x)
        // rows append " Presentation needs a measured GPU; compute is not placed here (x)."
        var sentence = "Computed from these measurements and not applied yet: RenvaTor runs " +
            "every workload on this computer until computers can share a layout (mesh).";
        return whyNotApplied.Count == 0
            ? sentence
            : sentence + " " + string.Join("; ", whyNotApplied) + ".";
    }

    /// <summary>
    /// Known reason codes become sentences; any other code comes back unchanged, and null stays
    /// null.
    /// </summary>
    internal static string? Words(string? reason) => reason switch
    {
        "mesh_peer_transport_not_implemented" =>
            "No other RenvaTor computers to measure against: this version has no mesh yet.",
        "mesh_transport_not_configured" =>
            "This computer is not set up to link with other RenvaTor computers, so there is nothing to measure against.",
        "mesh_no_reachable_peer" =>
            "No other RenvaTor computer is linked right now, so there is nothing to measure against.",
        "gpu_context_unavailable" =>
            "No GPU context: the display is drawn in software here, so the GPU score is 0.",
        "renderer_unavailable" =>
            "The display renderer offers no offscreen surface to measure, so the GPU score is 0.",
        "gpu_probe_awaiting_display" => "Waiting for the display to measure its render speed.",
        "display_not_rendering" =>
            "The window was not drawn while it was measured (minimized or hidden). Run benchmark measures it again.",
        "memory_probe_unavailable" => "This system did not report its available memory.",
        "probe_faulted" => "This measurement failed; the others still ran.",
        "no_live_command_station" =>
            "No live command station is connected, so Hardware I/O stays off this computer.",
        _ => reason,
    };

    /// <summary>
    /// Any state other than recorded or refused counts as not sent. For example, auth_required
    /// gives "Not sent to the website yet: sign in to send it.", and an unlisted non-null reason
    /// gets the could-not-be-reached sentence. A recorded time is converted to local time and shown
    /// in the current culture's short time pattern.
    /// </summary>
    private static string Report(NodeCapabilityReportState report) => report.State switch
    {
        "recorded" when report.ReportedAtUtc is { } sent =>
            "Sent to the website at " + sent.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) + ".",
        "recorded" => "Sent to the website.",
        "refused" => "The website refused this measurement (" + (report.Reason ?? "unknown") + ").",
        _ => "Not sent to the website yet: " + report.Reason switch
        {
            null => "it goes after the next measurement.",
            "not_measured" => "nothing has been measured yet.",
            "auth_required" => "sign in to send it.",
            "node_capability_unsupported" => "the website does not take it yet.",
            "auth_organization_not_permitted" => "this organization does not allow it from this computer.",
            _ => "the website could not be reached. It goes again after the next change.",
        },
    };
}
