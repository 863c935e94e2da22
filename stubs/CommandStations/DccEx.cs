using System.Net.Sockets;
using System.Text;

/// <summary>
/// DCC-EX over TCP, as DccExDriverRuntime speaks it: "&lt;...&gt;" text frames. &lt;s&gt; answers the power,
/// the station line and every turnout's state; &lt;Q&gt; the active sensors (none here); &lt;1&gt;/&lt;0&gt; power;
/// &lt;t cab speed dir&gt; a throttle (DCC-EX's -1..126, -1 the emergency stop); &lt;F cab function state&gt;;
/// &lt;a address state&gt; an accessory, answered with its turnout state &lt;H address state&gt;; &lt;!&gt; stops
/// every locomotive. Anything else is refused with &lt;X&gt;.
/// </summary>
internal static class DccEx
{
    internal static async Task ServeAsync(TcpListener listener, Station station)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ClientAsync(client, station));
        }
    }

    private static async Task ClientAsync(TcpClient client, Station station)
    {
        using var _ = client;
        var stream = client.GetStream();
        var buffer = new byte[1024];
        var frame = new StringBuilder();
        var open = false;
        try
        {
            int count;
            while ((count = await stream.ReadAsync(buffer)) > 0)
            {
                var answer = new StringBuilder();
                foreach (var value in buffer.AsSpan(0, count))
                {
                    if (value == '<') { frame.Clear(); open = true; }
                    else if (value == '>' && open) { open = false; Answer(frame.ToString().Trim(), station, answer); }
                    else if (open) frame.Append((char)value);
                }
                if (answer.Length > 0) await stream.WriteAsync(Encoding.ASCII.GetBytes(answer.ToString()));
            }
        }
        catch (IOException) { }
    }

    private static void Answer(string command, Station station, StringBuilder answer)
    {
        var fields = command.Length > 1 ? command[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries) : [];
        int Number(int index) => index < fields.Length && int.TryParse(fields[index], out var value) ? value : int.MinValue;
        switch (command.Length == 0 ? ' ' : command[0])
        {
            case 's':
                answer.Append(station.Power ? "<p1>" : "<p0>");
                answer.Append("<iDCC-EX V-5.0.0 / CommandStations stand-in>");
                lock (station)
                    foreach (var (address, thrown) in station.Turnouts) answer.Append($"<H {address} {(thrown ? 1 : 0)}>");
                return;
            case 'Q':
                return;
            case '1' or '0' when command.Length == 1:
                station.SetPower(command == "1");
                answer.Append(station.Power ? "<p1>" : "<p0>");
                return;
            case 't' when Number(0) > 0 && Number(1) is >= -1 and <= 126 && Number(2) is 0 or 1:
                // -1..126 back to the drivers' 0..127 scale: 0 stop, -1 the emergency stop (1), n moving (n + 1).
                var speed = Number(1) switch { 0 => 0, -1 => 1, var n => n + 1 };
                station.Drive(Number(0), speed, Number(2) == 1);
                answer.Append($"<T {Number(0)} {Number(1)} {Number(2)}>");
                return;
            case 'F' when Number(0) > 0 && Number(1) is >= 0 and <= 68 && Number(2) is 0 or 1:
                station.Function(Number(0), Number(1), Number(2) == 1);
                return;
            case 'a' when Number(0) is >= 1 and <= 2044 && Number(1) is 0 or 1:
                station.Throw(Number(0), Number(1) == 1);
                answer.Append($"<H {Number(0)} {Number(1)}>");
                return;
            case '!' when command.Length == 1:
                station.StopAll();
                return;
            default:
                answer.Append("<X>");
                return;
        }
    }
}
