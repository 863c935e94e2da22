/*
 * Turns one runtime micro-node record, the hardware slot it maps to and the operator's time zone
 * into a display row for the table. From works out the status text and flags, formats the
 * last-heard time and the address list, and takes the slot, transport and explanation texts from
 * SlotLabel, TransportLabel and MicroNodeWords.Sentence. The Has* and IsOffline properties let the
 * view show or hide parts of a row without null checks of its own.
 */
using System.Globalization;
using NorraTia.App.Services;
using RenvaTor.Runtime.Contracts.MicroNodes;

namespace NorraTia.App.ViewModels;

/// <summary>One line of the operator's micro-node table.</summary>
public sealed record MicroNodeRowViewModel(
    Guid DeclarationId,
    string DisplayName,
    string NodeId,
    string Slot,
    string Transport,
    string Status,
    bool IsOnline,
    bool IsDisabled,
    string? LastHeard,
    string Firmware,
    string? Sentence,
    string? Addresses)
{
    public bool HasLastHeard => LastHeard is not null;
    public bool HasSentence => Sentence is not null;
    public bool HasAddresses => Addresses is not null;
    /// <summary>
    /// Offline means enabled but not online, so a disabled node counts as neither online nor
    /// offline.
    /// </summary>
    public bool IsOffline => !IsOnline && !IsDisabled;

    internal static MicroNodeRowViewModel From(MicroNodeRow row, HardwareConnection? slot, TimeZoneInfo zone)
    {
        // Disabled is checked first, so a disabled node reads "Disabled" whatever its Online
        // value.
        var status = !row.Enabled ? "Disabled" : row.Online ? "Online" : "Offline";
        // Uses the culture's short date and time pattern after converting to the given zone; a
        // node never seen gets null, which hides the line.
        string? lastHeard = row.LastSeenUtc is { } seen ? "Last heard " + TimeZoneInfo.ConvertTime(seen, zone).ToString("g", CultureInfo.CurrentCulture) : null;
        // Each address gets its last state after a space when one is set, e.g. "A1 on, A2"; a
        // default or empty list gives null.
        string? addresses = row.Addresses.IsDefaultOrEmpty ? null : string.Join(", ", row.Addresses.Select(address => string.IsNullOrEmpty(address.LastState) ? address.Address : address.Address + " " + address.LastState));
        // The explanation sentence is only built for enabled nodes that are not online.
        return new MicroNodeRowViewModel(
            row.DeclarationId,
            row.DisplayName,
            row.NodeId,
            SlotLabel(slot),
            TransportLabel(row.Protocol),
            Status: status,
            IsOnline: row.Enabled && row.Online,
            IsDisabled: !row.Enabled,
            LastHeard: lastHeard,
            Firmware: string.IsNullOrWhiteSpace(row.FirmwareVersionDeclared) ? "Not reported" : row.FirmwareVersionDeclared,
            Sentence: row.Enabled && !row.Online ? MicroNodeWords.Sentence(row.Reason) : null,
            Addresses: addresses);
    }

    internal static string SlotLabel(HardwareConnection? slot)
    {
        if (slot is null)
            return "Missing slot";
        // Falls back to SortOrder when no slot number is set; e.g. SlotNumber 3 named "Left panel"
        // gives "Slot 3: Left panel", and a slot with no name shows its driver type.
        var number = slot.SlotNumber is { } n ? $"Slot {n}" : $"Slot {slot.SortOrder}";
        var occupant = slot.IsEmptySlot ? "empty" : string.IsNullOrWhiteSpace(slot.DisplayName) ? slot.DriverType : slot.DisplayName;
        return $"{number}: {occupant}";
    }

    /// <summary>
    /// Known protocol names get spaced labels; any other value is shown unchanged.
    /// </summary>
    internal static string TransportLabel(string protocol) => protocol switch
    {
        "Mqtt" => "MQTT",
        "JsonWebSocket" => "JSON WebSocket",
        "BinarySerial" => "Binary Serial",
        _ => protocol,
    };
}
