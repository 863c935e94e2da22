using System.Globalization;
using RenvaTor.Runtime.Contracts;

#pragma warning disable CA1416

namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// Serial ports and USB serial devices on Linux, read from /dev names and the
/// sysfs attributes behind them. The file reads go through the supplied
/// delegate, so this class touches no file itself.
/// </summary>
public static class LinuxSerialDeviceReader
{
    /// <summary>The /dev name prefixes admitted as serial ports.</summary>
    public static IReadOnlyList<string> Prefixes { get; } = new string[] { "ttyUSB", "ttyACM", "ttyS", "ttyAMA" };

    /// <summary>/dev nodes with an admitted prefix, in ordinal order; /dev/ttyS* only when its UART type is not "0".</summary>
    public static IReadOnlyList<string> ReadPorts(IEnumerable<string> deviceNames, Func<string, string?> read)
    {
        List<string> ports = new List<string>();
        // Ordinal sorting makes the result independent of enumeration order: ttyACM0, ttyAMA0,
        // ttyS0, ttyUSB0, and ttyUSB10 before ttyUSB2.
        foreach (string name in deviceNames.Order(StringComparer.Ordinal))
        {
            if (!Prefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal)))
            {
                continue;
            }
            // Only a "0", once surrounding white space is trimmed, drops a ttyS node. An unreadable
            // type (null) or any other value keeps it.
            if (name.StartsWith("ttyS", StringComparison.Ordinal) && read("/sys/class/tty/" + name + "/type")?.Trim() == "0")
            {
                continue;
            }
            string node = "/dev/" + name;
            // Repeated names in the input collapse to one node.
            if (!ports.Contains(node))
            {
                ports.Add(node);
            }
        }
        return ports;
    }

    /// <summary>
    /// VID/PID from the sysfs parent chain: the walk climbs up to three levels
    /// until both idVendor and idProduct appear, and reads manufacturer,
    /// product and serial from that same ancestor. Ports without such an
    /// ancestor are left out.
    /// </summary>
    public static IReadOnlyList<UsbSerialDevice> ReadUsbDevices(IEnumerable<string> deviceNames, Func<string, string?> read)
    {
        List<UsbSerialDevice> devices = new List<UsbSerialDevice>();
        foreach (string port in ReadPorts(deviceNames, read))
        {
            // Here port is "/dev/ttyUSB0", so the sysfs path uses the bare "ttyUSB0".
            string sysfs = "/sys/class/tty/" + Path.GetFileName(port) + "/device";
            for (int level = 1; level <= 3; level++)
            {
                // Level 1 gives ".../device/../" and level 3 gives ".../device/../../../".
                string ancestor = sysfs + string.Concat(Enumerable.Repeat("/..", level)) + "/";
                int? vendor = Hex(read(ancestor + "idVendor"));
                int? product = Hex(read(ancestor + "idProduct"));
                if (vendor is null || product is null)
                {
                    continue;
                }
                devices.Add(new UsbSerialDevice(port, vendor.Value, product.Value,
                    read(ancestor + "manufacturer") ?? "", read(ancestor + "product") ?? "", read(ancestor + "serial") ?? ""));
                // Stop at the nearest ancestor that has both IDs, so the names and serial come
                // from that same node.
                break;
            }
        }
        return devices;
    }

    /// <summary>
    /// HexNumber admits leading and trailing white space, so "1a2b\n" parses to 6699. Empty or
    /// unparsable text gives null.
    /// </summary>
    private static int? Hex(string? value) => value is { Length: > 0 } && int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int number) ? number : null;
}

/// <summary>
/// The LocoNet frames the detection probes send: the PR3 mode set and the
/// system-slot read 0xBB 0x00 0x00 0x44, whose last byte is the inverted XOR
/// of the others. The answer to that read is an OPC_SL_RD_DATA (0xE7,
/// 14 bytes), which <see cref="ValidateTraffic"/> recognizes.
/// </summary>
public static class LocoNetDetectionFrames
{
    /// <summary>PR3 mode set, OPC_MODE_SET.</summary>
    public static ReadOnlySpan<byte> Pr3ModeSet => [0xD3, 0x10, 0x00, 0x00, 0x00, 0x3C];

    /// <summary>System-slot data read, the ownership probe.</summary>
    public static ReadOnlySpan<byte> SystemSlotProbe => [0xBB, 0x00, 0x00, 0x44];

    /// <summary>
    /// Proof-of-traffic arm: the bytes contain at least one valid LocoNet
    /// packet (length from the opcode's size code or, for variable-length
    /// opcodes, from the second byte, 2-127 bytes, with a matching checksum).
    /// Loose bytes alone stay inconclusive. <paramref name="hasSystemSlotResponse"/>
    /// tells whether one of the packets is the system-slot read answer.
    /// </summary>
    public static bool ValidateTraffic(ReadOnlySpan<byte> bytes, out bool hasSystemSlotResponse)
    {
        hasSystemSlotResponse = false;
        bool valid = false;
        int index = 0;
        // Resync on every byte, not by jumping past a claimed length: a
        // coincidentally matching long opcode must not swallow a short complete
        // packet behind it, and a decoy byte must not hide a valid packet one
        // byte later.
        while (index < bytes.Length)
        {
            byte opcode = bytes[index];
            // Bytes with the high bit clear are data bytes and cannot start a packet.
            if ((opcode & 0x80) == 0)
            {
                index++;
                continue;
            }

            // Bits 5-6 of the opcode give the size: 0x00, 0x20 and 0x40 fix 2, 4 and 6 bytes. 0x60
            // takes the length from the next byte, so 0xE7 followed by 0x0E means 14.
            int length = (opcode & 0x60) switch
            {
                0x00 => 2,
                0x20 => 4,
                0x40 => 6,
                _ when index + 1 < bytes.Length => bytes[index + 1],
                _ => -1,
            };

            // A variable-length opcode in the last byte has no length to read, so the scan ends
            // with what it has already found.
            if (length == -1)
            {
                return valid;
            }

            // A length outside 2-127, or one running past the buffer, is treated as a stray byte.
            if (length < 2 || length > 127 || index + length > bytes.Length)
            {
                index++;
                continue;
            }

            // The checksum byte is the inverted XOR of all the bytes before it.
            byte checksum = 0;
            // For the probe 0xBB 0x00 0x00, the XOR is 0xBB and its inverse is 0x44.
            for (int i = 0; i < length - 1; i++)
            {
                checksum ^= bytes[index + i];
            }
            checksum = (byte)~checksum;
            if (bytes[index + length - 1] != checksum)
            {
                index++;
                continue;
            }

            valid = true;
            hasSystemSlotResponse = hasSystemSlotResponse || (opcode == 0xE7
                && length == 14 && bytes[index + 1] == 0x0E && bytes[index + 2] == 0x00);
            // Only a packet whose checksum matched is stepped over whole.
            index += length;
        }
        return valid;
    }
}
