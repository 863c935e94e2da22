/*
 * Converts hardware connection lists between JSON and HardwareConnectionConfiguration records and
 * enforces their size limits. ReadSeed and ReadRow turn a seed document into rows with lenient
 * fallbacks. Snapshot serializes a merged list and digests it. NormalizeForWrite applies the
 * strict checks and canonical forms a row needs before it is written back.
 */
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class HardwareConfigurationJson
{
    /// <summary>
    /// These limits are shared with the database reader: connections per manifest, bytes per field,
    /// and bytes of one serialized pending row.
    /// </summary>
    internal const int MaximumConnections = 4096;
    internal const int MaximumFieldBytes = 1_048_576;
    internal const int MaximumPendingPayloadBytes = 2_097_152;

    /// <summary>
    /// A missing seed yields no rows. The document may be up to 16 MiB, and its connections array
    /// may hold at most MaximumConnections entries.
    /// </summary>
    internal static HardwareConnectionConfiguration[] ReadSeed(ReadOnlyMemory<byte>? bytes)
    {
        if (!bytes.HasValue) return [];
        var connections = RuntimeDefinitionJson.Field(
            RuntimeDefinitionJson.Parse(bytes.Value, 16_777_216), "connections");
        if (connections.ValueKind != JsonValueKind.Array || connections.GetArrayLength() > MaximumConnections)
        {
            throw new InvalidDataException("local_hardware_manifest_invalid");
        }

        return RuntimeDefinitionJson.Rows(connections).Select(ReadRow).ToArray();
    }

    /// <summary>
    /// Mode and driverType fill in for each other when one is empty; for example, driverType "x"
    /// with no mode gives "x" for both Mode and DriverType. The id falls back from connectionId to
    /// id, the port falls back to connectionString, and the source falls back to lastModifiedSource
    /// and then to "ue5".
    /// </summary>
    private static HardwareConnectionConfiguration ReadRow(JsonElement row)
    {
        var mode = RuntimeDefinitionJson.Text(row, "mode");
        var driver = RuntimeDefinitionJson.Text(row, "driverType");
        var id = RuntimeDefinitionJson.Text(row, "connectionId");
        if (id.Length == 0) id = RuntimeDefinitionJson.Text(row, "id");
        var connection = RuntimeDefinitionJson.Text(row, "connectionString");
        var port = RuntimeDefinitionJson.Text(row, "port");
        var source = RuntimeDefinitionJson.Text(row, "source");
        if (source.Length == 0) source = RuntimeDefinitionJson.Text(row, "lastModifiedSource", "ue5");
        var result = new HardwareConnectionConfiguration {
            Mode = mode.Length == 0 ? driver : mode,
            Port = port.Length == 0 ? connection : port,
            BaudRate = RuntimeDefinitionJson.Number(row, "baudRate"),
            ConnectionId = id, LayoutId = RuntimeDefinitionJson.Text(row, "layoutId"),
            DriverType = driver.Length == 0 ? mode : driver,
            DisplayName = RuntimeDefinitionJson.Text(row, "displayName"),
            ConnectionString = connection,
            DriverConfig = RuntimeDefinitionJson.Text(row, "driverConfig"),
            CanTrackPower = RuntimeDefinitionJson.Flag(row, "canTrackPower"),
            CanLocoControl = RuntimeDefinitionJson.Flag(row, "canLocoControl"),
            CanTurnoutControl = RuntimeDefinitionJson.Flag(row, "canTurnoutControl"),
            CanDetection = RuntimeDefinitionJson.Flag(row, "canDetection"),
            CanSignalControl = RuntimeDefinitionJson.Flag(row, "canSignalControl"),
            CanRailCom = RuntimeDefinitionJson.Flag(row, "canRailCom"),
            CanProgramming = RuntimeDefinitionJson.Flag(row, "canProgramming"),
            IsPrimary = RuntimeDefinitionJson.Flag(row, "isPrimary"),
            IsEnabled = RuntimeDefinitionJson.Flag(row, "isEnabled", true),
            AutoConnect = RuntimeDefinitionJson.Flag(row, "autoConnect", true),
            SortOrder = RuntimeDefinitionJson.Number(row, "sortOrder"),
        };
        var slot = RuntimeDefinitionJson.Field(row, "slotNumber");
        // A slot is kept only when it is a JSON number from 1 to 20. Anything else becomes null
        // without an error.
        result = result with { SlotNumber = slot.ValueKind == JsonValueKind.Number && slot.TryGetInt32(out var value) && value is >= 1 and <= 20 ? value : null,
            Source = source.Length == 0 ? "ue5" : source };
        return result;
    }

    /// <summary>
    /// Taking one row beyond the maximum detects overflow without enumerating an unbounded
    /// sequence. Null rows and JSON over 16 MiB are rejected before the snapshot and its digest are
    /// built.
    /// </summary>
    internal static HardwareConfigurationSnapshot Snapshot(Guid layout, IEnumerable<HardwareConnectionConfiguration> values, bool complete)
    {
        if (layout == Guid.Empty) throw new InvalidDataException("local_hardware_layout_invalid");
        var rows = values.Take(MaximumConnections + 1).ToArray();
        if (rows.Length > MaximumConnections || rows.Any(r => r is null))
            throw new InvalidDataException("local_hardware_manifest_limit");
        var json = UsageJson.Write(new { connections = rows });
        if (Encoding.UTF8.GetByteCount(json) > 16_777_216)
            throw new InvalidDataException("local_hardware_manifest_limit");
        return new(layout, Array.AsReadOnly(rows), complete, json, UsageJson.Digest(json));
    }

    /// <summary>
    /// Length is checked before trimming, so padding counts toward the limit. An optional value may
    /// be empty or whitespace and is returned trimmed.
    /// </summary>
    internal static string BoundedText(string? value, int maximum, bool required = true)
    {
        if (value is null || value.Length > maximum || (required && string.IsNullOrWhiteSpace(value)))
            throw new InvalidDataException("local_hardware_configuration_invalid");
        return value.Trim();
    }

    /// <summary>
    /// This is the strict counterpart of ReadRow. Both ids must be nonempty Guids and the row's
    /// layout must match. After normalization and the same empty fallback, Mode must equal the
    /// normalized driver type.
    /// </summary>
    internal static HardwareConnectionConfiguration NormalizeForWrite(HardwareConnectionConfiguration row, Guid layout)
    {
        if (row.Mode is null || row.Port is null) throw new InvalidDataException("local_hardware_transport_invalid");
        if (!Guid.TryParse(row.ConnectionId, out var connection) || connection == Guid.Empty ||
            !Guid.TryParse(row.LayoutId, out var rowLayout) || rowLayout != layout)
        {
            throw new InvalidDataException("local_hardware_desired_manifest_invalid");
        }

        var driver = HardwareDriverCodes.Normalize(row.DriverType);
        var mode = HardwareDriverCodes.Normalize(row.Mode.Length == 0 ? row.DriverType : row.Mode);
        var target = BoundedText(row.ConnectionString, 500);
        var transport = BoundedText(row.Port.Length == 0 ? target : row.Port, 500, false);
        if (mode != driver || row.BaudRate is < 0 or > 4_000_000)
            throw new InvalidDataException("local_hardware_transport_invalid");
        if (row.DriverConfig is null || Encoding.UTF8.GetByteCount(row.DriverConfig) > MaximumFieldBytes)
            throw new InvalidDataException("local_hardware_driver_config_invalid");
        // Without a driver config, baud must be 0 and the trimmed port must equal the connection
        // string. With a config, a positive baud must appear as the integer baud or fallbackBaud
        // property; for example, BaudRate 115200 passes only if one of them is 115200.
        if (string.IsNullOrWhiteSpace(row.DriverConfig))
        {
            if (row.BaudRate != 0 || transport != target) throw new InvalidDataException("local_hardware_transport_not_syncable");
        }
        else
        {
            var config = RuntimeDefinitionJson.Parse(Encoding.UTF8.GetBytes(row.DriverConfig), MaximumFieldBytes);
            if (config.ValueKind != JsonValueKind.Object) throw new InvalidDataException("local_hardware_driver_config_invalid");
            if (row.BaudRate > 0 && !new[] { "baud", "fallbackBaud" }.Any(name =>
                config.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var configured) && configured == row.BaudRate))
            {
                throw new InvalidDataException("local_hardware_baud_not_syncable");
            }
        }

        // Ids are rewritten in hyphenated D form, so equal Guids always serialize identically.
        // Text fields are stored trimmed.
        var normalized = row with {
            ConnectionId = connection.ToString("D"), LayoutId = rowLayout.ToString("D"), DriverType = driver,
            Mode = mode, ConnectionString = target, Port = transport,
            DisplayName = BoundedText(row.DisplayName, 200), Source = BoundedText(row.Source, 50),
        };
        // The final normalized row must serialize within MaximumPendingPayloadBytes.
        if (Encoding.UTF8.GetByteCount(UsageJson.Write(normalized)) > MaximumPendingPayloadBytes)
            throw new InvalidDataException("local_hardware_pending_payload_limit");
        return normalized;
    }
}
