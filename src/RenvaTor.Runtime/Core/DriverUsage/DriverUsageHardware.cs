using System.IO;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core.DriverUsage;

/// <summary>
/// The rows of an organization's <c>hardware-settings</c> that resolve
/// to a known driver. Rows without one -- a connection that selects none,
/// or one whose driver this version knows nothing about -- are left out.
/// </summary>
internal static class DriverUsageHardware
{
    internal static IReadOnlyList<DriverUsageConfiguredRow> Rows(IEnumerable<HardwareConnectionSettings> rows) => [.. rows
        .Select(row =>
        {
            // A row is kept only with both a known driver id and a non-blank ConnectionId, and
            // that id is stored trimmed.
            string driver = DriverUsageDrivers.IdFor(row.DriverType);
            return driver is null || string.IsNullOrWhiteSpace(row.ConnectionId) ? null
                : new DriverUsageConfiguredRow(row.ConnectionId.Trim(), driver, Interface(row));
        })
        .OfType<DriverUsageConfiguredRow>()];

    /// <summary>
    /// What the operator chose, by the transport the configuration implies
    /// rather than by the driver's name.
    /// </summary>
    internal static string Interface(HardwareConnectionSettings row)
    {
        try
        {
            // Builds the full transport endpoint from the row. A row that cannot be turned into
            // one throws, which the filter below catches.
            return HardwareTransportEndpoint.From(OrganizationHardwareConnections.ToConfiguration(row)).Kind switch
            {
                "Serial" => "serial",
                "Tcp" => "network (TCP)",
                "Udp" => "network (UDP)",
                "WebSocket" => "network (WebSocket)",
                "SerialOrTcp" => "serial or network",
                "Virtual" => "simulated",
                "Mqtt" => "MQTT broker",
                _ => null,
            };
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or KeyNotFoundException or FormatException or JsonException)
        {
            return null;   // A row this version cannot transport is reported, but not classified.
        }
    }

    /// <summary>
    /// What the connected layout itself reported about itself, read out of
    /// the very object that just connected. The first station that reported
    /// anything supplies the model string.
    /// </summary>
    internal static (string Model, string Interface) Observed(HardwareRuntimeConnection connection)
    {
        // The order of these checks sets the precedence. When several station objects are present,
        // the first non-null one wins, and the rest are ignored.
        if (connection is null) return (null, null);
        // An empty firmware string adds nothing, so the model reads just "NCE" rather than "NCE
        // firmware ".
        if (connection.Nce is { } nce) return (Describe("NCE", nce.Firmware.Length > 0 ? "firmware " + nce.Firmware : null),
            nce.UsbInterface ? "NCE USB interface" : null);
        if (connection.DccEx is { } dccEx) return (Describe(dccEx.Station, dccEx.Version),
            dccEx.OverWiFi ? "WiFi" : "USB serial");
        if (connection.Z21 is { } z21) return (Describe(z21.Hardware, z21.Firmware.Length > 0 ? "firmware " + z21.Firmware : null), null);
        if (connection.XpressNet is { } xpressNet) return (Describe(xpressNet.Station, xpressNet.Version),
            Describe(xpressNet.InterfaceHardware, xpressNet.InterfaceVersion));
        if (connection.Ecos is { } ecos) return (Describe(ecos.Product, ecos.HardwareVersion), null);
        if (connection.Jmri is { } jmri) return (Describe(jmri.Application), null);
        if (connection.Marklin is { } marklin) return (Describe(marklin.Device, marklin.Article), null);
        if (connection.Hsi88 is { } hsi88) return (Describe("HSI-88", hsi88.Firmware), null);
        if (connection.Simulated is not null) return ("simulated layout", null);
        return (null, null);
    }

    /// <summary>
    /// Blank or null parts are dropped and the rest trimmed and joined with single spaces, so
    /// ("NCE", null) gives "NCE". The store then bounds the result.
    /// </summary>
    internal static string Describe(params string[] parts) => DriverUsageStore.Bounded(string.Join(' ', parts
        .Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim())));
}
