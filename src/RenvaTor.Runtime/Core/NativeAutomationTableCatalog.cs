/*
 * Turns a size-capped JSON artifact of typed reference tables into an immutable lookup keyed by
 * table id, row key and column name. Read checks the raw bytes and hashes them with SHA-256, then
 * checks any layout or engine declarations on the root and the manifest. ReadTable, ReadColumn,
 * ReadValues and ReadCell then walk the tables, columns, rows and cells, and the first problem
 * throws an InvalidDataException carrying a reason code. A running cell count is passed by ref
 * across tables, so the cell cap applies to the whole artifact. TryLookup reads only the frozen
 * result.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Immutable engine-source reference table.
/// </summary>
internal sealed class NativeAutomationTableCatalog
{
    internal const string ArtifactPath = "layout/automation-tables.json";
    internal const int MaximumSourceBytes = 4 * 1024 * 1024;
    /// <summary>
    /// MaximumCells caps the total across all tables, so it binds before the per-table maxima do:
    /// 64 columns × 4096 rows is 262,144 cells, which exceeds 65,536.
    /// </summary>
    internal const int MaximumTables = 128, MaximumColumnsPerTable = 64, MaximumRowsPerTable = 4096, MaximumCells = 65_536;
    internal const int MaximumNameLength = 1024, MaximumKeyLength = 128;
    /// <summary>
    /// Version comparison treats an unset build component as lower than zero, so "2.0" passes while
    /// "2.0.0" and "2.1" compare greater and are refused.
    /// </summary>
    private static readonly Version SupportedEngineVersion = new(2, 0);
    private static readonly FrozenDictionary<Guid, FrozenDictionary<string, FrozenDictionary<string, NativeRuleExpressionValue>>> EmptyTables = FrozenDictionary<Guid, FrozenDictionary<string, FrozenDictionary<string, NativeRuleExpressionValue>>>.Empty;
    /// <summary>
    /// Holds no source, an empty digest and no tables, so every TryLookup on it returns false.
    /// </summary>
    internal static NativeAutomationTableCatalog Absent { get; } = new(false, "", Guid.Empty, EmptyTables);
    internal bool SourcePresent { get; }
    /// <summary>
    /// Lowercase hex of the raw input bytes, so whitespace or key-order changes alter it even when
    /// the parsed tables are equal.
    /// </summary>
    internal string SourceSha256 { get; }
    internal Guid LayoutId { get; }
    private readonly FrozenDictionary<Guid, FrozenDictionary<string, FrozenDictionary<string, NativeRuleExpressionValue>>> tables;
    /// <summary>
    /// Private, so instances come only from Read or Absent.
    /// </summary>
    private NativeAutomationTableCatalog(bool present, string digest, Guid layoutId, FrozenDictionary<Guid, FrozenDictionary<string, FrozenDictionary<string, NativeRuleExpressionValue>>> tables) { SourcePresent = present; SourceSha256 = digest; LayoutId = layoutId; this.tables = tables; }
    /// <summary>
    /// Reads layout/automation-tables.json: an object whose "tables" array holds the reference
    /// tables. A declared layout id must be this layout, and a declared engine minimum
    /// (manifest.engineMinVersion or engineMinVersion) must be one this engine runs. Any refused
    /// table refuses the whole artifact.
    /// </summary>
    internal static NativeAutomationTableCatalog Read(ReadOnlySpan<byte> source, Guid layoutId)
    {
        // An empty layout id is refused here, so a source can never match Guid.Empty.
        if (layoutId == Guid.Empty || source.IsEmpty || source.Length > MaximumSourceBytes) throw Invalid("automation_table_source_invalid");
        var digest = Convert.ToHexStringLower(SHA256.HashData(source));
        var root = RuntimeDefinitionJson.Parse(source.ToArray(), MaximumSourceBytes);
        if (root.ValueKind is not JsonValueKind.Object) throw Invalid("automation_table_source_invalid");
        var manifest = RuntimeDefinitionJson.Field(root, "manifest");
        if (manifest.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object)) throw Invalid("automation_table_source_invalid");
        // When the manifest is an object, both it and the root are checked, so a layoutId or
        // engineMinVersion on either one must pass.
        foreach (var holder in manifest.ValueKind is JsonValueKind.Object ? new[] { root, manifest } : new[] { root })
        {
            var declaredLayout = RuntimeDefinitionJson.Field(holder, "layoutId");
            // An absent field is allowed; a present one must equal the caller's layout id.
            if (declaredLayout.ValueKind is not JsonValueKind.Undefined && RuntimeDefinitionJson.Id(holder, "layoutId") != layoutId) throw Invalid("automation_table_layout_mismatch");
            var engine = RuntimeDefinitionJson.Field(holder, "engineMinVersion");
            // The value must be a JSON string: "1.5" passes, "3.0" is refused, and the bare number
            // 2 is refused because it is not a string.
            if (engine.ValueKind is not JsonValueKind.Undefined && (engine.ValueKind is not JsonValueKind.String || !Version.TryParse(engine.GetString(), out var version) || version > SupportedEngineVersion)) throw Invalid("automation_table_engine_unsupported");
        }
        var rows = RuntimeDefinitionJson.Field(root, "tables");
        if (rows.ValueKind is not JsonValueKind.Array) throw Invalid("automation_table_source_invalid");
        // The table count is checked before any table is read.
        if (rows.GetArrayLength() > MaximumTables) throw Invalid("automation_table_limit_exceeded");
        // tableCount is optional and read only from the manifest; when present it must equal the
        // number of entries in the tables array.
        if (manifest.ValueKind is JsonValueKind.Object && RuntimeDefinitionJson.Field(manifest, "tableCount").ValueKind is not JsonValueKind.Undefined
            && RuntimeDefinitionJson.Number(manifest, "tableCount", -1) != rows.GetArrayLength()) throw Invalid("automation_table_source_invalid");
        // Shared across all tables so that a repeated table id anywhere is caught before
        // tables.Add runs.
        var identities = new HashSet<Guid>();
        var cells = 0;
        var tables = new Dictionary<Guid, FrozenDictionary<string, FrozenDictionary<string, NativeRuleExpressionValue>>>();
        foreach (var row in RuntimeDefinitionJson.Rows(rows)) { var (id, table) = ReadTable(row, identities, ref cells); tables.Add(id, table); }
        return new(true, digest, layoutId, tables.ToFrozenDictionary());
    }
    /// <summary>
    /// Matching is ordinal and case-sensitive at every level; on a miss, or with an empty id or
    /// null key, value is NativeRuleExpressionValue.Null.
    /// </summary>
    internal bool TryLookup(Guid tableId, string rowKey, string columnName, out NativeRuleExpressionValue value)
    {
        if (tableId != Guid.Empty && rowKey is not null && columnName is not null && tables.TryGetValue(tableId, out var table) && table.TryGetValue(rowKey, out var row) && row.TryGetValue(columnName, out value!)) return true;
        value = NativeRuleExpressionValue.Null; return false;
    }
    private static (Guid Id, FrozenDictionary<string, FrozenDictionary<string, NativeRuleExpressionValue>> Rows) ReadTable(JsonElement row, HashSet<Guid> identities, ref int cells)
    {
        // A table object must have exactly these four fields and no others.
        Exact(row, "automation_table_source_invalid", "id", "name", "columns", "rows");
        var id = RuntimeDefinitionJson.Id(row, "id");
        if (!identities.Add(id)) throw Invalid("automation_table_duplicate_id");
        // The name is validated for length and control characters but not kept.
        Name(row, "name", MaximumNameLength);
        var columnsElement = RuntimeDefinitionJson.Field(row, "columns");
        if (columnsElement.ValueKind != JsonValueKind.Array) throw Invalid("automation_table_columns_invalid");
        if (columnsElement.GetArrayLength() > MaximumColumnsPerTable) throw Invalid("automation_table_limit_exceeded");
        var columns = new Dictionary<string, Column>(StringComparer.Ordinal);
        // Column names are compared ordinally, so "Price" and "price" are separate columns.
        foreach (var column in RuntimeDefinitionJson.Rows(columnsElement)) { var c = ReadColumn(column); if (!columns.TryAdd(c.Name, c)) throw Invalid("automation_table_duplicate_column"); }
        var rowsElement = RuntimeDefinitionJson.Field(row, "rows");
        if (rowsElement.ValueKind != JsonValueKind.Array) throw Invalid("automation_table_rows_invalid");
        if (rowsElement.GetArrayLength() > MaximumRowsPerTable) throw Invalid("automation_table_limit_exceeded");
        // The cells are counted before any row is read: 10 columns × 100 rows adds 1000. Two
        // tables of 64 × 512 each reach exactly 65,536 and pass; any further cell fails.
        cells = checked(cells + columns.Count * rowsElement.GetArrayLength());
        if (cells > MaximumCells) throw Invalid("automation_table_limit_exceeded");
        var rows = new Dictionary<string, FrozenDictionary<string, NativeRuleExpressionValue>>(StringComparer.Ordinal);
        foreach (var item in RuntimeDefinitionJson.Rows(rowsElement))
        {
            // Each row needs exactly "key" and "values", and the key must be 1 to 128 characters
            // with no control characters.
            Exact(item, "automation_table_source_invalid", "key", "values"); var key = RequiredText(item, "key", MaximumKeyLength);
            var values = ReadValues(RuntimeDefinitionJson.Field(item, "values"), columns);
            if (!rows.TryAdd(key, values)) throw Invalid("automation_table_duplicate_key");
        }
        return (id, rows.ToFrozenDictionary(StringComparer.Ordinal));
    }
    private static Column ReadColumn(JsonElement row)
    {
        Exact(row, "automation_table_source_invalid", "name", "type", "nullable");
        var name = RequiredText(row, "name", MaximumKeyLength);
        // Only these four lowercase type names are accepted; any other text throws
        // column_type_invalid.
        var kind = RuntimeDefinitionJson.Text(row, "type", "", false) switch { "boolean" => NativeRuleExpressionValueKind.Boolean, "number" => NativeRuleExpressionValueKind.Number, "string" => NativeRuleExpressionValueKind.String, "datetime" => NativeRuleExpressionValueKind.DateTime, _ => throw Invalid("automation_table_column_type_invalid") };
        // nullable must be a JSON true or false; a string such as "true" is refused.
        var nullable = RuntimeDefinitionJson.Field(row, "nullable"); if (nullable.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid("automation_table_column_nullable_invalid");
        return new(name, kind, nullable.ValueKind is JsonValueKind.True);
    }
    private static FrozenDictionary<string, NativeRuleExpressionValue> ReadValues(JsonElement values, Dictionary<string, Column> columns)
    {
        if (values.ValueKind != JsonValueKind.Object) throw Invalid("automation_table_values_invalid");
        var result = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.Ordinal);
        // A property that is not a column, or a repeated property name, throws cell_unknown.
        // ReadCell runs before TryAdd, so a badly typed repeat reports a type error instead.
        foreach (var property in values.EnumerateObject()) if (!columns.TryGetValue(property.Name, out var column) || !result.TryAdd(property.Name, ReadCell(property.Value, column))) throw Invalid("automation_table_cell_unknown");
        // Since every present name is a distinct known column, an equal count means each column is
        // present; a nullable column still needs an explicit null.
        if (result.Count != columns.Count) throw Invalid("automation_table_cell_missing");
        return result.ToFrozenDictionary(StringComparer.Ordinal);
    }
    private static NativeRuleExpressionValue ReadCell(JsonElement value, Column column)
    {
        // JSON null is accepted only when the column is nullable.
        if (value.ValueKind is JsonValueKind.Null) { if (!column.Nullable) throw Invalid("automation_table_cell_null_invalid"); return NativeRuleExpressionValue.Null; }
        // Each kind needs the matching JSON kind, otherwise a failed guard falls through to the
        // discard arm. A number must fit in decimal, so 1e400 fails TryGetDecimal. The catch maps
        // the value factories' rule_expression_context_invalid to cell_type_invalid and keeps the
        // original as the inner exception.
        try { return column.Kind switch { NativeRuleExpressionValueKind.Boolean when value.ValueKind is JsonValueKind.True or JsonValueKind.False => NativeRuleExpressionValue.Boolean(value.GetBoolean()), NativeRuleExpressionValueKind.Number when value.ValueKind is JsonValueKind.Number && value.TryGetDecimal(out var number) => NativeRuleExpressionValue.Number(number), NativeRuleExpressionValueKind.String when value.ValueKind is JsonValueKind.String => NativeRuleExpressionValue.String(value.GetString()!), NativeRuleExpressionValueKind.DateTime when value.ValueKind is JsonValueKind.String && TryUtc(value.GetString(), out var time) => NativeRuleExpressionValue.DateTime(time), _ => throw Invalid("automation_table_cell_type_invalid") }; }
        catch (InvalidDataException error) when (error.Message is "rule_expression_context_invalid") { throw Invalid("automation_table_cell_type_invalid", error); }
    }
    /// <summary>
    /// Runs a cheap suffix check before parsing; a text ending in +02:00 is refused without being
    /// parsed.
    /// </summary>
    private static bool TryUtc(string? text, out DateTimeOffset value)
    {
        value = default; if (string.IsNullOrEmpty(text) || !HasExplicitUtcOffset(text)) return false;
        // A zero offset is also checked after parsing, and the minimum value is refused as a cell
        // value.
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) || parsed.Offset != TimeSpan.Zero || parsed == DateTimeOffset.MinValue) return false;
        value = parsed; return true;
    }
    // A registered table cell is a durable command input, so only an explicit `Z` or
    // zero offset (`+00:00`, `-00:00` or their seconds suffixes) is accepted.
    private static bool HasExplicitUtcOffset(string text) => text.EndsWith('Z') || text.EndsWith("+00:00", StringComparison.Ordinal) || text.EndsWith("-00:00", StringComparison.Ordinal) || text.EndsWith("+00:00:00", StringComparison.Ordinal) || text.EndsWith("-00:00:00", StringComparison.Ordinal);
    /// <summary>
    /// Empty text, text longer than the maximum, or text containing any control character throws
    /// text_invalid.
    /// </summary>
    private static string RequiredText(JsonElement row, string field, int maximum) { var value = RuntimeDefinitionJson.Text(row, field, "", false); if (value.Length < 1 || value.Length > maximum || value.Any(char.IsControl)) throw Invalid("automation_table_text_invalid"); return value; }
    private static string Name(JsonElement row, string field, int maximum) => RequiredText(row, field, maximum);
    private static void Exact(JsonElement row, string reason, params string[] fields)
    {
        // Field names are compared case-insensitively, so an object holding both "id" and "ID" is
        // refused as a repeat.
        if (row.ValueKind is not JsonValueKind.Object) throw Invalid(reason); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every property must be one of the listed fields, and none may repeat.
        foreach (var property in row.EnumerateObject()) if (!seen.Add(property.Name) || !fields.Contains(property.Name, StringComparer.OrdinalIgnoreCase)) throw Invalid(reason);
        // With no repeats and no unknown fields, an equal count means every listed field is
        // present.
        if (seen.Count != fields.Length) throw Invalid(reason);
    }
    /// <summary>
    /// The reason code becomes the exception message, which is how ReadCell's catch filter
    /// identifies one.
    /// </summary>
    private static InvalidDataException Invalid(string reason, Exception? inner = null) => new(reason, inner);
    /// <summary>
    /// Kind holds one of the four accepted types, and Nullable decides whether ReadCell accepts a
    /// JSON null.
    /// </summary>
    private readonly record struct Column(string Name, NativeRuleExpressionValueKind Kind, bool Nullable);
}
