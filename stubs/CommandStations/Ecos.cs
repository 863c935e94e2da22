/*
 * Serves a line-based text protocol over TCP, one task per accepted connection. Each non-blank
 * line goes to Answer, which splits it into a verb and bracket-aware arguments and maps the first
 * argument to an object. That object is the system (1), a manager (10, 11, 26), a roster
 * locomotive (1000 plus its roster index) or an accessory (20000 plus its index in the shared
 * accessories list). Answer then acts on Station and builds the reply. The session list, each
 * session's viewed ids and the accessories list are shared by every connection. They are read and
 * changed only inside ClientAsync's lock on the sessions list, so Tell, called from Answer, relies
 * on that lock when it writes events to the other viewers.
 */
using System.Net.Sockets;
using System.Text;

/// <summary>
/// ECoS over TCP, as EcosDriverRuntime speaks it: one command a line, each answered "&lt;REPLY command&gt;", its
/// object lines and "&lt;END 0 (OK)&gt;" (15 for an unknown object); what changes is told to the connections that
/// view the object as "&lt;EVENT id&gt;" frames. Objects: the system 1 (info, status GO/STOP, go/stop), the
/// locomotive manager 10 (its list: the locomotives the command line names, 1000 upwards), the accessory
/// manager 11 (its list: the accessories switched so far, 20000 upwards, a new one told as LIST_CHANGED;
/// switch[DCCnr|g] switches one by its DCC address), the feedback manager 26 (no modules). A locomotive's
/// control, speed, direction, functions and stop, an accessory's state, are kept.
/// </summary>
internal static class Ecos
{
    private sealed class Session(NetworkStream stream)
    {
        internal HashSet<int> Views { get; } = [];
        internal NetworkStream Stream { get; } = stream;
    }

    internal static async Task ServeAsync(TcpListener listener, Station station, IReadOnlyList<(int Address, string Name)> roster)
    {
        var sessions = new List<Session>();
        var accessories = new List<int>();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ClientAsync(client, station, roster, sessions, accessories));
        }
    }

    private static async Task ClientAsync(TcpClient client, Station station, IReadOnlyList<(int Address, string Name)> roster,
        List<Session> sessions, List<int> accessories)
    {
        using var _ = client;
        var session = new Session(client.GetStream());
        lock (sessions) sessions.Add(session);
        using var reader = new StreamReader(session.Stream, Encoding.UTF8);
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Trim().Length == 0) continue;
                // Replies and events are written under one lock, so no frame cuts into another.
                lock (sessions) session.Stream.Write(Encoding.UTF8.GetBytes(Answer(line.Trim(), session, station, roster, sessions, accessories)));
            }
        }
        catch (IOException) { }
        finally
        {
            lock (sessions) sessions.Remove(session);
        }
    }

    private static string Answer(string command, Session session, Station station, IReadOnlyList<(int Address, string Name)> roster,
        List<Session> sessions, List<int> accessories)
    {
        var open = command.IndexOf('(');
        var verb = open < 0 ? command : command[..open].Trim();
        var arguments = open < 0 ? [] : Split(command[(open + 1)..command.LastIndexOf(')')]);
        var id = arguments.Count > 0 && int.TryParse(arguments[0], out var parsed) ? parsed : -1;
        var lines = new StringBuilder();
        bool Has(string word) => arguments.Skip(1).Contains(word, StringComparer.OrdinalIgnoreCase);
        string? Value(string name) => arguments.Skip(1).FirstOrDefault(argument => argument.StartsWith(name + "[", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..^1];
        var locomotive = id - 1000 is >= 0 and var index && index < roster.Count ? roster[index] : default;
        var accessory = id - 20000 is >= 0 and var slot && slot < accessories.Count ? accessories[slot] : 0;
        var known = id is 1 or 10 or 11 or 26 || locomotive.Address != 0 || accessory != 0;
        if (!known) return $"<REPLY {command}>\n<END 15 (ERR_UNKNOWN_OBJECT)>\n";
        switch (verb)
        {
            case "get" when id == 1 && Has("info"):
                lines.Append("1 ECoS-stand-in\n1 ProtocolVersion[0.5]\n1 ApplicationVersion[1.0.0]\n1 HardwareVersion[1.0]\n");
                break;
            case "get" when id == 1 && Has("status"):
                lines.Append($"1 status[{(station.Power ? "GO" : "STOP")}]\n");
                break;
            case "get" when accessory != 0 && Has("state"):
                lines.Append($"{id} state[{(station.Thrown(accessory) ? 1 : 0)}]\n");
                break;
            case "get" when locomotive.Address != 0:
                var state = station.Locomotive(locomotive.Address);
                lines.Append($"{id} speed[{state.Speed}]\n{id} dir[{(state.Forward ? 0 : 1)}]\n");
                break;
            case "request" when Has("view"):
                session.Views.Add(id);
                break;
            case "release" when Has("view"):
                session.Views.Remove(id);
                break;
            case "request" or "release" when Has("control"):
                break;
            case "queryObjects" when id == 26:
                break;
            case "queryObjects" when id == 11:
                for (var n = 0; n < accessories.Count; n++) lines.Append($"{20000 + n} addr[{accessories[n]}]\n");
                break;
            case "queryObjects" when id == 10:
                for (var n = 0; n < roster.Count; n++)
                    lines.Append($"{1000 + n} addr[{roster[n].Address}] name[\"{roster[n].Name.Replace("\"", "\"\"")}\"] protocol[DCC128]\n");
                break;
            case "set" when id == 1 && (Has("go") || Has("stop")):
                station.SetPower(Has("go"));
                Tell(sessions, null, 1, $"1 status[{(station.Power ? "GO" : "STOP")}]");
                break;
            case "set" when id == 11 && Value("switch") is { Length: > 4 } switched && switched.StartsWith("DCC", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(switched[3..^1], out var address) && switched[^1] is 'r' or 'g':
                station.Throw(address, switched[^1] == 'r');
                var object_ = accessories.IndexOf(address);
                if (object_ < 0)
                {
                    accessories.Add(address);
                    Tell(sessions, null, 11, "11 msg[LIST_CHANGED]");
                }
                else Tell(sessions, null, 20000 + object_, $"{20000 + object_} state[{(switched[^1] == 'r' ? 1 : 0)}]");
                break;
            case "set" when accessory != 0 && Value("state") is "0" or "1":
                station.Throw(accessory, Value("state") == "1");
                Tell(sessions, null, id, $"{id} state[{Value("state")}]");
                break;
            case "set" when locomotive.Address != 0:
                var current = station.Locomotive(locomotive.Address);
                var speed = Has("stop") ? 0 : Value("speed") is { } s && int.TryParse(s, out var step) ? step : current.Speed;
                var forward = Value("dir") is { } d ? d == "0" : current.Forward;
                if (speed != current.Speed || forward != current.Forward) station.Drive(locomotive.Address, speed, forward);
                foreach (var argument in arguments.Skip(1).Where(argument => argument.StartsWith("func[", StringComparison.OrdinalIgnoreCase)))
                {
                    var pair = Split(argument[5..^1]);
                    if (pair.Count == 2 && int.TryParse(pair[0], out var function) && function is >= 0 and <= 31) station.Function(locomotive.Address, function, pair[1] == "1");
                }
                Tell(sessions, session, id, $"{id} speed[{current.Speed}]\n{id} dir[{(current.Forward ? 0 : 1)}]");
                break;
            default:
                return $"<REPLY {command}>\n<END 11 (ERR_UNKNOWN_OPTION)>\n";
        }
        return $"<REPLY {command}>\n{lines}<END 0 (OK)>\n";
    }

    /// <summary>An event on <paramref name="id"/> to every session viewing it but <paramref name="except"/>.</summary>
    private static void Tell(List<Session> sessions, Session? except, int id, string lines)
    {
        var text = Encoding.UTF8.GetBytes($"<EVENT {id}>\n{lines}\n<END 0 (OK)>\n");
        foreach (var viewer in sessions.Where(viewer => viewer != except && viewer.Views.Contains(id)))
        {
            try { viewer.Stream.Write(text); }
            catch (IOException) { }
        }
    }

    /// <summary>Arguments split at the commas outside brackets and quotes.</summary>
    private static List<string> Split(string text)
    {
        var parts = new List<string>();
        var depth = 0;
        var quoted = false;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '"') quoted = !quoted;
            else if (!quoted && text[i] == '[') depth++;
            else if (!quoted && text[i] == ']') depth--;
            else if (!quoted && depth == 0 && text[i] == ',') { parts.Add(text[start..i].Trim()); start = i + 1; }
        }
        parts.Add(text[start..].Trim());
        return parts;
    }
}
