// A stand-in for the command stations the program drives, which cannot be had here. It is no command station and
// drives no railway: written from what the program's own drivers (src/RenvaTor.Runtime/Core: LocoNetConnectionRuntime,
// XpressNetDriverRuntime, NceDriverRuntime, DccExDriverRuntime, EcosDriverRuntime, MarklinDriverRuntime,
// Z21DriverRuntime and their packet classes) send and read, each kind on its own link: LocoNet, XpressNet and NCE
// over a pseudo-terminal it opens itself, DCC-EX, ECoS and Märklin over TCP and Z21 over UDP on 127.0.0.1. Each
// kind keeps what a command set (track power, a turnout's position, a locomotive's speed, direction and
// functions) and answers reads from that; it starts with power off, no turnout commanded and no locomotive driven.
//
// Usage: CommandStations [--loconet[=LINK]] [--xpressnet[=LINK]] [--nce[=LINK]] [--dcc-ex[=PORT]] [--ecos[=PORT]]
//        [--marklin[=PORT]] [--z21[=PORT]] [--ecos-locomotive=ADDRESS:NAME]... [--log]
// A serial kind prints the device path its connection names ("loconet /dev/pts/3"), with LINK also a symbolic
// link of that name to it; a network kind listens on 127.0.0.1 at PORT (its usual port without one, any free port
// for 0) and prints "dcc-ex 127.0.0.1:2560". Then "ready". The ECoS locomotive list is the --ecos-locomotive ones,
// in order. --log writes each kept change on standard error. It runs until it is stopped (Ctrl+C).
using System.Net;
using System.Net.Sockets;

var kinds = new Dictionary<string, string?>();
var roster = new List<(int Address, string Name)>();
var log = false;
foreach (var argument in args)
{
    var (name, value) = argument.IndexOf('=') is var at and > 0 ? (argument[..at], argument[(at + 1)..]) : (argument, null);
    if (name == "--log" && value is null) log = true;
    else if (name == "--ecos-locomotive" && value?.Split(':', 2) is [var address, var title] && int.TryParse(address, out var number)
        && number is >= 1 and <= 9999)
        roster.Add((number, title));
    else if (name is "--loconet" or "--xpressnet" or "--nce" or "--dcc-ex" or "--ecos" or "--marklin" or "--z21"
        && kinds.TryAdd(name[2..], value)) { }
    else
    {
        Console.Error.WriteLine("usage: CommandStations [--loconet[=LINK]] [--xpressnet[=LINK]] [--nce[=LINK]] [--dcc-ex[=PORT]] "
            + "[--ecos[=PORT]] [--marklin[=PORT]] [--z21[=PORT]] [--ecos-locomotive=ADDRESS:NAME]... [--log]");
        return 1;
    }
}

var running = new List<Task>();
var lines = new List<Pty>();
// Ctrl+C (or a stop signal) ends it with its pseudo-terminals and their links gone.
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, stop) => { stop.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => { lock (lines) foreach (var line in lines) line.Dispose(); };
try
{
    foreach (var (kind, value) in kinds)
    {
        var station = new Station(kind, log);
        switch (kind)
        {
            case "loconet" or "xpressnet" or "nce":
                var line = Pty.Open(value);
                lines.Add(line);
                Action serve = kind switch
                {
                    "loconet" => () => LocoNet.Serve(line, station),
                    "xpressnet" => () => XpressNet.Serve(line, station),
                    _ => () => Nce.Serve(line, station),
                };
                running.Add(Task.Factory.StartNew(serve, TaskCreationOptions.LongRunning));
                Console.WriteLine(kind + " " + line.Path);
                break;
            case "z21":
                var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port(value, 21105)));
                running.Add(Z21.ServeAsync(socket, station));
                Console.WriteLine(kind + " " + socket.Client.LocalEndPoint);
                break;
            default:
                var listener = new TcpListener(IPAddress.Loopback, Port(value, kind switch { "dcc-ex" => 2560, "ecos" => 15471, _ => 15731 }));
                listener.Start();
                running.Add(kind switch
                {
                    "dcc-ex" => DccEx.ServeAsync(listener, station),
                    "ecos" => Ecos.ServeAsync(listener, station, roster),
                    _ => Marklin.ServeAsync(listener, station),
                });
                Console.WriteLine(kind + " " + listener.LocalEndpoint);
                break;
        }
    }
    Console.WriteLine("ready");
    await Task.WhenAny(running.Append(stopped.Task));
    foreach (var task in running.Where(task => task.IsFaulted)) Console.Error.WriteLine(task.Exception!.InnerException);
    return stopped.Task.IsCompleted ? 0 : 1;
}
finally
{
    lock (lines) foreach (var line in lines) line.Dispose();
}

static int Port(string? value, int usual) => value is null ? usual : int.Parse(value);
