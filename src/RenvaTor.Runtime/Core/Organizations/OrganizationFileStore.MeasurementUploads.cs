/*
 * Keeps a queue of block measurement uploads and records stop-plan migrations in the state
 * database, and reads and refreshes NPC crew evidence held in the design database. Each write is
 * checked up front, then handed to WriteAsync as a byte estimate plus a closure that runs against
 * the database, mostly in a transaction that commits only after every limit check passes. Reads go
 * through Read with the database file name. The crew refresh works in two steps:
 * ReadNpcCrewRefreshSource takes a snapshot of the stored provenance, and SaveNpcCrewRefreshAsync
 * compares that snapshot inside its own transaction before it merges the new evidence and advances
 * the catalog revision.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

internal sealed partial class OrganizationFileStore : IAsyncDisposable {
    /// <summary>
    /// Checks the upload before queuing it, replaces any earlier upload with the same layout, block
    /// and kind, and rejects the write if the table then holds more than MaximumAdmittedWrites *
    /// 128 rows.
    /// </summary>
    internal Task QueueMeasurementUploadAsync(OrganizationBlockMeasurementUpload upload,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(upload);
        RequireScope(upload.OrganizationId, upload.LayoutId);
        RequireUpload(upload);
        string markers = EncodeMarkers(upload);
        // The write estimate is 512 bytes plus 4 per character of marker JSON and device text. For
        // example, 100 marker characters and a 10-character device give 512 + 400 + 40 = 952.
        long admitted = 512 + ((markers?.Length ?? 0) * 4L) + ((upload.Device?.Length ?? 0) * 4L);
        return WriteAsync(admitted, () => {
            // The layout is checked again when the closure runs, not only when the upload is
            // queued.
            RequireLayout(upload.LayoutId);
            using SqliteTransaction transaction = state.BeginTransaction();
            InsertUpload(transaction, upload, markers);
            // The row count is taken after the insert. If the limit throws, the transaction is
            // disposed without Commit, so the insert is rolled back.
            if (Scalar(state, transaction,
                    /*lang=sql*/ "SELECT COUNT(*) FROM measurement_uploads") > MaximumAdmittedWrites * 128L)
                throw new InvalidDataException("organization_measurement_queue_limit");
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the source digest stored for the layout's migration, or null when the layout has no
    /// migration row.
    /// </summary>
    internal string? ReadStopPlanMigration(Guid layoutId) {
        RequireLayout(layoutId);
        return Read(StateFileName, (db, transaction) => {
            using var c = SessionStatisticsSql.Command(db, transaction,
                /*lang=sql*/ "SELECT source_sha256 FROM stop_plan_migrations WHERE layout_id=$layout",
                ("$layout", layoutId.ToString("D")));
            return c.ExecuteScalar() as string;
        });
    }

    /// <summary>
    /// Writes every upload and the migration row in one transaction, so either the whole batch and
    /// its digest are stored or none of it is.
    /// </summary>
    internal Task RecordStopPlanMigrationAsync(Guid layoutId, string sourceSha256,
        DateTimeOffset migratedAtUtc,
        IReadOnlyList<OrganizationBlockMeasurementUpload> uploads,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(uploads);
        RequireLayout(layoutId);
        // The digest must be exactly 64 characters of lowercase hex, so uppercase hex is rejected.
        // Every row must be non-null, belong to this layout and be of kind stop-markers.
        if (sourceSha256 == null || sourceSha256.Length != 64
            || !sourceSha256.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f')
            || migratedAtUtc.UtcTicks <= 0 || uploads.Count > MaximumAdmittedWrites * 128
            || uploads.Any(row => row == null || row.LayoutId != layoutId || row.Kind != "stop-markers")
            || uploads.Select(row => row.BlockId).Distinct().Count() != uploads.Count)
            throw new InvalidDataException("organization_measurement_upload_invalid");

        // ToArray runs the checks and marker encoding straight away, so bad rows throw before
        // anything is queued and the closure reuses the encoded markers.
        var rows = uploads.Select(upload => {
            RequireScope(upload.OrganizationId, upload.LayoutId);
            RequireUpload(upload);
            return (upload, markers: EncodeMarkers(upload));
        }).ToArray();
        // The estimate is 512 bytes plus, for each row, 512 and 4 per character. For example, two
        // rows with 200-character markers and no device give 512 + 2 × (512 + 800) = 3136.
        long admitted = 512 + rows.Sum(row => 512 + (row.markers?.Length ?? 0) * 4L
            + ((row.upload.Device?.Length ?? 0) * 4L));
        return WriteAsync(admitted, () => {
            RequireLayout(layoutId);
            using SqliteTransaction transaction = state.BeginTransaction();
            foreach (var row in rows) InsertUpload(transaction, row.upload, row.markers);
            if (Scalar(state, transaction,
                    /*lang=sql*/ "SELECT COUNT(*) FROM measurement_uploads") > MaximumAdmittedWrites * 128L)
                throw new InvalidDataException("organization_measurement_queue_limit");
            // There is one migration row per layout. A repeat migration overwrites its digest and
            // ticks.
            Execute(state, transaction,
                /*lang=sql*/ """
                INSERT INTO stop_plan_migrations VALUES($layout,$sha,$ticks)
                ON CONFLICT(layout_id) DO UPDATE SET source_sha256=excluded.source_sha256, migrated_ticks=excluded.migrated_ticks
                """,
                ("$layout", layoutId.ToString("D")), ("$sha", sourceSha256),
                ("$ticks", migratedAtUtc.UtcTicks));
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Default markers become null and are stored as NULL. Any other array, including an empty one,
    /// is serialized to JSON and size-checked against SourceBufferBytes.
    /// </summary>
    private static string? EncodeMarkers(OrganizationBlockMeasurementUpload upload) {
        string? markers = upload.StopMarkers.IsDefault ? null
            : JsonSerializer.Serialize(upload.StopMarkers, MarkerJson);
        if (markers != null)
            Text(markers, SourceBufferBytes, "organization_measurement_upload_invalid");
        return markers;
    }

    /// <summary>
    /// Delete-then-insert keeps at most one row per layout, block and kind. The replacement carries
    /// the new upload's id, so a later completion that uses the old id matches nothing. The values
    /// are positional and must follow the table's column order, with last_reason starting as NULL.
    /// </summary>
    private void InsertUpload(SqliteTransaction transaction,
        OrganizationBlockMeasurementUpload upload, string? markers) {
        Execute(state, transaction,
            /*lang=sql*/ "DELETE FROM measurement_uploads WHERE layout_id=$layout AND block_id=$block AND kind=$kind",
            ("$layout", upload.LayoutId.ToString("D")), ("$block", upload.BlockId.ToString("D")),
            ("$kind", upload.Kind));
        Execute(state, transaction,
            /*lang=sql*/ "INSERT INTO measurement_uploads VALUES($id,$layout,$block,$cell,$kind,$length,$markers,$ticks,$operator,$device,NULL)",
            ("$id", upload.Id.ToString("D")), ("$layout", upload.LayoutId.ToString("D")),
            ("$block", upload.BlockId.ToString("D")), ("$cell", upload.BlockCellId.ToString("D")),
            ("$kind", upload.Kind), ("$length", upload.LengthMm ?? (object)DBNull.Value),
            ("$markers", markers ?? (object)DBNull.Value), ("$ticks", upload.MeasuredAtUtc.UtcTicks),
            ("$operator", upload.OperatorId.ToString("D")),
            ("$device", upload.Device ?? (object)DBNull.Value));
    }

    /// <summary>
    /// Removes a finished upload by id within its layout. An id that matches no row changes
    /// nothing.
    /// </summary>
    internal Task CompleteMeasurementUploadAsync(Guid layoutId, Guid id,
        CancellationToken cancellationToken = default) {
        RequireLayout(layoutId);
        if (id == Guid.Empty) throw new InvalidDataException("organization_measurement_upload_invalid");
        // This single statement runs without an explicit transaction.
        return WriteAsync(256, () => {
            Execute(state, null,
                /*lang=sql*/ "DELETE FROM measurement_uploads WHERE id=$id AND layout_id=$layout",
                ("$id", id.ToString("D")), ("$layout", layoutId.ToString("D")));
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Stores the latest reason text on a queued upload. The estimate is 256 bytes plus 4 per
    /// character, and an id that matches no row changes nothing.
    /// </summary>
    internal Task NoteMeasurementUploadAsync(Guid layoutId, Guid id, string reason,
        CancellationToken cancellationToken = default) {
        RequireLayout(layoutId);
        Text(reason, MaximumMeasurementReasonLength, "organization_measurement_upload_invalid");
        return WriteAsync(256 + (reason.Length * 4L), () => {
            Execute(state, null,
                /*lang=sql*/ "UPDATE measurement_uploads SET last_reason=$reason WHERE id=$id AND layout_id=$layout",
                ("$reason", reason), ("$id", id.ToString("D")), ("$layout", layoutId.ToString("D")));
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the marker rules apply only when markers are present
    /// and the device rules only when a device is set. MeasuredAtUtc must carry a zero offset.
    /// </summary>
    private static void RequireUpload(OrganizationBlockMeasurementUpload upload) {
        bool invalid = !upload.StopMarkers.IsDefault
            && (upload.StopMarkers.Length > MaximumAdmittedWrites
                || !upload.StopMarkers.All(marker => marker != null && marker.IsValid))
            || upload.Id == Guid.Empty || upload.BlockId == Guid.Empty
            || upload.BlockCellId == Guid.Empty
            || upload.MeasuredAtUtc.UtcTicks <= 0
            || upload.MeasuredAtUtc.Offset != TimeSpan.Zero
            || upload.OperatorId == Guid.Empty
            || upload.Device is not null
                && (upload.Device.Length > 100 || upload.Device.Any(char.IsControl))
            || upload.LastReason is { Length: > MaximumMeasurementReasonLength } //dq:no-hardcoded-strings
            || upload.Kind switch { //dq:no-hardcoded-strings
                "length" => upload.LengthMm is not > 0 or > 1000000 || !upload.StopMarkers.IsDefault,
                "stop-markers" => upload.LengthMm is not null || upload.StopMarkers.IsDefault,
                _ => true,
            };
        if (invalid) throw new InvalidDataException("organization_measurement_upload_invalid");
    }

    /// <summary>
    /// Reverses EncodeMarkers. A JSON null gives a default array, which is rejected, and parse
    /// errors are rethrown under the same upload code.
    /// </summary>
    private static ImmutableArray<OrganizationBlockStopMarkerUpload> DecodeMarkers(string json) {
        try {
            var markers = JsonSerializer.Deserialize<ImmutableArray<OrganizationBlockStopMarkerUpload>>(json, MarkerJson);
            if (markers.IsDefault) throw new InvalidDataException("organization_measurement_upload_invalid");
            return markers;
        } catch (JsonException failure) {
            throw new InvalidDataException("organization_measurement_upload_invalid", failure);
        }
    }

    /// <summary>
    /// Builds a crew capture for one layout at a fixed catalog and definition revision, using the
    /// newest imported revision and its stored source.
    /// </summary>
    internal OrganizationNpcCrewCapture ReadNpcCrew(Guid mountId, long catalogRevision,
        OrganizationLayoutDesign layout) {
        RequireScope(layout.OrganizationId, layout.LayoutId);
        return Read(DesignFileName, (db, transaction) => {
            // The query picks the newest import at or below the layout's current revision. For
            // example, with imports at 3 and 7 and the layout at 5, it picks 3. Columns: 0
            // imported revision, 1 digest, 2 provenance, 3 provenance bytes, 4 source rowid, 5
            // source bytes, 6 layout revision.
            using var c = SessionStatisticsSql.Command(db, transaction,
                /*lang=sql*/ """
                SELECT i.definition_revision,i.transport_sha256,i.provenance,length(CAST(i.provenance AS BLOB)),
                  s.rowid,length(s.content),l.definition_revision
                FROM layouts l
                LEFT JOIN imported_layout_revisions i ON i.layout_id=l.layout_id AND i.definition_revision=(
                  SELECT MAX(p.definition_revision) FROM imported_layout_revisions p
                  WHERE p.layout_id=l.layout_id AND p.definition_revision<=l.definition_revision)
                LEFT JOIN imported_sources s ON s.transport_sha256=i.transport_sha256
                WHERE l.layout_id=$layout
                """, ("$layout", layout.LayoutId.ToString("D")));
            using var r = c.ExecuteReader();
            // A missing layout, a different layout revision or a different catalog revision all
            // count as a revision conflict.
            if (!r.Read() || r.GetInt64(6) != layout.DefinitionRevision ||
                Scalar(db, transaction,
                    /*lang=sql*/ "SELECT revision FROM catalog WHERE singleton=1")
                != catalogRevision) throw new InvalidDataException("organization_catalog_revision_conflict");
            var scope = new OrganizationNpcCrewScope(OrganizationId, mountId, layout.LayoutId,
                catalogRevision, layout.DefinitionRevision, null, null, null);
            // A submitted crew-state artifact, matched case-insensitively, decides which reason
            // code is returned when proof is absent.
            bool sourceSubmitted = layout.Artifacts.Keys.Any(key => key.Equals("import/crew-state.json", StringComparison.OrdinalIgnoreCase));
            // A null revision means the left join found no import, so the capture has no proof and
            // no crew.
            if (r.IsDBNull(0)) return new OrganizationNpcCrewCapture(scope, null, null,
                sourceSubmitted ? "organization_npc_crew_source_unauthenticated" : "organization_npc_crew_source_unobserved");
            // An import needs a positive revision and a matching source row whose content is 264
            // to 33 × MaximumArtifactBytes bytes, and its provenance size must be positive and
            // within MaximumImportProvenanceBytes.
            if (r.GetInt64(0) <= 0 || r.IsDBNull(4) || r.IsDBNull(5)
                || r.GetInt64(5) is < 264 or > 33L * MaximumArtifactBytes
                || r.GetInt64(3) is <= 0 or > MaximumImportProvenanceBytes)
                throw new InvalidDataException("organization_npc_crew_source_invalid");
            string transport = r.GetString(1);
            RequireDigest(transport);
            scope = scope with { ImportedDefinitionRevision = r.GetInt64(0), TransportSha256 = transport };
            var value = NpcCrewJson.Parse(r.GetString(2), MaximumImportProvenanceBytes,
                "organization_import_provenance_size_invalid");
            // Presence of NpcCrew is read before the field check, because that check allows
            // NpcCrew only when it is present.
            bool observed = value.TryGetProperty("NpcCrew", out var section);
            RequireProjectionImportFields(value);
            // The provenance must use schema version 1 and name this organization, this layout and
            // the same transport digest as the joined import row.
            if (NpcCrewJson.Integer(NpcCrewJson.Field(value, "SchemaVersion"), minimum: 1, maximum: 1) != 1
                || NpcCrewJson.Id(value, "OrganizationId") != OrganizationId
                || NpcCrewJson.Id(NpcCrewJson.Field(value, "Identity"), "LayoutId") != layout.LayoutId
                || NpcCrewJson.Text(value, "TransportSha256", 64, required: true) != transport)
                throw new InvalidDataException("organization_npc_crew_source_invalid");
            // An import without a usable NpcCrew section gives a capture that has scope but no
            // proof.
            if (!observed || section.ValueKind is JsonValueKind.Null)
                return new OrganizationNpcCrewCapture(scope, null, null,
                    sourceSubmitted ? "organization_npc_crew_source_unauthenticated" : "organization_npc_crew_refresh_required");
            OrganizationImportedCrewProvenance proof;
            try {
                proof = JsonSerializer.Deserialize<OrganizationImportedCrewProvenance>(
                    section, CrewProvenanceJson)
                    ?? throw new InvalidDataException("organization_npc_crew_source_invalid");
            } catch (JsonException failure) {
                throw new InvalidDataException("organization_npc_crew_source_invalid", failure);
            }
            NpcCrewCatalog? crew;
            // Projection errors whose message starts with "npc_crew_" become the capture's reason
            // and keep the proof. Any other error propagates.
            try {
                crew = OrganizationNpcCrewProjection.Read(layout, proof,
                    NpcCrewJson.Flag(value, "HasCrewEvidence"),
                    NpcCrewJson.Flag(value, "HasFormalCrewEvidence"),
                    NpcCrewJson.Utc(value, "InspectedAtUtc"));
            } catch (InvalidDataException failure) when (failure.Message.StartsWith("npc_crew_", StringComparison.Ordinal)) {
                return new OrganizationNpcCrewCapture(scope with { StateSha256 = proof.StateSha256 },
                    proof, null, failure.Message);
            }
            // A projection that returns no crew without throwing is reported as
            // npc_crew_unobserved.
            return new OrganizationNpcCrewCapture(scope with { StateSha256 = proof.StateSha256 },
                proof, crew, crew == null ? "npc_crew_unobserved" : null);
        });
    }

    /// <summary>
    /// Builds the expected field list from every CrewImportFields entry except the last, adding
    /// NpcCrew and Rulebooks only when the value already has them, so those two names are optional.
    /// </summary>
    private static void RequireProjectionImportFields(JsonElement value) => NpcCrewJson.Exact(value,
        [.. CrewImportFields[..^1], .. value.TryGetProperty("NpcCrew", out _) ? ["NpcCrew"] : Array.Empty<string>(),
            .. value.TryGetProperty("Rulebooks", out _) ? ["Rulebooks"] : Array.Empty<string>()]);

    /// <summary>
    /// Pairs the caller's scope with the provenance JSON read now, which SaveNpcCrewRefreshAsync
    /// later compares to detect changes.
    /// </summary>
    internal OrganizationNpcCrewRefreshSource ReadNpcCrewRefreshSource(
        OrganizationNpcCrewScope expected) {
        RequireScope(expected.OrganizationId, expected.LayoutId);
        return Read(DesignFileName, (db, transaction) =>
            new OrganizationNpcCrewRefreshSource(expected,
                RequireNpcCrewRefreshSource(db, transaction, expected)));
    }

    // Atomically merges the retained header/state evidence and advances the catalog once,
    // rejecting any drift between the refresh source snapshot and the save-time fence.
    internal Task<long> SaveNpcCrewRefreshAsync(OrganizationNpcCrewRefreshSource original,
        OrganizationLayoutDesign layout, OrganizationImportedCrewProvenance proof,
        ImmutableArray<byte> state) {
        // The layout must match the snapshot's id and definition revision, and state must be
        // non-default and at most MaximumArtifactBytes. Empty state stores no artifact.
        RequireScope(layout.OrganizationId, layout.LayoutId);
        if (layout.LayoutId != original.Scope.LayoutId
            || layout.DefinitionRevision != original.Scope.DefinitionRevision
            || state.IsDefault || state.Length > MaximumArtifactBytes)
            throw new InvalidDataException("organization_npc_crew_source_changed");
        var provenance = NpcCrewJson.Parse(original.ProvenanceJson,
            MaximumImportProvenanceBytes, "organization_import_provenance_size_invalid");
        // The candidate design, including the crew-state artifact, is validated and projected
        // before any write is queued.
        var candidate = layout with {
            Artifacts = state.IsEmpty ? layout.Artifacts
                : layout.Artifacts.Add("import/crew-state.json", state) };
        ValidateDesign(candidate);
        // The projection runs only as a check. Failures starting with "npc_crew_" are ignored so
        // the save can go ahead, while other errors abort it.
        try {
            OrganizationNpcCrewProjection.Read(candidate, proof,
                NpcCrewJson.Flag(provenance, "HasCrewEvidence"),
                NpcCrewJson.Flag(provenance, "HasFormalCrewEvidence"),
                NpcCrewJson.Utc(provenance, "InspectedAtUtc"));
        } catch (InvalidDataException failure) when (
            failure.Message.StartsWith("npc_crew_", StringComparison.Ordinal)) {}
        // Only the NpcCrew property of the original provenance is replaced. All other fields are
        // kept as they were.
        var merged = JsonNode.Parse(original.ProvenanceJson)!.AsObject();
        merged["NpcCrew"] = JsonSerializer.SerializeToNode(proof);
        string mergedProvenance = merged.ToJsonString();
        Text(mergedProvenance, MaximumImportProvenanceBytes, "organization_import_provenance_size_invalid");
        // The estimate is the state bytes plus 2 per provenance character plus 4096.
        return WriteAsync(state.Length + (mergedProvenance.Length * 2L) + 4096, () => {
            using SqliteTransaction transaction = design.BeginTransaction();
            // Inside the transaction the provenance is read again and must equal the snapshot
            // string exactly, otherwise the save is rejected as changed.
            if (RequireNpcCrewRefreshSource(design, transaction, original.Scope)
                != original.ProvenanceJson) throw new InvalidDataException("organization_npc_crew_source_changed");
            // The new revision is the snapshot's catalog revision plus one. The MaxValue guard
            // keeps that increment from overflowing.
            long revision = original.Scope.CatalogRevision;
            if (revision == long.MaxValue)
                throw new InvalidDataException("organization_catalog_revision_conflict");
            if (!state.IsEmpty)
            { Execute(design, transaction,
                /*lang=sql*/ "INSERT INTO artifacts VALUES($layout,$name,$content)",
                ("$layout", layout.LayoutId.ToString("D")), ("$name", "import/crew-state.json"),
                ("$content", state.ToArray())); }
            // The update targets the imported revision and digest from the snapshot's scope, and
            // the ! throws if that revision is null.
            Execute(design, transaction,
                /*lang=sql*/ """
                UPDATE imported_layout_revisions SET provenance=$provenance
                WHERE layout_id=$layout AND definition_revision=$revision AND transport_sha256=$digest
                """, //dq:no-hardcoded-strings
                ("$provenance", mergedProvenance), ("$layout", layout.LayoutId.ToString("D")),
                ("$revision", original.Scope.ImportedDefinitionRevision!.Value),
                ("$digest", original.Scope.TransportSha256));
            // A layout may hold at most 64 runtime artifacts, and the catalog may be at most 128
            // MiB, which is 134,217,728 bytes.
            if (Scalar(design, transaction, RuntimeArtifactCountSql,
                    ("$layout", layout.LayoutId.ToString("D"))) > 64
                || Scalar(design, transaction, CatalogSizeSql) > 128 * 1048576L)
                throw new InvalidDataException("organization_catalog_size_limit");
            // Import history counts saved state plus provenance plus 256 bytes per row, capped at
            // 128 MiB. A failed check leaves the transaction uncommitted.
            if (Scalar(design, transaction,
                    /*lang=sql*/ """
                    SELECT COALESCE(SUM(length(CAST(saved_state AS BLOB))+length(CAST(provenance AS BLOB))+256),0)
                    FROM imported_layout_revisions
                    """) > 128 * 1048576L)
                throw new InvalidDataException("organization_import_history_limit");
            // The catalog singleton is set to the snapshot revision plus one, and that value is
            // returned.
            Execute(design, transaction,
                /*lang=sql*/ "UPDATE catalog SET revision=$revision WHERE singleton=1",
                ("$revision", revision + 1));
            transaction.Commit();
            return revision + 1;
        }, CancellationToken.None);
    }
}
