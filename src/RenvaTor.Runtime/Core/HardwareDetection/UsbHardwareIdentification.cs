using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// USB VID/PID hardware identification for DCC command-station interfaces.
/// Uses RenvaTor hardware-detection contract objects to represent results.
///
/// IMPORTANT: VID 0x0403 (FTDI), VID 0x10C4 (CP210x) and VID 0x04D8 (Microchip CDC) are
/// UNIVERSAL USB-serial chip vendor IDs used by many products. Their generic PIDs produce
/// LOW CONFIDENCE candidates only. Actual product identification requires protocol byte probing.
/// </summary>
public static class UsbHardwareIdentification
{
    /// <summary>USB candidate where protocol must be determined by probing.</summary>
    public const string LocoNetCandidate = "LOCONET_CANDIDATE";
    public const string NceCandidate     = "NCE_CANDIDATE";
    /// <summary>
    /// Same text as the suffixed form built below for DCC_EX entries under 0.8 confidence.
    /// </summary>
    public const string DccExCandidate   = "DCC_EX_CANDIDATE";
    public const string UnresolvedUsb    = "UNRESOLVED_USB";

    /// <summary>
    /// Known USB device identification entries.
    /// Higher confidence entries are specific to one product line.
    /// Lower confidence entries need protocol probing before use.
    /// </summary>
    public static ImmutableArray<UsbIdentEntry> Database { get; } =
        ImmutableCollectionsMarshal.AsImmutableArray(new UsbIdentEntry[]
        {
            // Lenz XpressNet (high confidence -- dedicated VID/PID)
            new UsbIdentEntry(1027, 55168, "XPRESSNET", "Lenz LI-USB / LZV200", 1.0, 57600),

            // RR-CirKits LocoBuffer-USB (LocoNet)
            new UsbIdentEntry(1027, 51152, "LOCONET", "RR-CirKits LocoBuffer-USB", 1.0, 57600),

            // SPROG II
            new UsbIdentEntry(1027, 61640, "SPROG", "SPROG II", 1.0, 9600),

            // FTDI serial adapters (LOW confidence -- used by many products)
            new UsbIdentEntry(1027, 24577, "", "FTDI Serial (Digitrax PR3, or other)", 0.3, 57600),
            new UsbIdentEntry(1027, 24592, "", "FTDI Dual (possible PR4)", 0.3, 57600),
            new UsbIdentEntry(1027, 24597, "", "FTDI X-Series", 0.2, 0),

            // CP210x UART bridge (LOW confidence -- used by NCE, others)
            new UsbIdentEntry(4292, 60000, "", "CP210x (NCE USB, or other)", 0.3, 9600),
            new UsbIdentEntry(4292, 60016, "", "CP2105 Dual (possible NCE)", 0.3, 9600),

            // Microchip CDC (PR4, DCS240 native USB)
            new UsbIdentEntry(1240, 10, "", "Microchip CDC (possible Digitrax PR4/DCS240)", 0.3, 57600),
            new UsbIdentEntry(1240, 221, "LOCONET", "Digitrax PR4", 0.8, 57600),
            new UsbIdentEntry(1240, 65406, "LOCONET", "Digitrax LocoNet interface (PR3/PR4 family)", 0.8, 57600, ModelAmbiguous: true),

            // DCC-EX (Arduino-based)
            new UsbIdentEntry(9025, 66, "DCC_EX", "Arduino Mega 2560 (genuine)", 0.7, 115200),
            new UsbIdentEntry(9025, 16, "DCC_EX", "Arduino Mega 2560 (genuine)", 0.7, 115200),
            new UsbIdentEntry(9025, 67, "DCC_EX", "Arduino Due", 0.5, 115200),
            new UsbIdentEntry(6790, 29987, "DCC_EX", "CH340 (Arduino clone — likely DCC-EX)", 0.6, 115200),
            new UsbIdentEntry(6790, 21795, "DCC_EX", "CH341 (Arduino clone)", 0.5, 115200),

            // ESP32 (DCC-EX)
            new UsbIdentEntry(12346, 4097, "DCC_EX", "ESP32-S3 native USB", 0.5, 115200),
            new UsbIdentEntry(12346, 32977, "DCC_EX", "ESP32-S2 native USB", 0.5, 115200),

            // Prolific PL2303 (legacy, LOW)
            new UsbIdentEntry(1659, 8963, "", "Prolific PL2303 Serial Adapter", 0.1, 0),
        });

    /// <summary>
    /// Known product name → protocol mappings for EXO-USB devices
    /// whose VID/PID varies by firmware (PR4, DCS240, etc.).
    /// </summary>
    private static readonly NameIdentEntry[] NameDatabase =
    [
        new NameIdentEntry("PR4",      "LOCONET", "Digitrax PR4",    0.8, 57600),
        new NameIdentEntry("PR3",      "LOCONET", "Digitrax PR3",    0.8, 57600),
        new NameIdentEntry("DCS240",   "LOCONET", "Digitrax DCS240 (USB)", 0.8, 57600),
        new NameIdentEntry("DCS210",   "LOCONET", "Digitrax DCS210 (USB)", 0.8, 57600),
        new NameIdentEntry("DCS52",    "LOCONET", "Digitrax DCS52 (USB)",  0.8, 57600),
        new NameIdentEntry("LocoBuffer", "LOCONET", "RR-CirKits LocoBuffer", 0.8, 57600),
    ];

    /// <summary>Identify a device by its USB product name. Returns null if no known name matches.</summary>
    public static HardwareDetectionDevice? TryIdentifyByProductName(
        string? productName,
        string portName,
        int vid,
        int pid,
        string usbSerialNumber = "")
    {
        // Null or empty names never match, so callers fall back to VID/PID results.
        if (string.IsNullOrEmpty(productName)) return null;

        foreach (var entry in NameDatabase)
        {
            // Substring match, case-insensitive, first entry in array order wins. A name
            // containing both "PR4" and "PR3" is reported as PR4.
            if (productName.Contains(entry.NameContains, StringComparison.OrdinalIgnoreCase))
            {
                return new HardwareDetectionDevice(
                    entry.DeviceName,
                    entry.ProtocolId,
                    portName ?? "",
                    entry.Confidence,
                    DetectionLayer: 1,
                    AdditionalInfo: string.Create(CultureInfo.InvariantCulture, $"USB {vid:X4}:{pid:X4} \"{productName}\" (product-name match)"),
                    vid,
                    pid,
                    entry.BaudRate,
                    usbSerialNumber ?? "");
            }
        }
        return null;
    }

    /// <summary>
    /// Identify a USB-serial device by VID/PID and optional port name.
    /// Returns a RenvaTor hardware-detection device record with the most likely identification.
    /// </summary>
    /// <param name="vid">USB Vendor ID (decimal)</param>
    /// <param name="pid">USB Product ID (decimal)</param>
    /// <param name="portName">COM or /dev/tty port name (optional)</param>
    /// <param name="productName">EXO device Product field (optional) — used for name-based matching.</param>
    /// <param name="usbSerialNumber">USB iSerialNumber descriptor (optional) — preserves
    ///   the device's unique identity for correlation across port paths.</param>
    /// <returns>Identified hardware result with confidence score</returns>
    public static HardwareDetectionDevice IdentifyUsbDevice(int vid, int pid, string portName, string? productName, string usbSerialNumber = "")
    {
        // Normalised so the result record always holds strings, never null.
        portName ??= "";
        usbSerialNumber ??= "";

        // Returns null when no row matches. If a VID/PID pair were listed twice, only the first
        // row would ever be used.
        var entry = Database.FirstOrDefault(e => e.Vid == vid && e.Pid == pid);

        // Starting from Empty leaves DisplayName blank for unmatched devices, which triggers the
        // "Unknown USB Device" label further down.
        var result = HardwareDetectionDevice.Empty with {
            ConnectionPath = portName,
            UsbVendorId = vid,
            UsbProductId = pid,
            UsbSerialNumber = usbSerialNumber,
            DetectionLayer = 1,
        };

        // 1. Try exact database match first — it's the most reliable.
        if (entry is not null && entry.ProtocolId.Length > 0)
        {
            result = Apply(result, entry);

            // Refine the model name from the product name when the VID/PID is shared by a device family
            if (entry.ModelAmbiguous)
            {
                // Only the display name is taken from the name match. Protocol, confidence and
                // baud rate stay those of the table entry.
                var nameMatch = TryIdentifyByProductName(productName, portName, vid, pid, usbSerialNumber);
                if (nameMatch is not null)
                {
                    result = result with { DisplayName = nameMatch.DisplayName };
                }
            }
        }
        else
        {
            // VID/PID unknown or has no protocol — try name-based matching first
            var nameResult = TryIdentifyByProductName(productName, portName, vid, pid, usbSerialNumber);
            if (nameResult is not null)
            {
                // Returned as-is, so its "(product-name match)" AdditionalInfo is kept instead of
                // being replaced by the raw product name below.
                return nameResult;
            }

            // Table rows with an empty protocol still supply a display name, confidence and baud
            // rate. ProtocolId stays empty, so the probe-protocol lookup falls through to its
            // VID/PID heuristics.
            if (entry is not null) result = Apply(result, entry);
        }

        // Label unknown devices with their VID/PID
        if (result.DisplayName.Length == 0)
            result = result with {
                DisplayName = string.Create(CultureInfo.InvariantCulture, $"Unknown USB Device (VID={vid:X4} PID={pid:X4})"),
                Confidence = 0.0
            };

        // A non-empty product name replaces AdditionalInfo entirely.
        return string.IsNullOrEmpty(productName) ? result : result with { AdditionalInfo = productName };
    }

    /// <summary>Resolve a protocol candidate suitable for targeted serial probing.</summary>
    public static string GetPreferredSerialProbeProtocol(int vid, int pid, string? productName)
    {
        // The port name is irrelevant here because only ProtocolId and Confidence are read.
        var identified = IdentifyUsbDevice(vid, pid, "", productName);
        // Only identifications at confidence 0.8 or above return the bare protocol. Anything lower
        // gets a "_CANDIDATE" suffix, so an Arduino Mega at 0.7 yields "DCC_EX_CANDIDATE".
        if (identified.ProtocolId.Length > 0)
            return identified.Confidence >= 0.8
                ? identified.ProtocolId
                : $"{identified.ProtocolId}_CANDIDATE";

        // VID/PID-only heuristics for vendor-shared PIDs — VID/PID alone
        // is never proof of protocol; these are conservative fallbacks.
        if (vid == 0x0403 && (pid == 0x6001 || pid == 0x6010 || pid == 0x6015))
            return LocoNetCandidate; // FTDI serial -> candidate only, probe later
        // 0x04D8/0x000A is 1240/10, the generic Microchip CDC row with no protocol.
        if (vid == 0x04D8 && pid == 0x000A)
            return LocoNetCandidate; // Microchip CDC
        // 0xEA60 and 0xEA70 are 60000 and 60016, the CP210x rows with no protocol.
        if (vid == 0x10C4 && (pid == 0xEA60 || pid == 0xEA70))
            return NceCandidate;     // CP210x used by NCE

        // An empty string means no protocol is suggested for probing.
        return "";
    }

    private static HardwareDetectionDevice Apply(HardwareDetectionDevice device, UsbIdentEntry entry)
    {
        // Connection path, VID/PID, serial number and detection layer are left as they were.
        return device with { DisplayName = entry.DeviceName, ProtocolId = entry.ProtocolId, Confidence = entry.Confidence, BaudRate = entry.BaudRate };
    }

    /// <summary>One USB VID/PID entry in the identification database.</summary>
    public sealed record UsbIdentEntry(int Vid, int Pid, string ProtocolId, string DeviceName, double Confidence, int BaudRate, bool ModelAmbiguous = false);

    /// <summary>Product-name based match for EXO-USB devices with shared VID/PID.</summary>
    private sealed record NameIdentEntry(string NameContains, string ProtocolId, string DeviceName, double Confidence, int BaudRate);
}
