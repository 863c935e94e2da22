/*
 * Loads a layout's hardware connection list from a local SQLite store and merges it with an
 * optional JSON seed. Complete looks in a marker table for exactly one marker naming the layout.
 * When that marker exists, the local hardware_connections rows alone form the result; otherwise
 * they overlay the seed rows by connection id. Rows and Columns check table shape and bound each
 * cell and the total size, then Text, Integer and Slot convert the cells. The merged list goes to
 * HardwareConfigurationJson.Snapshot for serialization and a digest.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal static class HardwareConfigurationDatabase
{
    /// <summary>
    /// Rows reads cells by position in this array, so column 0 is id, 18 is mode and 21 is
    /// slot_number. Reordering it without changing those indexes misreads every row.
    /// </summary>
    internal static readonly string[] Fields = ["id", "layout_id", "driver_type", "display_name", "connection_string", "driver_config", "can_track_power", "can_loco_control", "can_turnout_control", "can_detection", "can_signal_control", "can_railcom", "can_programming", "is_primary", "is_enabled", "auto_connect", "sort_order", "source", "mode", "port", "baud_rate", "slot_number"];
    internal const string MarkerTable = "rcd_hardware_v1_manifests";

    /// <summary>
    /// A complete store ignores the seed, and an incomplete one starts from the seed rows. Any
    /// SqliteException is rethrown as InvalidDataException, so callers handle a single failure
    /// type.
    /// </summary>
    internal static HardwareConfigurationSnapshot Read(SqliteConnection db, Guid layout, ReadOnlyMemory<byte>? seed = null, SqliteTransaction? tx = null)
    {
        try {
            var complete = Complete(db, layout, tx);
            var result = complete
                ? []
                : HardwareConfigurationJson.ReadSeed(seed).ToList();
            var local = Rows(db, tx);
            // A marker that claims completeness while the connections table is missing fails here
            // instead of giving an empty list.
            if (complete && Columns(db, "hardware_connections", tx) is null)
            {
                throw new InvalidDataException("local_hardware_complete_manifest_rows_missing");
            }

            foreach (var row in local)
            {
                // Rows that name another valid layout belong to that layout and are not part of this one.
                if (Guid.TryParse(row.LayoutId, out var owner) && owner != layout) continue;
                // Rows with an empty or unparseable layout id are kept. Without a complete marker,
                // a local row with a nonblank id replaces the first seed row that has the same id;
                // otherwise it is appended. For example, seed [A,B] with local [B2,C] gives
                // [A,B2,C]. Under a complete marker every row is appended, so duplicate ids
                // survive this step.
                var index = complete || row.ConnectionId.Length == 0
                    ? -1
                    : result.FindIndex(r => r.ConnectionId == row.ConnectionId);
                if (index < 0)
                {
                    result.Add(row);
                    continue;
                }

                result[index] = row;
            }

            return HardwareConfigurationJson.Snapshot(layout, result, complete);
        } catch (SqliteException exception) {
            throw new InvalidDataException("local_hardware_database_read_failed", exception);
        }
    }

    /// <summary>
    /// Returns null unless a complete marker exists. Otherwise it reads the local rows without a
    /// seed, requires them to form an exact manifest, and returns the JSON as UTF-8.
    /// </summary>
    internal static byte[]? ExportOverride(SqliteConnection db, Guid layout)
    {
        if (!Complete(db, layout)) return null;
        var snapshot = Read(db, layout, null);
        RequireExact(snapshot, "local_hardware_existing_manifest_invalid");
        return Encoding.UTF8.GetBytes(snapshot.Json);
    }

    /// <summary>
    /// Every row needs a nonempty connection Guid that is unique in the snapshot and a layout id
    /// equal to the snapshot's. Ids are compared as parsed Guids, so one value written in two text
    /// formats still counts as a duplicate.
    /// </summary>
    internal static void RequireExact(HardwareConfigurationSnapshot snapshot, string reason)
    {
        HashSet<Guid> ids = [];
        foreach (var row in snapshot.Connections)
        {
            if (!Guid.TryParse(row.ConnectionId, out var id) || id == Guid.Empty || !ids.Add(id) ||
                !Guid.TryParse(row.LayoutId, out var rowLayout) || rowLayout != snapshot.LayoutId)
            {
                throw new InvalidDataException(reason);
            }
        }
    }

    /// <summary>
    /// Returns true only when exactly one marker row names this layout. Markers for other layouts
    /// are skipped but still validated. A NULL schema_version reads as 0 and fails the check.
    /// Fetching 4097 rows detects a table with more than 4096 markers without reading the whole
    /// table.
    /// </summary>
    internal static bool Complete(SqliteConnection db, Guid layout, SqliteTransaction? tx = null)
    {
        if (layout == Guid.Empty) throw new InvalidDataException("local_hardware_layout_invalid");
        if (Columns(db, MarkerTable, tx) is null) return false;
        using var command = Command(db, tx, $"SELECT layout_id,schema_version FROM {MarkerTable} LIMIT 4097");
        using var reader = command.ExecuteReader();
        var seen = 0;
        var exact = false;
        while (reader.Read())
        {
            if (++seen > 4096 || !Guid.TryParse(Text(reader, 0), out var marker) || marker == Guid.Empty ||
                Integer(reader, 1) != 1)
            {
                throw new InvalidDataException("local_hardware_manifest_marker_invalid");
            }

            if (marker != layout) continue;
            if (exact) throw new InvalidDataException("local_hardware_manifest_marker_ambiguous");
            exact = true;
        }

        return exact;
    }

    /// <summary>
    /// Reads every row regardless of layout, because Read does the layout filtering. A missing
    /// table gives an empty list, and a table without a required column throws.
    /// </summary>
    private static List<HardwareConnectionConfiguration> Rows(SqliteConnection db, SqliteTransaction? tx)
    {
        var columns = Columns(db, "hardware_connections", tx);
        if (columns is null) return [];
        HashSet<string> optional = new(["mode", "port", "baud_rate", "slot_number"], StringComparer.OrdinalIgnoreCase);
        if (Fields.Any(f => !optional.Contains(f) && !columns.Contains(f)))
        {
            throw new InvalidDataException("local_hardware_database_shape_invalid");
        }

        var present = Fields.Where(columns.Contains).ToArray();
        // Any cell whose byte length exceeds MaximumFieldBytes is rejected in SQL before the
        // reader materializes it. Casting to BLOB measures bytes, not characters.
        using (var size = Command(db, tx, "SELECT 1 FROM hardware_connections WHERE "
            + string.Join(" OR ", present.Select(f => $"length(CAST({f} AS BLOB))>{HardwareConfigurationJson.MaximumFieldBytes}")) + " LIMIT 1"))
        {
            if (size.ExecuteScalar() is not null)
                throw new InvalidDataException("local_hardware_configuration_size_invalid");
        }

        // Missing optional columns are selected as defaults (baud_rate 0, slot_number NULL, mode
        // and port empty), so the column positions stay fixed. The limit of one row beyond the
        // maximum lets the loop detect overflow.
        using var command = Command(db,
            tx,
            $"SELECT {string.Join(',', Fields.Select(f => columns.Contains(f) ? f : f == "baud_rate" ? "0 AS baud_rate" : f == "slot_number" ? "NULL AS slot_number" : $"'' AS {f}"))} FROM hardware_connections ORDER BY sort_order ASC,display_name ASC LIMIT {HardwareConfigurationJson.MaximumConnections + 1}");
        using var reader = command.ExecuteReader();
        var result = new List<HardwareConnectionConfiguration>();
        long total = 0;
        while (reader.Read())
        {
            if (result.Count >= HardwareConfigurationJson.MaximumConnections)
                throw new InvalidDataException("local_hardware_manifest_limit");
            var driver = Text(reader, 2);
            var connection = Text(reader, 4);
            // An empty mode or port falls back to the driver type or the connection string, as
            // ReadRow does for seed JSON.
            var mode = Text(reader, 18);
            var port = Text(reader, 19);
            var row = new HardwareConnectionConfiguration {
                ConnectionId = Text(reader, 0), LayoutId = Text(reader, 1),
                DriverType = driver, DisplayName = Text(reader, 3), ConnectionString = connection,
                DriverConfig = Text(reader, 5), CanTrackPower = Flag(reader, 6),
                CanLocoControl = Flag(reader, 7), CanTurnoutControl = Flag(reader, 8),
                CanDetection = Flag(reader, 9), CanSignalControl = Flag(reader, 10),
                CanRailCom = Flag(reader, 11), CanProgramming = Flag(reader, 12),
                IsPrimary = Flag(reader, 13), IsEnabled = Flag(reader, 14),
                AutoConnect = Flag(reader, 15), SortOrder = Integer(reader, 16),
                Source = Text(reader, 17), Mode = mode.Length == 0 ? driver : mode,
                Port = port.Length == 0 ? connection : port,
                BaudRate = Integer(reader, 20), SlotNumber = Slot(reader, 21)
            };
            // The running total caps the whole list at 16 MiB, even when each individual field is
            // within its own limit.
            total += Encoding.UTF8.GetByteCount(UsageJson.Write(row));
            if (total > 16_777_216L)
                throw new InvalidDataException("local_hardware_manifest_limit");
            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Returns null when nothing has that name (matched case-insensitively). Throws for views,
    /// indexes, virtual tables and objects without stored SQL, so only ordinary tables are read.
    /// </summary>
    internal static HashSet<string>? Columns(SqliteConnection db, string table, SqliteTransaction? tx = null)
    {
        using var command = Command(db, tx,
            "SELECT type,sql FROM sqlite_master WHERE name=$name COLLATE NOCASE",
            ("$name", table));
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read()) return null;
            if (reader.GetString(0) != "table" || reader.IsDBNull(1) ||
                reader.GetString(1).Contains("CREATE VIRTUAL TABLE", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("local_hardware_storage_object_invalid");
            }
        }

        command.Parameters.Clear();
        command.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\")";
        using var columns = command.ExecuteReader();
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        while (columns.Read()) names.Add(columns.GetString(1));
        return names;
    }

    internal static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx,
        string sql, params (string Name, object? Value)[] parameters)
    {
        var result = db.CreateCommand();
        result.Transaction = tx;
        result.CommandText = sql;
        foreach (var parameter in parameters) result.Parameters.AddWithValue(parameter.Name, parameter.Value);
        return result;
    }

    /// <summary>
    /// NULL reads as empty. Integer, real and blob cells throw, and so does text over
    /// MaximumFieldBytes.
    /// </summary>
    internal static string Text(SqliteDataReader row, int column)
    {
        return row.GetValue(column) is DBNull ? "" : row.GetValue(column) is string value &&
            Encoding.UTF8.GetByteCount(value) <= HardwareConfigurationJson.MaximumFieldBytes
                ? value
                : throw new InvalidDataException("local_hardware_database_text_invalid");
    }

    /// <summary>
    /// NULL reads as 0. Only SQLite integers within int range are accepted; text and real values
    /// throw.
    /// </summary>
    internal static int Integer(SqliteDataReader row, int column)
    {
        return row.GetValue(column) is DBNull ? 0 : row.GetValue(column) is long value &&
            value is >= int.MinValue and <= int.MaxValue ? (int)value
            : throw new InvalidDataException("local_hardware_database_number_invalid");
    }

    private static bool Flag(SqliteDataReader row, int column) => Integer(row, column) != 0;
    /// <summary>
    /// Unlike Text and Integer, this never throws. Anything other than an integer from 1 to 20,
    /// including NULL or text, becomes null.
    /// </summary>
    private static int? Slot(SqliteDataReader row, int column)
    {
        return row.GetValue(column) is long value && value is >= 1 and <= 20 ? (int)value : null;
    }
}

internal sealed record HardwareConfigurationCommit(WorkingStoreDatabase Owner, long Generation, bool Changed, HardwareConfigurationSnapshot Previous, HardwareConfigurationSnapshot Current, IReadOnlyList<HardwareConfigurationPendingChange> Pending)
{
    /// <summary>
    /// Returns a fixed string, so logging or interpolating a commit prints none of its snapshots or
    /// pending changes.
    /// </summary>
    public override string ToString() => "HardwareConfigurationCommit(redacted)";
}
