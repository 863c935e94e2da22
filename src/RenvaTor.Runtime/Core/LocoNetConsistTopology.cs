/*
 * Turns a set of slot snapshots into up-consist edges, each running from a member slot to the slot
 * it points upstream at, and wraps the outcome of undoing one such edge. Read keeps one snapshot
 * per slot number and visits members in slot order. It flags an edge as broken when the top slot
 * is known but is either free or not down-consisted.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One hardware-exact Digitrax up-consist edge from a member slot to its top
/// slot, read from runtime slot snapshots.
/// </summary>
internal sealed record LocoNetConsistLink(
    Guid ConnectionId,
    int MemberAddress,
    int MemberSlot,
    int TopSlot,
    int? TopAddress,
    bool Broken)
{
    internal static ImmutableArray<LocoNetConsistLink> Read(
        Guid connectionId,
        IEnumerable<LocoNetSlotSnapshot> slots)
    {
        // Duplicate slot numbers collapse to the snapshot that came last in the input, so a later
        // read overrides an earlier one.
        Dictionary<int, LocoNetSlotSnapshot> exact = slots
            .GroupBy(slot => slot.SlotNumber)
            .ToDictionary(
                group => group.Key,
                group => group.Last());
        ImmutableArray<LocoNetConsistLink>.Builder builder =
            ImmutableArray.CreateBuilder<LocoNetConsistLink>();
        foreach (LocoNetSlotSnapshot member in exact.Values
            .OrderBy(slot => slot.SlotNumber))
        {
            if (!member.UpConsisted ||
                member.UpstreamSlot is not { } upstream ||
                !LocoNetSlotReceiver.IsLocoAddress(member.Address))
            {
                continue;
            }
            // If the top slot is absent, top stays null and the edge is still emitted with a null
            // TopAddress and Broken false, because nothing contradicts it.
            exact.TryGetValue(upstream, out LocoNetSlotSnapshot? top);
            bool freeTop = top is not null && top.SlotStatus == "free";
            int? topAddress = top is not null &&
                              !freeTop &&
                              LocoNetSlotReceiver.IsLocoAddress(top.Address)
                ? top.Address
                : null;
            // Example: member slot 5 pointing at slot 3 whose status is "free" yields TopAddress
            // null and Broken true.
            builder.Add(new LocoNetConsistLink(
                connectionId,
                member.Address,
                member.SlotNumber,
                upstream,
                topAddress,
                top is not null && (freeTop || !top.DownConsisted)));
        }
        return builder.ToImmutable();
    }
}

internal sealed record LocoNetConsistUnlinkResult(
    HardwareWriteResult Result,
    int MemberSlot = 0,
    int TopSlot = 0,
    int? TopAddress = null,
    int SpeedAfterUnlink = 0)
{
    /// <summary>
    /// A refusal carries only the write result, so the slot, address and speed fields keep their
    /// zero or null defaults.
    /// </summary>
    internal static LocoNetConsistUnlinkResult Refuse(
        string reason,
        bool uncertain = false) =>
        new(new HardwareWriteResult(false, reason, uncertain));
}
