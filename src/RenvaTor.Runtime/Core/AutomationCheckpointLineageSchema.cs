/*
 * Stores, checks and round-trips one JSON lineage document per saved checkpoint in a single SQLite
 * table. ExistsOrValidate and RequirePrepared confirm that the table exists with exactly the
 * expected shape before it is used. Encode validates the lineage against the checkpoint record it
 * belongs to, then writes a fixed-order, size-capped JSON text. Decode reverses that for one
 * stored row: it checks the row's key columns against the record, parses the JSON strictly, and
 * then re-encodes the result. The stored text must equal that re-encoding, so only the single
 * canonical form Encode produces is ever accepted, and every Validate rule applies on read as
 * well. Every failure is reported as an InvalidDataException whose message is a reason code.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

/// <summary>One immutable durable lineage document bound to a saved checkpoint.</summary>
internal static class AutomationCheckpointLineageSchema
{
    /// <summary>
    /// The only metadata_version accepted by Encode (through Validate) and by Decode; any other
    /// stored value is rejected before parsing.
    /// </summary>
    internal const int CurrentMetadataVersion = 1;
    /// <summary>
    /// Cap of 1 MiB on the JSON text, measured in UTF-8 bytes both after encoding and before
    /// decoding.
    /// </summary>
    internal const int MaximumMetadataBytes = 1024 * 1024;
    /// <summary>
    /// Per-list limit for coveredCounters and coveredFlagmen, enforced on the in-memory sets and on
    /// the JSON array length.
    /// </summary>
    internal const int MaximumCoveredIds = 4096;
    private const string Table = "rc_automation_checkpoint_lineage";

    // Sole persisted table/column names and order.
    internal const string Create =
        "CREATE TABLE rc_automation_checkpoint_lineage (\n" +
        "  checkpoint_id TEXT PRIMARY KEY NOT NULL,\n" +
        "  layout_id TEXT NOT NULL,\n" +
        "  checkpoint_schema INTEGER NOT NULL,\n" +
        "  record_sha256 TEXT NOT NULL,\n" +
        "  metadata_version INTEGER NOT NULL,\n" +
        "  metadata_json TEXT NOT NULL\n)";

    private static readonly (string Name, string Type, int Order, int Key)[] Columns =
    [
        ("checkpoint_id", "TEXT", 1, 1),
        ("layout_id", "TEXT", 1, 0),
        ("checkpoint_schema", "INTEGER", 1, 0),
        ("record_sha256", "TEXT", 1, 0),
        ("metadata_version", "INTEGER", 1, 0),
        ("metadata_json", "TEXT", 1, 0)
    ];

    /// <summary>
    /// Returns false only when no schema object of any case-variant of the name exists. It returns
    /// true when the table matches exactly, and throws in every other case, so a half-matching
    /// table is never treated as absent.
    /// </summary>
    internal static bool ExistsOrValidate(SqliteConnection db, SqliteTransaction? tx)
    {
        // The lookup is case-insensitive and allows up to 2 rows. A second row, for example
        // another object whose name differs only in case, is caught by the trailing rows.Read()
        // below.
        using (SqliteCommand shape = SavedLayoutStateSchema.Command(
                   db, tx, "SELECT name,type,sql FROM sqlite_master WHERE name=$name COLLATE NOCASE LIMIT 2",
                   ("$name", Table)))
        using (SqliteDataReader rows = shape.ExecuteReader())
        {
            // The object must be an ordinary table named exactly as Table, with non-null SQL that
            // does not declare a virtual table.
            if (!rows.Read()) return false;
            // StringComparer.Ordinal is authoritative; SQLite's LIKE/COLLATE NOCASE approximations are insufficient.
            if (!(rows.GetValue(0) is string name) ||
                !StringComparer.Ordinal.Equals(name, Table) ||
                !(rows.GetValue(1) is string type) || !StringComparer.Ordinal.Equals(type, "table") ||
                rows.IsDBNull(2) || rows.GetString(2).Contains("CREATE VIRTUAL TABLE", StringComparison.OrdinalIgnoreCase) ||
                rows.Read())
                throw Invalid("automation_lineage_storage_shape_invalid");
        }
        using SqliteCommand info = SavedLayoutStateSchema.Command(
            db, tx, "PRAGMA table_xinfo(rc_automation_checkpoint_lineage)");
        using SqliteDataReader reader = info.ExecuteReader();
        int i = 0;
        while (reader.Read())
        {
            if (i == Columns.Length) throw Invalid("automation_lineage_storage_shape_invalid");
            var expected = Columns[i++];
            // Names are compared case-sensitively and types case-insensitively. Column 6 of
            // table_xinfo is the hidden flag, so generated or hidden columns are rejected.
            if (!StringComparer.Ordinal.Equals(reader.GetString(1), expected.Name) ||
                !StringComparer.OrdinalIgnoreCase.Equals(reader.GetString(2), expected.Type) ||
                reader.GetInt32(3) != expected.Order ||
                reader.GetInt32(5) != expected.Key ||
                reader.GetInt32(6) != 0)
                throw Invalid("automation_lineage_storage_shape_invalid");
        }
        // This catches a table with fewer columns than expected, including one that reports no
        // columns at all.
        if (i != Columns.Length) throw Invalid("automation_lineage_storage_shape_invalid");
        return true;
    }

    /// <summary>
    /// Unlike ExistsOrValidate, an absent table is an error here. It is for callers that need the
    /// table to be already created.
    /// </summary>
    internal static void RequirePrepared(SqliteConnection db, SqliteTransaction? tx = null)
    {
        if (!ExistsOrValidate(db, tx)) throw Invalid("automation_lineage_storage_shape_invalid");
    }

    /// <summary>
    /// Produces the canonical JSON text that Decode compares against byte for byte, so property
    /// order, number format and string formats here define the only accepted stored form.
    /// </summary>
    internal static string Encode(AutomationCheckpointLineage metadata, SavedLayoutStateRecord record)
    {
        // Validation runs before any output is written, so invalid metadata never yields text.
        Validate(metadata, record);
        // The size check below must stay after the using block, because disposing the writer
        // flushes the pending JSON into the buffer.
        ArrayBufferWriter<byte> bytes = new();
        using (Utf8JsonWriter writer = new(bytes))
        {
            writer.WriteStartObject();
            WriteGuid(writer, "opsSessionId", metadata.Lineage.OpsSessionId);
            writer.WriteNumber("generation", metadata.Lineage.Generation);
            WriteGuid(writer, "initializationRequestId", metadata.Lineage.InitializationRequestId);
            writer.WriteString("initializationPolicy", Policy(metadata.Lineage.InitializationPolicy));
            writer.WriteString("baselineUtc", Timestamp(metadata.Lineage.BaselineUtc));
            writer.WriteNumber("baselineRatio", metadata.Lineage.BaselineRatio);
            writer.WritePropertyName("latestReset");
            // Absent reset and absent source are written as explicit JSON nulls, never omitted,
            // because ExactObject on read requires every property to be present.
            if (metadata.Lineage.LatestReset is { } reset) WriteReset(writer, reset); else writer.WriteNullValue();
            writer.WritePropertyName("source");
            if (metadata.Lineage.Source is { } source) WriteReference(writer, source); else writer.WriteNullValue();
            writer.WriteString("automationCapturedAtUtc", Timestamp(metadata.AutomationCapturedAtUtc));
            // Each covered list is written as ordinally sorted strings, which makes the output
            // independent of set iteration order.
            WriteCovered(writer, "coveredCounters", metadata.CoveredCounters);
            WriteCovered(writer, "coveredFlagmen", metadata.CoveredFlagmen);
            writer.WriteEndObject();
        }
        // The limit applies to the encoded UTF-8 length, which is the same measure Decode uses on
        // the stored text.
        if (bytes.WrittenCount > MaximumMetadataBytes) throw Invalid("automation_lineage_size_invalid");
        return Encoding.UTF8.GetString(bytes.WrittenSpan);
    }

    /// <summary>
    /// Reads back one stored row: the row's key columns must name the given record's checkpoint and
    /// the metadata must be the exact text Encode writes for it. Any mismatch throws.
    /// </summary>
    internal static AutomationCheckpointLineage Decode(string checkpointId, string layoutId, long checkpointSchema,
        string recordSha256, long metadataVersion, string metadataJson, SavedLayoutStateRecord record)
    {
        // The row columns are checked first, without parsing the JSON, so a row bound to another
        // checkpoint is reported as orphaned rather than as invalid metadata.
        ArgumentNullException.ThrowIfNull(record);
        if (metadataVersion != CurrentMetadataVersion) throw Invalid("automation_lineage_metadata_invalid");
        // A null text is rejected here together with oversized text.
        if (metadataJson is null || Encoding.UTF8.GetByteCount(metadataJson) > MaximumMetadataBytes) throw Invalid("automation_lineage_size_invalid");
        // The record is normalized so the derived reference (id, schema version, SHA-256 text)
        // matches the one Validate computes during the later Encode call.
        SavedLayoutStateRecord normalized = SavedLayoutStateRecordIdentity.Normalize(record);
        SavedCheckpointReference reference = SavedLayoutStateRecordIdentity.Reference(normalized);
        Guid layout = CanonicalGuid(layoutId, "automation_lineage_metadata_invalid");
        // Checkpoint id, schema version, digest and layout id must all equal the values derived
        // from the record. The digest comparison is case-sensitive.
        if (CanonicalGuid(checkpointId, "automation_lineage_metadata_invalid") != reference.Id ||
            checkpointSchema != reference.SchemaVersion ||
            !StringComparer.Ordinal.Equals(recordSha256, reference.RecordSha256) || layout != normalized.LayoutId)
            throw Invalid("automation_lineage_orphaned");
        AutomationCheckpointLineage metadata;
        try
        {
            using JsonDocument document = JsonDocument.Parse(metadataJson);
            JsonElement root = document.RootElement;
            // The root must contain exactly these eleven names, each once; extra, missing or
            // repeated names throw before any value is read.
            ExactObject(root, "automation_lineage_invalid", "opsSessionId", "generation", "initializationRequestId",
                "initializationPolicy", "baselineUtc", "baselineRatio", "latestReset", "source", "automationCapturedAtUtc",
                "coveredCounters", "coveredFlagmen");
            // Field readers throw InvalidDataException directly, and that exception is not caught
            // below; only parser JsonException is wrapped.
            AutomationLineage lineage = new(
                ReadGuid(root, "opsSessionId", "automation_lineage_invalid"),
                Integer(root, "generation", "automation_lineage_invalid"),
                ReadGuid(root, "initializationRequestId", "automation_lineage_invalid"),
                ReadPolicy(Text(root, "initializationPolicy", "automation_lineage_invalid")),
                ReadTimestamp(root, "baselineUtc", "automation_lineage_invalid"),
                Float(root, "baselineRatio", "automation_lineage_invalid"),
                ReadReset(root.GetProperty("latestReset")),
                ReadReference(root.GetProperty("source")));
            // The cast is exact because metadataVersion was already required to equal
            // CurrentMetadataVersion.
            metadata = new AutomationCheckpointLineage((int)metadataVersion, layout, reference, lineage,
                ReadTimestamp(root, "automationCapturedAtUtc", "automation_lineage_invalid"),
                ReadCovered(root, "coveredCounters"), ReadCovered(root, "coveredFlagmen"));
        }
        catch (JsonException error)
        {
            // Malformed JSON text is reported under the same reason code as structural errors,
            // with the parser error kept as the inner exception.
            throw Invalid("automation_lineage_invalid", error);
        }
        // The stored text must be the one form Encode gives; this also runs every Validate check.
        if (!StringComparer.Ordinal.Equals(Encode(metadata, record), metadataJson)) throw Invalid("automation_lineage_invalid");
        return metadata;
    }

    /// <summary>
    /// Shared by Encode and, through it, Decode. It checks the top-level fields, then the lineage,
    /// its source and reset, and finally that every covered id exists in the record's operational
    /// state.
    /// </summary>
    private static void Validate(AutomationCheckpointLineage metadata, SavedLayoutStateRecord record)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(record);
        SavedLayoutStateRecord normalized = SavedLayoutStateRecordIdentity.Normalize(record);
        SavedCheckpointReference reference = SavedLayoutStateRecordIdentity.Reference(normalized);
        // Timestamps must be set and carry a zero offset. The checkpoint reference must equal the
        // one derived from this record, so metadata cannot be attached to another checkpoint.
        if (metadata.MetadataVersion != CurrentMetadataVersion || metadata.LayoutId == Guid.Empty ||
            metadata.LayoutId != normalized.LayoutId ||
            metadata.Checkpoint is null || metadata.Checkpoint != reference ||
            metadata.Lineage is null || metadata.CoveredCounters is null || metadata.CoveredFlagmen is null ||
            metadata.CoveredCounters.Count > MaximumCoveredIds || metadata.CoveredFlagmen.Count > MaximumCoveredIds ||
            metadata.AutomationCapturedAtUtc == DateTimeOffset.MinValue || metadata.AutomationCapturedAtUtc.Offset != TimeSpan.Zero)
            throw Invalid("automation_lineage_invalid");

        // The null-forgiving operator is sound because a null Lineage was rejected just above.
        AutomationLineage lineage = metadata.Lineage!;
        // The baseline ratio must lie in (0, 60]. The Fresh policy and an absent Source must go
        // together: Fresh with a source, or any other policy without one, throws.
        if (lineage.OpsSessionId == Guid.Empty || lineage.Generation <= 0 ||
            lineage.InitializationRequestId == Guid.Empty ||
            !Enum.IsDefined(lineage.InitializationPolicy) ||
            lineage.BaselineUtc == DateTimeOffset.MinValue || lineage.BaselineUtc.Offset != TimeSpan.Zero ||
            !float.IsFinite(lineage.BaselineRatio) || lineage.BaselineRatio <= 0f || lineage.BaselineRatio > 60f ||
            (lineage.InitializationPolicy == AutomationLineage.Policy.Fresh) != (lineage.Source is null))
            throw Invalid("automation_lineage_invalid");
        // A null source passes here; whether it may be null was decided by the policy check above.
        ValidateReference(lineage.Source);
        ValidateReset(metadata.LayoutId, lineage);

        // The record's own counters and flagmen are the reference set. Ids are kept as strings
        // with ordinal comparison, so each covered Guid is matched through its
        // AutomationPortableIdentity.Canonical text.
        SavedOperationalState operational = SavedOperationalStateCodec.DecodeRecord(normalized, normalized.LayoutId);
        HashSet<string> counterIds = operational.Counters.Select(row => row.CounterId).ToHashSet(StringComparer.Ordinal);
        HashSet<string> flagmanIds = operational.Flagmen.Select(row => row.FlagmanId).ToHashSet(StringComparer.Ordinal);
        // Guid.Empty is never a valid covered id, even if the record contained a matching string.
        if (metadata.CoveredCounters.Any(id => id == Guid.Empty || !counterIds.Contains(AutomationPortableIdentity.Canonical(id))) ||
            metadata.CoveredFlagmen.Any(id => id == Guid.Empty || !flagmanIds.Contains(AutomationPortableIdentity.Canonical(id))))
            throw Invalid("automation_lineage_coverage_invalid");
    }

    private static void ValidateReference(SavedCheckpointReference? reference)
    {
        if (reference is null) return;
        // The schema version must be non-negative and the digest must be 64 lowercase hex
        // characters.
        if (reference.Id == Guid.Empty || reference.SchemaVersion < 0 || !LowerDigest(reference.RecordSha256))
            throw Invalid("automation_lineage_source_invalid");
    }

    /// <summary>
    /// Ties the latest reset receipt to this lineage. The applied stamp must be exactly one step
    /// past the expected stamp in both generation and revision, in the same runtime epoch and
    /// scope. For example, expected generation 4 and revision 9 require applied generation 5 and
    /// revision 10, and lineage.Generation must also be 5.
    /// </summary>
    private static void ValidateReset(Guid layout, AutomationLineage lineage)
    {
        AutomationResetReceipt? reset = lineage.LatestReset;
        if (reset is null) return;
        AutomationStamp? expected = reset.Request?.Expected;
        AutomationStamp? applied = reset.AppliedAt;
        // Expected values equal to long.MaxValue are rejected so that expected + 1 cannot
        // overflow. The scope must also name this layout and the lineage's ops session.
        if (expected is null || reset.Request!.Nonce == Guid.Empty || applied is null ||
            expected.RuntimeEpoch == Guid.Empty || expected.Scope is not { IsValid: true } ||
            applied.RuntimeEpoch == Guid.Empty || applied.Scope is not { IsValid: true } ||
            expected.Generation <= 0 || expected.Revision < 0 ||
            expected.Generation == long.MaxValue || expected.Revision == long.MaxValue ||
            applied.RuntimeEpoch != expected.RuntimeEpoch || applied.Scope != expected.Scope ||
            applied.Generation != expected.Generation + 1 || applied.Revision != expected.Revision + 1 ||
            applied.Generation != lineage.Generation || applied.Scope.SessionId != lineage.OpsSessionId ||
            applied.Scope.LayoutId != layout)
            throw Invalid("automation_lineage_reset_invalid");
    }

    /// <summary>
    /// The nesting is request{expected, nonce} followed by appliedAt, which is the exact property
    /// set ReadReset requires.
    /// </summary>
    private static void WriteReset(Utf8JsonWriter writer, AutomationResetReceipt reset)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("request"); writer.WriteStartObject();
        writer.WritePropertyName("expected"); WriteStamp(writer, reset.Request.Expected);
        WriteGuid(writer, "nonce", reset.Request.Nonce); writer.WriteEndObject();
        writer.WritePropertyName("appliedAt"); WriteStamp(writer, reset.AppliedAt);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The scope is written as a nested object. Its property order is fixed here, and the Decode
    /// round-trip depends on it.
    /// </summary>
    private static void WriteStamp(Utf8JsonWriter writer, AutomationStamp stamp)
    {
        writer.WriteStartObject(); WriteGuid(writer, "runtimeEpoch", stamp.RuntimeEpoch);
        writer.WritePropertyName("scope"); writer.WriteStartObject();
        WriteGuid(writer, "layoutId", stamp.Scope.LayoutId); WriteGuid(writer, "sessionId", stamp.Scope.SessionId);
        writer.WriteNumber("leaseGeneration", stamp.Scope.LeaseGeneration);
        writer.WriteNumber("workloadGeneration", stamp.Scope.WorkloadGeneration); writer.WriteEndObject();
        writer.WriteNumber("generation", stamp.Generation); writer.WriteNumber("revision", stamp.Revision);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Structure is checked here, but the stamp relationships are checked only when Decode
    /// re-encodes through ValidateReset.
    /// </summary>
    private static AutomationResetReceipt? ReadReset(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null) return null;
        ExactObject(value, "automation_lineage_reset_invalid", "request", "appliedAt");
        JsonElement request = value.GetProperty("request"); ExactObject(request, "automation_lineage_reset_invalid", "expected", "nonce");
        AutomationStamp expected = ReadStamp(request.GetProperty("expected"));
        // The expected stamp is read before the nonce and the applied stamp, but all three must
        // parse or the whole reset is rejected.
        return new AutomationResetReceipt(new AutomationRequestIdentity(expected, ReadGuid(request, "nonce", "automation_lineage_reset_invalid")),
            ReadStamp(value.GetProperty("appliedAt")));
    }

    /// <summary>
    /// Every stamp failure, including a bad scope, is reported with the reset reason code.
    /// </summary>
    private static AutomationStamp ReadStamp(JsonElement value)
    {
        ExactObject(value, "automation_lineage_reset_invalid", "runtimeEpoch", "scope", "generation", "revision");
        JsonElement scope = value.GetProperty("scope");
        ExactObject(scope, "automation_lineage_reset_invalid", "layoutId", "sessionId", "leaseGeneration", "workloadGeneration");
        return new AutomationStamp(ReadGuid(value, "runtimeEpoch", "automation_lineage_reset_invalid"),
            new SimulationExecutionScope(ReadGuid(scope, "layoutId", "automation_lineage_reset_invalid"),
                ReadGuid(scope, "sessionId", "automation_lineage_reset_invalid"),
                Integer(scope, "leaseGeneration", "automation_lineage_reset_invalid"),
                Integer(scope, "workloadGeneration", "automation_lineage_reset_invalid")),
            Integer(value, "generation", "automation_lineage_reset_invalid"),
            Integer(value, "revision", "automation_lineage_reset_invalid"));
    }

    private static void WriteReference(Utf8JsonWriter writer, SavedCheckpointReference reference)
    {
        writer.WriteStartObject(); WriteGuid(writer, "id", reference.Id);
        writer.WriteNumber("schemaVersion", reference.SchemaVersion);
        writer.WriteString("recordSha256", reference.RecordSha256); writer.WriteEndObject();
    }

    /// <summary>
    /// The schema is read as a 64-bit integer and range-checked before narrowing. The digest text
    /// is accepted as-is here and format-checked later by ValidateReference.
    /// </summary>
    private static SavedCheckpointReference? ReadReference(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null) return null;
        ExactObject(value, "automation_lineage_source_invalid", "id", "schemaVersion", "recordSha256");
        long schema = Integer(value, "schemaVersion", "automation_lineage_source_invalid");
        // This prevents the int cast from wrapping; for example, 2147483648 is rejected instead of
        // becoming negative.
        if (schema < 0 || schema > int.MaxValue) throw Invalid("automation_lineage_source_invalid");
        return new SavedCheckpointReference(ReadGuid(value, "id", "automation_lineage_source_invalid"), (int)schema,
            Text(value, "recordSha256", "automation_lineage_source_invalid"));
    }

    private static void WriteCovered(Utf8JsonWriter writer, string name, ImmutableHashSet<Guid> ids)
    {
        writer.WriteStartArray(name);
        // Sorting the canonical strings ordinally gives one fixed order, which the round-trip
        // comparison in Decode needs.
        foreach (string id in ids.Select(AutomationPortableIdentity.Canonical).Order(StringComparer.Ordinal))
            writer.WriteStringValue(id);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Rejects non-arrays, arrays over the limit, non-string items, duplicate strings and
    /// non-canonical Guid text. An unsorted array can still pass here, but it then fails the
    /// re-encode comparison.
    /// </summary>
    private static ImmutableHashSet<Guid> ReadCovered(JsonElement root, string name)
    {
        JsonElement values = root.GetProperty(name);
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > MaximumCoveredIds)
            throw Invalid("automation_lineage_coverage_invalid");
        // ImmutableHashSet makes the deserialized set independent of JSON array order; no direct Guid sorting.
        ImmutableHashSet<Guid>.Builder builder = ImmutableHashSet.CreateBuilder<Guid>();
        // Duplicates are caught first as exact strings and then as parsed Guids through
        // builder.Add.
        HashSet<string> exported = new(StringComparer.Ordinal);
        foreach (JsonElement value in values.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.String ||
                value.GetString() is not { } texted || !exported.Add(texted))
                throw Invalid("automation_lineage_coverage_invalid");
            // Only lowercase hyphenated "D" text survives. "ABCDEF01-0000-0000-0000-000000000001"
            // parses, but it differs from the lowercase ToString("D") output and is rejected.
            if (!Guid.TryParseExact((string)texted, "D", out Guid id) ||
                !StringComparer.Ordinal.Equals(texted, id.ToString("D")) || !builder.Add(id))
                throw Invalid("automation_lineage_coverage_invalid");
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// The round-trip only succeeds when Canonical's output reads back through CanonicalGuid
    /// unchanged.
    /// </summary>
    private static void WriteGuid(Utf8JsonWriter writer, string name, Guid value) => writer.WriteString(name, AutomationPortableIdentity.Canonical(value));
    private static Guid ReadGuid(JsonElement root, string name, string reason) => CanonicalGuid(Text(root, name, reason), reason);
    /// <summary>
    /// Accepts only non-empty Guids in exact lowercase "D" form, so one Guid has exactly one
    /// accepted spelling.
    /// </summary>
    private static Guid CanonicalGuid(string value, string reason)
    {
        Guid parsed;
        if (!Guid.TryParseExact(value, "D", out parsed) || parsed == Guid.Empty || !StringComparer.Ordinal.Equals(value, parsed.ToString("D"))) throw Invalid(reason);
        return parsed;
    }
    private static string Text(JsonElement root, string name, string reason)
    {
        // The property must exist and be a JSON string; numbers, null and objects throw with the
        // caller's reason.
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String || value.GetString() is not { } text) throw Invalid(reason);
        return text;
    }
    private static long Integer(JsonElement root, string name, string reason)
    {
        // Fractional numbers, and integers beyond the long range, fail TryGetInt64 and are
        // rejected.
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long result)) throw Invalid(reason);
        return result;
    }
    private static float Float(JsonElement root, string name, string reason)
    {
        // Only finite single-precision values are accepted; Validate then narrows the range
        // further for baselineRatio.
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetSingle(out float result) || !float.IsFinite(result)) throw Invalid(reason);
        return result;
    }
    private static DateTimeOffset ReadTimestamp(JsonElement root, string name, string reason)
    {
        // The text must have exactly seven fraction digits and a literal Z, so shorter fractions
        // or an explicit offset fail to parse. The result is kept in UTC.
        if (!DateTimeOffset.TryParseExact(Text(root, name, reason), "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed) ||
            parsed == DateTimeOffset.MinValue) throw Invalid(reason);
        return parsed;
    }
    /// <summary>
    /// Converting to UtcDateTime first means the text always ends in Z, in the same format that
    /// ReadTimestamp requires.
    /// </summary>
    private static string Timestamp(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Maps the three policies to fixed wire names; ReadPolicy is its exact inverse.
    /// </summary>
    private static string Policy(AutomationLineage.Policy policy) => policy switch
    {
        AutomationLineage.Policy.Fresh => "fresh",
        AutomationLineage.Policy.RestoreSameSession => "restore_same_session",
        AutomationLineage.Policy.AdoptLegacyCheckpoint => "adopt_legacy_checkpoint",
        _ => throw Invalid("automation_lineage_invalid")
    };
    private static AutomationLineage.Policy ReadPolicy(string value) => value switch
    {
        "fresh" => AutomationLineage.Policy.Fresh,
        "restore_same_session" => AutomationLineage.Policy.RestoreSameSession,
        "adopt_legacy_checkpoint" => AutomationLineage.Policy.AdoptLegacyCheckpoint,
        _ => throw Invalid("automation_lineage_invalid")
    };
    /// <summary>
    /// 64 lowercase hex characters, the length of a SHA-256 hex digest; uppercase hex or null
    /// fails.
    /// </summary>
    private static bool LowerDigest(string? value) => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Requires a JSON object whose property names, compared case-sensitively, are exactly the
    /// given set, each appearing once.
    /// </summary>
    private static void ExactObject(JsonElement value, string reason, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(reason);
        HashSet<string> expected = names.ToHashSet(StringComparer.Ordinal);
        HashSet<string> actual = new(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
            if (!actual.Add(property.Name)) throw Invalid(reason);
        // Both missing names and unexpected extra names make the sets unequal.
        if (!actual.SetEquals(expected)) throw Invalid(reason);
    }
    /// <summary>
    /// All failures share this exception type; the reason string is the message callers can
    /// distinguish.
    /// </summary>
    private static InvalidDataException Invalid(string reason, Exception? inner = null) => new(reason, inner);
}
