/*
 * Picks a platform-specific reader at run time to list serial port names and USB serial devices.
 * On macOS it runs ioreg and passes the text output to MacSerialRegistryReader. On Linux it passes
 * /dev entry names and a file-reading callback to LinuxSerialDeviceReader. On Windows it passes a
 * registry view to WindowsSerialDeviceReader. An exception of a tolerated type is traced and
 * becomes an empty list, and so does any other platform.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>Serial port and USB serial device enumerator for macOS (IOKit), Linux and Windows.</summary>
public sealed class PlatformSerialDeviceEnumerator : ISerialDeviceEnumerator
{
    public IReadOnlyList<string> EnumeratePorts()
    {
        try
        {
            if (OperatingSystem.IsMacOS()) return MacSerialRegistryReader.ReadPorts(RunIoreg("IOSerialBSDClient"));
            if (OperatingSystem.IsLinux()) return LinuxPorts();
            if (OperatingSystem.IsWindows()) return WindowsPorts();
        }
        catch (Exception error) when (Tolerated(error)) { RuntimeTrace.Write("serial port enumeration failed: " + error.GetType().Name); }
        return Array.Empty<string>();
    }

    public IReadOnlyList<UsbSerialDevice> EnumerateUsbDevices()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // The IOUSBHostDevice listing goes in first, and an IOUSBDevice entry is added
                // only when no row has its PortName, so a device found in both classes appears
                // once, as the host-device row.
                var rows = new List<UsbSerialDevice>(MacSerialRegistryReader.ReadUsbDevices(RunIoreg("IOUSBHostDevice")));
                foreach (var legacy in MacSerialRegistryReader.ReadUsbDevices(RunIoreg("IOUSBDevice")))
                    if (!rows.Any(row => row.PortName == legacy.PortName)) rows.Add(legacy);
                return rows;
            }
            if (OperatingSystem.IsLinux()) return LinuxUsbDevices();
            if (OperatingSystem.IsWindows()) return WindowsUsbDevices();
        }
        catch (Exception error) when (Tolerated(error)) { RuntimeTrace.Write("usb serial enumeration failed: " + error.GetType().Name); }
        return Array.Empty<UsbSerialDevice>();
    }

    /// <summary>
    /// Shared by both public methods and by Read; an exception of any type not listed here
    /// propagates to the caller.
    /// </summary>
    private static bool Tolerated(Exception error) => error is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException or System.Security.SecurityException or NotSupportedException;

    private static string RunIoreg(string className)
    {
        // The arguments ask ioreg for archive (plist) output with properties, unlimited line
        // width, and only the subtrees rooted at objects of className.
        using var process = Process.Start(new ProcessStartInfo("/usr/sbin/ioreg")
        {
            ArgumentList = { "-a", "-l", "-w0", "-r", "-c", className },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        });
        // A process that could not be started gives the parser an empty string rather than an
        // exception.
        if (process is null) return "";
        string output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        // Standard output has already been read to its end, so this waits only for the exit. Past
        // 5000 ms the process tree is killed, and the output already read is dropped in favour of
        // an empty string.
        if (!process.WaitForExit(5000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return "";
        }
        return output;
    }

    private static IReadOnlyList<string> LinuxPorts() => LinuxSerialDeviceReader.ReadPorts(DeviceNames(), Read);
    private static IReadOnlyList<UsbSerialDevice> LinuxUsbDevices() => LinuxSerialDeviceReader.ReadUsbDevices(DeviceNames(), Read);
    /// <summary>
    /// Only bare file names are passed, not full paths, and a missing /dev yields no names.
    /// </summary>
    private static IEnumerable<string> DeviceNames() => !Directory.Exists("/dev") ? Array.Empty<string>() : Directory.EnumerateFileSystemEntries("/dev").Select(path => Path.GetFileName(path));
    private static string? Read(string path)
    {
        // Gives the reader trimmed file contents, or null when the file is absent or reading it
        // throws a tolerated exception.
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (Exception error) when (Tolerated(error)) { return null; }
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> WindowsPorts() => WindowsSerialDeviceReader.ReadPorts(new WindowsRegistryView());

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<UsbSerialDevice> WindowsUsbDevices() => WindowsSerialDeviceReader.ReadUsbDevices(new WindowsRegistryView());
}
