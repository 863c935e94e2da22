using System.Collections.Frozen;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.LocoNetInventory;

/// <summary>
/// Turns an inventory report into what the operator sees, together with the statement of exactly
/// what the inventory sends to the bus.
/// </summary>
internal static class LocoNetInventoryWire
{
    /// <summary>
    /// This text is shown as the consent statement and has to match what LocoNetInventoryQueries
    /// actually sends; change the two together.
    /// </summary>
    internal const string ReadOnly = "RenvaTor asks this LocoNet a fixed list of read-only questions: which devices are connected, " +
        "how the command station is set up, which locomotives it holds, and which detectors answer. It never sends a locomotive " +
        "command, speed, function, switch command, track power or CV write. It first sends the mode-set that puts a PR3 or PR4 " +
        "in LocoNet mode, which is a write to that interface, not to the layout; other interfaces pass it on as a message " +
        "LocoNet devices ignore. The one question every device on the LocoNet hears is the interrogate: switch requests to " +
        "addresses 1017 to 1020 with the output off, first closed and then thrown, the same sweep the command station sends at " +
        "power on. A stationary decoder set to one of those addresses would receive them as ordinary switch requests.";

    /// <summary>
    /// ModelConfirmed is true only for a model found in Models, never for one that comes from
    /// Unconfirmed.
    /// </summary>
    internal static RenvaTor.Runtime.Contracts.LocoNetInventory From(LocoNetInventoryReport report, string port) => new(
        port,
        report.TrackPowerOn,
        [.. report.Devices.Select(device => new LocoNetInventoryDevice(
            device.DeviceCode,
            device.Model,
            device.Model is not null && !device.ModelUnconfirmed,
            device.Firmware,
            device.Serial,
            device.Slave,
            device.Describe()))],
        report.DescribeDevices(),
        report.OptionSwitches?.Closed ?? [],
        report.DescribeOptionSwitches(),
        report.DescribeSlots(),
        report.SlotNotices,
        report.DescribeSensors(),
        report.DescribeSv2(),
        report.Limits(),
        ReadOnly);
}

/// <summary>One device on the bus, as IPL reports it.</summary>
internal sealed record LocoNetIplDevice(int DeviceCode, int SlaveCode, int FirmwareMajor, int FirmwareMinor, int Serial)
{
    /// <summary>The model name for the device code, confirmed or not.</summary>
    internal string? Model =>
        Models.GetValueOrDefault(DeviceCode) ?? Unconfirmed.GetValueOrDefault(DeviceCode);

    // Carried with the model so the report can say so wherever it repeats it
    internal bool ModelUnconfirmed => !Models.ContainsKey(DeviceCode) && Unconfirmed.ContainsKey(DeviceCode);

    /// <summary>A plug-in that rides on this unit. Zero, or the unit's own code, means none.</summary>
    internal string? Slave =>
        SlaveCode == 0 || SlaveCode == DeviceCode
            ? null
            : Slaves.GetValueOrDefault(SlaveCode) ?? $"device code {Hex(SlaveCode)}";

    /// <summary>
    /// Invariant culture keeps the version formatted the same way under every locale.
    /// </summary>
    internal string Firmware =>
        $"{FirmwareMajor.ToString(System.Globalization.CultureInfo.InvariantCulture)}.{FirmwareMinor.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    internal string Describe()
    {
        var describedModel = Model is { } model
            ? ModelUnconfirmed
                // Named either way, so the operator can tell a verified model from one that was not
                ? $"{model} (device code {Hex(DeviceCode)}, model not confirmed by Digitrax)"
                : model
            : $"Unknown device (code {Hex(DeviceCode)})";
        var slave = Slave is { } plugin ? $" with {plugin}" : string.Empty;
        return $"{describedModel}{slave}, firmware {Firmware}, serial {Serial.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Reads an IPL identification reply: the device code, the slave code, the firmware version and
    /// the serial number. Anything else is not an identification.
    /// </summary>
    internal static LocoNetIplDevice? Decode(ReadOnlySpan<byte> frame)
    {
        // Only a 20-byte IPL reply with this exact header is decoded; any other frame gives null.
        if (frame is not [0xE5, 0x14, 0x0F, 0x10, ..] || frame.Length != 20)
            return null;

        // The device code's top bit sits in bit 0 of byte 4, because each LocoNet data byte holds
        // only 7 bits; byte 4 = 0x01 with byte 5 = 0x23 gives 0xA3.
        var deviceCode = (frame[4] & 0x01) << 7 | frame[5];
        // Byte 9 carries the eighth bit of each serial byte, bits 1, 2 and 3 for the low, middle
        // and high serial bytes.
        var option = frame[9];
        // Firmware major comes from bits 3 to 6 of byte 8 and minor from bits 0 to 2, so 0x1A
        // gives firmware 3.2.
        return new LocoNetIplDevice(
            deviceCode,
            frame[6],
            (frame[8] & 0b0111_1000) >> 3,
            frame[8] & 0b0111,
            frame[11] | (option & 0x02) << 6 | frame[12] << 8 | (option & 0x04) << 13 | frame[13] << 16 | (option & 0x08) << 20);
    }

    /// <summary>
    /// Prints at least two uppercase hex digits, so code 5 appears as 0x05.
    /// </summary>
    private static string Hex(int code) => $"0x{code:X2}";

    /// <summary>The IPL identify request.</summary>
    internal static readonly byte[] IdentifyQuery = LocoNetPackets.Complete([
        0xE5, 0x14, 0x0F, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00]);

    /// <summary>
    /// Only codes in this table are reported as confirmed models; any other code prints as an
    /// unknown device with its hex value.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenDictionary<int, string> Models =
        new Dictionary<int, string>
        {
            [1] = "LNRP",
            [3] = "LNRP3",
            [4] = "UT4",
            [6] = "UT6",
            [0x0C] = "WTL12",
            [0x14] = "DB210 Opto",
            [0x15] = "DB210",
            [0x16] = "DB220",
            [0x1A] = "DCS210+",
            [0x1B] = "DCS210",
            [0x1C] = "DCS240",
            [0x1D] = "DCS240+",
            [0x23] = "PR3",
            [0x24] = "PR4",
            [0x2A] = "DT402",
            [0x32] = "DT500",
            [0x33] = "DCS51",
            [0x34] = "DCS52",
            [0x3E] = "DT602",
            [0x43] = "BDL716",
            [0x46] = "SE74",
            [0x4A] = "PM74",
            [0x51] = "BXPA1",
            [0x58] = "BXP88",
            [0x5A] = "UR90X",
            [0x5C] = "UR92",
            [0x5D] = "UR93",
            [0x63] = "LNWI",
            [0x74] = "DS74",
            [0x7C] = "DS78V",
        }.ToFrozenDictionary();

    // Not claimed as Digitrax model numbers.
    private static readonly System.Collections.Frozen.FrozenDictionary<int, string> Unconfirmed =
        new Dictionary<int, string> { [0xA8] = "BDL168" }.ToFrozenDictionary();

    // A slave code not listed here is reported by its code.
    private static readonly System.Collections.Frozen.FrozenDictionary<int, string> Slaves =
        new Dictionary<int, string> { [0x18] = "RF24" }.ToFrozenDictionary();
}
