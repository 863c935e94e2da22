/*
 * Overlays learned locomotive decoder addresses from a local SQLite table onto a roster
 * definition. Apply checks the scope first. HasTable then confirms the table exists with every
 * expected column, ReadRows validates and loads the rows, and ApplyMaterializations rewrites each
 * inventory item's address and resolution. SQLite errors are rewrapped, and validation failures
 * throw InvalidDataException with a reason code, so callers see one exception type. A missing
 * table is not an error: the roster is still reset to package addresses and flagged as read.
 */
using System.Data.Common;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal static class HardwareLearnRosterReader
{
    private const string Table = "local_hardware_learn_materializations";
    private const string AmbiguousPrefix = "roster_learned_decoder_ambiguous:";
    /// <summary>
    /// Column order matters because ReadRows reads values by position in this array, and HasTable
    /// and the size check use it as the required column list.
    /// </summary>
    private static readonly string[] Fields = new[]
    {
        "materialization_id","organization_id","layout_id","connection_id","kind",
        "protocol_id","protocol_address","canonical_address","target_entity_id",
        "display_label","dcc_address","transponder_address","detection_system",
        "learned_from_session_id","learned_from_candidate_id","updated_at_utc"
    };
    internal const int MaximumRows = 65536;
    internal static RuntimeRosterDefinition Apply(
        SqliteConnection database, Guid organization, Guid layout, RuntimeRosterDefinition seed)
    {
        if (organization == Guid.Empty || layout == Guid.Empty)
            throw Invalid("local_hardware_learn_materialization_scope_invalid");
        try
        {
            // When the table is absent, an empty row set still flows through ApplyMaterializations
            // with tablePresent false.
            var present = HasTable(database);
            var rows = present ? ReadRows(database, organization, layout) : ImmutableArray<HardwareLearnMaterialization>.Empty;
            return ApplyMaterializations(seed, rows, present);
        }
        catch (SqliteException exception)
        {
            throw new InvalidDataException("local_hardware_learn_materialization_read_failed", exception);
        }
    }
    internal static RuntimeRosterDefinition ApplyMaterializations(
        RuntimeRosterDefinition seed,
        ImmutableArray<HardwareLearnMaterialization> rows,
        bool tablePresent)
    {
        // Only locomotive rows with a DCC address count, and repeated addresses collapse. Two rows
        // for one entity with addresses 3 and 3 yield one address, while 3 and 5 yield two.
        var grouped = rows.Where(r => r.Kind == HardwareLearnCandidateKind.Locomotive && r.DccAddress.HasValue)
            .GroupBy(r => r.TargetEntityId)
            .ToDictionary(g => g.Key, g => g.Select(r => r.DccAddress!.Value).Distinct().ToArray());
        // Earlier ambiguity diagnostics are dropped first, so applying again to an already-applied
        // roster does not repeat them.
        var diagnostics = seed.Diagnostics.Where(d => !d.StartsWith(AmbiguousPrefix, StringComparison.Ordinal)).ToImmutableArray().ToBuilder();
        var inventory = seed.Inventory.Select(item =>
        {
            // Every item is reset to its package address first, so a learned value from an earlier
            // apply does not survive once the rows stop supporting it.
            var next = item with { DccAddress = item.PackageDccAddress, DecoderResolution = RosterDecoderResolution.Package };
            if (!grouped.TryGetValue(item.Id, out var learned)) return next;
            if (learned.Length == 1) return next with { DccAddress = learned[0], DecoderResolution = RosterDecoderResolution.Learned };
            diagnostics.Add(AmbiguousPrefix + item.Id.ToString("D"));
            // An ambiguous item keeps its package address and is only marked, rather than having
            // one learned address picked.
            return next with { DecoderResolution = RosterDecoderResolution.AmbiguousLearned };
        }).ToImmutableArray();
        return seed with { Inventory = inventory, Diagnostics = diagnostics.ToImmutable(), LearnedAssignmentsRead = true,
            LearnedMaterializationTablePresent = tablePresent, Materializations = rows };
    }
    private static bool HasTable(SqliteConnection database)
    {
        using var master = database.CreateCommand();
        // The name match ignores case, and an object with that name that is not a table, such as a
        // view, counts as a schema error.
        master.CommandText = "SELECT type FROM main.sqlite_schema WHERE name=$name COLLATE NOCASE";
        master.Parameters.AddWithValue("$name", Table);
        var value = master.ExecuteScalar();
        if (value is null) return false;
        if (value is not string { } type || type != "table") throw Invalid("local_hardware_learn_materialization_schema_invalid");
        using var columns = database.CreateCommand();
        columns.CommandText = "SELECT name FROM pragma_table_info($table,'main')";
        columns.Parameters.AddWithValue("$table", Table);
        using var reader = columns.ExecuteReader();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) names.Add(reader.GetString(0));
        // Extra columns are allowed; only a missing column fails, and names are compared without
        // case.
        if (Fields.Any(f => !names.Contains(f))) throw Invalid("local_hardware_learn_materialization_schema_invalid");
        return true;
    }
    private static ImmutableArray<HardwareLearnMaterialization> ReadRows(SqliteConnection database, Guid organization, Guid layout)
    {
        using (var oversized = database.CreateCommand())
        {
            // Checks every column's stored byte length before any row is read. Identifier and
            // timestamp columns (positions 0–3, 8 and 13–15) may not exceed 128 bytes, and the
            // rest may not exceed MaximumRows bytes.
            oversized.CommandText = "SELECT 1 FROM main.local_hardware_learn_materializations WHERE " + string.Join(" OR ", Fields.Select((field, index) =>
                $"length(CAST({field} AS BLOB))>{(index is 0 or 1 or 2 or 3 or 8 or 13 or 14 or 15 ? 128 : MaximumRows)}")) + " LIMIT 1";
            if (oversized.ExecuteScalar() is not null) throw Invalid("local_hardware_learn_materialization_size_invalid");
        }
        using var command = database.CreateCommand();
        // Reads the whole table rather than the requested scope, so the row cap and byte budget
        // apply across all organizations. Fetching one row past MaximumRows lets the counter
        // detect overflow.
        command.CommandText = "SELECT " + string.Join(',', Fields) + " FROM main.local_hardware_learn_materializations ORDER BY rowid LIMIT 65537";
        using var reader = command.ExecuteReader();
        var builder = ImmutableArray.CreateBuilder<HardwareLearnMaterialization>();
        var seen = new HashSet<Guid>();
        var count = 0;
        var bytes = 0L;
        while (reader.Read())
        {
            if (++count > MaximumRows) throw Invalid("local_hardware_learn_materialization_limit");
            var id = Id(reader, 0);
            // A duplicate materialization id anywhere in the table rejects the whole read.
            if (!seen.Add(id)) throw Invalid("local_hardware_learn_materialization_invalid");
            var kind = Text(reader, 4) switch
            {
                "Sensor" => HardwareLearnCandidateKind.Sensor,
                "Turnout" => HardwareLearnCandidateKind.Turnout,
                "Locomotive" => HardwareLearnCandidateKind.Locomotive,
                "Signal" => HardwareLearnCandidateKind.Signal,
                "Accessory" => HardwareLearnCandidateKind.Accessory,
                _ => throw Invalid("local_hardware_learn_materialization_invalid")
            };
            if (!UeIsoTimestamp.TryParse(Text(reader, 15), out var updatedAt))
                throw Invalid("local_hardware_learn_materialization_invalid");
            var row = new HardwareLearnMaterialization(id, Id(reader, 1), Id(reader, 2), Id(reader, 3), kind,
                reader.IsDBNull(5) ? null : Text(reader, 5), Text(reader, 6), Text(reader, 7), Id(reader, 8),
                Text(reader, 9, true), Number(reader, 10), Number(reader, 11), Text(reader, 12, true),
                Id(reader, 13), Id(reader, 14), updatedAt);
            // Adds the UTF-8 size of every text value across all rows read, including rows
            // filtered out below, and fails once the total passes 16 MiB.
            for (var i = 0; i < Fields.Length; i++)
                if (reader.GetValue(i) is string value) bytes += Encoding.UTF8.GetByteCount(value);
            if (bytes > 16L * 1024 * 1024) throw Invalid("local_hardware_learn_materialization_limit");
            // Scope filtering comes after validation, so a malformed row from another layout still
            // fails the read.
            if (row.OrganizationId == organization && row.LayoutId == layout) builder.Add(row);
        }
        return builder.ToImmutable();
    }
    private static string Text(SqliteDataReader reader, int index, bool optional = false)
    {
        var value = reader.GetValue(index);
        // Optional columns map NULL to an empty string. Any other non-text value, including NULL
        // in a required column, is invalid.
        if (optional && value is DBNull) return "";
        return value as string ?? throw Invalid("local_hardware_learn_materialization_invalid");
    }
    private static Guid Id(SqliteDataReader reader, int index)
    {
        // Non-text values, unparseable text and the empty GUID are all rejected.
        return Guid.TryParse(Text(reader, index), out var value) && value != Guid.Empty ? value : throw Invalid("local_hardware_learn_materialization_invalid");
    }
    private static int? Number(SqliteDataReader reader, int index)
    {
        var value = reader.GetValue(index);
        if (value is DBNull) return null;
        // SQLite integers arrive as long, and only 1 through 9999 is accepted. Zero, negatives or
        // a real such as 3.0 throw.
        if (value is long number and >= 1 and <= 9999) return (int)number;
        throw Invalid("local_hardware_learn_materialization_invalid");
    }
    private static InvalidDataException Invalid(string reason) => new(reason);
}
