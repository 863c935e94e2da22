/// <summary>
/// XpressNet over the serial interface, as XpressNetDriverRuntime speaks it: each message behind 0xFF 0xFE, its
/// length in the header's low nibble, closed by an XOR checksum. The interface's version (F0 → 02), the
/// station's version (21 21 → 63 21) and status (21 24 → 62 22) answer the handshake; power (21 81/21 80 →
/// 61 01/61 00), stop of everything (80 → 81 00), a locomotive's speed (E4 13), function groups (E4 20..28)
/// and emergency stop (92) are kept and answered "sent" (01 04); its information (E3 00 → E4); an accessory
/// output (52) is kept and reported as the decoder's turnout feedback (42); a feedback encoder (42) answers
/// its four inputs (none active here). Anything else is answered 61 82.
/// </summary>
internal static class XpressNet
{
    internal static void Serve(Pty line, Station station)
    {
        var buffer = new byte[256];
        var message = new List<byte>();
        var prefix = 0;
        while (true)
        {
            var count = line.Read(buffer);
            foreach (var value in buffer.AsSpan(0, count))
            {
                // 0xFF 0xFE (or 0xFD) ahead of every message; the next byte is the header, whatever its value.
                if (message.Count == 0 && prefix < 2)
                {
                    prefix = value == 0xFF ? 1 : prefix == 1 && value is 0xFE or 0xFD ? 2 : 0;
                    continue;
                }
                message.Add(value);
                if (message.Count < (message[0] & 0x0F) + 2) continue;
                var frame = message.ToArray();
                message.Clear();
                prefix = 0;
                if (Xor(frame) != 0) continue;
                foreach (var answer in Answer(frame[..^1], station)) line.Write(answer);
            }
        }
    }

    private static IEnumerable<byte[]> Answer(byte[] message, Station station)
    {
        int Address(int high) => message[high] != 0 ? (message[high] & 0x3F) << 8 | message[high + 1] : message[high + 1];
        var sent = Frame(0xFE, [0x01, 0x04]);
        switch (message)
        {
            case [0xF0]:
                return [Frame(0xFE, [0x02, 0x10, 0x10])];
            case [0x21, 0x21]:
                return [Frame(0xFE, [0x63, 0x21, 0x36, 0x7F])];
            case [0x21, 0x24]:
                return [Frame(0xFE, [0x62, 0x22, station.Power ? (byte)0 : (byte)0x01])];
            case [0x21, 0x81 or 0x80]:
                station.SetPower(message[1] == 0x81);
                return [Frame(0xFD, [0x61, station.Power ? (byte)0x01 : (byte)0x00])];
            case [0x80]:
                station.StopAll();
                return [Frame(0xFD, [0x81, 0x00])];
            case [0xE4, 0x13, _, _, var speed]:
                station.Drive(Address(2), speed & 0x7F, (speed & 0x80) != 0);
                return [sent];
            case [0xE4, 0x20 or 0x21 or 0x22, _, _, var bits]:
                var (first, count) = message[1] switch { 0x20 => (0, 5), 0x21 => (5, 4), _ => (9, 4) };
                for (var function = first; function < first + count; function++)
                    station.Function(Address(2), function, (bits & (function == 0 ? 0x10 : 1 << (function - (first == 0 ? 1 : first)))) != 0);
                return [sent];
            case [0x92, _, _]:
                var stopped = station.Locomotive(Address(1));
                station.Drive(stopped.Address, 1, stopped.Forward);
                return [sent];
            case [0xE3, 0x00, _, _]:
                var locomotive = station.Locomotive(Address(2));
                var functions = locomotive.Functions;
                return [Frame(0xFE, [0xE4, 0x04, (byte)(locomotive.Speed & 0x7F | (locomotive.Forward ? 0x80 : 0)),
                    (byte)((functions & 1) << 4 | functions >> 1 & 0x0F), (byte)(functions >> 5)])];
            case [0x52, var decoder, var output]:
                if ((output & 0x08) == 0) return [sent];
                var address = decoder * 4 + (output >> 1 & 0x03) + 1;
                station.Throw(address, (output & 0x01) != 0);
                return [sent, Frame(0xFD, [0x42, decoder, Turnouts(decoder, (output & 0x04) != 0, station)])];
            case [0x42, var encoder, var nibble] when (nibble & 0xFE) == 0x80:
                return [Frame(0xFE, [0x42, encoder, (byte)(0x40 | (nibble & 0x01) << 4)])];
            default:
                return [Frame(0xFE, [0x61, 0x82])];
        }
    }

    /// <summary>One nibble of a turnout decoder (no feedback): its two outputs, 01 closed, 10 thrown.</summary>
    private static byte Turnouts(byte decoder, bool upper, Station station)
    {
        var first = decoder * 4 + (upper ? 2 : 0) + 1;
        int State(int address) => station.Thrown(address) ? 0b10 : 0b01;
        return (byte)((upper ? 0x10 : 0) | State(first + 1) << 2 | State(first));
    }

    private static byte[] Frame(byte marker, byte[] message) => [0xFF, marker, .. message, Xor(message)];

    private static byte Xor(ReadOnlySpan<byte> bytes)
    {
        byte value = 0;
        foreach (var b in bytes) value ^= b;
        return value;
    }
}
