/// <summary>
/// NCE's binary command set over the serial line, as NceDriverRuntime speaks it: one command at a time, each
/// answered by one byte ('!' done) except the version (AA → three bytes) and an AIU read (9B board → two bytes,
/// an input pulled low is active; none here). Kept: power (89 on, 8B off), a locomotive's 128-step speed
/// (A2 hi lo 3/4 speed), emergency stop (A2 hi lo 5/6) and function groups (A2 hi lo 7/8/9/15/16), an
/// accessory (AD hi lo 3 normal/4 reverse). A track packet (93..96) is taken; an unknown command answers '0'.
/// </summary>
internal static class Nce
{
    internal static void Serve(Pty line, Station station)
    {
        var buffer = new byte[256];
        var command = new List<byte>();
        while (true)
        {
            var count = line.Read(buffer);
            foreach (var value in buffer.AsSpan(0, count))
            {
                command.Add(value);
                var length = command[0] switch
                {
                    0xAA or 0x89 or 0x8B => 1,
                    0x9B => 2,
                    0xA2 or 0xAD => 5,
                    >= 0x93 and <= 0x96 => 2 + (command[0] & 0x0F),
                    _ => 1,
                };
                if (command.Count < length) continue;
                line.Write(Answer([.. command], station));
                command.Clear();
            }
        }
    }

    private static byte[] Answer(byte[] command, Station station)
    {
        switch (command)
        {
            case [0xAA]:
                return [6, 2, 1];
            case [0x89 or 0x8B]:
                station.SetPower(command[0] == 0x89);
                return "!"u8.ToArray();
            case [0x9B, _]:
                return [0xFF, 0xFF];
            case [0xA2, var high, var low, var operation, var data]:
                var address = (high << 8 | low) & 0x3FFF;
                switch (operation)
                {
                    case 3 or 4: station.Drive(address, data & 0x7F, operation == 4); break;
                    case 5 or 6: station.Drive(address, 1, operation == 6); break;
                    case 7:
                        station.Function(address, 0, (data & 0x10) != 0);
                        for (var f = 1; f <= 4; f++) station.Function(address, f, (data & 1 << (f - 1)) != 0);
                        break;
                    case 8 or 9 or 0x15 or 0x16:
                        var (first, count) = operation switch { 8 => (5, 4), 9 => (9, 4), 0x15 => (13, 8), _ => (21, 8) };
                        for (var f = first; f < first + count; f++) station.Function(address, f, (data & 1 << (f - first)) != 0);
                        break;
                    default: return "2"u8.ToArray();
                }
                return "!"u8.ToArray();
            case [0xAD, var high, var low, 3 or 4, _] when (high << 8 | low) is >= 1 and <= 2044:
                station.Throw(high << 8 | low, command[3] == 4);
                return "!"u8.ToArray();
            case [0xAD, ..]:
                return "1"u8.ToArray();
            case [>= 0x93 and <= 0x96, ..]:
                return "!"u8.ToArray();
            default:
                return "0"u8.ToArray();
        }
    }
}
