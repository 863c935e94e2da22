using System.Net.Sockets;
using System.Text;

/// <summary>
/// Märklin's CAN frames over TCP, as MarklinDriverRuntime speaks them: thirteen bytes each (command and
/// response bit, hash, length, eight data bytes). The link is a bus: every frame a client writes goes to every
/// client, its writer included, and the station's answers follow with the response bit set. The ping (0x18) is
/// answered with this station's uid, version and device; the status data configuration request (0x1D, index 0)
/// with its description as a stream of packets and a closing frame. Kept and answered: power (system 0x00
/// stop/0x01 go), halt (0x02), a locomotive's emergency stop (0x03), speed (0x04), direction (0x05) and
/// function (0x06), each also asked without a value; an accessory's position (0x0B). Locomotive and accessory
/// uids are the drivers' Motorola, mfx and DCC spaces.
/// </summary>
internal static class Marklin
{
    private const int Device = 0x0000;

    internal static async Task ServeAsync(TcpListener listener, Station station)
    {
        var uid = 0x43530000u | (uint)Random.Shared.Next(1, 0xFFFF);
        var clients = new List<NetworkStream>();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ClientAsync(client, station, uid, clients));
        }
    }

    private static async Task ClientAsync(TcpClient client, Station station, uint uid, List<NetworkStream> clients)
    {
        using var _ = client;
        var stream = client.GetStream();
        lock (clients) clients.Add(stream);
        var frame = new byte[13];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(frame);
                lock (clients)
                {
                    foreach (var answer in Answer([.. frame], station, uid).Prepend([.. frame]))
                        foreach (var to in clients)
                        {
                            try { to.Write(answer); }
                            catch (IOException) { }
                        }
                }
            }
        }
        catch (Exception error) when (error is IOException or EndOfStreamException) { }
        finally
        {
            lock (clients) clients.Remove(stream);
        }
    }

    private static IEnumerable<byte[]> Answer(byte[] frame, Station station, uint uid)
    {
        var command = (frame[0] & 0x01) << 7 | frame[1] >> 1;
        if ((frame[1] & 0x01) != 0) return [];
        var hash = frame[2] << 8 | frame[3];
        var length = frame[4];
        var data = frame.AsSpan(5, length).ToArray();
        var target = length >= 4 ? (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]) : 0;
        byte[] Reply(params byte[] body) => Build(command, hash, body);
        switch (command)
        {
            case 0x18 when length == 0:
                var stationHash = (int)((uid >> 16 ^ uid) & 0xFFFF | 0x300) & ~0x80;
                return [Build(0x18, stationHash, [.. Uid(uid), 1, 0, Device >> 8, Device & 0xFF])];
            case 0x00 when length >= 5 && data[4] is 0x00 or 0x01:
                station.SetPower(data[4] == 0x01);
                return [Reply(data)];
            case 0x00 when length >= 5 && data[4] == 0x02:
                station.StopAll();
                return [Reply(data)];
            case 0x00 when length >= 5 && data[4] == 0x03 && Locomotive(target) is { } stopped:
                station.Drive(stopped, 0, station.Locomotive(stopped).Forward);
                return [Reply(data)];
            case 0x04 when Locomotive(target) is { } address:
                var locomotive = station.Locomotive(address);
                if (length == 6)
                {
                    var system = data[4] << 8 | data[5];
                    var speed = system <= 0 ? 0 : Math.Min(127, 1 + (Math.Min(system, 1023) - 1 + 4) / 8 + 1);
                    station.Drive(address, speed, locomotive.Forward);
                }
                var units = locomotive.Speed <= 1 ? 0 : Math.Min(1000, 1 + (Math.Min(locomotive.Speed, 127) - 2) * 8);
                return [Reply([.. data[..4], (byte)(units >> 8), (byte)units])];
            case 0x05 when Locomotive(target) is { } address:
                var turned = station.Locomotive(address);
                if (length == 5 && data[4] is 1 or 2 or 3)
                    station.Drive(address, turned.Speed, data[4] == 3 ? !turned.Forward : data[4] == 1);
                return [Reply([.. data[..4], turned.Forward ? (byte)1 : (byte)2])];
            case 0x06 when length >= 5 && Locomotive(target) is { } address && data[4] <= 31:
                if (length >= 6) station.Function(address, data[4], data[5] != 0);
                var on = (station.Locomotive(address).Functions >> data[4] & 1) != 0;
                return [Reply([.. data[..5], on ? (byte)1 : (byte)0])];
            case 0x0B when length is 6 or 8 && Accessory(target) is { } accessory:
                if (data[5] == 1) station.Throw(accessory, data[4] == 0);
                return [Reply(data)];
            case 0x1D when length == 5 && data[4] == 0:
                var description = new byte[32];
                description[0] = 0; // measurement channels
                Encoding.ASCII.GetBytes("stand-in").CopyTo(description, 8);
                Encoding.ASCII.GetBytes("CommandStations").CopyTo(description, 16);
                var packets = Enumerable.Range(0, description.Length / 8)
                    .Select(n => Build(0x1D, n + 1, description.AsSpan(n * 8, 8).ToArray())).ToList();
                packets.Add(Build(0x1D, hash, [.. Uid(uid), 0, (byte)(description.Length / 8)]));
                return packets;
            default:
                return [];
        }
    }

    /// <summary>A locomotive uid to its address in its space (Motorola 1..1023, mfx 0x4000.., DCC 0xC000..).</summary>
    private static int? Locomotive(uint uid) => uid switch
    {
        >= 1 and <= 0x03FF => (int)uid,
        >= 0x4001 and <= 0x7FFF => (int)(uid - 0x4000),
        >= 0xC001 and <= 0xFFFF => (int)(uid - 0xC000),
        _ => null,
    };

    /// <summary>An accessory uid to its address (Motorola 0x3000.., DCC 0x3800..), one-based.</summary>
    private static int? Accessory(uint uid) => uid switch
    {
        >= 0x3000 and <= 0x33FF => (int)(uid - 0x3000) + 1,
        >= 0x3800 and <= 0x3FFF => (int)(uid - 0x3800) + 1,
        _ => null,
    };

    private static byte[] Uid(uint uid) => [(byte)(uid >> 24), (byte)(uid >> 16), (byte)(uid >> 8), (byte)uid];

    /// <summary>A response frame: command with the response bit, hash, length and data.</summary>
    private static byte[] Build(int command, int hash, byte[] data)
    {
        var frame = new byte[13];
        frame[0] = (byte)(command >> 7 & 0x01);
        frame[1] = (byte)(command << 1 & 0xFE | 1);
        frame[2] = (byte)(hash >> 8);
        frame[3] = (byte)hash;
        frame[4] = (byte)data.Length;
        data.CopyTo(frame, 5);
        return frame;
    }
}
