/*
 * Answers Z21 clients over UDP from the shared Station: each datagram is split into its
 * length-prefixed records, and each record's answers go to the sender or to every subscribed
 * endpoint.
 */
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Z21 over UDP, as Z21DriverRuntime speaks it: little-endian length-prefixed records, the locomotive and
/// accessory traffic in XBus records (0x40) closed by an XOR checksum. Serial number (0x10) and hardware
/// information (0x1A) answer the handshake; the system state (0x85 → 0x84) and feedback groups (0x81 → 0x80)
/// the interrogation; in XBus the status (21 24 → 62 22), power (21 81/21 80 → 61 01/61 00, to every
/// subscribed client), stop of everything (80 → 81 00), firmware (F1 0A → F3 0A), a locomotive's drive,
/// function and emergency stop (E4 13, E4 F8, 92 → its locomotive information EF), its information (E3 F0)
/// and an accessory (53, answered with its turnout information 43). Anything else is answered 61 82.
/// </summary>
internal static class Z21
{
    private const int Firmware = 0x143, HardwareType = 0x201;

    internal static async Task ServeAsync(UdpClient socket, Station station)
    {
        // The serial number is random on each run, whereas a real Z21 always reports its own fixed
        // serial number.
        var serial = (uint)Random.Shared.Next(1, int.MaxValue);
        var subscribed = new HashSet<IPEndPoint>();
        while (true)
        {
            UdpReceiveResult received;
            try { received = await socket.ReceiveAsync(); }
            catch (SocketException) { continue; }
            var from = received.RemoteEndPoint;
            var bytes = received.Buffer;
            for (var offset = 0; offset + 4 <= bytes.Length;)
            {
                var length = bytes[offset] | bytes[offset + 1] << 8;
                if (length < 4 || offset + length > bytes.Length) break;
                var header = bytes[offset + 2] | bytes[offset + 3] << 8;
                var data = bytes.AsSpan(offset + 4, length - 4).ToArray();
                offset += length;
                foreach (var (to, record) in Answer(header, data, from, station, serial, subscribed))
                    await socket.SendAsync(record, to);
            }
        }
    }

    private static IEnumerable<(IPEndPoint To, byte[] Record)> Answer(int header, byte[] data, IPEndPoint from,
        Station station, uint serial, HashSet<IPEndPoint> subscribed)
    {
        IEnumerable<(IPEndPoint, byte[])> ToAll(byte[] record) =>
            subscribed.Contains(from) ? subscribed.Select(to => (to, record)) : subscribed.Select(to => (to, record)).Append((from, record));
        switch (header)
        {
            case 0x10:
                return [(from, Record(0x10, BitConverter.GetBytes(serial)))];
            case 0x1A:
                return [(from, Record(0x1A, [.. BitConverter.GetBytes(HardwareType), .. BitConverter.GetBytes(Firmware)]))];
            // The broadcast flags carried in the data are ignored, so any 0x50 subscribes the
            // sender to every broadcast; a real Z21 sends only the kinds its flags select.
            case 0x50:
                subscribed.Add(from);
                return [];
            case 0x30:
                subscribed.Remove(from);
                return [];
            case 0x85:
                var state = new byte[16];
                state[10] = station.Power ? (byte)0x30 : (byte)0; // track voltage 12.336 V, mV little-endian
                state[11] = station.Power ? (byte)0x30 : (byte)0;
                state[12] = station.Power ? (byte)0 : (byte)0x02;
                return [(from, Record(0x84, state))];
            // Every feedback group reads as ten bytes of inactive inputs in this stub, whereas a
            // real Z21 reports what its detectors sense.
            case 0x81 when data.Length == 1:
                return [(from, Record(0x80, [data[0], .. new byte[10]]))];
            case 0x40 when data.Length >= 2 && Xor(data) == 0:
                return XBus(data[..^1], from, station, ToAll);
            default:
                return [];
        }
    }

    private static IEnumerable<(IPEndPoint, byte[])> XBus(byte[] message, IPEndPoint from, Station station,
        Func<byte[], IEnumerable<(IPEndPoint, byte[])>> toAll)
    {
        int Address(int high) => message[high] != 0 ? (message[high] & 0x3F) << 8 | message[high + 1] : message[high + 1];
        switch (message)
        {
            case [0x21, 0x24]:
                return [(from, XBusRecord([0x62, 0x22, station.Power ? (byte)0 : (byte)0x02]))];
            case [0x21, 0x81 or 0x80]:
                station.SetPower(message[1] == 0x81);
                return toAll(XBusRecord([0x61, station.Power ? (byte)0x01 : (byte)0x00]));
            case [0x80]:
                station.StopAll();
                return toAll(XBusRecord([0x81, 0x00]));
            case [0xF1, 0x0A]:
                return [(from, XBusRecord([0xF3, 0x0A, Firmware >> 8, Firmware & 0xFF]))];
            case [0xE4, 0x13, _, _, var speed]:
                station.Drive(Address(2), speed & 0x7F, (speed & 0x80) != 0);
                return toAll(LocomotiveInformation(station.Locomotive(Address(2))));
            case [0xE4, 0xF8, _, _, var function] when (function & 0x3F) <= 31:
                station.Function(Address(2), function & 0x3F, (function & 0x40) != 0);
                return toAll(LocomotiveInformation(station.Locomotive(Address(2))));
            case [0x92, _, _]:
                var stopped = station.Locomotive(Address(1));
                station.Drive(stopped.Address, 1, stopped.Forward);
                return toAll(LocomotiveInformation(stopped));
            case [0xE3, 0xF0, _, _]:
                return [(from, LocomotiveInformation(station.Locomotive(Address(2))))];
            case [0x53, var high, var low, var output]:
                var address = (high << 8 | low) + 1;
                if ((output & 0x08) == 0) return [];
                station.Throw(address, (output & 0x01) != 0);
                return toAll(XBusRecord([0x43, high, low, (output & 0x01) != 0 ? (byte)2 : (byte)1]));
            case [0x43, var high, var low]:
                return [(from, XBusRecord([0x43, high, low, station.Thrown((high << 8 | low) + 1) ? (byte)2 : (byte)1]))];
            default:
                return [(from, XBusRecord([0x61, 0x82]))];
        }
    }

    /// <summary>LAN_X_LOCO_INFO: address, 128 steps, speed with the direction bit, F0..F4, F5..F12, F13..F20, F21..F28, F29..F31.</summary>
    private static byte[] LocomotiveInformation(Locomotive locomotive)
    {
        var address = locomotive.Address;
        var functions = locomotive.Functions;
        return XBusRecord([0xEF, address < 128 ? (byte)0 : (byte)(address >> 8 & 0x3F | 0xC0), (byte)(address & 0xFF), 0x04,
            (byte)(locomotive.Speed & 0x7F | (locomotive.Forward ? 0x80 : 0)),
            (byte)((functions & 1) << 4 | functions >> 1 & 0x0F), (byte)(functions >> 5), (byte)(functions >> 13),
            (byte)(functions >> 21), (byte)(functions >> 29 & 0x07)]);
    }

    private static byte[] XBusRecord(byte[] message) => Record(0x40, [.. message, Xor(message)]);

    private static byte[] Record(int header, byte[] data) =>
        [(byte)(data.Length + 4), (byte)(data.Length + 4 >> 8), (byte)header, (byte)(header >> 8), .. data];

    private static byte Xor(ReadOnlySpan<byte> bytes)
    {
        byte value = 0;
        foreach (var b in bytes) value ^= b;
        return value;
    }
}
