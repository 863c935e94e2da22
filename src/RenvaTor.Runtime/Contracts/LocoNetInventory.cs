/*
 * Immutable snapshot of one LocoNet port's reported state, held mostly as immutable arrays and
 * strings. Only ConnectionId sits outside the positional constructor.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record LocoNetInventory(
    string Port,
    bool? TrackPowerOn,
    ImmutableArray<LocoNetInventoryDevice> Devices,
    ImmutableArray<string> DeviceLines,
    ImmutableArray<int> ClosedOptionSwitches,
    ImmutableArray<string> OptionSwitches,
    string Slots,
    ImmutableArray<LayoutSlotNotice> SlotNotices,
    ImmutableArray<string> Sensors,
    string Sv2,
    ImmutableArray<string> Limits,
    string ReadOnly)
{
    /// <summary>
    /// Init-only and outside the constructor, so it stays null unless a caller sets it in an object
    /// initializer.
    /// </summary>
    public Guid? ConnectionId { get; init; }
}
