/*
 * Encodes and decodes a compact binary frame for micro nodes, and maps sensor-state frames onto
 * bound layout elements. A frame is laid out as a version byte, then two length-prefixed ASCII
 * fields (node id and address), a kind byte, a little-endian 64-bit timestamp, a 32-bit sequence
 * number, the payload, and a trailing CRC-16 stored low byte first. Decoding checks the length and
 * the CRC before it parses the fields back in that same order. MQTT messages shorter than a
 * minimal frame are instead read as a single '0' or '1' and turned into a two-byte sensor-state
 * payload taken from the topic binding. The translator looks up the frame's node and address in a
 * lock-guarded binding table, checks the declared kind, and range-checks the raw state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
namespace RenvaTor.Runtime.Core.MicroNodes
{
    internal static class MicroNodeFrameCodec
    {
        /// <summary>
        /// This limit includes the two CRC bytes.
        /// </summary>
        internal const int MaxCanonicalFrameBytes = 256;
        /// <summary>
        /// This is the smallest valid frame: 1 version byte, plus two one-character fields of 2
        /// bytes each, plus 1 kind byte, 8 timestamp bytes, 4 sequence bytes and 2 CRC bytes, which
        /// adds up to 20 with an empty payload.
        /// </summary>
        internal const int MinCanonicalFrameBytes = 20;
        /// <summary>
        /// This is CRC-16 with polynomial 0x1021 and initial value 0xFFFF, processed most
        /// significant bit first with no final XOR (the CCITT-FALSE parameters). Empty input
        /// returns 0xFFFF.
        /// </summary>
        internal static ushort ComputeCrc16(ReadOnlySpan<byte> data)
        {
            ushort value = 0xFFFF;
            foreach (byte b in data)
            {
                value ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++) value = (value & 0x8000) != 0 ? (ushort)((value << 1) ^ 0x1021) : (ushort)(value << 1);
            }
            return value;
        }
        internal static byte[]? EncodeCanonical(MicroNodeFrame frame)
        {
            ArgumentNullException.ThrowIfNull(frame);
            // An invalid frame yields null rather than an exception, and so does an over-long
            // field or payload.
            if (!frame.IsStructurallyValid) return null;
            List<byte> output = new(MaxCanonicalFrameBytes) { frame.ProtocolVersion };
            if (!AppendAsciiField(frame.Source.NodeId, output) || !AppendAsciiField(frame.Address, output)) return null;
            output.Add((byte)frame.Kind);
            // Both numbers are written little-endian, matching the reads in DecodeCanonical.
            Span<byte> uint64 = stackalloc byte[8]; System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(uint64, frame.TimestampMs); output.AddRange(uint64);
            Span<byte> uint32 = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(uint32, frame.SequenceNumber); output.AddRange(uint32);
            // The size is checked after the payload, leaving room for the CRC. With a 2-character
            // node id and a 2-character address the header is 20 bytes, so the payload can be at
            // most 234 bytes (20 + 234 + 2 = 256).
            output.AddRange(frame.Payload); if (output.Count + 2 > MaxCanonicalFrameBytes) return null;
            // The CRC covers every byte written so far. The span is consumed at once, before the
            // list grows again.
            ushort crc = ComputeCrc16(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(output));
            // The CRC is written low byte first, which is the order the decoder reads it in.
            output.Add((byte)crc); output.Add(unchecked((byte)(crc >> 8))); return output.ToArray();
        }
        internal static bool DecodeCanonical(ReadOnlySpan<byte> bytes, Guid sessionId, MicroNodeProtocol protocol, DateTimeOffset receivedAt,
            out MicroNodeFrame? frame, out string reason)
        {
            frame = null; reason = "";
            // Casting to byte rejects the enum's zero (default) value.
            if (sessionId == Guid.Empty || (byte)protocol == 0) { reason = "invalid_transport_identity"; return false; }
            if (bytes.Length is < MinCanonicalFrameBytes or > MaxCanonicalFrameBytes) { reason = "invalid_frame_length"; return false; }
            int crcOffset = bytes.Length - 2; ushort crc = (ushort)(bytes[crcOffset] | bytes[crcOffset + 1] << 8);
            // The CRC is verified before any field is parsed, so a corrupted buffer is rejected
            // with crc_mismatch alone.
            if (crc != ComputeCrc16(bytes[..crcOffset])) { reason = "crc_mismatch"; return false; }
            int cursor = 0; byte version = bytes[cursor++];
            // The check cursor < crcOffset ensures the kind byte lies before the CRC.
            if (!ReadAsciiField(bytes, ref cursor, out string nodeId) || !ReadAsciiField(bytes, ref cursor, out string address) || cursor >= crcOffset)
            { reason = "invalid_identity_or_address"; return false; }
            MicroNodeFrameKind kind = (MicroNodeFrameKind)bytes[cursor++];
            // These bounds are measured against the whole buffer, so the slices stay in range. The
            // later check against crcOffset then rejects a header that ran into the CRC bytes.
            if (cursor + 8 > bytes.Length) { reason = "truncated_header"; return false; }
            ulong timestamp = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(cursor, 8)); cursor += 8;
            if (cursor + 4 > bytes.Length) { reason = "truncated_header"; return false; }
            uint sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(cursor, 4)); cursor += 4;
            if (cursor > crcOffset) { reason = "truncated_header"; return false; }
            MicroNodeFrame candidate = new()
            {
                ProtocolVersion = version,
                Source = new MicroNodeIdentity(protocol, nodeId, sessionId), Address = address, Kind = kind, TimestampMs = timestamp,
                SequenceNumber = sequence, Payload = [.. bytes[cursor..crcOffset]], Crc16 = crc, ReceivedAtUtc = receivedAt.ToUniversalTime()
            };
            // Any invalid frame whose version byte is not 1 is reported as unsupported_version,
            // even if some other field is the cause.
            if (!candidate.IsStructurallyValid) { reason = version == 1 ? "invalid_frame" : "unsupported_version"; return false; }
            frame = candidate; return true;
        }
        internal static bool DecodeMqttSensorPayload(ReadOnlySpan<byte> bytes, Guid sessionId, string topicNodeId, string topicAddress,
            MicroNodeAddressKind declaredKind, uint syntheticSequence, DateTimeOffset receivedAt,
            out MicroNodeFrame? frame, out string reason)
        {
            // Inputs of 20 bytes or more take the canonical path. In that case the topic node,
            // topic address, declared kind and synthetic sequence are not used.
            if (bytes.Length >= MinCanonicalFrameBytes) return DecodeCanonical(bytes, sessionId, MicroNodeProtocol.Mqtt, receivedAt, out frame, out reason);
            frame = null; reason = "";
            // Only a single ASCII digit '0' or '1' is accepted here.
            if (bytes.Length != 1 || bytes[0] is not 0x30 and not 0x31) { reason = "invalid_mqtt_sensor_payload"; return false; }
            if (sessionId == Guid.Empty || !MicroNodeIdentity.IsValidSegment(topicNodeId) || !MicroNodeIdentity.IsValidSegment(topicAddress)
                || declaredKind == 0) { reason = "invalid_mqtt_sensor_binding"; return false; }
            frame = new MicroNodeFrame
            {
                Source = new MicroNodeIdentity(MicroNodeProtocol.Mqtt, topicNodeId, sessionId), Address = topicAddress,
                Kind = MicroNodeFrameKind.SensorState, TimestampMs = (ulong)receivedAt.ToUnixTimeMilliseconds(),
                SequenceNumber = syntheticSequence, Payload = [(byte)declaredKind, (byte)(bytes[0] == 0x31 ? 1 : 0)],
                ReceivedAtUtc = receivedAt.ToUniversalTime()
            };
            return true;
        }
        private static bool AppendAsciiField(string value, List<byte> output)
        {
            // A null value is treated as empty, which the length check then rejects.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length is < 1 or > 32) return false;
            // Any byte above 127 means a non-ASCII character, so the whole frame is refused.
            foreach (byte b in bytes) if (b > 127) return false;
            // A one-byte length prefix precedes the text; the 1–32 limit keeps it well within one
            // byte.
            output.Add((byte)bytes.Length); output.AddRange(bytes); return true;
        }
        private static bool ReadAsciiField(ReadOnlySpan<byte> bytes, ref int cursor, out string value)
        {
            value = "";
            if (cursor >= bytes.Length) return false;
            int length = bytes[cursor++];
            if (length is < 1 or > 32 || cursor + length > bytes.Length) return false;
            ReadOnlySpan<byte> raw = bytes.Slice(cursor, length);
            // On reading, zero bytes are rejected as well as non-ASCII bytes.
            foreach (byte b in raw) if (b > 127 || b == 0) return false;
            // The cursor advances only when the field is valid.
            value = Encoding.ASCII.GetString(raw); cursor += length; return true;
        }
    }
    internal sealed class MicroNodeFrameTranslator
    {
        /// <summary>
        /// This is the inclusive upper bound for a signal aspect value.
        /// </summary>
        internal const byte MaxSignalAspect = 8;
        private readonly Lock gate = new();
        private readonly Dictionary<string, Binding> bindings = new(MicroNodeText.IgnoreCaseComparer);
        internal bool BindAddress(MicroNodeProtocol protocol, string nodeId, string address, MicroNodeAddressKind kind, string elementId)
        {
            if ((byte)protocol == 0 || !MicroNodeIdentity.IsValidSegment(nodeId)
                || !MicroNodeIdentity.IsValidSegment(address) || kind == 0 || string.IsNullOrEmpty(elementId)) return false;
            // A new binding for the same protocol, node and address replaces the old one.
            lock (gate) bindings[MakeKey(protocol, nodeId, address)] = new Binding(kind, elementId); return true;
        }
        internal bool RemoveBinding(MicroNodeProtocol protocol, string nodeId, string address)
        { lock (gate) return bindings.Remove(MakeKey(protocol, nodeId, address)); }
        internal void ResetBindings() { lock (gate) bindings.Clear(); }
        internal bool Translate(MicroNodeFrame frame, out MicroNodeTranslatedState? state, out string reason)
        {
            ArgumentNullException.ThrowIfNull(frame); state = null; reason = "";
            if (!frame.IsStructurallyValid || frame.Kind != MicroNodeFrameKind.SensorState || frame.Payload.Length != 2)
            { reason = "not_sensor_state"; return false; }
            var declaredKind = (MicroNodeAddressKind)frame.Payload[0];
            // Only the lookup runs under the lock. The immutable Binding record is used afterwards
            // without holding it.
            Binding? bound; lock (gate) bindings.TryGetValue(MakeKey(frame.Source.Protocol, frame.Source.NodeId, frame.Address), out bound);
            if (bound is null) { reason = "unbound_address"; return false; }
            // The kind carried in the frame's payload must equal the kind the address was bound
            // with.
            if (bound.Kind != declaredKind) { reason = "binding_kind_mismatch"; return false; }
            byte raw = frame.Payload[1]; MicroNodeTranslatedKind translated;
            // Valid raw ranges are: Block 0–2, Turnout 0–3, Signal 0–8, and PowerDistrict 0–2.
            switch (declaredKind)
            {
                case MicroNodeAddressKind.Block:
                    if (raw > 2) { reason = "invalid_block_state"; return false; }
                    translated = MicroNodeTranslatedKind.BlockOccupancy; break;
                case MicroNodeAddressKind.Turnout:
                    if (raw > 3) { reason = "invalid_turnout_state"; return false; }
                    translated = MicroNodeTranslatedKind.TurnoutPosition; break;
                case MicroNodeAddressKind.Signal:
                    if (raw > MaxSignalAspect) { reason = "invalid_signal_aspect"; return false; }
                    translated = MicroNodeTranslatedKind.SignalAspect; break;
                case MicroNodeAddressKind.PowerDistrict:
                    if (raw > 2) { reason = "invalid_power_state"; return false; }
                    translated = MicroNodeTranslatedKind.PowerDistrictState; break;
                default: reason = "unsupported_address_kind"; return false;
            }
            // The raw value is passed through unchanged alongside the bound element id.
            state = new MicroNodeTranslatedState(translated, bound.ElementId, raw); return true;
        }
        private static string MakeKey(MicroNodeProtocol protocol, string nodeId, string address)
        { return ((byte)protocol).ToString(CultureInfo.InvariantCulture) + "|" + nodeId + "|" + address; }
        private sealed record Binding(MicroNodeAddressKind Kind, string ElementId);
    }
}
