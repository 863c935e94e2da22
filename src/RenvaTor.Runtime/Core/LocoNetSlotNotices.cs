/*
 * Builds user-facing notices for locomotive slots on one connection: it keeps the newest snapshot
 * per slot, reads consist links from those, then reports each linked member as a consist member or
 * broken link, and each unlinked slot that is in use without a throttle. Notices come out in slot
 * order.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class LocoNetSlotNotices
{
    internal static ImmutableArray<LayoutSlotNotice> Read(
        Guid connectionId,
        string connectionName,
        IEnumerable<LocoNetSlotSnapshot> slots)
    {
        // Later snapshots for a slot replace earlier ones; slots 5, 3, 5 leave slot 3, then the
        // second slot 5.
        var latest = slots.GroupBy(slot => slot.SlotNumber)
            .Select(group => group.Last())
            .OrderBy(slot => slot.SlotNumber)
            .ToArray();
        // Keyed by member slot; ToDictionary needs each member slot to appear only once.
        var links = LocoNetConsistLink.Read(connectionId, latest)
            .ToDictionary(link => link.MemberSlot);
        var notices = ImmutableArray.CreateBuilder<LayoutSlotNotice>();
        foreach (var slot in latest.Where(slot => LocoNetSlotReceiver.IsLocoAddress(slot.Address)))
        {
            // A consist link outranks the throttle check, so a linked slot gets one notice only.
            if (links.TryGetValue(slot.SlotNumber, out var link))
            {
                notices.Add(new LayoutSlotNotice(
                    connectionId,
                    connectionName,
                    slot.SlotNumber,
                    slot.Address,
                    link.Broken ? "consist_link_broken" : "consist_member",
                    Sentence(link)));
                continue;
            }
            // Up-consisted slots are left out of this notice.
            if (slot.InUse && !slot.UpConsisted && slot.ThrottleId == 0)
            {
                notices.Add(new LayoutSlotNotice(
                    connectionId,
                    connectionName,
                    slot.SlotNumber,
                    slot.Address,
                    "in_use_no_throttle",
                    Number(slot.Address) + " in slot " + Number(slot.SlotNumber)
                    + " is marked in use, but no throttle holds it. A throttle, or a takeover in RenvaTor, can take it."));
            }
        }
        return notices.ToImmutable();
    }

    /// <summary>
    /// Chooses the wording by whether the top's address is known and whether the link is broken.
    /// </summary>
    private static string Sentence(LocoNetConsistLink link)
    {
        var member = Number(link.MemberAddress) + " in slot " + Number(link.MemberSlot);
        if (link.TopAddress is int top)
        {
            return link.Broken
                ? $"{member} is still linked to {Number(top)}, but {Number(top)} is no longer running as a consist. Unlink {Number(link.MemberAddress)} to run it."
                : $"{member} is linked in a consist under {Number(top)}. Run {Number(top)} to move the consist, or unlink {Number(link.MemberAddress)} to run it alone.";
        }
        return link.Broken
            ? $"{member} is still linked to slot {Number(link.TopSlot)}, which holds no locomotive now. Unlink {Number(link.MemberAddress)} to run it."
            : $"{member} is linked in a consist under slot {Number(link.TopSlot)}. Unlink {Number(link.MemberAddress)} to run it alone.";
    }

    /// <summary>
    /// Invariant culture keeps the digits independent of the machine's locale.
    /// </summary>
    private static string Number(int value)
        => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
