/*
 * Builds MQTT 3.1.1 CONNECT, SUBSCRIBE and PUBLISH packets and parses inbound sensor PUBLISH
 * packets into an address and an on/off state. Every builder and parser shares the
 * remaining-length variable-length integer: seven value bits per byte, low group first, high bit
 * meaning more bytes follow. Invalid input makes a builder return an empty array and a parser
 * return false; only null arguments throw. DecodeSensorPublish checks framing first, then the
 * topic, whose last segment TryParseSensorAddress turns into the address, and finally the payload
 * text.
 */
using System.Text;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal static class MqttPacketCodec
{
    internal const byte PublishType = 0x30;
    /// <summary>
    /// The largest value four seven-bit groups can hold, 128^4 - 1.
    /// </summary>
    internal const int MaxRemainingLength = 268_435_455;

    /// <summary>
    /// For example, 321 gives 321 % 128 = 65 with 2 left over, so the first byte is 65 | 128 = 0xC1
    /// and the second is 0x02. Zero gives the single byte 0x00. Out of range returns an empty
    /// array, which callers test as failure.
    /// </summary>
    internal static byte[] EncodeRemainingLength(int length)
    {
        if (length < 0 || length > MaxRemainingLength)
            return [];

        var bytes = new List<byte>(4);
        var value = length;
        do
        {
            var encoded = (byte)(value % 128);
            value /= 128;
            if (value > 0)
                encoded |= 128;
            bytes.Add(encoded);
        }
        while (value > 0);
        return [.. bytes];
    }

    internal static byte[] EncodePublish(string topic, string payload, bool retain = false, byte qos = 0, ushort packetId = 0)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A null topic is not thrown on here; the overload below returns an empty array for it.
        return EncodePublish(topic, Encoding.UTF8.GetBytes(payload), retain, qos, packetId);
    }

    internal static byte[] EncodePublish(
        string topic,
        ReadOnlySpan<byte> payload,
        bool retain = false,
        byte qos = 0,
        ushort packetId = 0,
        bool duplicate = false)
    {
        // Wildcards are not allowed in a published topic, QoS 2 is not supported, and QoS 1 needs
        // a nonzero packet id.
        if (string.IsNullOrEmpty(topic)
            || topic.Contains('#', StringComparison.Ordinal)
            || topic.Contains('+', StringComparison.Ordinal)
            || qos > 1
            || (qos > 0 && packetId == 0))
        {
            return [];
        }

        var topicBytes = Encoding.UTF8.GetBytes(topic);
        if (topicBytes.Length is < 1 or > ushort.MaxValue)
            return [];

        var packetIdLength = qos > 0 ? 2 : 0;
        // Two bytes of topic length, the topic, the packet id at QoS 1, then the payload. For
        // example, topic "a/b", QoS 1 and a 2-byte payload give 2 + 3 + 2 + 2 = 9, header 0x32,
        // length byte 0x09 and 11 bytes in all.
        var bodyLength = 2 + topicBytes.Length + packetIdLength + payload.Length;
        var lengthBytes = EncodeRemainingLength(bodyLength);
        if (lengthBytes.Length == 0)
            return [];

        // The QoS goes in bits 1 and 2, DUP is 0x08 and RETAIN is 0x01.
        var fixedHeader = (byte)(PublishType | ((qos & 0x03) << 1));
        if (duplicate)
            fixedHeader |= 0x08;
        if (retain)
            fixedHeader |= 0x01;

        var packet = new byte[1 + lengthBytes.Length + bodyLength];
        var offset = 0;
        packet[offset++] = fixedHeader;
        lengthBytes.CopyTo(packet, offset);
        offset += lengthBytes.Length;
        packet[offset++] = (byte)((topicBytes.Length >> 8) & 0xFF);
        packet[offset++] = (byte)(topicBytes.Length & 0xFF);
        topicBytes.CopyTo(packet, offset);
        offset += topicBytes.Length;
        if (qos > 0)
        {
            packet[offset++] = (byte)((packetId >> 8) & 0xFF);
            packet[offset++] = (byte)(packetId & 0xFF);
        }
        payload.CopyTo(packet.AsSpan(offset));
        return packet;
    }

    /// <summary>
    /// needMore means the buffer ended before the last length byte, so the caller should read more.
    /// A false return with needMore unset means the bytes are malformed. Bytes 0xC1 0x02 decode to
    /// 65 + 2 * 128 = 321 with consumed = 2.
    /// </summary>
    internal static bool TryDecodeRemainingLength(ReadOnlySpan<byte> data, out int length, out int consumed, out bool needMore)
    {
        length = 0;
        consumed = 0;
        needMore = false;

        if (data.IsEmpty)
        {
            needMore = true;
            return false;
        }

        var multiplier = 1;
        for (var index = 0; index < 4; index++)
        {
            if (index >= data.Length)
            {
                needMore = true;
                return false;
            }

            var encoded = data[index];
            length += (encoded & 0x7F) * multiplier;
            consumed++;
            if ((encoded & 0x80) == 0)
            {
                // Refuses a final zero byte after a continuation, such as 0x80 0x00, which encodes
                // a value in more bytes than it needs.
                if (index > 0 && encoded == 0)
                    return false;
                return length <= MaxRemainingLength;
            }
            multiplier *= 128;
        }
        // Four bytes that all carry the continuation bit are malformed, not incomplete.
        return false;
    }

    internal static byte[] BuildConnectPacket(string clientId, string username = "", string password = "")
    {
        ArgumentNullException.ThrowIfNull(clientId);
        ArgumentNullException.ThrowIfNull(username);
        ArgumentNullException.ThrowIfNull(password);

        var clientIdBytes = Encoding.UTF8.GetBytes(clientId);
        var usernameBytes = Encoding.UTF8.GetBytes(username);
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        // The username and password flags (0xC0) are set together, so once either is non-empty
        // both must be 1 to 65,535 bytes. For example, a username with an empty password yields an
        // empty array.
        var authenticated = username.Length > 0 || password.Length > 0;
        if (clientIdBytes.Length is < 1 or > ushort.MaxValue
            || (authenticated
                && (usernameBytes.Length is < 1 or > ushort.MaxValue
                    || passwordBytes.Length is < 1 or > ushort.MaxValue)))
        {
            return [];
        }
        var flags = (byte)(0x02 | (authenticated ? 0xC0 : 0x00));
        var body = new List<byte>
        {
            0x00, 0x04, (byte)'M', (byte)'Q', (byte)'T', (byte)'T',
            0x04, flags, 0x00, 0x3C,
            (byte)((clientIdBytes.Length >> 8) & 0xFF),
            (byte)(clientIdBytes.Length & 0xFF),
        };
        body.AddRange(clientIdBytes);
        if (authenticated)
        {
            AppendBinary(body, usernameBytes);
            AppendBinary(body, passwordBytes);
        }

        var packet = new List<byte> { 0x10 };
        packet.AddRange(EncodeRemainingLength(body.Count));
        packet.AddRange(body);
        return [.. packet];
    }

    internal static byte[] BuildSubscribePacket(string topicFilter, ushort packetId)
    {
        ArgumentNullException.ThrowIfNull(topicFilter);
        var filter = Encoding.UTF8.GetBytes(topicFilter);
        if (filter.Length is < 1 or > ushort.MaxValue || packetId == 0)
            return [];

        var body = new List<byte>
        {
            (byte)((packetId >> 8) & 0xFF),
            (byte)(packetId & 0xFF),
            (byte)((filter.Length >> 8) & 0xFF),
            (byte)(filter.Length & 0xFF),
        };
        body.AddRange(filter);
        // Requests QoS 1 for the one filter.
        body.Add(0x01);

        // 0x82 is SUBSCRIBE with the reserved flag bits set to 0010.
        var packet = new List<byte> { 0x82 };
        packet.AddRange(EncodeRemainingLength(body.Count));
        packet.AddRange(body);
        return [.. packet];
    }

    internal static bool DecodeSensorPublish(
        ReadOnlySpan<byte> packet,
        string expectedTopicPrefix,
        out int address,
        out bool active,
        out byte qos,
        out ushort packetId)
    {
        ArgumentNullException.ThrowIfNull(expectedTopicPrefix);
        address = 0;
        active = false;
        qos = 0;
        packetId = 0;

        if (packet.Length < 5 || (packet[0] & 0xF0) != 0x30)
            return false;

        // The decoded length must account for the buffer exactly, so trailing bytes or a partial
        // packet are rejected.
        if (!TryDecodeFeedbackRemainingLength(packet, out var payloadLength, out var lengthBytes) ||
            packet.Length != 1 + lengthBytes + payloadLength) return false;

        qos = (byte)((packet[0] >> 1) & 0x03);
        if (qos > 1)
            return false;

        var offset = 1 + lengthBytes;
        if (offset + 2 > packet.Length)
            return false;
        var topicLength = (packet[offset] << 8) | packet[offset + 1];
        offset += 2;
        if (topicLength < 1 || offset + topicLength > packet.Length)
            return false;

        var topic = Encoding.UTF8.GetString(packet.Slice(offset, topicLength));
        offset += topicLength;
        if (qos == 1)
        {
            if (offset + 2 > packet.Length)
                return false;
            packetId = (ushort)((packet[offset] << 8) | packet[offset + 1]);
            offset += 2;
            if (packetId == 0)
                return false;
        }

        // Accepts "prefix/group/sensors/name/address" or "prefix/sensors/name/address", with
        // "sensors" compared by MicroNodeText.EqualsIgnoreCase. For example, prefix "home" and
        // topic "home/g1/sensors/door/12" give four tokens and address 12.
        var prefix = expectedTopicPrefix + "/";
        if (!topic.StartsWith(prefix, StringComparison.Ordinal))
            return false;

        var suffix = topic[prefix.Length..];
        var tokens = suffix.Split('/');
        var hasGroup = tokens.Length == 4
            && tokens[0].Length > 0
            && MicroNodeText.EqualsIgnoreCase(tokens[1], "sensors")
            && tokens[2].Length > 0
            && TryParseSensorAddress(tokens[3], out address);
        var isBareSensor = !hasGroup
            && tokens.Length == 3
            && MicroNodeText.EqualsIgnoreCase(tokens[0], "sensors")
            && tokens[1].Length > 0
            && TryParseSensorAddress(tokens[2], out address);
        // On this or any later false return, address, qos and packetId may already hold parsed
        // values, so callers should read them only after true.
        if (!hasGroup && !isBareSensor)
            return false;

        var payloadBytes = packet.Length - offset;
        if (payloadBytes < 1)
            return false;
        var text = Encoding.UTF8.GetString(packet[offset..]);
        // Only "1", "0", "true" and "false" are accepted; any other payload fails.
        if (text == "1" || MicroNodeText.EqualsIgnoreCase(text, "true"))
        {
            active = true;
            return true;
        }
        if (text == "0" || MicroNodeText.EqualsIgnoreCase(text, "false"))
        {
            active = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A token that is not numeric on its own uses the text after its last '-', so "door-12" yields
    /// 12. The result must be positive, so "-5", "+" and "door-" all fail.
    /// </summary>
    internal static bool TryParseSensorAddress(string token, out int address)
    {
        address = 0;
        if (string.IsNullOrEmpty(token))
            return false;
        var numeric = token;
        if (!IsUeNumeric(numeric))
        {
            var separator = token.LastIndexOf('-');
            if (separator < 0)
                return false;
            numeric = token[(separator + 1)..];
        }
        if (!IsUeNumeric(numeric))
            return false;
        address = UeAtoi(numeric);
        return address > 0;
    }

    /// <summary>
    /// Reads from index 1, past the fixed header. It does not reject non-minimal encodings, and
    /// four bytes cannot exceed MaxRemainingLength.
    /// </summary>
    private static bool TryDecodeFeedbackRemainingLength(ReadOnlySpan<byte> buffer, out int value, out int bytesUsed)
    {
        value = 0;
        bytesUsed = 0;
        var multiplier = 1;
        for (var index = 1; index < buffer.Length && index <= 4; index++)
        {
            var encoded = buffer[index];
            value += (encoded & 0x7F) * multiplier;
            bytesUsed++;
            if ((encoded & 0x80) == 0)
                return true;
            multiplier *= 128;
        }
        return false;
    }

    private static void AppendBinary(List<byte> body, byte[] bytes)
    {
        // A two-byte big-endian length prefix, then the raw bytes.
        body.Add((byte)((bytes.Length >> 8) & 0xFF));
        body.Add((byte)(bytes.Length & 0xFF));
        body.AddRange(bytes);
    }

    private static bool IsUeNumeric(string text)
    {
        if (text.Length == 0)
            return false;
        // Allows one leading sign and at most one '.', and a bare sign passes. For example, "1.5"
        // passes and UeAtoi then reads only the 1.
        var index = text[0] is '+' or '-' ? 1 : 0;
        var separator = false;
        for (; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '.')
            {
                if (separator)
                    return false;
                separator = true;
                continue;
            }
            if (character is < '0' or > '9')
                return false;
        }
        return true;
    }

    private static int UeAtoi(string text)
    {
        var index = 0;
        var negative = false;
        if (index < text.Length && text[index] is '+' or '-')
        {
            negative = text[index] == '-';
            index++;
        }
        long value = 0;
        while (index < text.Length && text[index] is >= '0' and <= '9')
        {
            value = checked(value * 10) + (text[index] - '0');
            // Capping the magnitude at 2,147,483,648 keeps the long from overflowing. A negative
            // value at the cap becomes int.MinValue, and a positive one is clamped below, so
            // "99999999999" gives 2,147,483,647.
            if (value > 2_147_483_648L)
                value = 2_147_483_648L;
            index++;
        }
        value = negative ? -value : value;
        return (int)Math.Clamp(value, int.MinValue, int.MaxValue);
    }
}
