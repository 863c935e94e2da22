namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The transitions a failover decision can require, ordered toward general order. The machine never
/// itself initiates a planning-authority handoff, reboots hardware, forces firmware,
/// rewrites a decoder, or mutates unrelated IPs - each action is a scoped transition executed by the
/// existing controlled managers when a frame next asks, bounded to the peer the decision names.
/// Reasons: FULFILLMENT-MESH-LIFETIME-CLAIM-DESIGN.md ("Election And Failover"; bounded reversible repair).
/// </summary>
internal enum MeshFailoverAction
{
    /// <summary>
    /// Actions are ordered toward general order, and None means the decision requires no
    /// transition.
    /// </summary>
    None,
    EngageHardStop,
    RehomeSequencer,
    ElectClockMaster,
    StopClock,
}
