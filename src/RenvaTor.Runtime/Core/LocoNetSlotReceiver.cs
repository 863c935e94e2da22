/*
 * Turns validated LocoNet frames into per-slot observations, keeps the newest observation for each
 * slot, and records every observation in an ordered history capped at 1024 rows. Receive checks
 * the framing and checksum, then hands the frame to a decoder chosen by opcode: full slot data,
 * compact speed or function, expanded throttle, or an immediate DCC packet. Each decoder builds a
 * new LocoNetSlotSnapshot from the stored one and calls Publish. Publish is the only place that
 * advances the shared sequence, updates the slot map and history, and records decoder custody.
 * Read and Since serve incremental readers by sequence, and Correct can rewrite an observation
 * only while it is still the slot's newest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Decodes LocoNet's observational slot-state subset and preserves transport order for
/// status observers.
/// </summary>
internal sealed partial class LocoNetSlotReceiver(
    Guid connectionEpoch, Guid inputEpoch, int? localThrottleId = null)
{
    /// <summary>
    /// Publish drops the oldest history rows beyond this count, so a reader that falls more than
    /// this many observations behind gets a history gap from Read.
    /// </summary>
    internal const int MaximumHistory = 1024;
    /// <summary>
    /// Bit n stands for function Fn, as read by LocoNetSlotSnapshot.Function, so these nine bits
    /// cover F0 to F8, which a legacy full-slot frame carries.
    /// </summary>
    private const uint legacyFunctions = 0b1_1111_1111;
    /// <summary>
    /// Twenty-nine bits cover F0 to F28, which an expanded full-slot frame carries.
    /// </summary>
    private const uint allFunctions = 0b1_1111_1111_1111_1111_1111_1111_1111;
    /// <summary>
    /// Both epochs are part of every cursor and observation, so an empty Guid is refused and the
    /// constructor throws.
    /// </summary>
    private readonly Guid connectionEpoch = connectionEpoch != Guid.Empty
             ? connectionEpoch : throw new InvalidDataException("loconet_slot_tenure_invalid");
    private readonly Guid inputEpoch = inputEpoch != Guid.Empty
                ? inputEpoch : throw new InvalidDataException("loconet_slot_tenure_invalid");
    /// <summary>
    /// Zero or negative ids become null, which makes CorrelatedCab attribute nothing.
    /// </summary>
    private readonly int? localThrottleId =
        localThrottleId is > 0 ? localThrottleId : null;
    /// <summary>
    /// Built from the primary-constructor parameters, so it repeats the same positive-id
    /// normalization.
    /// </summary>
    private readonly LocoNetDecoderCustodyTracker custody =
        new(connectionEpoch, inputEpoch, localThrottleId is > 0 ? localThrottleId : null);
    /// <summary>
    /// Last sequence handed out; it stays 0 until the first Publish.
    /// </summary>
    private long sequence;
    private readonly Dictionary<int, LocoNetSlotObservation> slots = [];
    private readonly List<LocoNetSlotObservation> history = [];
    /// <summary>
    /// Sequence of the oldest row still in history; starting at 1 lets a cursor at 0 read
    /// everything until trimming begins.
    /// </summary>
    private long firstRetainedSequence = 1;

    internal ImmutableArray<LocoNetSlotObservation> Snapshot() =>
        [.. slots.Values.OrderBy(value => value.Slot.SlotNumber)];
    internal long LastSequence => sequence;

    /// <summary>
    /// Unlike Read, this makes no gap check; after trimming it returns only the rows still held.
    /// </summary>
    internal ImmutableArray<LocoNetSlotObservation> Since(long lastSequence) =>
        lastSequence >= sequence
            ? []
            : [.. history.Where(row => row.Sequence > lastSequence)];

    internal LocoNetSlotObservation? Find(int slot) => slots.GetValueOrDefault(slot);

    /// <summary>
    /// Clears the cab only if the slot's newest observation still has expectedSequence; a newer
    /// frame makes this call do nothing.
    /// </summary>
    internal void SuppressWriterAttribution(int slot, long expectedSequence) =>
        Correct(slot, expectedSequence,
            value => value with { CabId = null, Attribution = LocoNetCabAttribution.Unattributed });

    internal void MarkForeignMotion(int slot, long expectedSequence) =>
        Correct(slot, expectedSequence, value => value with { ForeignMotion = true });

    private void Correct(int slot, long expectedSequence,
        Func<LocoNetSlotObservation, LocoNetSlotObservation> correction)
    {
        // The change applies only while the target is the slot's newest observation, so it never
        // overwrites later state.
        if (!slots.TryGetValue(slot, out var current) || current.Sequence != expectedSequence) return;
        slots[slot] = correction(current);
        // Searches from the end because the target is recent; if 1024 later rows have already
        // pushed it out of history, only the slot map changes.
        for (var index = history.Count - 1; index >= 0; index--)
            if (history[index].Sequence == expectedSequence && history[index].Slot.SlotNumber == slot)
            {
                history[index] = correction(history[index]);
                break;
            }
    }
    /// <summary>
    /// Checks run in order: missing connection, malformed cursor, epoch change, cursor ahead,
    /// trimmed rows. A null cursor returns the whole retained history.
    /// </summary>
    internal LocoNetInputBatch Read(Guid connectionId, LocoNetInputCursor? cursor)
    {
        if (connectionId == Guid.Empty)
            return LocoNetInputBatch.Fail("loconet_input_unavailable");
        if (cursor is null)
            return LocoNetInputBatch.Complete(connectionId, connectionEpoch, inputEpoch, sequence,
                [.. history]);
        if (cursor.ConnectionId != connectionId || cursor.ConnectionEpoch == Guid.Empty ||
            cursor.InputEpoch == Guid.Empty || cursor.LastSequence < 0)
            return LocoNetInputBatch.Fail("loconet_input_cursor_invalid", connectionId, connectionEpoch,
                inputEpoch, sequence);
        if (cursor.ConnectionEpoch != connectionEpoch || cursor.InputEpoch != inputEpoch)
            return LocoNetInputBatch.Fail("loconet_input_changed", connectionId, connectionEpoch,
                inputEpoch, sequence);
        if (cursor.LastSequence > sequence)
            return LocoNetInputBatch.Fail("loconet_input_cursor_invalid", connectionId, connectionEpoch,
                inputEpoch, sequence);
        // Example: after 1500 publishes history holds 477 to 1500. A cursor at 476 still works,
        // but one at 475 needs row 476, which is gone, so this is a gap.
        if (cursor.LastSequence + 1 < firstRetainedSequence)
            return LocoNetInputBatch.Fail("loconet_input_history_gap", connectionId, connectionEpoch,
                inputEpoch, sequence);
        var rows = history.Where(row => row.Sequence > cursor.LastSequence).ToImmutableArray();
        return LocoNetInputBatch.Complete(connectionId, connectionEpoch, inputEpoch, sequence, rows);
    }

    internal static bool IsLegacySlot(int slot) => slot is >= 1 and <= 111;
    /// <summary>
    /// Accepts 1 to 432 where the low seven bits are 1 to 111, so 128 is rejected and 129 accepted.
    /// </summary>
    internal static bool IsExpandedSlot(int slot)
        => slot is >= 1 and <= 0x01B0 && (slot & 0x7F) is >= 1 and <= 111;
    /// <summary>
    /// Loco addresses from 1 to 9983.
    /// </summary>
    internal static bool IsLocoAddress(int address) => address is >= 1 and <= 0x26FF;

    internal void Receive(byte[] frame, long observedAt)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A LocoNet opcode byte has its high bit set; anything else is not a frame start.
        if (frame.Length < 2 || (frame[0] & 0x80) == 0) return;
        // Opcode bits 5 and 6 fix the length at 2, 4 or 6 bytes; value 0x60 means byte 1 holds the
        // length.
        var encodedLength = (frame[0] & 0x60) switch
        {
            0x00 => 2,
            0x20 => 4,
            0x40 => 6,
            _ => frame[1],
        };
        if (encodedLength != frame.Length) return;
        // Every byte after the opcode must be 7-bit, and the XOR of all bytes, checksum included,
        // must be 0xFF.
        byte check = frame[0];
        for (var index = 1; index < frame.Length; index++)
        {
            if ((frame[index] & 0x80) != 0) return;
            check ^= frame[index];
        }
        if (check != 0xFF) return;

        // Opcodes not listed, and listed ones of the wrong length, are dropped without publishing.
        switch (frame[0]) {
        case 0xE7 or 0xEF when frame.Length == 14:
            ReceiveFull(frame, observedAt, false); break;
        case 0xE6 or 0xEE when frame.Length == 21:
            ReceiveFull(frame, observedAt, true); break;
        case 0xA0 or 0xA1 or 0xA2 or 0xA3:
            ReceiveCompact(frame, observedAt); break;
        case 0xD5:
            ReceiveExpandedThrottle(frame, observedAt); break;
        case 0xED when frame.Length == 11:
            ReceiveImmediate(frame, observedAt); break;
        }
    }

    private void ReceiveFull(byte[] frame, long observedAt, bool expanded)
    {
        // In the expanded form byte 2 holds only the top two slot bits; any higher bit rejects the
        // frame.
        if (expanded && (frame[2] & 0b1111_1100) is not 0) return;
        // Example: expanded bytes 1 and 5 give slot (1 << 7) | 5 = 133.
        var slotValue = expanded ? ((frame[2] & 0b11) << 7) | frame[3] : frame[2];
        if (expanded ? !IsExpandedSlot(slotValue) : !IsLegacySlot(slotValue)) return;
        var address = expanded ? (frame[6] << 7) | frame[5] : (frame[9] << 7) | frame[4];
        var statusByte = frame[expanded ? 4 : 3];
        // An out-of-range address passes only when the status marks the slot free and the slot is
        // already tracked.
        if (!IsLocoAddress(address) && ((statusByte & 0b11_0000) is not 0
            || !slots.ContainsKey(slotValue)))
            return;
        var speed = frame[expanded ? 8 : 5]; var dirf = frame[expanded ? 10 : 6];
        var throttleOffset = expanded ? 18 : 11;
        // Throttle id is 14 bits, low seven bits first.
        var throttle = (frame[throttleOffset + 1] << 7) | frame[throttleOffset];
        var current = slots.GetValueOrDefault(slotValue)?.Slot;
        // A matching address and protocol keep the last known motion. A matching throttle and
        // matching status bits 4 to 6 also keep function bits this frame does not carry; any other
        // change clears them.
        var sameAddress = current is not null && current.Address == address
            && current.ExpandedProtocol == expanded;
        var sameTenure = sameAddress && current!.ThrottleId == throttle
            && (current.Status & 0b111_0000) == (statusByte & 0b111_0000);
        var states = (uint)(sameTenure ? current!.FunctionStates : 0);
        var known = (uint)(sameTenure ? current!.FunctionKnownMask : 0);
        var writable = (uint)(expanded ? allFunctions : legacyFunctions);
        var dirfStates = DirFunctions(dirf);
        if (expanded)
        {
            // Bytes 11 to 13 supply F5-F11, F13-F19 and F21-F27. Byte 9 bits 4, 5 and 6 supply
            // F12, F20 and F28.
            dirfStates |= (uint)frame[11] << 5 | (uint)frame[12] << 13 | (uint)frame[13] << 21;
            dirfStates |= (frame[9] & 0b10000U) << 8 | (frame[9] & 0b100000U) << 15 | (frame[9] & 0b1000000U) << 22;
        }
        else
        {
            // Low nibble of the sound byte supplies F5-F8.
            dirfStates |= (frame[10] & 0b1111U) << 5;
        }
        // Bits this frame defines are replaced and marked known; bits outside it keep the tenure's
        // earlier values.
        states = (states & ~writable) | dirfStates;
        known |= writable;
        // Status bit 6 marks an up-consisted slot. For such a slot no motion is read, and the
        // speed field is instead read as the upstream slot.
        var dispatch = (statusByte & 0b100_0000) is not 0;
        var motion = dispatch ? null : new LocoNetMotionObservation(
            speed, (dirf & 0b10_0000) is 0);
        // Expanded frames carry the upstream slot in bytes 16 and 17. Legacy frames reuse the
        // speed byte, which is kept only if it is a valid slot number.
        var upstreamValue = expanded
            ? ((frame[17] & 0b111) << 7) | frame[16] : speed;
        int? upstreamSlot = dispatch && (expanded ? IsExpandedSlot(upstreamValue)
            : IsLegacySlot(upstreamValue)) ? upstreamValue : null;
        // The identity payload is status through byte 12 for legacy frames and status through byte
        // 19 for expanded frames.
        var slot = new LocoNetSlotSnapshot(slotValue, address, expanded, statusByte, frame[7],
            expanded ? (byte)0 : frame[8], throttle, motion ?? (sameAddress ? current!.LastKnownMotion : null),
            states, known, upstreamSlot, dispatch && (dirf & 0b10_0000) is not 0,
            [.. frame[(expanded ? 4 : 3)..(expanded ? 20 : 13)]]);
        // Only opcodes 0xEE and 0xEF name a cab, taken directly from the frame's throttle id; a
        // zero id yields no cab and so stays unattributed.
        var attributed = frame[0] is 0xEE or 0xEF && slot.InUse && !slot.UpConsisted;
        var cab = attributed ? CabId(throttle) : null;
        Publish(slot, frame[0], observedAt, motion, writable, cab,
            cab is null ? LocoNetCabAttribution.Unattributed : LocoNetCabAttribution.Correlated);
    }

    private void ReceiveCompact(byte[] frame, long observedAt)
    {
        // The slot byte is 7-bit, so compact frames reach only slots 1 to 127, and an untracked
        // slot is ignored.
        var current = slots.GetValueOrDefault(frame[1])?.Slot;
        if (current is null) return;
        var opcode = frame[0]; var payload = frame[2];
        if (opcode is 0xA0)
        {
            // A speed-only frame keeps the earlier direction, so it needs an earlier motion.
            if (current.UpConsisted || current.LastKnownMotion is null) return;
            var motion = new LocoNetMotionObservation(payload, current.LastKnownMotion.Forward);
            var correlatedMotion = CorrelatedCab(current);
            Publish(current with { LastKnownMotion = motion }, opcode, observedAt, motion, 0,
                correlatedMotion.Cab, correlatedMotion.Attribution);
        }
        else
        {
            // 0xA1 covers F0-F4 in direction-byte layout, 0xA2 covers F5-F8, and 0xA3 covers
            // F9-F12, each from the payload's low nibble.
            var mask = opcode switch { 0xA1 => 0b1_1111U, 0xA2 => 0b1111_00000U, _ => 0b1111_000000000U };
            var states = opcode switch { 0xA1 => DirFunctions(payload), 0xA2 => (uint)(payload & 0x0F) << 5,
                _ => (uint)(payload & 0x0F) << 9 };
            current = WithFunctions(current, states, mask);
            LocoNetMotionObservation? motion = null;
            // 0xA1 also carries direction, so motion is updated with the old speed and the new
            // direction bit.
            if (opcode is 0xA1 && !current.UpConsisted && current.LastKnownMotion is not null)
            {
                motion = new LocoNetMotionObservation(current.LastKnownMotion.Speed128, (payload & 0b10_0000) is 0);
                current = current with { LastKnownMotion = motion };
            }
            var correlatedFunctions = CorrelatedCab(current);
            Publish(current, opcode, observedAt, motion, mask, correlatedFunctions.Cab,
                correlatedFunctions.Attribution);
        }
    }

    private void ReceiveExpandedThrottle(byte[] frame, long observedAt)
    {
        // Byte 1 bits 2 and 6 must be clear, and bits 0 and 1 are the top of the slot number.
        if ((frame[1] & 0b100_0100) is not 0) return;
        var slotValue = ((frame[1] & 0b11) << 7) | frame[2]; if (!IsExpandedSlot(slotValue)) return;
        var current = slots.GetValueOrDefault(slotValue)?.Slot;
        if (current is null || !current.ExpandedProtocol) return;
        // True when the low seven bits of the sender differ from the slot's throttle id; it is
        // published as ForeignWriter.
        var throttle = (frame[3] & 0x7F) != (current.ThrottleId & 0x7F);
        // Command bits 3 to 5 select the action: 0 means forward speed, 8 reverse speed, 16 to 48
        // a function group, and 56 is ignored.
        var command = frame[1] & 0b11_1000; var argument = frame[4];
        if (command is 0 or 8)
        {
            if (current.UpConsisted) return;
            var motion = new LocoNetMotionObservation(argument, command is 0);
            Publish(current with { LastKnownMotion = motion }, frame[0], observedAt, motion, 0,
                null, LocoNetCabAttribution.Unattributed, throttle);
            return;
        }
        if (command is 56) return;
        // 40 and 48 both write F21-F27 from the argument, but 40 clears F28 and 48 sets it.
        var mask = command switch { 16 => 0b111_1111U, 24 => 0b111_1111_0000000U,
            32 => 0b111_1111_0000000_0000000U, 40 => 0b1111_1111_0000000_0000000_0000000U,
            _ => 0b111_1111_0000000_0000000_0000000U | (1U << 28) };
        // For 16, argument bit 4 is F0, bits 0 to 3 are F1-F4, and bits 5 and 6 pass straight
        // through as F5 and F6.
        var states = command switch { 16 => DirFunctions(argument) | (uint)(argument & 0b110_0000),
            24 => (uint)argument << 7, 32 => (uint)argument << 14, 40 => (uint)argument << 21,
            _ => (uint)argument << 21 | (1U << 28) };
        Publish(WithFunctions(current, states, mask), frame[0], observedAt, null, mask, null,
            LocoNetCabAttribution.Unattributed, throttle);
    }

    /// <summary>
    /// OPC_IMM_PACKET carries a raw DCC packet that a throttle sends for functions the slot bytes
    /// do not hold. Only function groups are read, and only for an in-use slot already known for
    /// the packet's address; the packet names no throttle, so the update is unattributed.
    /// </summary>
    private void ReceiveImmediate(byte[] frame, long observedAt)
    {
        // Only packets whose byte 2 is 0x7F are read.
        if (frame[2] != 0x7F) return;
        // Packet length sits in bits 4 to 6 of byte 3; only 2 to 5 bytes are read.
        var length = (frame[3] >> 4) & 0b111;
        if (length is < 2 or > 5) return;
        // DHI holds bit 7 of each packet byte: bit 0 for IM1, bit 1 for IM2 and so on.
        Span<int> packet = stackalloc int[5];
        for (var index = 0; index < length; index++)
            packet[index] = frame[5 + index] | ((frame[4] >> index) & 1) << 7;
        int address, at;
        // Short addresses use one byte; a long address takes six bits plus the next byte, so 0xC3
        // 0xE8 gives (3 << 8) | 0xE8 = 1000.
        if (packet[0] is >= 1 and <= 127) { address = packet[0]; at = 1; }
        else if ((packet[0] & 0xC0) == 0xC0 && packet[0] != 0xFF) { address = ((packet[0] & 0x3F) << 8) | packet[1]; at = 2; }
        else return;
        if (at >= length || !IsLocoAddress(address)) return;
        var instruction = packet[at];
        uint states, mask;
        if ((instruction & 0xE0) == 0x80)
        {
            // 100DDDDD: bit 4 is F0, bits 0-3 are F1-F4.
            states = (uint)(instruction & 0x10) >> 4 | (uint)(instruction & 0x0F) << 1; mask = 0b1_1111U;
        }
        else if ((instruction & 0xF0) == 0xB0) { states = (uint)(instruction & 0x0F) << 5; mask = 0b1111U << 5; }
        else if ((instruction & 0xF0) == 0xA0) { states = (uint)(instruction & 0x0F) << 9; mask = 0b1111U << 9; }
        else if (instruction is 0xDE or 0xDF && at + 1 < length)
        {
            // 0xDE sets F13-F20 from the next byte and 0xDF sets F21-F28.
            var shift = instruction == 0xDE ? 13 : 21;
            states = (uint)packet[at + 1] << shift; mask = 0xFFU << shift;
        }
        else return;
        // When several slots hold the address, the lowest-numbered in-use slot that is not
        // up-consisted receives the update.
        var current = slots.Values.Select(value => value.Slot)
            .Where(slot => slot.Address == address && slot.InUse && !slot.UpConsisted)
            .OrderBy(slot => slot.SlotNumber).FirstOrDefault();
        if (current is null) return;
        Publish(WithFunctions(current, states, mask), frame[0], observedAt, null, mask, null,
            LocoNetCabAttribution.Unattributed);
    }

    private (string? Cab, LocoNetCabAttribution Attribution) CorrelatedCab(LocoNetSlotSnapshot slot)
    {
        // Returns a cab only when a local throttle is set and the slot is in use, not
        // up-consisted, addressed and held by some other non-zero throttle.
        if (localThrottleId is not { } local
            || !slot.InUse || slot.UpConsisted || slot.Address <= 0
            || slot.ThrottleId == 0 || slot.ThrottleId == local)
            return (null, LocoNetCabAttribution.Unattributed);
        return (CabId(slot.ThrottleId), LocoNetCabAttribution.Correlated);
    }

    /// <summary>
    /// Moves direction-byte bit 4 to F0 and bits 0 to 3 to F1-F4.
    /// </summary>
    private static uint DirFunctions(byte dirf) => (uint)(dirf & 0x10) >> 4 | (uint)(dirf & 0x0F) << 1;
    /// <summary>
    /// Example: owner 4660 gives "loconet-throttle-4660"; owner 0 gives no cab.
    /// </summary>
    private static string? CabId(int owner)
        => owner is 0 ? null : "loconet-throttle-" + owner.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Replaces only the masked bits and marks them known; known bits never become unknown here.
    /// </summary>
    private static LocoNetSlotSnapshot WithFunctions(LocoNetSlotSnapshot slot, uint states, uint mask)
        => slot with
        {
            FunctionStates = (slot.FunctionStates & ~mask) | states,
            FunctionKnownMask = slot.FunctionKnownMask | mask,
        };

    private void Publish(LocoNetSlotSnapshot slot, byte opcode, long observedAt,
        LocoNetMotionObservation? motion, uint functions, string? cab,
        LocoNetCabAttribution attribution, bool foreignWriter = false)
    {
        // Checked arithmetic throws on overflow instead of wrapping, so sequences stay strictly
        // increasing.
        sequence = checked(sequence + 1);
        var value = new LocoNetSlotObservation(slot, connectionEpoch, inputEpoch, sequence,
            observedAt, opcode, motion, functions, cab, attribution)
            {
                DecoderCustody = custody.Observe(slot, opcode, sequence),
                ForeignWriter = foreignWriter,
            };
        slots[slot.SlotNumber] = value; history.Add(value);
        while (history.Count > MaximumHistory) { history.RemoveAt(0);
            // After each removal the oldest remaining row sets the retained start that Read uses
            // to find gaps.
            firstRetainedSequence = history.Count == 0 ? sequence + 1 : history[0].Sequence; }
    }
}

/// <summary>Protocol-bound slot state.</summary>
internal sealed record LocoNetSlotSnapshot(
    int SlotNumber, int Address, bool ExpandedProtocol, byte Status, byte Track, byte SlotFlags2,
    int ThrottleId, LocoNetMotionObservation? LastKnownMotion, uint FunctionStates,
    uint FunctionKnownMask, int? UpstreamSlot, bool RelativeDirectionReversed,
    ImmutableArray<byte> IdentityPayload)
{
    /// <summary>
    /// Status bit 6 is up-consisted and bit 3 is down-consisted.
    /// </summary>
    internal bool UpConsisted => (Status & 0b100_0000) is not 0;
    internal bool DownConsisted => (Status & 0b1000) is not 0;
    internal bool InUse => (Status & 0b11_0000) == 0b11_0000;
    internal bool LongAddress => Address > 127;
    /// <summary>
    /// Bits 4 and 5 together: both set means in use, only bit 5 means idle, only bit 4 means
    /// common, and neither means free.
    /// </summary>
    internal string SlotStatus => (Status & 0b11_0000) switch { 0b10_0000 => "idle",
        0b01_0000 => "common", 0b11_0000 => "in_use", _ => "free" };

    /// <summary>
    /// Null means the number is outside F0-F28 or no frame has reported that function yet.
    /// </summary>
    internal bool? Function(int number) => number is >= 0 and <= 28 && (FunctionKnownMask & 1u << number) != 0
        ? (FunctionStates & 1u << number) != 0 : null;
}
