namespace RenvaTor.Runtime.Core.LocoNetInventory;

using System.Collections.Generic;
using RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// Every frame the layout inventory is allowed to send.
/// </summary>
internal static class LocoNetInventoryQueries
{
    /// <summary>PR3 mode set.</summary>
    internal static byte[] ModeSet => [.. LocoNetDetectionFrames.Pr3ModeSet];

    /// <summary>OPC_RQ_SL_DATA read of slot 0.</summary>
    internal static byte[] SystemSlot => LocoNetPackets.Complete([0xBB, 0x00, 0x00]);

    /// <summary>The command station's option switch read.</summary>
    internal static byte[] ConfigurationSlot => LocoNetOptionSwitches.Query;

    /// <summary>IPL identify for every device.</summary>
    internal static byte[] IplIdentify => LocoNetIplDevice.IdentifyQuery;

    /// <summary>LNSV2 discover every board.</summary>
    internal static byte[] Sv2Discover => LocoNetPackets.Complete(
    [
        0xE5, 0x10, 0x01, 0x07,
        0x02,
        0x10, 0x00, 0x00, 0x00, 0x00,
        0x10,
        0x00, 0x00, 0x00, 0x00,
    ]);

    /// <summary>Legacy read of a slot.</summary>
    internal static byte[] LegacySlot(int slot) => LocoNetLocomotivePackets.Read(slot, expanded: false);

    /// <summary>Expanded read of a slot.</summary>
    internal static byte[] ExpandedSlot(int slot) => LocoNetLocomotivePackets.Read(slot, expanded: true);

    /// <summary>The interrogate sweep the connection sends.</summary>
    internal static IReadOnlyList<byte[]> Interrogate => LocoNetConnectionRuntime.InterrogateSweep;

    /// <summary>Whether this frame is one the inventory is allowed to send.</summary>
    internal static bool IsListed(ReadOnlySpan<byte> frame)
    {
        // Copied once so that every comparison below can use the same array.
        var bytes = frame.ToArray();
        // Fixed frames must match byte for byte; any other payload is refused even under the same
        // opcode.
        if (Same(bytes, ModeSet) || Same(bytes, SystemSlot) || Same(bytes, ConfigurationSlot)
            || Same(bytes, IplIdentify) || Same(bytes, Sv2Discover)
            || Interrogate.Any(listed => Same(bytes, listed)))
        {
            return true;
        }

        // Any slot read, either version: neither one writes a slot on its own.
        if (bytes.Length == 4 && bytes[0] == 0xBB)
        {
            // A legacy read sets bit 0x40 in byte 2 and clears bits 2 to 5; byte 2 equal to zero
            // marks the expanded read.
            var legacyRead = (bytes[2] & 0b0100_0000) == 0b0100_0000 && (bytes[2] & 0b0011_1100) == 0;
            if (bytes[2] == 0x00 || legacyRead)
            {
                // Rebuilding the checksum from the first three bytes refuses a slot read that has
                // a bad checksum.
                return Same(bytes, LocoNetPackets.Complete(bytes.AsSpan(0, 3)));
            }
        }

        return false;
    }

    /// <summary>Refuse a send that is not on the list, whatever built it.</summary>
    internal static void RequireListed(byte[] frame)
    {
        // Called before each send, so a frame built from any other path fails here rather than
        // reaching the bus.
        if (!IsListed(frame))
        {
            throw new InvalidOperationException("The inventory tried to send a frame not on its list.");
        }
    }

    private static bool Same(byte[] left, byte[] right) => left.AsSpan().SequenceEqual(right);
}

/// <summary>Every deadline the inventory waits on.</summary>
/// <param name="ModeSetSettle">Between the mode set and the first query.</param>
/// <param name="SlotReply">How long a board has to answer a slot read.</param>
/// <param name="IplListen">After the last IPL identify.</param>
/// <param name="Sv2Listen">After the last discover.</param>
/// <param name="InterrogateListen">After each interrogate.</param>
/// <param name="Slice">Between pump passes.</param>
internal sealed record LocoNetInventoryTiming(
    TimeSpan ModeSetSettle,
    TimeSpan SlotReply,
    TimeSpan IplListen,
    TimeSpan Sv2Listen,
    TimeSpan InterrogateListen,
    TimeSpan Slice)
{
    /// <summary>Between interrogate commands.</summary>
    internal TimeSpan InterrogateSpacing { get; init; } = LocoNetSwitchRequestPacing.AcceptanceWindow;

    /// <summary>
    /// The longest waits, for interrogate and IPL, give slower boards time to answer; the 20 ms
    /// slice sets how often the pump looks for replies.
    /// </summary>
    internal static LocoNetInventoryTiming Default { get; } = new(
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromSeconds(1.5),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromMilliseconds(20));
}
