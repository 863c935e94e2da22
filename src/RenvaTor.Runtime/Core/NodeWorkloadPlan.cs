/*
 * Chooses, for each workload in protocol order, which calibrated node hosts it and reports whether
 * the local node was chosen. PlanFor picks a CPU leader for the sequencer, filters nodes through
 * IsCapable, ranks them with Order and prefers the node holding the fewest placements so far.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

readonly record struct NodeNetworkLatency(double? MedianMs, int Peers, string? Reason)
{
    internal static NodeNetworkLatency NotConfigured { get; } =
        new(null, 0, "mesh_transport_not_configured");
}

sealed record NodeWorkloadCandidate(Guid NodeId, bool Calibrated, double CpuScore,
    double GpuScore, int MemoryMb, double? NetworkLatencyMs, bool HasHardware);

static class NodeWorkloadPlanner
{
    internal const string NotCalibrated = "node_not_calibrated";

    internal static ImmutableArray<NodeWorkloadPlacement> PlanFor(Guid localNodeId,
        IReadOnlyList<NodeWorkloadCandidate> nodes)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        // The calibrated node with the highest CPU score leads, with ties going to the smaller
        // NodeId; null when none is calibrated.
        Guid? leader = nodes.Where(node => node.Calibrated)
            .OrderByDescending(node => node.CpuScore).ThenBy(node => node.NodeId)
            .Select(node => (Guid?)node.NodeId).FirstOrDefault();
        // Placements per node so far; duplicate NodeIds make ToDictionary throw.
        Dictionary<Guid, int> load = nodes.ToDictionary(node => node.NodeId, _ => 0);
        var entries = ImmutableArray.CreateBuilder<NodeWorkloadPlacement>(
            NodeCapabilityProtocol.Workloads.Length);
        foreach (string workload in NodeCapabilityProtocol.Workloads)
        {
            List<NodeWorkloadCandidate> capable = [.. nodes.Where(node => IsCapable(
                workload, node, leader))];
            if (capable.Count == 0)
            {
                entries.Add(new NodeWorkloadPlacement(workload, false,
                    nodes.Any(node => node.NodeId == localNodeId && !node.Calibrated)
                        ? NotCalibrated : "no_capable_node"));
                continue;
            }
            // OrderBy is stable, so among nodes with equal load the Order ranking decides; if node
            // A outranks B but already holds one placement, the next workload goes to B.
            NodeWorkloadCandidate chosen = Order(capable, workload).OrderBy(
                node => load[node.NodeId]).First();
            load[chosen.NodeId]++;
            entries.Add(chosen.NodeId == localNodeId
                ? new NodeWorkloadPlacement(workload, true, null)
                : new NodeWorkloadPlacement(workload, false, "placed_on_another_node"));
        }
        return entries.MoveToImmutable();
    }

    /// <summary>
    /// Uncalibrated nodes are never capable, and unknown workload names match no node.
    /// </summary>
    internal static bool IsCapable(string workload, NodeWorkloadCandidate node,
        Guid? leader) => node.Calibrated && workload switch
    {
        "sequencer" => leader is { } owner && node.NodeId == owner,
        "hardware_io" => node.HasHardware,
        "presentation" => node.GpuScore > 0,
        "compute" or "ai" => true,
        _ => false
    };

    internal static IEnumerable<NodeWorkloadCandidate> Order(
        IEnumerable<NodeWorkloadCandidate> candidates, string workload)
    {
        // Memory, then lower latency, then NodeId break ties; a missing or non-positive latency
        // sorts last.
        bool preferGpu = workload is "ai" or "presentation";
        return candidates
            .OrderByDescending(node => preferGpu ? node.GpuScore : node.CpuScore)
            .ThenByDescending(node => node.MemoryMb)
            .ThenBy(node => node.NetworkLatencyMs is > 0 ? node.NetworkLatencyMs.Value
                : double.MaxValue)
            .ThenBy(node => node.NodeId);
    }
}
