namespace RenvaTor.Runtime.Core;

/// <summary>
/// Global track power read from LocoNet: the two-byte OPC_GPON (0x83), OPC_GPOFF (0x82) and
/// OPC_IDLE (0x85, the global emergency stop), or the TRK byte (byte 7) of a slot data reply
/// (legacy E7 0E or expanded E6 15), where bit 0 is GTRK_POWER and a clear bit 1 (GTRK_IDLE) means
/// the master is paused. Idle counts as not on.
/// </summary>
internal readonly record struct LocoNetTrackPowerReport(bool IsOn, bool Idle)
{
    internal static bool TryDecode(byte[] packet, out LocoNetTrackPowerReport report)
    {
        report = default;
        if (packet is null || packet.Length < 2) return false;
        if (packet.Length == 2)
        {
            switch (packet[0])
            {
                case 0x83: report = new(true, false); return true;
                case 0x82: report = new(false, false); return true;
                case 0x85: report = new(false, true); return true;
                default: return false;
            }
        }

        if (!(packet.Length == 14 && packet[0] == 0xE7 && packet[1] == 0x0E)
            && !(packet.Length == 21 && packet[0] == 0xE6 && packet[1] == 0x15))
            return false;
        var track = packet[7];
        var powered = (track & 0x01) != 0;
        var paused = (track & 0x02) == 0;
        report = new(powered && !paused, powered && paused);
        return true;
    }
}
