using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// Whatever currently owns the mesh workload plan (micro-nodes' own placement decision), as an
/// internal Core-to-Core boundary (reasons: CONFIG-CC-MN-PLACEMENT-AUTHORITY) - never crosses the
/// mesh; only its own answer is what the control-plane projection surfaces as a receipt.
/// </summary>
internal interface IMeshWorkloadPlanSource
{
    /// <summary>
    /// Only this source's own answer is surfaced as a receipt, and the plan is never sent across
    /// the mesh.
    /// </summary>
    MeshWorkloadAssignment CurrentPlan { get; }
}
