/*
 * Lists serial ports and the USB serial devices attached to them, reading the Windows registry
 * through IWindowsRegistryView. ReadPorts collects the port names stored as data under the
 * SERIALCOMM device map. ReadUsbDevices walks the USB tree and then the FtdiEnumPath tree, parsing
 * vendor and product ids from each device key name. For every instance it calls Add, which reads
 * the PortName, keeps only ports that are currently present and keeps only the first device found
 * for each port.
 */
using System.Globalization;
using Microsoft.Win32;

namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>The host's serial ports and the USB or FTDI serial devices attached to live ports.</summary>
public static class WindowsSerialDeviceReader
{
    internal const string SerialCommPath = @"HARDWARE\DEVICEMAP\SERIALCOMM";
    internal const string UsbEnumPath = @"SYSTEM\CurrentControlSet\Enum\USB";
    internal const string FtdiEnumPath = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";

    /// <summary>The present serial ports, in host order with duplicates removed.</summary>
    public static IReadOnlyList<string> ReadPorts(IWindowsRegistryView registry)
    {
        // The port name is the value data, not the value name. A list is used so that order of
        // first appearance is kept while repeated names are dropped.
        var ports = new List<string>();
        foreach (var name in registry.ValueNames(SerialCommPath))
        {
            var value = registry.Text(SerialCommPath, name);
            if (value is { Length: > 0 } && !ports.Contains(value))
            {
                ports.Add(value);
            }
        }

        return ports;
    }

    /// <summary>USB and FTDI serial devices whose assigned port is currently present.</summary>
    public static IReadOnlyList<UsbSerialDevice> ReadUsbDevices(IWindowsRegistryView registry)
    {
        var devices = new List<UsbSerialDevice>();
        // The live ports are read once and passed to every Add call.
        var live = ReadPorts(registry);
        foreach (var device in registry.SubKeys(UsbEnumPath))
        {
            var vendor = Id(device, "VID_");
            var product = Id(device, "PID_");
            if (vendor is null || product is null)
            {
                continue;
            }

            foreach (var instance in registry.SubKeys($@"{UsbEnumPath}\{device}"))
            {
                var path = $@"{UsbEnumPath}\{device}\{instance}";
                // An instance key name containing '&' is not used as a serial number and yields an
                // empty serial. Otherwise the key name itself is taken as the serial.
                Add(devices, live, registry, path, vendor.Value, product.Value, instance.Contains('&') ? "" : instance);
            }
        }

        foreach (var device in registry.SubKeys(FtdiEnumPath))
        {
            var segments = device.Split('+');
            var vendor = Id(device, "VID_");
            var product = Id(device, "PID_");
            if (vendor is null || product is null)
            {
                continue;
            }

            // The key name is split on '+' and the third segment is taken as the serial. A
            // trailing A to D is removed when the segment is longer than one character, so "XY12B"
            // gives "XY12", while "XY12E" and "B" stay unchanged.
            var serial = segments.Length == 3 && segments[2].Length > 1 && segments[2][^1] is >= 'A' and <= 'D'
                ? segments[2][..^1]
                : segments.Length == 3 ? segments[2] : "";
            foreach (var instance in registry.SubKeys($@"{FtdiEnumPath}\{device}"))
            {
                Add(devices, live, registry, $@"{FtdiEnumPath}\{device}\{instance}", vendor.Value, product.Value, serial);
            }
        }

        return devices;
    }

    private static void Add(List<UsbSerialDevice> devices, IReadOnlyList<string> live, IWindowsRegistryView registry, string instance, int vendor, int product, string serial)
    {
        var port = registry.Text($@"{instance}\Device Parameters", "PortName");
        // A device is skipped when it has no PortName. It is also skipped when live ports exist
        // but its port is not among them, or when its port is already listed. Because the USB tree
        // is read first, a USB entry takes precedence over a FtdiEnumPath entry for the same port.
        // If no live ports exist at all, any named port is accepted.
        if (port is not { Length: > 0 } || live.Count > 0 && !live.Contains(port) || devices.Any(row => row.PortName == port))
        {
            return;
        }

        // FriendlyName is preferred, then DeviceDesc, and an empty string is used when neither
        // exists.
        var description = registry.Text(instance, "FriendlyName") ?? registry.Text(instance, "DeviceDesc") ?? "";
        // Windows drivers may store localised text as a resource reference, for example
        // "@usbser.sys,%location%;Standard CDC-ACM Device". Only the fallback display text is retained.
        if (description.StartsWith('@') && description.IndexOf(';') is var text && text >= 0 && text + 1 < description.Length)
        {
            description = description[(text + 1)..];
        }

        var manufacturer = registry.Text(instance, "Mfg") ?? "";
        // Mfg is trimmed in the same way: text after the first ';' replaces a value starting with
        // '@' when that text is non-empty.
        if (manufacturer.StartsWith('@') && manufacturer.IndexOf(';') is var separator && separator >= 0 && separator + 1 < manufacturer.Length)
        {
            manufacturer = manufacturer[(separator + 1)..];
        }

        devices.Add(new UsbSerialDevice(port, vendor, product, manufacturer, description, serial));
    }

    /// <summary>
    /// Searches for the marker case-insensitively and parses exactly four hex digits after it. For
    /// example, "VID_1A2B&amp;PID_3C4D" with "PID_" gives 0x3C4D, which is 15437. If fewer than
    /// four characters follow, or they are not hex, the result is null.
    /// </summary>
    private static int? Id(string key, string marker)
    {
        var start = key.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return start >= 0 && start + marker.Length + 4 <= key.Length && int.TryParse(key.AsSpan(start + marker.Length, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}
