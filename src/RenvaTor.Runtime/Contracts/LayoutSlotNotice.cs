using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Identifies which OpenDCC connection/slot to highlight when a layout warning delegation is activated.</summary>
/// <param name="ConnectionId">Registered OpenDCC connection containing the slot.</param>
/// <param name="ConnectionName">Display name shown in the notice.</param>
/// <param name="SlotNumber">One-based slot number on that connection, or <c>0</c> when not slot-specific.</param>
/// <param name="Address">DCC address for the notice (mirrors <paramref name="SlotNumber"/> for OpenDCC CV-1 slots).</param>
/// <param name="Kind">Short label, e.g. "Address conflict", "Occupied by", "Remote operator", or "OpenDCC".</param>
/// <param name="Text">Full notice text.</param>
public sealed record LayoutSlotNotice(
    Guid ConnectionId,
    string ConnectionName,
    int SlotNumber,
    int Address,
    string Kind,
    string Text);
