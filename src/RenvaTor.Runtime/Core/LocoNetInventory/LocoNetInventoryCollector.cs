/*
 * Builds an inventory of one LocoNet from the reply frames it receives. Observe discards any frame
 * whose length or checksum does not match its opcode. It then offers the frame to each decoder in
 * a fixed order, and the first match keeps it. Frames that match none go to the slot receiver with
 * a rising sequence number. Report snapshots everything gathered so far into a record, which turns
 * it into sentences for display.
 */
namespace RenvaTor.Runtime.Core.LocoNetInventory;

using System.Collections.Immutable;

internal sealed class LocoNetInventoryCollector
{
    /// <summary>
    /// Created with two new Guids, so each collector has its own receiver.
    /// </summary>
    private readonly LocoNetSlotReceiver slots = new(
        Guid.NewGuid(),
        Guid.NewGuid());

    private readonly Dictionary<(int Device, int Serial), LocoNetIplDevice> devices = [];

    private readonly HashSet<int> inputs = [];

    private LocoNetOptionSwitches? optionSwitches;

    /// <summary>
    /// Stays null until a 14-byte slot 0 reply is seen, so "unknown" differs from "off".
    /// </summary>
    private bool? trackPowerOn;

    /// <summary>
    /// Incremented on every matching frame, so a board that answers twice is counted twice.
    /// </summary>
    private int sv2Replies;

    /// <summary>
    /// Pre-incremented before each hand-off, so the slot receiver's sequence numbers start at 1.
    /// </summary>
    private long observed;

    /// <summary>Collect the reply frames of the queries the inventory listed.</summary>
    internal void Observe(byte[] frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (!Whole(frame))
        {
            return;
        }

        if (LocoNetIplDevice.Decode(frame) is { } device)
        {
            // TryAdd keeps the first reply for each (device code, serial) pair and ignores later
            // duplicates.
            devices.TryAdd((device.DeviceCode, device.Serial), device);
            return;
        }

        if (LocoNetOptionSwitches.Decode(frame) is { } switches)
        {
            // A later switch reply replaces an earlier one.
            optionSwitches = switches;
            return;
        }

        // This test runs before the slot receiver sees the frame, so the slot 0 reply is used only
        // for track power. Bit 0 of byte 7 gives the power state.
        if (frame.Length == 14 && frame[0] == 0xE7 && frame[2] == 0x00)
        {
            trackPowerOn = (frame[7] & 0x01) != 0;
            return;
        }

        if (LocoNetSensorReport.TryDecode(frame, out var report))
        {
            // The set keeps each sensor address once, however often it reports.
            inputs.Add(report.Address);
            return;
        }

        // Byte 4 equal to 0x02 and bit 6 of byte 3 set mark the frame as an SV2 reply, not the
        // discover query.
        if (frame.Length == 16 && frame[0] == 0xE5 && frame[1] == 0x10
            && frame[4] == 0x02
            && (frame[3] & 0x40) != 0)
        {
            sv2Replies++;
            return;
        }

        slots.Receive(frame, ++observed);
    }

    internal LocoNetInventoryReport Report(
        Guid connectionId,
        string connectionName,
        LocoNetSlotTableRead slotTable = LocoNetSlotTableRead.Read)
    {
        // Only slots holding an address in the locomotive range are listed as locomotives.
        var locomotives = slotTable != LocoNetSlotTableRead.Read
            ? ImmutableArray<LocoNetSlotSnapshot>.Empty
            : slots.Snapshot()
                .Select(observation => observation.Slot)
                .Where(slot => LocoNetSlotReceiver.IsLocoAddress(slot.Address))
                .ToImmutableArray();
        // Devices sort by model with ordinal comparison. A null model stands in as "~", which
        // sorts after letters and digits, then ties break by device code and serial.
        return new LocoNetInventoryReport(
            connectionId,
            connectionName,
            devices.Values
                .OrderBy(device => device.Model ?? "~", StringComparer.Ordinal)
                .ThenBy(device => device.DeviceCode)
                .ThenBy(device => device.Serial)
                .ToImmutableArray(),
            optionSwitches,
            trackPowerOn,
            locomotives,
            LocoNetSlotNotices.Read(connectionId, connectionName, locomotives),
            LocoNetSensorPresence.From(inputs),
            sv2Replies)
        { SlotTable = slotTable };
    }

    private static bool Whole(byte[] frame)
    {
        // Byte 0 must have its high bit set to be an opcode, and a frame needs at least two bytes.
        if (frame.Length < 2 || (frame[0] & 0x80) == 0)
        {
            return false;
        }

        // Bits 5–6 of the opcode fix the length; 0x60 means byte 1 carries it. Example: 0xA0 &
        // 0x60 = 0x20, so 4 bytes.
        int length = (frame[0] & 0x60) switch
        {
            0x00 => 2,
            0x20 => 4,
            0x40 => 6,
            _ => frame[1],
        };
        if (length != frame.Length)
        {
            return false;
        }

        // XOR of all bytes, checksum included, must be 0xFF. Example: [0x83, 0x7C] gives 0x83 ^
        // 0x7C = 0xFF, so the frame is whole.
        byte checksum = 0;
        foreach (var value in frame)
        {
            checksum ^= value;
        }

        return checksum == 0xFF;
    }
}

/// <summary>What the layout answered, ready to show.</summary>
internal sealed record LocoNetInventoryReport(
    Guid ConnectionId,
    string ConnectionName,
    ImmutableArray<LocoNetIplDevice> Devices,
    LocoNetOptionSwitches? OptionSwitches,
    bool? TrackPowerOn,
    ImmutableArray<LocoNetSlotSnapshot> Locomotives,
    ImmutableArray<RenvaTor.Runtime.Contracts.LayoutSlotNotice> SlotNotices,
    LocoNetSensorPresence Sensors,
    int Sv2Replies)
{
    /// <summary>
    /// Device codes 28 and 29 count as a DCS240; the flag changes how option switches are
    /// described.
    /// </summary>
    internal bool HasDcs240 => Devices.Any(device => device.DeviceCode is 28 or 29);

    internal ImmutableArray<string> DescribeDevices() =>
        Devices.Length > 0
            ? [.. Devices.Select(device => device.Describe())]
            : ["No device answered the IPL identify. Devices without IPL, such as SE8C and DS64 boards, do not answer it."];

    internal ImmutableArray<string> DescribeOptionSwitches() =>
        OptionSwitches is { } switches
            ? switches.Describe(HasDcs240)
            : ["The command station did not answer the configuration slot read, so its option switches are not known."];

    /// <summary>Whether the whole slot table was read. Set by the reader that ran the listing.</summary>
    internal LocoNetSlotTableRead SlotTable { get; init; } = LocoNetSlotTableRead.Read;

    /// <summary>
    /// Any SlotTable value other than Read or NotWhileRunning is reported as no command station
    /// answering.
    /// </summary>
    internal string DescribeSlots() =>
        SlotTable switch
        {
            LocoNetSlotTableRead.Read when Locomotives.Length > 0 =>
                $"The command station holds {Locomotives.Length} locomotive addresses in its slots, "
                + $"{Locomotives.Count(slot => slot.InUse)} of them in use.",
            LocoNetSlotTableRead.Read => "The command station holds no locomotive address in its slots.",
            LocoNetSlotTableRead.NotWhileRunning =>
                "The slot table is not read while trains are running. Command station slots in "
                + "Layout Health shows the consist links and unheld slots. End the session to "
                + "read the whole table here.",
            _ => "No command station answered, so there is no slot table to read.",
        };

    /// <summary>
    /// The power hint appears only when track power is known to be off. A null power state gives
    /// the plain message.
    /// </summary>
    internal ImmutableArray<string> DescribeSensors() =>
        Sensors.Ranges.Length > 0
            ? Sensors.Describe()
            : [
                TrackPowerOn == false
                    ? "No detector input answered the interrogate. Track power is off, and BDL168 detection inputs answer only with track power on: turn track power on to find detectors."
                    : "No detector input answered the interrogate."
            ];

    internal string DescribeSv2() =>
        Sv2Replies > 0 ? $"{Sv2Replies} LNSV2 boards answered." : "No LNSV2 board answered.";

    /// <summary>
    /// The power note is added only when power is known off. The two board and LocoNet notes are
    /// always added.
    /// </summary>
    internal ImmutableArray<string> Limits()
    {
        var limits = ImmutableArray.CreateBuilder<string>();
        if (TrackPowerOn == false)
        {
            limits.Add("Track power is off, and BDL168 detection inputs answer the interrogate only with track power on. Turn track power on to find them.");
        }

        limits.Add("SE8C and DS64 boards do not answer the IPL identify, so they are not in the device list.");
        limits.Add("This lists one LocoNet. Devices on another LocoNet are listed from that LocoNet's own connection.");
        return limits.ToImmutable();
    }
}
