/*
 * Builds the byte sequences for locomotive commands on LocoNet, in either a legacy short form or
 * an expanded form chosen per call or per slot snapshot. Builders check their slot, address, speed
 * or function argument and throw InvalidDataException with a short code on bad input. They then
 * fill a fixed inline buffer, array or list and hand it to LocoNetPackets.Complete. Function
 * builders first apply the requested change to the snapshot's FunctionStates bitmask, where bit n
 * holds function n, and then pack the group that holds that function. Two records describe a
 * safety fence bound to a driver and a locomotive whose slot was lost.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal static class LocoNetLocomotivePackets
{
    internal const byte ExpandedLocomotiveStatusRequest = 0x40;

    /// <summary>
    /// Splits the address into its bits above seven and its low seven bits, so 300 gives bytes 2
    /// and 44; IsLocoAddress gates the range first, so the high part fits one byte.
    /// </summary>
    internal static byte[] Address(int address, bool expanded)
    {
        if (!LocoNetSlotReceiver.IsLocoAddress(address))
            throw new InvalidDataException("invalid_locomotive_address");
        InlineArray3<byte> buffer = default;
        buffer[0] = expanded ? (byte)0xBE : (byte)0xBF;
        buffer[1] = (byte)(address >> 7);
        buffer[2] = (byte)(address & 0x7F);
        return LocoNetPackets.Complete(buffer);
    }

    /// <summary>
    /// In the expanded form the third byte carries 0x40 plus the slot's high bits, so slot 130
    /// gives second byte 2 and third byte 0x41; the legacy form leaves it zero.
    /// </summary>
    internal static byte[] Read(int slot, bool expanded)
    {
        CheckSlot(slot, expanded);
        InlineArray3<byte> buffer = default;
        buffer[0] = 0xBB; buffer[1] = (byte)(slot & 0x7F);
        buffer[2] = expanded ? (byte)(0x40 | slot >> 7) : (byte)0;
        return LocoNetPackets.Complete(buffer);
    }

    /// <summary>
    /// The legacy form repeats the slot as both operands; the expanded form writes the slot twice
    /// as high and low seven-bit halves, the first high half merged with 0x38.
    /// </summary>
    internal static byte[] NullMove(int slot, bool expanded)
    {
        CheckSlot(slot, expanded);
        if (!expanded)
        {
            InlineArray3<byte> buffer = default;
            buffer[0] = 0xBA; buffer[1] = (byte)slot; buffer[2] = (byte)slot;
            return LocoNetPackets.Complete(buffer);
        }
        InlineArray5<byte> packet = default;
        packet[0] = 0xD4; packet[1] = (byte)(0x38 | slot >> 7);
        packet[2] = (byte)(slot & 0x7F); packet[3] = (byte)(slot >> 7);
        packet[4] = (byte)(slot & 0x7F);
        return LocoNetPackets.Complete(packet);
    }

    /// <summary>
    /// Both slots are checked against the same protocol range; in the expanded form the top slot's
    /// high bits are merged with 0x50.
    /// </summary>
    internal static byte[] Unlink(int member, int top, bool expanded)
    {
        CheckSlot(member, expanded); CheckSlot(top, expanded);
        if (!expanded)
        {
            InlineArray3<byte> buffer = default;
            buffer[0] = 0xB8; buffer[1] = (byte)member; buffer[2] = (byte)top;
            return LocoNetPackets.Complete(buffer);
        }
        InlineArray5<byte> packet = default;
        packet[0] = 0xD4; packet[1] = (byte)(0x38 | member >> 7);
        packet[2] = (byte)(member & 0x7F); packet[3] = (byte)(0x50 | top >> 7);
        packet[4] = (byte)(top & 0x7F);
        return LocoNetPackets.Complete(packet);
    }

    /// <summary>
    /// The local id must be 1 to 0x3FFF with nonzero low seven bits, so 0x80 is rejected; the
    /// payload must be 16 bytes for expanded slots or 10 for legacy ones.
    /// </summary>
    internal static byte[] Claim(LocoNetSlotSnapshot slot, int localId)
    {
        CheckSlot(slot.SlotNumber, slot.ExpandedProtocol);
        if (localId is < 1 or > 0x3FFF || (localId & 0x7F) == 0 ||
            slot.IdentityPayload.IsDefault ||
            slot.IdentityPayload.Length != (slot.ExpandedProtocol ? 16 : 10))
            throw new InvalidDataException("locomotive_identity_payload_invalid");
        var result = new List<byte>(20);
        if (slot.ExpandedProtocol)
            result.AddRange([0xEE, 0x15, (byte)(slot.SlotNumber >> 7),
                (byte)(slot.SlotNumber & 0x7F)]);
        else result.AddRange([0xEF, 0x0E, (byte)slot.SlotNumber]);
        result.AddRange(slot.IdentityPayload);
        // The payload's last two bytes are overwritten with the local id's low seven bits and its
        // high bits; all other payload bytes pass through unchanged.
        result[^2] = (byte)(localId & 0x7F); result[^1] = (byte)(localId >> 7);
        return LocoNetPackets.Complete([.. result]);
    }

    /// <summary>
    /// Speed 128 is accepted but clamped to 127; the legacy form ignores forward and localId, while
    /// the expanded form sets 0x08 in its second byte for reverse.
    /// </summary>
    internal static byte[] Speed(
        LocoNetSlotSnapshot slot, int speed, bool forward, int localId)
    {
        CheckSlot(slot.SlotNumber, slot.ExpandedProtocol);
        if (speed is < 0 or > 128) throw new InvalidDataException("invalid_locomotive_speed");
        var nativeSpeed = (byte)Math.Min(speed, 127);
        if (!slot.ExpandedProtocol)
        {
            InlineArray3<byte> buffer = default;
            buffer[0] = 0xA0; buffer[1] = (byte)slot.SlotNumber; buffer[2] = nativeSpeed;
            return LocoNetPackets.Complete(buffer);
        }
        InlineArray5<byte> packet = default;
        packet[0] = 0xD5; packet[1] = (byte)(slot.SlotNumber >> 7 | (forward ? 0 : 8));
        packet[2] = (byte)(slot.SlotNumber & 0x7F); packet[3] = (byte)(localId & 0x7F);
        packet[4] = nativeSpeed;
        return LocoNetPackets.Complete(packet);
    }

    /// <summary>
    /// Only legacy slots are accepted; the byte holds F0 to F4 from the snapshot plus 32 for
    /// reverse, so direction and those functions are always sent together.
    /// </summary>
    internal static byte[] Direction(LocoNetSlotSnapshot slot, bool forward)
    {
        CheckSlot(slot.SlotNumber, expanded: false);
        InlineArray3<byte> buffer = default;
        buffer[0] = 0xA1; buffer[1] = (byte)slot.SlotNumber;
        buffer[2] = (byte)(DirFunctions(slot.FunctionStates) | (forward ? 0U : 32U));
        return LocoNetPackets.Complete(buffer);
    }

    /// <summary>
    /// Functions 0 to 4 share the direction byte, so the last known motion is needed to keep the
    /// direction unchanged; turning F6 on from zero states gives 0x40 &gt;&gt; 5 = 2.
    /// </summary>
    internal static byte[] LegacyFunction(
        LocoNetSlotSnapshot slot, int function, bool on)
    {
        CheckSlot(slot.SlotNumber, expanded: false); CheckFunction(function);
        var states = Change(slot.FunctionStates, function, on);
        if (function <= 4)
        {
            if (slot.LastKnownMotion is null)
                throw new InvalidDataException("locomotive_direction_unknown");
            InlineArray3<byte> buffer = default;
            buffer[0] = 0xA1; buffer[1] = (byte)slot.SlotNumber;
            buffer[2] = (byte)(DirFunctions(states) |
                (slot.LastKnownMotion.Forward ? 0U : 32U));
            return LocoNetPackets.Complete(buffer);
        }
        if (function <= 8)
        {
            InlineArray3<byte> buffer = default;
            buffer[0] = 0xA2; buffer[1] = (byte)slot.SlotNumber;
            buffer[2] = (byte)((states >> 5) & 0x0F);
            return LocoNetPackets.Complete(buffer);
        }
        throw new InvalidDataException("locomotive_function_requires_immediate_packet");
    }

    internal static byte[] IndividualFunction(
        LocoNetSlotSnapshot slot, int function, bool on)
    {
        CheckSlot(slot.SlotNumber, expanded: true); CheckFunction(function);
        // Maps each function to a register and bit offset, for example F7 to (7, 2); F12, F20 and
        // F28 fall outside the runs and share register 5 at offsets 4, 5 and 6.
        var (register, offset) = function switch
        {
            0 => (6, 4), <= 4 => (6, function - 1),
            <= 11 => (7, function - 5), 12 => (5, 4),
            <= 19 => (8, function - 13), 20 => (5, 5),
            <= 27 => (9, function - 21), _ => (5, 6),
        };
        InlineArray5<byte> packet = default;
        packet[0] = 0xD4; packet[1] = (byte)(0x30 | slot.SlotNumber >> 7);
        packet[2] = (byte)(slot.SlotNumber & 0x7F);
        // Bit 0x10 of the fourth byte carries the on or off state and the low bits carry the
        // offset.
        packet[3] = (byte)((on ? 0x10 : 0) | offset); packet[4] = (byte)register;
        return LocoNetPackets.Complete(packet);
    }

    internal static byte[] GroupFunction(
        LocoNetSlotSnapshot slot, int function, bool on, int localId)
    {
        CheckSlot(slot.SlotNumber, expanded: true); CheckFunction(function);
        var states = Change(slot.FunctionStates, function, on);
        // F0 to F6 pack DirFunctions with F5 and F6 left at bits 5 and 6; for F21 and up, F28's
        // bit picks type 0x30 over 0x28 and F21 to F27 fill the value.
        var (type, value) = function switch
        {
            <= 6 => (0x10, DirFunctions(states) | (states & 0x60U)),
            <= 13 => (0x18, (states >> 7) & 0x7FU),
            <= 20 => (0x20, (states >> 14) & 0x7FU),
            _ => (((states & 0x10000000U) != 0 ? 0x30 : 0x28), (states >> 21) & 0x7FU),
        };
        InlineArray5<byte> packet = default;
        packet[0] = 0xD5; packet[1] = (byte)(type | slot.SlotNumber >> 7);
        packet[2] = (byte)(slot.SlotNumber & 0x7F);
        packet[3] = (byte)(localId & 0x7F); packet[4] = (byte)value;
        return LocoNetPackets.Complete(packet);
    }
    /// <summary>
    /// Only functions 9 and up are built this way, addressed by locomotive address rather than
    /// slot; one or two address bytes are followed by one or two function bytes.
    /// </summary>
    internal static byte[] ImmediateFunction(
        LocoNetSlotSnapshot slot, int function, bool on)
    {
        CheckFunction(function);
        if (function < 9 || !LocoNetSlotReceiver.IsLocoAddress(slot.Address))
            throw new InvalidDataException("invalid_immediate_function");
        var states = Change(slot.FunctionStates, function, on);
        var data = new List<byte>(4);
        if (!slot.LongAddress) data.Add((byte)slot.Address);
        else { data.Add((byte)(0xC0 | slot.Address >> 8));
            data.Add((byte)(slot.Address & 0xFF)); }
        // & binds tighter than |, so this is 0xA0 with F9 to F12 in the low four bits.
        if (function <= 12) data.Add((byte)(0xA0 | (states >> 9) & 0x0F));
        else { data.Add(function <= 20 ? (byte)0xDE : (byte)0xDF);
            data.Add((byte)((states >> (function <= 20 ? 13 : 21)) & 0xFF)); }
        var encoded = new byte[10]; encoded[0] = 0xED; encoded[1] = 0x0B;
        encoded[2] = 0x7F; encoded[3] = (byte)((data.Count << 4) | 3); encoded[4] = 0x20;
        // Each data byte is stored as its low seven bits and its top bit is collected into the
        // fifth byte at position i; long address 1000 gives 0xC3 and 0xE8, setting bits 0 and 1.
        for (var i = 0; i < data.Count; i++)
        {
            encoded[5 + i] = (byte)(data[i] & 0x7F);
            encoded[4] = (byte)(encoded[4] | (((data[i] >> 7) & 1) << i));
        }
        return LocoNetPackets.Complete(encoded);
    }

    /// <summary>
    /// Sets or clears bit n for function n; CheckFunction keeps n at 28 or below, within a uint.
    /// </summary>
    internal static uint Change(uint states, int function, bool on) =>
        on ? states | (1U << function) : states & ~(1U << function);
    /// <summary>
    /// Bit masks of the groups GroupFunction sends together; the last covers bits 21 to 28,
    /// including F28.
    /// </summary>
    internal static uint GroupMask(int function) => function switch
    {
        <= 6 => 0x0000007FU, <= 13 => 0x00003F80U,
        <= 20 => 0x001FC000U, _ => 0x1FE00000U,
    };
    /// <summary>
    /// Bit masks of the groups sent by LegacyFunction up to F8 and by ImmediateFunction above it.
    /// </summary>
    internal static uint LegacyMask(int function) => function switch
    {
        <= 4 => 0x0000001FU, <= 8 => 0x000001E0U,
        <= 12 => 0x00001E00U, <= 20 => 0x001FE000U,
        _ => 0x1FE00000U,
    };
    /// <summary>
    /// Moves F0 to bit 4 and F1 to F4 down to bits 0 to 3, so states 0b11 (F0 and F1) gives 0x11.
    /// </summary>
    private static uint DirFunctions(uint states) =>
        ((states & 1U) << 4) | ((states >> 1) & 0x0FU);
    private static void CheckFunction(int function)
    {
        if (function is < 0 or > 28) throw new InvalidDataException("invalid_locomotive_function");
    }
    private static void CheckSlot(int slot, bool expanded)
    {
        var valid = expanded ? LocoNetSlotReceiver.IsExpandedSlot(slot)
            : LocoNetSlotReceiver.IsLegacySlot(slot);
        if (!valid) throw new InvalidDataException("invalid_locomotive_slot");
    }
}

/// <summary>
/// The driver and the contention callback are left out of JSON, and ToString hides every member.
/// </summary>
internal sealed record LocoNetLocomotiveSafetyFence(
    [property: JsonIgnore] IHardwareDriverRuntime Source, Guid InputEpoch,
    [property: JsonIgnore] Func<int?, string?>? ContendedOutput = null, bool ExplicitHumanStop = false)
{
    /// <summary>
    /// An explicit human stop bypasses the contention check and returns null; otherwise the
    /// callback decides, or null when none is set.
    /// </summary>
    internal string? Contended(int? address) => ExplicitHumanStop
        ? null : ContendedOutput?.Invoke(address);
    public override string ToString() => "LocoNetLocomotiveSafetyFence(redacted)";
}
/// <summary>
/// Reason holds one of the constants below, describing how the slot was lost.
/// </summary>
internal sealed record LocoNetLostLocomotive(
    int Address, int SlotNumber, string Reason, long ObservedAtTimestamp)
{
    internal const string Purged = "slot_purged_by_master";
    internal const string Taken = "slot_taken_by_another_throttle";
    internal const string Reassigned = "slot_reassigned_by_master";
}
