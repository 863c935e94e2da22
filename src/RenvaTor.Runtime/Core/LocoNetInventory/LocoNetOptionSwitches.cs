namespace RenvaTor.Runtime.Core.LocoNetInventory;

using System.Collections.Immutable;

/// <summary>
/// The command station's option switches, read from its configuration slot (slot 127). The eight
/// data bytes of the slot reply, skipping the track-status byte, hold OpSw 1 to 64, eight to a
/// byte with the lowest switch in the lowest bit; a set bit is a thrown switch.
/// </summary>
internal sealed record LocoNetOptionSwitches(ImmutableArray<bool> Thrown)
{
    internal const int ConfigurationSlot = 0x7F;

    /// <summary>OPC_RQ_SL_DATA read of the configuration slot.</summary>
    internal static byte[] Query => LocoNetPackets.Complete([0xBB, ConfigurationSlot, 0x00]);

    /// <summary>The slot reply bytes that carry option switches: 3 to 6 and 8 to 11 (7 is track status).</summary>
    private static readonly int[] DataBytes = [3, 4, 5, 6, 8, 9, 10, 11];

    /// <summary>Whether OpSw <paramref name="number"/> (1 to 64) is thrown.</summary>
    internal bool IsThrown(int number) => number >= 1 && number <= Thrown.Length && Thrown[number - 1];

    /// <summary>The numbers (ascending) of the switches that are closed, as the inventory wire lists them.</summary>
    internal ImmutableArray<int> Closed => [.. Enumerable.Range(1, Thrown.Length).Where(number => !IsThrown(number))];

    /// <summary>
    /// Reads a 14-byte slot data reply for the configuration slot; any other frame gives null.
    /// The caller has already checked length and checksum.
    /// </summary>
    internal static LocoNetOptionSwitches? Decode(byte[] frame)
    {
        if (frame.Length != 14 || frame[0] != 0xE7 || frame[1] != 0x0E || frame[2] != ConfigurationSlot)
        {
            return null;
        }

        var thrown = ImmutableArray.CreateBuilder<bool>(DataBytes.Length * 8);
        foreach (var index in DataBytes)
        {
            for (var bit = 0; bit < 8; bit++)
            {
                thrown.Add((frame[index] & (1 << bit)) != 0);
            }
        }

        return new LocoNetOptionSwitches(thrown.MoveToImmutable());
    }

    /// <summary>
    /// One line naming the switches that are thrown; every other switch is closed (its default).
    /// The DCS240 numbers its switches the same way but keeps more of them in use.
    /// </summary>
    internal ImmutableArray<string> Describe(bool dcs240)
    {
        var thrown = Enumerable.Range(1, Thrown.Length).Where(IsThrown).ToArray();
        var station = dcs240 ? "The DCS240" : "The command station";
        return thrown.Length == 0
            ? [$"{station} answered the configuration slot read: every option switch is closed (the default)."]
            : [$"{station} answered the configuration slot read: option switches {string.Join(", ", thrown.Select(number => "OpSw " + number.ToString(System.Globalization.CultureInfo.InvariantCulture)))} are thrown; every other one is closed (the default)."];
    }
}
