namespace RenvaTor.Runtime.Core;

/// <summary>
/// A transponding report (OPC_MULTI_SENSE 0xD0, present or absent): a decoder entering or leaving
/// a detection zone. Byte 1 bits 5-6 give the kind (01 present, 00 absent) and with byte 2 the
/// 1-based zone address; bytes 3-4 give the locomotive address, a short address when byte 3 is
/// 0x7D.
/// </summary>
internal readonly record struct LocoNetTransponderReport(int LocomotiveAddress, bool Entering, int ZoneAddress)
{
    internal static bool TryDecode(byte[] packet, out LocoNetTransponderReport report)
    {
        report = default;
        if (packet is not { Length: 6 } || packet[0] != 0xD0) return false;
        var kind = packet[1] & 0x60;
        if (kind is not (0x20 or 0x00)) return false;
        var zone = ((packet[1] & 0x1F) << 7 | packet[2]) + 1;
        var address = packet[3] == 0x7D ? packet[4] : packet[3] << 7 | packet[4];
        if (address <= 0) return false;
        report = new(address, kind == 0x20, zone);
        return true;
    }
}
