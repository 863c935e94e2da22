/*
 * Decides where the micro-node broker runs from a mesh workload plan. With no plan it runs
 * locally. A missing or unplaced "micro_node_broker" entry yields Unplaced. Otherwise the assigned
 * node id is compared with localNode to choose Local or Elsewhere, with its reason string.
 */
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal static class MicroNodeBrokerPlacementPolicy
{
    internal static MicroNodeBrokerPlacement FromPlan(MeshWorkloadAssignment? plan, Guid localNode)
    {
        if (plan is null) return MicroNodeBrokerPlacement.Local(localNode);
        MeshWorkloadAssignmentEntry? entry = plan.Find("micro_node_broker");
        if (entry is null || !entry.IsPlaced) return new MicroNodeBrokerPlacement(MicroNodeBrokerPlacementKind.Unplaced, null, "micro_node_broker_not_placed");
        return entry.AssignedNodeId == localNode
            ? MicroNodeBrokerPlacement.Local(localNode)
            : new MicroNodeBrokerPlacement(MicroNodeBrokerPlacementKind.Elsewhere, entry.AssignedNodeId, "micro_node_broker_placed_elsewhere");
    }
}
