/// <summary>
/// What the commands of one kind's link have set: track power, each turnout's position (by accessory address)
/// and each locomotive's speed, direction and functions (by decoder address). Every kind answers from this.
/// </summary>
internal sealed class Station(string kind, bool log)
{
    internal bool Power { get; private set; }

    /// <summary>Accessory address to thrown (true) or closed (false); a turnout never commanded is not listed.</summary>
    internal Dictionary<int, bool> Turnouts { get; } = [];

    internal Dictionary<int, Locomotive> Locomotives { get; } = [];

    internal void SetPower(bool on)
    {
        lock (this) Power = on;
        Log("track power " + (on ? "on" : "off"));
    }

    internal void Throw(int address, bool thrown)
    {
        lock (this) Turnouts[address] = thrown;
        Log($"turnout {address} {(thrown ? "thrown" : "closed")}");
    }

    /// <summary>Turnout position, closed for one never commanded.</summary>
    internal bool Thrown(int address)
    {
        lock (this) return Turnouts.GetValueOrDefault(address);
    }

    internal Locomotive Locomotive(int address)
    {
        lock (this)
        {
            if (!Locomotives.TryGetValue(address, out var locomotive)) Locomotives[address] = locomotive = new Locomotive(address);
            return locomotive;
        }
    }

    /// <summary>Speed on the drivers' 0..127 scale (0 stop, 1 emergency stop, 2..127 moving).</summary>
    internal void Drive(int address, int speed, bool forward)
    {
        var locomotive = Locomotive(address);
        lock (this) (locomotive.Speed, locomotive.Forward) = (speed, forward);
        Log($"locomotive {address} speed {speed} {(forward ? "forward" : "reverse")}");
    }

    internal void Function(int address, int function, bool on)
    {
        var locomotive = Locomotive(address);
        lock (this) locomotive.Functions = on ? locomotive.Functions | 1u << function : locomotive.Functions & ~(1u << function);
        Log($"locomotive {address} F{function} {(on ? "on" : "off")}");
    }

    /// <summary>Every locomotive to emergency stop, keeping its direction.</summary>
    internal void StopAll()
    {
        lock (this) foreach (var locomotive in Locomotives.Values) locomotive.Speed = 1;
        Log("emergency stop of every locomotive");
    }

    internal void Log(string what)
    {
        if (log) Console.Error.WriteLine(kind + " " + what);
    }
}

internal sealed class Locomotive(int address)
{
    internal int Address { get; } = address;
    internal int Speed { get; set; }
    internal bool Forward { get; set; } = true;
    internal uint Functions { get; set; }
}
