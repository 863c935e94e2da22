/*
 * Checks a four-byte LocoNet input report (opcode 0xB2, 7-bit data bytes, all four bytes XOR to
 * 0xFF) and decodes its one-based address and active state.
 */
using System.Text.Json;
using System.IO.Ports;

namespace RenvaTor.Runtime.Core;

/// <summary>One decoded transition of a binary LocoNet input address.</summary>
internal sealed record LocoNetSensorReport(int Address, bool Active)
{
    internal static bool TryDecode(ReadOnlySpan<byte> frame, out LocoNetSensorReport? report)
    {
        report = null;
        if (frame.Length != 4 ||
            frame[0] != 0xB2 ||
            (frame[1] & 0x80) != 0 ||
            (frame[2] & 0x80) != 0 ||
            (frame[0] ^ frame[1] ^ frame[2] ^ frame[3]) != 0xFF)
        {
            return false;
        }
        // Example: data bytes 0x03 and 0x31 give (3 | 1<<7) * 2 + 1 = 263, so address 264, active.
        var zeroBased = (frame[1] | ((frame[2] & 0x0F) << 7)) * 2 + ((frame[2] & 0x20) != 0 ? 1 : 0);
        report = new LocoNetSensorReport(zeroBased + 1, (frame[2] & 0x10) != 0);
        return true;
    }
}
