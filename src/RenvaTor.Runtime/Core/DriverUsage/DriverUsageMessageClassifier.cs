/*
 * Turns the raw bytes a driver writes and reads into short message names, passing each name with a
 * sent-or-received flag to a DriverUsageMessage callback. For picks a classifier by driver code
 * and builds a new instance on every call, so each caller gets its own buffers. Most classifiers
 * keep separate state for the sent and received streams, because one message can arrive split
 * across several calls and the two directions must not mix. Names take three forms: the hex of a
 * leading byte such as "0xA5", a bracketed tag such as "<t>", or a short printable token.
 */
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.DriverUsage;

internal abstract class DriverUsageMessageClassifier
{
    internal abstract void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report);

    internal abstract void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report);

    /// <summary>
    /// An unrecognised code yields null, so callers must cope with having no classifier. HSI88 uses
    /// the generic line classifier, with carriage return (13) as terminator and the line's first
    /// character as its name.
    /// </summary>
    internal static DriverUsageMessageClassifier For(string driverCode) => driverCode switch
    {
        "LOCONET" or "LOCONET_BDL" => new LocoNetMessages(),
        "NCE" => new NceMessages(),
        "DCC_EX" => new DccExMessages(),
        "XPRESSNET" => new XpressNetMessages(),
        "Z21" => new Z21Messages(),
        "ESU" => new EcosMessages(),
        "MAERKLIN" => new MarklinMessages(),
        "JMRI" => new JmriMessages(),
        "HSI88" => new LineMessages((byte)13, FirstLetter),
        "SIMULATOR" => new SimulatorMessages(),
        "MQTT" => new MqttMessages(),
        _ => null,
    };

    /// <summary>
    /// The mask keeps any int inside the 256-entry table: 0x1A5 gives "0xA5" and -1 gives "0xFF".
    /// </summary>
    internal static string Byte(int value) => Hex[value & 0xff];

    /// <summary>
    /// Truncation happens before the check, so characters past the maximum are never inspected. A
    /// space or control character inside the kept part rejects the whole token, so "SET LOCO"
    /// returns null while "  throttle " returns "throttle".
    /// </summary>
    internal static string Token(ReadOnlySpan<char> text, int maximum = 24)
    {
        text = text.Trim();
        if (text.IsEmpty) return null;
        if (text.Length > maximum) text = text[..maximum];
        foreach (char character in text)
        {
            if (character is < '!' or > '~') return null;
        }
        return text.ToString();
    }

    /// <summary>
    /// An empty line, or one starting with a non-printable byte, has no name and is not reported.
    /// </summary>
    private static string FirstLetter(byte[] line) =>
        line.Length == 0 || line[0] is < (byte)'!' or > (byte)'~' ? null : ((char)line[0]).ToString();

    /// <summary>
    /// Built once as upper-case, invariant-culture two-digit hex, so Byte never allocates or
    /// formats per call.
    /// </summary>
    private static readonly string[] Hex = [.. Enumerable.Range(0, 256).Select(value =>
        "0x" + value.ToString("X2", System.Globalization.CultureInfo.InvariantCulture))];

    private sealed class MqttMessages : DriverUsageMessageClassifier
    {
        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report) => Report(packet, true, report);

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report) => Report(bytes, false, report);

        /// <summary>
        /// Indexed by the high four bits of an MQTT fixed-header byte. Those bits range only from 0
        /// to 15, so the 16 entries cover every value, and the reserved values 0 and 15 map to
        /// null.
        /// </summary>
        private static readonly string[] Types =
        [
            null, "CONNECT", "CONNACK", "PUBLISH", "PUBACK", "PUBREC", "PUBREL", "PUBCOMP",
            "SUBSCRIBE", "SUBACK", "UNSUBSCRIBE", "UNSUBACK", "PINGREQ", "PINGRESP", "DISCONNECT", null
        ];

        private static void Report(ReadOnlySpan<byte> packet, bool transmitted, DriverUsageMessage report)
        {
            if (packet.IsEmpty) return;
            // Each call is treated as one packet, and only its first byte is read.
            string type = Types[packet[0] >> 4];
            if (type is not null) report(type, transmitted);
        }
    }

    private sealed class LocoNetMessages : DriverUsageMessageClassifier
    {
        /// <summary>
        /// Separate decoders keep a partial frame in one direction from being joined with bytes
        /// from the other.
        /// </summary>
        private readonly LocoNetFrameDecoder sent = new();
        private readonly LocoNetFrameDecoder received = new();

        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report)
        {
            // Only complete frames are reported, each named by the hex of its first byte.
            foreach (byte[] frame in sent.Push(packet)) report(Byte(frame[0]), true);
        }

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report)
        {
            foreach (byte[] frame in received.Push(bytes)) report(Byte(frame[0]), false);
        }
    }

    /// <summary>
    /// Replies carry no command byte of their own, so each one is paired with
    /// the oldest outstanding command once as many bytes as that command
    /// answers with have arrived.
    /// </summary>
    private sealed class NceMessages : DriverUsageMessageClassifier
    {
        private const int MaximumOutstanding = 256;

        /// <summary>
        /// Commands still waiting for a reply, each with the number of reply bytes it needs;
        /// arrived counts the bytes already seen for the command at the head.
        /// </summary>
        private readonly Queue<(byte Command, int Need)> outstanding = new();
        private int arrived;

        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report)
        {
            if (packet.IsEmpty) return;
            byte command = packet[0];
            report(Byte(command), true);
            // An unanswered application must not grow without bound.
            if (outstanding.Count >= MaximumOutstanding) { outstanding.Clear(); arrived = 0; }
            // For example, sending 0xAA queues a need of 3, and any command not listed expects a
            // single reply byte.
            int need = command switch { 0xaa => 3, 0x9b => 2, 0xa1 or 0xa9 => 2, _ => 1 };
            outstanding.Enqueue((command, need));
        }

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report)
        {
            int available = bytes.Length;
            // Bytes that arrive with nothing outstanding are dropped uncounted. One call can
            // complete several queued replies in turn.
            while (available > 0 && outstanding.TryPeek(out var expected))
            {
                int part = Math.Min(available, expected.Need - arrived);
                arrived += part;
                available -= part;
                // A partial reply leaves arrived set, so the next call resumes it. After sending
                // 0xAA, 2 received bytes stop here with arrived at 2; a later byte makes 3,
                // dequeues the command and reports "0xAA" as received.
                if (arrived < expected.Need) return;
                outstanding.Dequeue();
                arrived = 0;
                report(Byte(expected.Command), false);
            }
        }
    }

    private sealed class DccExMessages : DriverUsageMessageClassifier
    {
        private readonly DccExFrameReader sent = new();
        private readonly DccExFrameReader received = new();

        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report) => Report(sent.Append(packet), true, report);

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report) => Report(received.Append(bytes), false, report);

        private static void Report(IReadOnlyList<string> frames, bool transmitted, DriverUsageMessage report)
        {
            foreach (string frame in frames)
            {
                var body = frame.AsSpan().TrimStart();
                // The first printable character after leading whitespace names the frame, so a
                // frame " t 3 50 1" is reported as "<t>"; a blank frame is skipped.
                if (!body.IsEmpty && body[0] is >= '!' and <= '~') report($"<{body[0]}>", transmitted);
            }
        }
    }

    private sealed class XpressNetMessages : DriverUsageMessageClassifier
    {
        private readonly XpressNetFrameReader sent = new();
        private readonly XpressNetFrameReader received = new();

        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report) => Read(sent, packet, true, report);

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report) => Read(received, bytes, false, report);

        private static void Read(XpressNetFrameReader reader, ReadOnlySpan<byte> bytes, bool transmitted, DriverUsageMessage report)
        {
            foreach (byte value in bytes)
            {
                // Bytes go to the reader one at a time, and only a returned non-empty array counts
                // as a frame, named by its first byte.
                byte[] frame = reader.Read(value);
                if (frame is { Length: > 0 }) report(Byte(frame[0]), transmitted);
            }
        }
    }

    private sealed class Z21Messages : DriverUsageMessageClassifier
    {
        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report) => Read(packet, true, report);

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report) => Read(bytes, false, report);

        private static void Read(ReadOnlySpan<byte> datagram, bool transmitted, DriverUsageMessage report)
        {
            List<ArraySegment<byte>> packets;
            // Each call is split as one whole datagram, and a datagram Split rejects is dropped
            // without any report.
            try { packets = Z21Packets.Split(datagram.ToArray()); }
            catch (InvalidDataException) { return; }
            foreach (ArraySegment<byte> packet in packets)
            {
                // The header is read little-endian from bytes 2 and 3: a packet 07 00 40 00 21 …
                // gives 0x0040, reported as "0x0040/0x21".
                int header = packet[2] | (packet[3] << 8);
                string name = "0x" + header.ToString("X4", System.Globalization.CultureInfo.InvariantCulture);
                // X-Header 0x40 is the one header shared by every X-Bus request.
                report(header == 0x40 && packet.Count > 4 ? name + "/" + Byte(packet[4]) : name, transmitted);
            }
        }
    }

    private sealed class EcosMessages : DriverUsageMessageClassifier
    {
        private readonly EcosFrameReader received = new();
        /// <summary>
        /// Collects the current outgoing text line up to its newline. Carriage returns are dropped,
        /// and characters past 4096 are ignored until the next newline.
        /// </summary>
        private readonly StringBuilder line = new();

        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report)
        {
            foreach (byte value in packet)
            {
                if (value == (byte)'\n')
                {
                    string text = line.ToString();
                    line.Clear();
                    // The name is the text before the first '(', and it must be non-empty: "get(1,
                    // name)" reports "get", while "(x)" or a line with no '(' reports nothing.
                    int paren = text.IndexOf('(');
                    if (paren > 0 && Token(text.AsSpan(0, paren)) is { } name) report(name, true);
                }
                else if (value != (byte)'\r' && line.Length < 4096) line.Append((char)value);
            }
        }

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report)
        {
            // Events are all counted as "EVENT"; a reply carries its command when that is a valid
            // token and is otherwise just "REPLY".
            foreach (var frame in received.Append(bytes))
                report(frame.Kind == EcosFrameKind.Event ? "EVENT" :
                    Token(frame.Command) is { } command ? "REPLY " + command : "REPLY", false);
        }
    }

    private sealed class MarklinMessages : DriverUsageMessageClassifier
    {
        private readonly MarklinFrameReader sent = new();
        private readonly MarklinFrameReader received = new();

        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report) => Report(sent.Append(packet), true, report);

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report) => Report(received.Append(bytes), false, report);

        private static void Report(IReadOnlyList<MarklinFrame> frames, bool transmitted, DriverUsageMessage report)
        {
            // A response frame gets an "r" suffix, so command 0x31 is "0x31" when sent as a
            // request and "0x31r" as a response.
            foreach (MarklinFrame frame in frames) report(Byte(frame.Command) + (frame.Response ? "r" : ""), transmitted);
        }
    }

    /// <summary>
    /// JMRI names a message in its top-level "type". An array counts as
    /// "list", an object without that key as "object".
    /// </summary>
    private sealed class JmriMessages : DriverUsageMessageClassifier
    {
        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report) => Read(packet, true, report);

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report) => Read(bytes, false, report);

        private static void Read(ReadOnlySpan<byte> message, bool transmitted, DriverUsageMessage report)
        {
            try
            {
                // Each call must hold one complete JSON document. A truncated or malformed one
                // raises JsonException, which is caught below, so nothing is reported.
                var reader = new Utf8JsonReader(message, new() { MaxDepth = 64 });
                if (!reader.Read()) return;
                if (reader.TokenType == JsonTokenType.StartArray) { report("list", transmitted); return; }
                if (reader.TokenType != JsonTokenType.StartObject) return;
                // The loop ends at the root object's closing brace, the only EndObject at depth 0.
                while (reader.Read() && !(reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == 0))
                {
                    // Only a "type" directly under the root counts, since nested objects and
                    // arrays are skipped whole below.
                    if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1 && reader.ValueTextEquals("type"u8))
                    {
                        // A "type" that is not a string, or is not a valid token, ends the read
                        // with no report at all, not even "object".
                        if (reader.Read() && reader.TokenType == JsonTokenType.String &&
                            Token(reader.GetString()) is { } name) report(name, transmitted);
                        return;
                    }
                    // Skipping a nested container keeps its keys, including any inner "type", from
                    // being seen at the top level.
                    if ((reader.TokenType == JsonTokenType.StartObject || reader.TokenType == JsonTokenType.StartArray) && reader.CurrentDepth >= 1) reader.Skip();
                }
                // Reached only when the root object has no top-level "type".
                report("object", transmitted);
            }
            catch (JsonException) { }
        }
    }

    private sealed class LineMessages(byte terminator, Func<byte[], string> name)
        : DriverUsageMessageClassifier
    {
        private const int MaximumLine = 512;
        private readonly List<byte> sent = new();
        private readonly List<byte> received = new();

        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report) => Read(sent, packet, true, report);

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report) => Read(received, bytes, false, report);

        private void Read(List<byte> line, ReadOnlySpan<byte> bytes, bool transmitted, DriverUsageMessage report)
        {
            foreach (byte value in bytes)
            {
                // The terminator is tested before the CR/LF filter, so a carriage-return
                // terminator such as HSI88's still ends the line. The name function also receives
                // empty lines and decides whether they count.
                if (value == terminator)
                {
                    if (name(line.ToArray()) is { } result) report(result, transmitted);
                    line.Clear();
                }
                else if (value is not (byte)'\n' and not (byte)'\r')
                {
                    // A line that reaches 512 bytes is discarded and collection restarts. For
                    // example, 600 bytes without a terminator leave only the last 88, and the name
                    // comes from those.
                    if (line.Count >= MaximumLine) line.Clear();
                    line.Add(value);
                }
            }
        }
    }

    /// <summary>
    /// A sent line counts only with the '&gt;' direction byte, a received
    /// one only with '&lt;'.
    /// </summary>
    private sealed class SimulatorMessages : DriverUsageMessageClassifier
    {
        private readonly List<byte> sent = new();
        private readonly List<byte> received = new();

        internal override void Sent(ReadOnlySpan<byte> packet, DriverUsageMessage report) => Read(sent, packet, true, report);

        internal override void Received(ReadOnlySpan<byte> bytes, DriverUsageMessage report) => Read(received, bytes, false, report);

        private static void Read(List<byte> line, ReadOnlySpan<byte> bytes, bool transmitted, DriverUsageMessage report)
        {
            foreach (byte value in bytes)
            {
                if (value != (byte)'\n')
                {
                    // The same 512-byte reset as the line classifier. Carriage returns are kept
                    // here and become part of the line.
                    if (line.Count >= 512) line.Clear();
                    line.Add(value);
                    continue;
                }
                // The line must parse as a frame, its direction byte must match the stream it came
                // from, and its command must be a valid token; otherwise it is not reported. The
                // line is cleared whether or not it was reported.
                if (SimulatorFrames.TryRead(line.ToArray(), out byte direction, out string command, out _) && (transmitted ? direction == (byte)'>' : direction == (byte)'<') &&
                    Token(command) is { } name) report(name, transmitted);
                line.Clear();
            }
        }
    }
}
