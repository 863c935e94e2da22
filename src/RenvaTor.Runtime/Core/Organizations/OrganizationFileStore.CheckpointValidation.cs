/*
 * Keeps per-layout switch-throw counters in the store's SQLite connection and checks organization
 * state checkpoints before they are written or after they are read. The three switch-throw methods
 * check their arguments on the caller's side, return at once for empty input, and otherwise pass
 * WriteAsync a byte estimate and a delegate that checks the layout again and runs all its
 * statements in one transaction. Checkpoints go through EncodeCheckpoint (validate, serialize,
 * size check) and DecodeCheckpoint (size check, raw JSON shape check, deserialize, validate), so
 * both directions apply the same ValidateCheckpoint rules. Byte estimates for checkpoint commits
 * come from StateInputBytes and CheckpointInputBytes, which also check each text they count.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileStore : IAsyncDisposable
{
    /// <summary>
    /// Adds throw deltas to the stored per-cell counters. Each row needs a non-empty cell id, a
    /// graph node id that is null or non-empty, at least one throw and a positive UTC tick time.
    /// Cell ids must be distinct within one call, so two deltas for one cell are rejected rather
    /// than summed.
    /// </summary>
    internal Task RecordSwitchThrowsAsync(
        Guid layoutId,
        IReadOnlyList<SwitchThrowDelta> throws,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(throws);
        RequireLayout(layoutId);
        var captured = throws.ToImmutableArray();
        if (captured.Length > MaximumSwitchThrowRows ||
            captured.Any(static row => row is null ||
                row.SwitchCellId == Guid.Empty || row.GraphNodeId == Guid.Empty ||
                row.Throws < 1 || row.LastThrownAtUtc.UtcTicks <= 0) ||
            captured.Select(static row => row.SwitchCellId).Distinct().Count() != captured.Length)
            throw new InvalidDataException("organization_switch_throw_invalid");
        // Empty input returns only after validation, so a bad layout id still throws even when
        // there are no rows.
        if (captured.IsEmpty) return Task.CompletedTask;
        // The estimate grows by 256 per row on a 256 base; three rows give 256 + 768 = 1024.
        return WriteAsync(256L + captured.Length * 256L, () =>
        {
            // Reads definitions again when the delegate runs, instead of relying only on the check
            // made when the call was accepted.
            RequireLayout(layoutId);
            using var transaction = state.BeginTransaction();
            // A new cell gets a fresh row, with the trailing 0 and NULL filling the remaining
            // columns. An existing cell adds the delta to throws, keeps its old graph node when
            // the new one is null, and keeps the later tick time: stored 5 throws at tick 100 plus
            // a delta of 2 at tick 90 gives 7 throws at tick 100.
            foreach (var row in captured)
                Execute(state, transaction, """
                INSERT INTO switch_throw_counts VALUES($layout,$cell,$node,$throws,$ticks,0,NULL)
                ON CONFLICT(layout_id,switch_cell_id) DO UPDATE SET throws=throws+excluded.throws,
                  graph_node_id=COALESCE(excluded.graph_node_id,graph_node_id),
                  last_thrown_ticks=MAX(COALESCE(last_thrown_ticks,0),excluded.last_thrown_ticks)
                """, ("$layout", layoutId.ToString("D")), ("$cell", row.SwitchCellId.ToString("D")),
                    ("$node", row.GraphNodeId?.ToString("D") ?? (object)DBNull.Value),
                    ("$throws", row.Throws), ("$ticks", row.LastThrownAtUtc.UtcTicks));
            // The row limit is checked after the upserts, on the layout's total. Throwing here
            // leaves the transaction uncommitted, so disposing it rolls back every upsert from
            // this call.
            if (Scalar(state, transaction,
                "SELECT COUNT(*) FROM switch_throw_counts WHERE layout_id=$layout",
                ("$layout", layoutId.ToString("D"))) > MaximumSwitchThrowRows)
                throw new InvalidDataException("organization_switch_throw_limit");
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Records how many throws per cell have been reported. The update matches only when the sent
    /// count does not exceed the stored throws, and MAX keeps reported_throws from going down: with
    /// throws 7 and reported 3, sending 5 sets 5, and sending 9 changes nothing. Cells with no row,
    /// or with too few throws, are skipped without an error.
    /// </summary>
    internal Task MarkSwitchThrowsReportedAsync(
        Guid layoutId,
        IReadOnlyList<(Guid CellId, long SentThrows)> sent,
        string? reason,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sent);
        RequireLayout(layoutId);
        // A null reason is allowed and writes NULL into last_reason on each matched row. A
        // non-null reason must hold a non-blank value within the byte limit.
        if (reason is not null) Text(reason, MaximumMeasurementReasonLength,
            "organization_switch_throw_invalid", allowEmpty: false);
        var captured = sent.ToImmutableArray();
        // At most 500 entries per call, each with a non-empty cell id and a positive count.
        // Duplicate cell ids are not rejected here; because of MAX, the largest valid count wins.
        if (captured.Length > 500 || captured.Any(static row =>
            row.CellId == Guid.Empty || row.SentThrows < 1))
            throw new InvalidDataException("organization_switch_throw_invalid");
        if (captured.IsEmpty) return Task.CompletedTask;
        return WriteAsync(256L + captured.Length * 128L + (reason?.Length ?? 0) * 4L, () =>
        {
            RequireLayout(layoutId);
            using var transaction = state.BeginTransaction();
            foreach (var row in captured)
                Execute(state, transaction, """
                UPDATE switch_throw_counts SET reported_throws=MAX(reported_throws,$sent),last_reason=$reason
                WHERE layout_id=$layout AND switch_cell_id=$cell AND $sent<=throws
                """, ("$sent", row.SentThrows), ("$reason", reason ?? (object)DBNull.Value),
                ("$layout", layoutId.ToString("D")), ("$cell", row.CellId.ToString("D")));
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Sets only last_reason on existing counter rows and leaves the counts alone. Ids without a
    /// row are ignored, and the reason must be non-blank.
    /// </summary>
    internal Task NoteSwitchThrowsAsync(
        Guid layoutId, IReadOnlyList<Guid> switchCellIds, string reason, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(switchCellIds);
        RequireLayout(layoutId);
        Text(reason, MaximumMeasurementReasonLength, "organization_switch_throw_invalid",
            allowEmpty: false);
        var captured = switchCellIds.ToImmutableArray();
        if (captured.Length > 500 || captured.Any(static id => id == Guid.Empty))
            throw new InvalidDataException("organization_switch_throw_invalid");
        if (captured.IsEmpty) return Task.CompletedTask;
        return WriteAsync(256L + captured.Length * 64L + reason.Length * 4L, () =>
        {
            RequireLayout(layoutId);
            using var t = state.BeginTransaction();
            foreach (var id in captured) Execute(state, t,
                "UPDATE switch_throw_counts SET last_reason=$reason WHERE layout_id=$layout AND switch_cell_id=$cell",
                ("$reason", reason), ("$layout", layoutId.ToString("D")), ("$cell", id.ToString("D")));
            t.Commit(); return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Accepts only this store's own organization id and a non-empty layout id. It does not check
    /// that the layout is defined.
    /// </summary>
    private void RequireScope(Guid organization, Guid layout)
    {
        if (organization != OrganizationId || layout == Guid.Empty)
            throw new InvalidDataException("organization_scope_mismatch");
    }
    /// <summary>
    /// Rejects the empty id and any layout missing from the current definitions snapshot, which is
    /// read with Volatile.Read.
    /// </summary>
    private void RequireLayout(Guid layout)
    {
        if (layout == Guid.Empty || !Volatile.Read(in definitions).ContainsKey(layout))
            throw new InvalidDataException("organization_layout_not_found");
    }
    /// <summary>
    /// Null always fails, even with allowEmpty. allowEmpty only admits empty or whitespace-only
    /// text. The character-count test comes first as a cheap bound: UTF-8 never needs fewer bytes
    /// than UTF-16 code units, so text longer in chars than the limit is also too long in bytes.
    /// </summary>
    private static void Text(string? text, int maximumBytes, string reason, bool allowEmpty = false)
    {
        if (text is null || (!allowEmpty && string.IsNullOrWhiteSpace(text))
            || text.Length > maximumBytes)
            throw new InvalidDataException(reason);
        try
        {
            // StrictUtf8 throws on unpaired surrogates. That exception and an over-limit byte
            // count both surface as the same InvalidDataException with the caller's reason.
            if (StrictUtf8.GetByteCount(text) > maximumBytes) throw new InvalidDataException(reason);
        }
        catch (EncoderFallbackException) { throw new InvalidDataException(reason); }
    }

    /// <summary>
    /// Accepts only a size-checked JSON document whose root is an object, nested no deeper than 64.
    /// Parser errors are reported under the same reason code as a non-object root.
    /// </summary>
    private static void JsonObject(string json, int maximumBytes)
    {
        Text(json, maximumBytes, "organization_operational_data_size_invalid");
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("organization_operational_data_invalid");
            ValidateJson(document.RootElement);
        }
        catch (JsonException) { throw new InvalidDataException("organization_operational_data_invalid"); }
    }

    /// <summary>
    /// Walks the whole tree and rejects any object holding two property names that differ only in
    /// case, such as "a" and "A", at any depth. String values are read through GetString and the
    /// result is discarded. Numbers, booleans and nulls are accepted as they are.
    /// </summary>
    internal static void ValidateJson(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("organization_operational_data_invalid");
                ValidateJson(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var element in value.EnumerateArray()) ValidateJson(element);
        else if (value.ValueKind == JsonValueKind.String) value.GetString();
    }

    /// <summary>
    /// Binds the static check to this store's organization id.
    /// </summary>
    private void ValidateCheckpoint(OrganizationStateCheckpoint checkpoint) => ValidateCheckpoint(checkpoint, OrganizationId);
    /// <summary>
    /// Runs cheap identity checks first, then the saved-state record checks, then the automation
    /// lineage and operational data. The optional final session is checked last, and the method
    /// returns early when there is none.
    /// </summary>
    internal static void ValidateCheckpoint(OrganizationStateCheckpoint checkpoint, Guid expectedOrganizationId)
    {
        if (expectedOrganizationId == Guid.Empty ||
            checkpoint.OrganizationId != expectedOrganizationId ||
            checkpoint.LayoutId == Guid.Empty)
            throw new InvalidDataException("organization_scope_mismatch");
        if (checkpoint.Revision <= 0 ||
            checkpoint.DefinitionRevision <= 0 ||
            checkpoint.RuntimeState is not { } state ||
            state.Id == Guid.Empty ||
            !state.IsCanonical ||
            state.SchemaVersion < 1)
            throw new InvalidDataException("organization_checkpoint_identity_invalid");
        // Rejects schema versions that SavedLayoutStateRecord cannot read, before any content is
        // decoded.
        SavedLayoutStateRecord.RequireReadable(state.SchemaVersion);
        Text(state.Name, SourceBufferBytes, "organization_checkpoint_name_invalid", true);
        Text(state.FastClockTime, MaximumMeasurementReasonLength,
            "organization_checkpoint_clock_invalid");
        // The clock string is checked twice: it must parse on its own, and it must equal the clock
        // found in the decoded operational record, so the two copies cannot disagree.
        var savedOperational = SavedOperationalStateCodec.DecodeRecord(
            state, checkpoint.LayoutId);
        if (!UeIsoTimestamp.TryParse(state.FastClockTime, out var decodedClock) ||
            decodedClock != savedOperational.FastClockTime)
            throw new InvalidDataException("organization_checkpoint_clock_invalid");
        // Encoding the lineage against the state serves only as a check here; the encoded result
        // is discarded.
        if (checkpoint.AutomationLineage is { } automation)
            AutomationCheckpointLineageSchema.Encode(automation, state);
        JsonObject(checkpoint.OperationalDataJson, MaximumOperationalDataBytes);
        var final = checkpoint.FinalSession;
        if (final is null) return;
        var session = final.Session;
        // When lineage is present and the final session is null, the null-conditional yields null,
        // which never equals a session id. That case therefore fails with the lineage mismatch
        // code before the session checks run.
        if (checkpoint.AutomationLineage is { } covered &&
            covered.Lineage.OpsSessionId != session?.OpsSessionId)
            throw new InvalidDataException("organization_final_automation_session_mismatch");
        // A final session must be "completed", carry non-empty ids, and have created, updated and
        // completed times that are positive and stored with a zero UTC offset.
        if (session is null || session.LayoutId != checkpoint.LayoutId ||
            session.OpsSessionId == Guid.Empty || session.GameplaySessionId == Guid.Empty ||
            session.CreationRequestId == Guid.Empty || session.Status != "completed" ||
            session.CreatedAtUtc.UtcTicks <= 0 || session.CreatedAtUtc.Offset != TimeSpan.Zero ||
            session.UpdatedAtUtc.UtcTicks <= 0 || session.UpdatedAtUtc.Offset != TimeSpan.Zero ||
            session.CompletedAtUtc is not { } completed || completed.UtcTicks <= 0 ||
            completed.Offset != TimeSpan.Zero)
            throw new InvalidDataException("organization_final_session_invalid");
        Text(session.Name, 800, "organization_final_session_invalid");
        // HostRole may be empty only when Mode is exactly "Arcade". Mode itself is checked
        // afterwards and must be non-blank.
        Text(session.HostRole, 200, "organization_final_session_invalid",
            allowEmpty: session.Mode == "Arcade");
        if (session.Era is not null)
            Text(session.Era, 200, "organization_final_session_invalid");
        Text(session.Mode, 200, "organization_final_session_invalid");
        // A participant needs a parseable, non-empty id, a UTC join time, and a display name of 1
        // to 200 characters with no leading or trailing whitespace. Type must be "Human" and
        // AuthorityLevel must be "Waiting".
        if (session.Participant is { } participant &&
            (!Guid.TryParse(participant.Id, out var participantId) || participantId == Guid.Empty || participant.JoinedAtUtc.UtcTicks <= 0 ||
                participant.JoinedAtUtc.Offset != TimeSpan.Zero ||
                participant.DisplayName is null ||
                participant.DisplayName.Length is <= 0 or > 200 ||
                participant.DisplayName != participant.DisplayName.Trim() ||
                participant.Type != "Human" ||
                participant.AuthorityLevel != "Waiting"))
            throw new InvalidDataException("organization_final_participant_invalid");
        // Adds byte-length and UTF-8 checks on top of the character rules above. The 800-byte
        // display name limit allows for multi-byte characters within 200 characters.
        if (session.Participant is not null)
        {
            Text(session.Participant.DisplayName, 800,
                "organization_final_participant_invalid");
            Text(session.Participant.Type, 200,
                "organization_final_participant_invalid");
            Text(session.Participant.AuthorityLevel, 200,
                "organization_final_participant_invalid");
        }
        if (final.Statistics is { } statistics)
        {
            // Statistics must belong to this layout and session, and they must have an end time,
            // since the session is final.
            statistics.Validate(checkpoint.LayoutId, session.OpsSessionId);
            if (statistics.EndedAt is null)
                throw new InvalidDataException("organization_final_statistics_invalid");
        }
        JsonObject(final.ResultsJson, MaximumOperationalDataBytes);
    }

    /// <summary>
    /// Sums a conservative byte estimate for a state commit and checks every text it counts. Each
    /// charged text adds 128 plus 6 per character; a 10-character key adds 188.
    /// </summary>
    internal static long StateInputBytes(OrganizationStateCheckpoint checkpoint,
        OrganizationCloudSaveRequest cloudSave,
        NativeAccumulatorStateCommit? accumulators = null)
    {
        long bytes = CheckpointInputBytes(checkpoint);
        static void ChargeOptionalText(ref long total, string? text, int maximum)
        {
            Text(text, maximum, "organization_checkpoint_size_invalid", allowEmpty: true);
            total += 128L + text!.Length * 6L;
        }
        // cloudSave is charged 256 plus 6 per character of the expected remote revision, which
        // counts as 0 when null.
        if (cloudSave is not null)
        {
            if (cloudSave.Id == Guid.Empty)
                throw new InvalidDataException("organization_cloud_save_identity_invalid");
            if (cloudSave.ExpectedRemoteRevision is not null)
                Text(cloudSave.ExpectedRemoteRevision, 512,
                    "organization_remote_revision_invalid");
            bytes += 256L + (cloudSave.ExpectedRemoteRevision?.Length ?? 0) * 6L;
        }
        if (accumulators is not null)
        {
            // Each accumulator row starts at a fixed 512. Key, formatted value, formatted
            // timestamp and seed hash go through the text check with no null guard, so a null in
            // any of them throws. EntityType and HistoryJson are charged only when present.
            foreach (var row in accumulators.Upserts)
            {
                bytes += 128L * 4L;
                ChargeOptionalText(ref bytes, row.Key, 200);
                if (row.EntityType is not null) ChargeOptionalText(ref bytes, row.EntityType, 100);
                ChargeOptionalText(ref bytes,
                    NativeAccumulatorDecimal.Format(row.Value), MaximumAdmittedWrites);
                ChargeOptionalText(ref bytes,
                    NativeAccumulatorDecimal.FormatTimestamp(row.LastUpdatedSimTime), 64);
                if (row.HistoryJson is not null)
                    ChargeOptionalText(ref bytes, row.HistoryJson, MaximumOperationalDataBytes);
                ChargeOptionalText(ref bytes, row.SeedSourceSha256, 64);
            }
        }
        return bytes;
    }

    /// <summary>
    /// Starts from a 4096 base and charges the state JSON, name, clock and operational data. A null
    /// RuntimeState fails here, before any text is counted.
    /// </summary>
    private static long CheckpointInputBytes(OrganizationStateCheckpoint checkpoint)
    {
        var stateRecord = checkpoint.RuntimeState;
        if (stateRecord is null)
            throw new InvalidDataException("organization_checkpoint_identity_invalid");
        long bytes = 4096;
        void ChargeOptionalText(string? text, int maximum)
        {
            Text(text, maximum, "organization_checkpoint_size_invalid", allowEmpty: true);
            bytes += 128L + text!.Length * 6L;
        }
        ChargeOptionalText(stateRecord.StateJson, MaximumArtifactBytes);
        ChargeOptionalText(stateRecord.Name, SourceBufferBytes);
        ChargeOptionalText(stateRecord.FastClockTime, MaximumMeasurementReasonLength);
        ChargeOptionalText(checkpoint.OperationalDataJson, MaximumOperationalDataBytes);
        if (checkpoint.AutomationLineage is { } automation)
        {
            // Null lineage parts, or more than 4096 covered ids in either list, are rejected
            // before anything is charged.
            if (automation.Checkpoint is null || automation.Lineage is null ||
                automation.CoveredCounters is null || automation.CoveredFlagmen is null ||
                automation.CoveredCounters.Count > 4096 || automation.CoveredFlagmen.Count > 4096)
                throw new InvalidDataException("organization_automation_lineage_size_invalid");
            ChargeOptionalText(automation.Checkpoint.RecordSha256, 64);
            if (automation.Lineage.Source is { } source)
                ChargeOptionalText(source.RecordSha256, 64);
            // The lineage adds 8192 plus 128 per covered id: 10 counters and 2 flagmen add 8192 +
            // 1536 = 9728.
            bytes += 8192L + 128L * (automation.CoveredCounters.Count +
                automation.CoveredFlagmen.Count);
        }
        // A final record without a session fails here. Status is only size-checked here;
        // ValidateCheckpoint separately requires the value "completed".
        if (checkpoint.FinalSession is { } final)
        {
            if (final.Session is null) throw new InvalidDataException("organization_final_session_invalid");
            ChargeOptionalText(final.ResultsJson, MaximumOperationalDataBytes);
            ChargeOptionalText(final.Session.Name, 800);
            ChargeOptionalText(final.Session.HostRole, 200);
            if (final.Session.Era is not null) ChargeOptionalText(final.Session.Era, 200);
            ChargeOptionalText(final.Session.Status, 200);
            ChargeOptionalText(final.Session.Mode, 200);
            if (final.Session.Participant is { } participant)
            {
                ChargeOptionalText(participant.DisplayName, 800);
                ChargeOptionalText(participant.Type, 200);
                ChargeOptionalText(participant.AuthorityLevel, 200);
            }
            if (final.Statistics?.FinalPayload is { } payload)
                ChargeOptionalText(payload, 4096);
        }
        return bytes;
    }

    /// <summary>
    /// Validates before serializing, then checks the serialized size, so an oversized checkpoint is
    /// rejected before the caller stores it.
    /// </summary>
    private string EncodeCheckpoint(OrganizationStateCheckpoint checkpoint)
    {
        ValidateCheckpoint(checkpoint);
        var json = JsonSerializer.Serialize(checkpoint);
        Text(json, MaximumCheckpointBytes, "organization_checkpoint_size_invalid");
        return json;
    }

    /// <summary>
    /// The size check comes before parsing. The raw lineage shape is checked on the parsed document
    /// before typed deserialization, and the result then faces the same ValidateCheckpoint as on
    /// encode. Only JsonException is translated; InvalidDataException from the checks passes
    /// through unchanged.
    /// </summary>
    private OrganizationStateCheckpoint DecodeCheckpoint(string json)
    {
        Text(json, MaximumCheckpointBytes, "organization_checkpoint_size_invalid");
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
            ValidateSerializedLineage(document.RootElement);
            var checkpoint = JsonSerializer.Deserialize<OrganizationStateCheckpoint>(json)
                ?? throw new InvalidDataException("organization_checkpoint_invalid");
            ValidateCheckpoint(checkpoint);
            return checkpoint;
        }
        catch (JsonException) { throw new InvalidDataException("organization_checkpoint_invalid"); }
    }

    /// <summary>
    /// Checks the serialized lineage structure, which the typed checks cannot see. Names anywhere
    /// in the document must be unique regardless of case, and the lineage key must be spelled
    /// exactly "AutomationLineage". An absent key or a null value is accepted.
    /// </summary>
    private static void ValidateSerializedLineage(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("organization_checkpoint_invalid");
        ValidateExactNames(root);
        var names = root.EnumerateObject().Where(static property =>
            string.Equals(property.Name, "AutomationLineage", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (names.Length > 1 || names.Length == 1 && !names[0].NameEquals("AutomationLineage"))
            throw new InvalidDataException("organization_automation_lineage_invalid");
        if (names.Length == 0 || names[0].Value.ValueKind == JsonValueKind.Null) return;
        var lineage = names[0].Value;
        // Every nested object must hold exactly the listed fields. Source and LatestReset must be
        // present but may be null.
        RequireObject(lineage, "MetadataVersion", "LayoutId", "Checkpoint", "Lineage",
            "AutomationCapturedAtUtc", "CoveredCounters", "CoveredFlagmen");
        RequireCheckpointReference(lineage.GetProperty("Checkpoint"));
        var manifest = lineage.GetProperty("Lineage");
        RequireObject(manifest, "OpsSessionId", "Generation", "InitializationRequestId",
            "InitializationPolicy", "BaselineUtc", "BaselineRatio", "LatestReset", "Source");
        var sourceValue = manifest.GetProperty("Source");
        if (sourceValue.ValueKind != JsonValueKind.Null)
            RequireCheckpointReference(sourceValue);
        var reset = manifest.GetProperty("LatestReset");
        if (reset.ValueKind != JsonValueKind.Null)
        {
            RequireObject(reset, "Request", "AppliedAt");
            var request = reset.GetProperty("Request");
            RequireObject(request, "Expected", "Nonce");
            ValidateEpoch(request.GetProperty("Expected"));
            ValidateEpoch(reset.GetProperty("AppliedAt"));
        }
        // Each coverage list is an array of at most 4096 distinct, non-empty ids, each written in
        // lowercase "D" form. Comparing the raw string with ToString("D") rejects an uppercase
        // spelling of an otherwise valid id.
        foreach (var name in new[] { "CoveredCounters", "CoveredFlagmen" })
        {
            if (!lineage.TryGetProperty(name, out var values) ||
                values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 4096)
                throw new InvalidDataException("organization_automation_lineage_coverage_invalid");
            var seen = new HashSet<Guid>();
            foreach (var value in values.EnumerateArray())
            {
                if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } raw ||
                    !Guid.TryParseExact(raw, "D", out var author) || author == Guid.Empty ||
                    raw != author.ToString("D") || !seen.Add(author))
                    throw new InvalidDataException("organization_automation_lineage_coverage_invalid");
            }
        }
    }

    /// <summary>
    /// Same case-insensitive duplicate-name walk as ValidateJson, but it reports the lineage error
    /// code and does not read string values.
    /// </summary>
    internal static void ValidateExactNames(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("organization_automation_lineage_invalid");
                ValidateExactNames(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var element in value.EnumerateArray()) ValidateExactNames(element);
    }

    /// <summary>
    /// Requires an object whose member count equals the field list and whose lookups each succeed.
    /// TryGetProperty matches case-sensitively. Because ValidateExactNames has already ruled out
    /// duplicates, this means exactly these fields in any order, and an extra fourth member on a
    /// checkpoint reference fails the count.
    /// </summary>
    internal static void RequireObject(JsonElement value, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != fields.Length ||
            fields.Any(field => !value.TryGetProperty(field, out _)))
            throw new InvalidDataException("organization_automation_lineage_invalid");
    }

    internal static void RequireCheckpointReference(JsonElement value) =>
        RequireObject(value, "Id", "SchemaVersion", "RecordSha256");

    /// <summary>
    /// An epoch needs exactly four fields, and its Scope must hold exactly four more.
    /// </summary>
    internal static void ValidateEpoch(JsonElement value)
    {
        RequireObject(value, "RuntimeEpoch", "Scope", "Generation", "Revision");
        RequireObject(value.GetProperty("Scope"), "LayoutId", "SessionId",
            "LeaseGeneration", "WorkloadGeneration");
    }

    /// <summary>
    /// Copies AccountProtocol.Json and tightens it: numbers may not be given as strings, unknown
    /// members and missing required constructor parameters fail, names match case-sensitively,
    /// depth is capped at 12, and the enum is accepted only by name.
    /// </summary>
    private static readonly JsonSerializerOptions HardwareLearnJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 12,
        Converters =
        {
            new JsonStringEnumConverter<HardwareLearnCandidateKind>(allowIntegerValues: false)
        }
    };
    /// <summary>
    /// Camel-case property names, with all other settings left at the library defaults.
    /// </summary>
    private static readonly JsonSerializerOptions MarkerJson = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Rejects JSON members that map to no property; RulebookProvenanceJson below uses the same
    /// setting.
    /// </summary>
    private static readonly JsonSerializerOptions CrewProvenanceJson = new()
    { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Sixteen top-level field names, in a fixed order.
    /// </summary>
    private static readonly string[] CrewImportFields =
    [
        "SchemaVersion", "OrganizationId",
        "Identity", "ContainerFormatVersion",
        "ActualManifestSchemaVersion", "TransportSha256",
        "EncryptedPayloadSha256", "IssuerPublicKeySha256",
        "InspectedLocalInstallId", "InspectedAtUtc",
        "License", "LicenseDisposition",
        "HasCrewEvidence", "HasFormalCrewEvidence",
        "SourceArtifactSha256", "NpcCrew"
    ];

    private static readonly JsonSerializerOptions RulebookProvenanceJson = new()
    { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Builds the paths of SQLite's rollback journal, write-ahead log and shared-memory files that
    /// sit beside the given database file in the store directory.
    /// </summary>
    private IEnumerable<string> CacheFiles(string file) =>
        new[] { "-journal", "-wal", "-shm" }.Select(suffix => Path.Combine(directory, file + suffix));
    /// <summary>
    /// Writes no byte-order mark and throws on invalid input, which is what lets Text reject
    /// unpaired surrogates.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}
