namespace RenvaTor.Runtime.Core;

/// <summary>
/// The NCE binary command set the driver speaks: version, AIU poll, track power, locomotive and
/// accessory commands, and the one-byte answers the station gives them.
/// </summary>
internal static class NcePackets
{
    private const byte VersionCommand = 0xAA;
    private const byte EnableMain = 0x89;
    private const byte KillMain = 0x8B;
    private const byte AiuRead = 0x9B;
    private const byte LocomotiveCommand = 0xA2;
    private const byte AccessoryCommandByte = 0xAD;
    private const byte SendPacket = 0x90;
    private const byte ReverseSpeed128 = 0x03;
    private const byte ForwardSpeed128 = 0x04;
    private const byte ReverseStop = 0x05;
    private const byte ForwardStop = 0x06;
    private const int MaximumAccessory = 2044;

    internal static byte[] Version() => [VersionCommand];

    internal static byte[] Power(bool on) => [on ? EnableMain : KillMain];

    internal static byte[] Aiu(int board) => [AiuRead, (byte)board];

    /// <summary>
    /// AIU inputs 1..14 of a board: board 1 starts at sensor 1, each board has a block of 16.
    /// </summary>
    internal static int AiuSensorAddress(int board, int bit) => (board - 1) * 16 + bit;

    /// <summary>
    /// The two answer bytes hold the inputs high byte first; an input pulled low (bit clear) is active.
    /// </summary>
    internal static bool AiuSensorActive(byte[] answer, int bit)
    {
        var bits = (answer[0] << 8) | answer[1];
        return (bits & (1 << (bit - 1))) == 0;
    }

    internal static bool IsPlausibleVersion(byte first, byte second, byte third) =>
        first is >= 1 and <= 15 && second <= 15;

    internal static string Firmware(byte first, byte second, byte third) => $"{first}.{second}.{third}";

    /// <summary>The NCE USB interface answers 6.3.x or 7.3.x.</summary>
    internal static bool IsUsbInterface(byte first, byte second) => second == 3 && first is 6 or 7;

    /// <summary>Null for '!' (accepted); otherwise the station's refusal as a reason.</summary>
    internal static string? Refusal(byte response) => response switch
    {
        (byte)'!' => null,
        (byte)'0' => "nce_command_not_supported",
        (byte)'1' => "nce_address_out_of_range",
        (byte)'2' => "nce_cab_or_op_code_out_of_range",
        (byte)'3' => "nce_cv_or_data_out_of_range",
        (byte)'4' => "nce_byte_count_out_of_range",
        _ => "nce_answer_unrecognized",
    };

    /// <summary>Addresses from 128 up travel as long addresses, marked by 0xC000.</summary>
    internal static (byte High, byte Low) EncodeLocomotive(int address)
    {
        var value = address < 128 ? address : address | 0xC000;
        return ((byte)(value >> 8), (byte)(value & 0xFF));
    }

    /// <summary>A 128-step speed: 0 stop, 1 emergency stop, 2..127 driving.</summary>
    internal static byte[] Speed(int address, int speed128, bool forward) =>
        Locomotive(address, forward ? ForwardSpeed128 : ReverseSpeed128, (byte)Math.Clamp(speed128, 0, 127));

    internal static byte[] Stop(int address, bool forward) =>
        Locomotive(address, forward ? ForwardStop : ReverseStop, 0);

    /// <summary>The NCE operation code of the group that holds a function, or null.</summary>
    internal static byte? FunctionGroup(int function) => function switch
    {
        >= 0 and <= 4 => 0x07,
        >= 5 and <= 8 => 0x08,
        >= 9 and <= 12 => 0x09,
        >= 13 and <= 20 => 0x15,
        >= 21 and <= 28 => 0x16,
        _ => null,
    };

    /// <summary>The group byte with one function's bit set or cleared; F0 is bit 4 of group one.</summary>
    internal static byte ApplyFunction(byte bits, int function, bool on)
    {
        var bit = function switch
        {
            0 => 0x10,
            >= 1 and <= 4 => 1 << (function - 1),
            >= 5 and <= 8 => 1 << (function - 5),
            >= 9 and <= 12 => 1 << (function - 9),
            >= 13 and <= 20 => 1 << (function - 13),
            >= 21 and <= 28 => 1 << (function - 21),
            _ => 0,
        };
        return (byte)(on ? bits | bit : bits & ~bit);
    }

    internal static byte[] Function(int address, byte group, byte bits) => Locomotive(address, group, bits);

    /// <summary>Accessory 1..2044: normal is operation 3, reverse operation 4; null out of range.</summary>
    internal static byte[]? AccessoryCommand(int address, bool reverse) =>
        address is < 1 or > MaximumAccessory
            ? null
            : [AccessoryCommandByte, (byte)(address >> 8), (byte)(address & 0xFF), reverse ? (byte)0x04 : (byte)0x03, 0x00];

    /// <summary>
    /// The raw NMRA packet sent to the track (0x9n, n bytes, repeats). The USB interface has no
    /// packet command, so it gets null.
    /// </summary>
    internal static byte[]? ExtendedAccessoryCommand(NmraExtendedAccessory packet, bool usbInterface)
    {
        if (usbInterface || packet.Packet.Length is < 3 or > 6) return null;
        return [(byte)(SendPacket + packet.Packet.Length), 3, .. packet.Packet];
    }

    private static byte[] Locomotive(int address, byte operation, byte data)
    {
        var (high, low) = EncodeLocomotive(address);
        return [LocomotiveCommand, high, low, operation, data];
    }
}
