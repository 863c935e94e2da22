/*
 * Per-locomotive bookkeeping built from a single slot observation: an ownership identity with a
 * fresh Guid, the latest slot snapshot, the commanded motion and sequence counters for received
 * and commanded motion and for functions 0 through 28. Two small records sit alongside it, one for
 * an observed speed and direction and one for a slot read request.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Ports;

namespace RenvaTor.Runtime.Core;

internal sealed record LocoNetMotionObservation(int Speed128, bool Forward);

internal sealed class LocoNetOwnedLocomotive
{
    internal readonly LocoNetCommandedMotion Commanded;
    internal bool ForeignMotion;
    internal long LastActivityTimestamp;
    internal long LastReceivedSequence;
    internal long MotionReceivedSequence;
    internal long MotionCommandSequence;
    internal readonly long[] FunctionReceivedSequences;
    internal readonly long[] FunctionCommandSequences;
    internal LocoNetSlotSnapshot State;

    public LocoNetOwnedLocomotive(LocoNetSlotObservation observation)
    {
        Identity = new(
            observation.Slot.Address,
            observation.Slot.SlotNumber,
            Guid.NewGuid());
        State = observation.Slot;
        Commanded = new(observation.Slot.LastKnownMotion);
        LastActivityTimestamp = observation.ObservedAtTimestamp;
        LastReceivedSequence = observation.Sequence;
        // Motion counts as received at the observation's sequence only when the observation
        // carried motion; otherwise the counter stays 0.
        MotionReceivedSequence = observation.Motion is null
            ? 0
            : observation.Sequence;
        MotionCommandSequence = -1;
        // Builds one entry for each function number 0 to 28; a function absent from the snapshot
        // gets 0, and a present one gets the observation's sequence.
        FunctionReceivedSequences = Enumerable.Range(0, 29)
            .Select(number => observation.Slot.Function(number) is null
                ? 0
                : observation.Sequence)
            .ToArray();
        // Command counters start at -1, not the 0 used for absent received values.
        FunctionCommandSequences =
            [.. Enumerable.Repeat(-1L, 29)];
    }

    internal LocoNetLocomotiveOwnership Identity { get; }
}

internal sealed record LocoNetOwnershipRead(
    int SlotNumber,
    bool Expanded,
    byte[] Request);
