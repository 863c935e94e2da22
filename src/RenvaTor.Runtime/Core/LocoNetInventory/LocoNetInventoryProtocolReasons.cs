namespace RenvaTor.Runtime.Core.LocoNetInventory;

/// <summary>
/// These are reason strings that leave this process as data, so changing a value breaks every
/// consumer that matches on it.
/// </summary>
internal static class LocoNetInventoryProtocolReasons
{
    // The guarded receive could not reach its own deadline (a non-attributing fault after the reader restarted):
    // the three enumeration frames surface as inventory_failed/interrogation_faulted/inconclusive and the resume
    // bound by that ending is claimed once (reasons: CONFIG-HARDWITNESS-LN0305-GUARDED-RESUME).
    internal const string Interrupted = "loconet_inventory_interrupted";
}
