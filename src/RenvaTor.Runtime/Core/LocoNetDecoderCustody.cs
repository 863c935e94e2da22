/*
 * Records which throttle holds a loco slot, as seen in slot traffic, and releases that record once
 * a later slot read no longer agrees. The tracker keys claims by slot, address and throttle id. On
 * a read reply, each Observe call first releases and drops stale claims on the observed slot, then
 * creates or returns a claim for a throttle other than the configured local one. A released
 * custody keeps the sequence at which it ended, and the tracker forgets it at that moment.
 */
using System.Threading;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One slot-to-address claim held by a throttle. The claim stays until a
/// slot read shows that the slot no longer matches it.
/// </summary>
internal sealed class LocoNetDecoderCustody
{
    /// <summary>
    /// Zero means the claim is still held; any positive value is the sequence that ended it.
    /// </summary>
    private long releasedAtSequence;

    public LocoNetDecoderCustody(
        Guid connectionEpoch,
        Guid inputEpoch,
        int slotNumber,
        int address,
        int throttleId)
    {
        // Each custody gets a fresh Id, so a claim re-created for the same key is distinguishable
        // from the one released before it.
        Id = Guid.NewGuid();
        ConnectionEpoch = connectionEpoch;
        InputEpoch = inputEpoch;
        SlotNumber = slotNumber;
        Address = address;
        ThrottleId = throttleId;
    }

    internal Guid Id { get; }
    internal Guid ConnectionEpoch { get; }
    internal Guid InputEpoch { get; }
    internal int SlotNumber { get; }
    internal int Address { get; }
    internal int ThrottleId { get; }
    /// <summary>
    /// Throttle 17 gives "loconet-throttle-17" regardless of the current culture.
    /// </summary>
    internal string CabId => "loconet-throttle-" +
        ThrottleId.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The volatile read pairs with the interlocked write in Release, so other threads see the
    /// release.
    /// </summary>
    internal long ReleasedAtSequence => Volatile.Read(in releasedAtSequence);
    internal bool IsReleased => ReleasedAtSequence > 0;

    internal void Release(long sequence)
    {
        // Zero is reserved as the not-released marker, so a non-positive sequence is rejected.
        if (sequence <= 0)
            throw new ArgumentOutOfRangeException(nameof(sequence));
        // Only the first release takes effect; later calls leave the original sequence in place.
        Interlocked.CompareExchange(
            ref releasedAtSequence,
            sequence,
            0);
    }
}

internal sealed class LocoNetDecoderCustodyTracker
{
    private readonly Dictionary<
        (int Slot, int Address, int ThrottleId),
        LocoNetDecoderCustody> claims = new();

    public LocoNetDecoderCustodyTracker(
        Guid connectionEpoch,
        Guid inputEpoch,
        int? localThrottleId)
    {
        this.connectionEpoch = connectionEpoch;
        this.inputEpoch = inputEpoch;
        this.localThrottleId = localThrottleId;
    }

    private Guid connectionEpoch;
    private Guid inputEpoch;
    private int? localThrottleId;

    internal LocoNetDecoderCustody? Observe(
        LocoNetSlotSnapshot slot,
        byte opcode,
        long sequence)
    {
        // Slot read replies release every claim on this slot that the slot
        // no longer matches.
        if (opcode is 0xE6 or 0xE7)
        {
            // ToArray snapshots the matching rows so claims can be removed inside the loop.
            foreach (KeyValuePair<
                (int Slot, int Address, int ThrottleId),
                LocoNetDecoderCustody> row in claims
                .Where(row => row.Key.Slot == slot.SlotNumber)
                .ToArray())
            {
                // A slot throttle id of 0 does not release a claim by itself. Example: claim (4,
                // 1234, 9) survives a reply showing slot 4 in use with address 1234 and throttle
                // 0, but it is released if the throttle reads 12, the address changes, or the slot
                // is not in use.
                if (!slot.InUse ||
                    slot.Address != row.Key.Address ||
                    (slot.ThrottleId != 0 &&
                     slot.ThrottleId != row.Key.ThrottleId))
                {
                    row.Value.Release(sequence);
                    claims.Remove(row.Key);
                }
            }
        }

        // Custody is only tracked when a local throttle is configured;
        // claims by that local throttle itself are not recorded.
        if (localThrottleId is not { } configuredThrottle ||
            configuredThrottle <= 0 ||
            !slot.InUse ||
            slot.UpConsisted ||
            slot.ThrottleId == 0 ||
            slot.ThrottleId == configuredThrottle ||
            !LocoNetSlotReceiver.IsLocoAddress(slot.Address))
        {
            return null;
        }
        (int Slot, int Address, int ThrottleId) key = (
            slot.SlotNumber,
            slot.Address,
            slot.ThrottleId);
        // Repeated sightings of the same holder return the existing custody instead of creating a
        // new one.
        if (claims.TryGetValue(key, out LocoNetDecoderCustody? current))
            return current;
        // At 1024 live claims, further holders go untracked and null is returned; nothing is
        // evicted.
        if (claims.Count >= 1024)
            return null;
        LocoNetDecoderCustody created = new(
            connectionEpoch,
            inputEpoch,
            slot.SlotNumber,
            slot.Address,
            slot.ThrottleId);
        claims.Add(key, created);
        return created;
    }
}
