/// <summary>
/// LocoNet over the serial interface, as LocoNetConnectionRuntime and the LocoNet inventory speak it. The line is
/// a bus: every frame the program writes comes back to it first (its echo), then the command station's answer.
/// Slots are the legacy ones (1..111); the expanded slot read is declined (B4 3B 00), so the program drives them
/// the legacy way. Answered: slot reads (BB → E7; slot 0 the system slot, 127 the option switches, all closed),
/// a locomotive address (BF → the slot holding it, a free one given to it), the null move that takes a slot
/// (BA n n → E7 in use), a slot write (EF → B4 6F 7F), an immediate packet (ED → B4 6D 7F) and the IPL identify
/// (E5 → this stand-in's identity). Kept: power (83 on, 82 off, 85 stops every locomotive), a slot's speed (A0),
/// direction and F0..F4 (A1) and F5..F8 (A2), a switch request with its output on (B0), which is then reported
/// as the turnout's output (B1); the interrogate sweep (switch requests to 1017..1020) reports every kept turnout.
/// </summary>
internal static class LocoNet
{
    private const int DeviceCode = 0x7E;

    private sealed class Slot
    {
        internal int Status = 0x03; // free, 128 speed steps
        internal int Address, Speed, Dirf, Ss2, Sound, Throttle;
    }

    internal static void Serve(Pty line, Station station)
    {
        var slots = Enumerable.Range(0, 112).Select(_ => new Slot()).ToArray();
        var serial = Random.Shared.Next(1, 0x7FFFFF);
        var buffer = new byte[512];
        var frame = new List<byte>();
        var expected = 0;
        while (true)
        {
            var count = line.Read(buffer);
            foreach (var value in buffer.AsSpan(0, count))
            {
                if ((value & 0x80) != 0)
                {
                    frame.Clear();
                    expected = (value & 0x60) switch { 0x00 => 2, 0x20 => 4, 0x40 => 6, _ => -1 };
                }
                else if (frame.Count == 0) continue;
                frame.Add(value);
                if (expected == -1 && frame.Count == 2) expected = value;
                if (frame.Count != expected) continue;
                var packet = frame.ToArray();
                frame.Clear();
                if (packet.Aggregate((byte)0, (x, b) => (byte)(x ^ b)) != 0xFF) continue;
                line.Write(packet);
                foreach (var answer in Answer(packet, slots, station, serial)) line.Write(answer);
            }
        }
    }

    private static IEnumerable<byte[]> Answer(byte[] packet, Slot[] slots, Station station, int serial)
    {
        bool Legacy(int slot) => slot is >= 1 and <= 111;
        switch (packet)
        {
            case [0x83 or 0x82, _]:
                station.SetPower(packet[0] == 0x83);
                return [];
            case [0x85, _]:
                station.StopAll();
                foreach (var slot in slots.Where(slot => slot.Address != 0)) slot.Speed = 1;
                return [];
            case [0xBB, _, var flags, _] when (flags & 0x40) != 0:
                return [Lack(0xBB, 0)];
            case [0xBB, 0, 0, _]:
                return [Complete(0xE7, 0x0E, 0, 0, 0, 0, 0, Track(station), 0, 0, 0, 0, 0)];
            case [0xBB, 0x7F, 0, _]:
                return [Complete(0xE7, 0x0E, 0x7F, 0, 0, 0, 0, Track(station), 0, 0, 0, 0, 0)];
            case [0xBB, var read, 0, _] when Legacy(read):
                return [SlotData(read, slots[read], station)];
            case [0xBB, ..]:
                return [Lack(0xBB, 0)];
            case [0xBF, var high, var low, _]:
                var address = high << 7 | low;
                var held = Array.FindIndex(slots, 1, slot => slot.Address == address);
                if (held < 0)
                {
                    held = Array.FindIndex(slots, 1, slot => slot.Address == 0);
                    if (held < 0) return [Lack(0xBF, 0)];
                    var locomotive = station.Locomotive(address);
                    (slots[held].Address, slots[held].Speed, slots[held].Dirf) = (address, locomotive.Speed, locomotive.Forward ? 0 : 0x20);
                    station.Log($"locomotive {address} in slot {held}");
                }
                return [SlotData(held, slots[held], station)];
            case [0xBE, ..]:
                return [Lack(0xBE, 0)];
            case [0xBA, var source, var target, _] when source == target && Legacy(source) && slots[source].Address != 0:
                slots[source].Status |= 0x30;
                return [SlotData(source, slots[source], station)];
            case [0xBA, ..]:
                return [Lack(0xBA, 0)];
            case [0xB5, var changed, var status, _] when Legacy(changed):
                slots[changed].Status = status;
                return [];
            case [0xEF, 0x0E, var written, ..] when packet.Length == 14:
                if (Legacy(written))
                {
                    var slot = slots[written];
                    (slot.Status, slot.Speed, slot.Dirf, slot.Ss2, slot.Sound) = (packet[3], packet[5], packet[6], packet[8], packet[10]);
                    slot.Address = packet[9] << 7 | packet[4];
                    slot.Throttle = packet[12] << 7 | packet[11];
                }
                return [Lack(0xEF, 0x7F)];
            case [0xA0, var moved, var speed, _] when Legacy(moved) && slots[moved].Address != 0:
                slots[moved].Speed = speed;
                station.Drive(slots[moved].Address, speed, (slots[moved].Dirf & 0x20) == 0);
                return [];
            case [0xA1, var turned, var dirf, _] when Legacy(turned) && slots[turned].Address != 0:
                var reversed = slots[turned];
                reversed.Dirf = dirf;
                if (station.Locomotive(reversed.Address).Forward != ((dirf & 0x20) == 0))
                    station.Drive(reversed.Address, reversed.Speed, (dirf & 0x20) == 0);
                SetFunctions(station, reversed.Address, 0, (dirf & 0x10) >> 4 | (dirf & 0x0F) << 1, 5);
                return [];
            case [0xA2, var sounded, var sound, _] when Legacy(sounded) && slots[sounded].Address != 0:
                slots[sounded].Sound = sound;
                SetFunctions(station, slots[sounded].Address, 5, sound & 0x0F, 4);
                return [];
            case [0xB0, var low, var high, _]:
                var turnout = ((high & 0x0F) << 7 | low) + 1;
                var closed = (high & 0x20) != 0;
                if (turnout is >= 1017 and <= 1020)
                    return turnout == 1017 && closed ? station.Turnouts.Select(pair => Report(pair.Key, pair.Value)).ToArray() : [];
                if ((high & 0x10) == 0) return [];
                station.Throw(turnout, !closed);
                return [Report(turnout, !closed)];
            case [0xED, ..]:
                return [Lack(0xED, 0x7F)];
            case [0xE5, 0x14, 0x0F, 0x08, ..]:
                return [Complete(0xE5, 0x14, 0x0F, 0x10, DeviceCode >> 7, DeviceCode & 0x7F, 0, 0, 1 << 3, 0, 0,
                    serial & 0x7F, serial >> 8 & 0x7F, serial >> 16 & 0x7F, 0, 0, 0, 0, 0)];
            default:
                return [];
        }
    }

    private static void SetFunctions(Station station, int address, int first, int bits, int count)
    {
        var locomotive = station.Locomotive(address);
        for (var bit = 0; bit < count; bit++)
            if (((locomotive.Functions >> (first + bit) & 1) != 0) != ((bits >> bit & 1) != 0))
                station.Function(address, first + bit, (bits >> bit & 1) != 0);
    }

    private static int Track(Station station) => station.Power ? 0x03 : 0x02;

    private static byte[] SlotData(int number, Slot slot, Station station) =>
        Complete(0xE7, 0x0E, number, slot.Status, slot.Address & 0x7F, slot.Speed, slot.Dirf, Track(station), slot.Ss2,
            slot.Address >> 7 & 0x7F, slot.Sound, slot.Throttle & 0x7F, slot.Throttle >> 7 & 0x7F);

    /// <summary>OPC_SW_REP: the turnout's closed (0x20) or thrown (0x10) output is on.</summary>
    private static byte[] Report(int address, bool thrown) =>
        Complete(0xB1, address - 1 & 0x7F, (address - 1) >> 7 & 0x0F | (thrown ? 0x10 : 0x20));

    /// <summary>OPC_LONG_ACK naming the request's opcode: 0 declined, anything else taken.</summary>
    private static byte[] Lack(int opcode, int code) => Complete(0xB4, opcode & 0x7F, code);

    private static byte[] Complete(params int[] payload)
    {
        var packet = payload.Select(value => (byte)value).Append((byte)0xFF).ToArray();
        for (var index = 0; index < payload.Length; index++) packet[^1] ^= packet[index];
        return packet;
    }
}
