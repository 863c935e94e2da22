namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// Where a node's broker placement-authority decision currently stands (reasons:
/// CONFIG-CC-MN-PLACEMENT-AUTHORITY).
/// </summary>
internal enum MicroNodeBrokerPlacementKind
{
    /// <summary>This machine's sequencer decides placement - the NATS KV desired-state allocation is the
    /// only thing that drives this node's own bridge (when one is configured, reasons:
    /// CONFIG-CC-MN-BROKER-LIFECYCLE).</summary>
    Local,

    /// <summary>Another machine's decision is what matters; this node's own receipt stays advisory.</summary>
    Elsewhere,

    /// <summary>Decision still pending within its own grace window, or none applies - placement never
    /// fabricates a decision it has no evidence for (reasons: CONFIG-CC-MN-TXN-BOUNDARY).</summary>
    Unplaced,
}
