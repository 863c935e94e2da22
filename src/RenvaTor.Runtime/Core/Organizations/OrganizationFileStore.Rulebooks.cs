/*
 * Reads, refreshes and writes imported-layout provenance and opens the SQLite store files. Each
 * refresh starts with a read that returns a scope plus the raw provenance JSON, and the matching
 * save re-runs the same checks inside its write transaction. The save proceeds only if that JSON
 * string and the catalog revision are unchanged, and on commit it bumps the catalog revision by
 * one. OpenWriter creates or upgrades a database file, tagging it with an identity row that
 * RequireIdentity checks on every open. The speed-profile members reuse the shared Read and
 * WriteLibraryAsync helpers on the design file.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.AccessControl;
using Microsoft.Data.Sqlite;
using System.Linq;

namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class OrganizationFileStore : IAsyncDisposable
{
    /// <summary>
    /// Confirms that a layout's NPC crew data has not yet been refreshed, and returns the stored
    /// provenance text. The scope must name a positive imported revision and a transport digest,
    /// and must have no state digest. The query picks the import with the highest definition
    /// revision at or below the layout's own. For example, with layout revision 5 and imports at 2,
    /// 4 and 7, it picks 4.
    /// </summary>
    private string RequireNpcCrewRefreshSource(SqliteConnection db, SqliteTransaction? transaction,
        OrganizationNpcCrewScope expected)
    {
        // `is not > 0` is also true when the nullable revision is null, so a missing revision is
        // rejected here too.
        if (expected.ImportedDefinitionRevision is not > 0 || expected.TransportSha256 is null
            || expected.StateSha256 is not null)
            throw new InvalidDataException("organization_npc_crew_source_changed");
        RequireDigest(expected.TransportSha256);
        // The catalog revision must match exactly. Any committed write in between bumps it and
        // fails this check.
        if (Scalar(db, transaction, "SELECT revision FROM catalog WHERE singleton=1") != expected.CatalogRevision)
            throw new InvalidDataException("organization_catalog_revision_conflict");
        using var command = SessionStatisticsSql.Command(db, transaction, """
            SELECT l.definition_revision,i.definition_revision,i.transport_sha256,i.provenance,length(CAST(i.provenance AS BLOB))
            FROM layouts l JOIN imported_layout_revisions i ON i.layout_id=l.layout_id
              AND i.definition_revision=(SELECT MAX(p.definition_revision) FROM imported_layout_revisions p
                WHERE p.layout_id=l.layout_id AND p.definition_revision<=l.definition_revision)
            WHERE l.layout_id=$layout
            """, ("$layout", expected.LayoutId.ToString("D")));
        string provenanceJson;
        using (var row = command.ExecuteReader())
        {
            // No row means the layout or its import is gone. Each column is compared with the
            // scope, so a newer import or a changed layout counts as a changed source.
            if (!row.Read() || row.GetInt64(0) != expected.DefinitionRevision
                || row.GetInt64(1) != expected.ImportedDefinitionRevision || row.GetString(2) != expected.TransportSha256)
                throw new InvalidDataException("organization_npc_crew_source_changed");
            var bytes = row.GetInt64(4);
            // The byte length is checked before the text is read, so rows outside 1..1048576 bytes
            // are rejected, including empty ones.
            if (bytes is <= 0 or > 1048576)
                throw new InvalidDataException("organization_import_provenance_size_invalid");
            provenanceJson = row.GetString(3);
        }
        var provenance = NpcCrewJson.Parse(
            provenanceJson, MaximumImportProvenanceBytes, "organization_import_provenance_size_invalid");
        var hasNpcCrew = provenance.TryGetProperty("NpcCrew", out var npcCrew);
        RequireProjectionImportFields(provenance);
        // `&&` binds tighter than `||`, so the first clause rejects only an NpcCrew property that
        // is present and non-null. Schema version must be exactly 1, and the organization, layout
        // and digest must match the scope.
        if (hasNpcCrew && npcCrew.ValueKind != JsonValueKind.Null
            || NpcCrewJson.Integer(NpcCrewJson.Field(provenance, "SchemaVersion"), 1, 1) != 1
            || NpcCrewJson.Id(provenance, "OrganizationId") != OrganizationId
            || NpcCrewJson.Id(NpcCrewJson.Field(provenance, "Identity"), "LayoutId") != expected.LayoutId
            || NpcCrewJson.Text(provenance, "TransportSha256", 64, required: true)
                != expected.TransportSha256)
            throw new InvalidDataException("organization_npc_crew_source_changed");
        // The name parameter is lower-case and compared with lower(name), so a crew-state artifact
        // stored in any letter case blocks the refresh.
        if (Scalar(db, transaction,
            "SELECT COUNT(*) FROM artifacts WHERE layout_id=$layout AND lower(name)=$name",
            ("$layout", expected.LayoutId.ToString("D")), ("$name", "import/crew-state.json")) != 0)
            throw new InvalidDataException("organization_npc_crew_source_unauthenticated");
        // The raw string is returned, not the parsed element, so callers can detect later changes
        // by plain string comparison.
        return provenanceJson;
    }
    internal OrganizationRulebookRefreshSource ReadRulebookRefreshSource(
        OrganizationRulebookScope expected)
    {
        // The scope is checked before the file is opened. The returned source pairs that scope
        // with the provenance text that SaveRulebookRefreshAsync later rechecks.
        RequireScope(expected.OrganizationId, expected.LayoutId);
        return Read(DesignFileName, (db, transaction) =>
            new OrganizationRulebookRefreshSource(expected,
                RequireRulebookRefreshSource(db, transaction, expected)));
    }
    internal Task<long> SaveRulebookRefreshAsync(OrganizationRulebookRefreshSource original,
        OrganizationLayoutDesign layout, OrganizationImportedRulebookProvenance proof,
        ImmutableArray<byte> state)
    {
        RequireScope(layout.OrganizationId, layout.LayoutId);
        // An uninitialized (default) state array and one over MaximumArtifactBytes are both
        // rejected. An empty array is allowed, and then no source artifact is added.
        if (layout.LayoutId != original.Scope.LayoutId
            || layout.DefinitionRevision != original.Scope.DefinitionRevision
            || state.IsDefault || state.Length > MaximumArtifactBytes)
            throw new InvalidDataException("organization_rulebook_source_changed");
        // The candidate is the layout as it would look after the save, so it can be validated
        // before any database work.
        var candidate = layout with
        {
            Artifacts = state.IsEmpty ? layout.Artifacts
                : layout.Artifacts.Add("import/rulebook-source.bin", state)
        };
        ValidateDesign(candidate);
        // Projecting the candidate with the proof runs before the write, so a proof that does not
        // fit the candidate fails here without opening a transaction.
        OrganizationRulebookProjection.Read(candidate, proof);
        // Only the Rulebooks member is set on the stored provenance. Every other member keeps its
        // stored value.
        var mutableProvenance = JsonNode.Parse(original.ProvenanceJson)!.AsObject();
        mutableProvenance["Rulebooks"] = JsonSerializer.SerializeToNode(proof);
        var provenance = mutableProvenance.ToJsonString();
        Text(provenance, MaximumImportProvenanceBytes, "organization_import_provenance_size_invalid", false);
        // The first argument is state bytes plus two per provenance character plus 4096. For
        // example, a 1000-byte state and 500 characters give 1000 + 1000 + 4096 = 6096.
        return WriteAsync(state.Length + provenance.Length * 2L + 4096L, () =>
        {
            using var transaction = design.BeginTransaction();
            // Re-running the read check inside the transaction rejects the save if another writer
            // changed the catalog revision, the import row or its provenance text since
            // ReadRulebookRefreshSource. The same check also rejects an already-present rulebook
            // source artifact before the insert below.
            if (RequireRulebookRefreshSource(design, transaction, original.Scope)
                != original.ProvenanceJson)
                throw new InvalidDataException("organization_rulebook_source_changed");
            var next = original.Scope.CatalogRevision;
            // Guards the `next + 1` below against overflow.
            if (next == long.MaxValue) throw new InvalidDataException("organization_catalog_revision_conflict");
            // The artifact row is written only when the candidate also gained it, keeping the
            // database in step with the validated design.
            if (!state.IsEmpty)
                Execute(design, transaction, "INSERT INTO artifacts VALUES($layout,$name,$content)",
                    ("$layout", layout.LayoutId.ToString("D")),
                    ("$name", "import/rulebook-source.bin"), ("$content", state.ToArray()));
            // The update is keyed on layout, imported revision and digest, so it touches only the
            // row the recheck just matched. Both null-forgiving operators are backed by that
            // check, which rejects null values.
            Execute(design, transaction, """
                UPDATE imported_layout_revisions SET provenance=$provenance
                WHERE layout_id=$layout AND definition_revision=$revision AND transport_sha256=$digest
                """,
                ("$provenance", provenance), ("$layout", layout.LayoutId.ToString("D")),
                ("$revision", original.Scope.ImportedDefinitionRevision!.Value),
                ("$digest", original.Scope.TransportSha256!));
            // Limits are checked after the writes so they include them: at most 64 runtime
            // artifacts for the layout and 134217728 bytes of catalog. Throwing before Commit
            // leaves the transaction to roll back when disposed.
            if (Scalar(design, transaction, RuntimeArtifactCountSql, ("$layout", layout.LayoutId.ToString("D"))) > 64
                || Scalar(design, transaction, CatalogSizeSql) > 134217728)
                throw new InvalidDataException("organization_catalog_size_limit");
            // Sums, over every imported revision, the saved state bytes plus provenance bytes plus
            // 256 per row. COALESCE gives 0 for an empty table.
            if (Scalar(design, transaction, """
                SELECT COALESCE(SUM(length(CAST(saved_state AS BLOB))+length(CAST(provenance AS BLOB))+256),0)
                FROM imported_layout_revisions
                """) > 134217728)
                throw new InvalidDataException("organization_import_history_limit");
            // Bumping the catalog revision makes any earlier-read scope fail its revision check on
            // its next save. The new value is returned to the caller.
            Execute(design, transaction, "UPDATE catalog SET revision=$revision WHERE singleton=1",
                ("$revision", next + 1));
            transaction.Commit();
            return next + 1;
        }, CancellationToken.None);
    }
    /// <summary>
    /// Works like the NPC crew check. It requires that no source digest is in the scope yet and
    /// that the provenance has no non-null Rulebooks member.
    /// </summary>
    private string RequireRulebookRefreshSource(SqliteConnection db,
        SqliteTransaction? transaction, OrganizationRulebookScope expected)
    {
        if (expected.ImportedDefinitionRevision is not > 0 || expected.TransportSha256 is null
            || expected.SourceSha256 is not null)
            throw new InvalidDataException("organization_rulebook_source_changed");
        RequireDigest(expected.TransportSha256);
        if (Scalar(db, transaction, "SELECT revision FROM catalog WHERE singleton=1")
            != expected.CatalogRevision)
            throw new InvalidDataException("organization_catalog_revision_conflict");
        using var command = SessionStatisticsSql.Command(db, transaction, """
            SELECT l.definition_revision,i.definition_revision,i.transport_sha256,i.provenance,length(CAST(i.provenance AS BLOB))
            FROM layouts l JOIN imported_layout_revisions i ON i.layout_id=l.layout_id
              AND i.definition_revision=(SELECT MAX(p.definition_revision) FROM imported_layout_revisions p
                WHERE p.layout_id=l.layout_id AND p.definition_revision<=l.definition_revision)
            WHERE l.layout_id=$layout
            """, ("$layout", expected.LayoutId.ToString("D")));
        string provenanceJson;
        using (var row = command.ExecuteReader())
        {
            if (!row.Read() || row.GetInt64(0) != expected.DefinitionRevision
                || row.GetInt64(1) != expected.ImportedDefinitionRevision
                || row.GetString(2) != expected.TransportSha256)
                throw new InvalidDataException("organization_rulebook_source_changed");
            var bytes = row.GetInt64(4);
            if (bytes is <= 0 or > 1048576)
                throw new InvalidDataException("organization_import_provenance_size_invalid");
            provenanceJson = row.GetString(3);
        }
        var provenance = NpcCrewJson.Parse(
            provenanceJson, MaximumImportProvenanceBytes, "organization_import_provenance_size_invalid");
        var hasRulebooks = provenance.TryGetProperty("Rulebooks", out var rulebooks);
        RequireProjectionImportFields(provenance);
        if (hasRulebooks
                && rulebooks.ValueKind != JsonValueKind.Null
            || NpcCrewJson.Integer(NpcCrewJson.Field(provenance, "SchemaVersion"), 1, 1) != 1
            || NpcCrewJson.Id(provenance, "OrganizationId") != OrganizationId
            || NpcCrewJson.Id(NpcCrewJson.Field(provenance, "Identity"), "LayoutId")
                != expected.LayoutId
            || NpcCrewJson.Text(provenance, "TransportSha256", 64, required: true)
                != expected.TransportSha256)
            throw new InvalidDataException("organization_rulebook_source_changed");
        // An existing rulebook source artifact, in any letter case, means the source cannot be
        // matched to the import, so the refresh is refused.
        if (Scalar(db, transaction,
            "SELECT COUNT(*) FROM artifacts WHERE layout_id=$layout AND lower(name)=$name",
            ("$layout", expected.LayoutId.ToString("D")),
            ("$name", "import/rulebook-source.bin")) != 0)
            throw new InvalidDataException("organization_rulebook_source_unauthenticated");
        return provenanceJson;
    }
    /// <summary>
    /// Captures the rulebook state of a layout for a mount without failing on layouts that lack an
    /// import. The missing cases are returned as a reason string.
    /// </summary>
    internal OrganizationRulebookCapture ReadRulebooks(Guid mountId, long catalogRevision,
        OrganizationLayoutDesign layout)
    {
        RequireScope(layout.OrganizationId, layout.LayoutId);
        return Read(DesignFileName, (db, transaction) =>
        {
            // The LEFT JOINs keep a row for a layout with no import or no imported source, and
            // those columns come back as NULL. The imported source is matched by transport digest
            // and supplies the content length.
            using var command = SessionStatisticsSql.Command(db, transaction, """
                SELECT i.definition_revision,i.transport_sha256,i.provenance,length(CAST(i.provenance AS BLOB)),
                  s.rowid,length(s.content),l.definition_revision
                FROM layouts l
                LEFT JOIN imported_layout_revisions i ON i.layout_id=l.layout_id AND i.definition_revision=(
                  SELECT MAX(p.definition_revision) FROM imported_layout_revisions p
                  WHERE p.layout_id=l.layout_id AND p.definition_revision<=l.definition_revision)
                LEFT JOIN imported_sources s ON s.transport_sha256=i.transport_sha256
                WHERE l.layout_id=$layout
                """, ("$layout", layout.LayoutId.ToString("D")));
            using var row = command.ExecuteReader();
            // The layout's definition revision and the catalog revision must both match what the
            // caller read, or the capture is treated as a revision conflict.
            if (!row.Read() || row.GetInt64(6) != layout.DefinitionRevision
                || Scalar(db, transaction, "SELECT revision FROM catalog WHERE singleton=1")
                    != catalogRevision)
                throw new InvalidDataException("organization_catalog_revision_conflict");
            // The scope starts with no import revision, transport digest or source digest. The
            // steps below fill them in as each piece is found.
            var scope = new OrganizationRulebookScope(OrganizationId, mountId, layout.LayoutId,
                catalogRevision, layout.DefinitionRevision, null, null, null);
            // Artifact keys are compared case-insensitively, matching the lower(name) checks in
            // the SQL.
            var hasSource = layout.Artifacts.Keys.Any(key =>
                key.Equals("import/rulebook-source.bin", StringComparison.OrdinalIgnoreCase));
            var hasSourceMap = layout.Artifacts.Keys.Any(key =>
                key.Equals("import/source.json", StringComparison.OrdinalIgnoreCase));
            // No import row: the reason is "unauthenticated" when a rulebook source artifact
            // exists and "unobserved" otherwise. NativeOrigin is set only when neither the
            // rulebook source nor the source map artifact is present.
            if (row.IsDBNull(0))
                return new OrganizationRulebookCapture(scope, null, null,
                    hasSource ? "organization_rulebook_source_unauthenticated"
                        : "organization_rulebook_source_unobserved")
                {
                    NativeOrigin = !hasSource && !hasSourceMap
                };
            // An import row must have a positive revision and a matching imported source. The
            // source content must be 264 to 553648128 bytes, and the provenance 1 to 1048576
            // bytes.
            if (row.GetInt64(0) <= 0 || row.IsDBNull(4) || row.IsDBNull(5)
                || row.GetInt64(5) is < 264 or > 553648128
                || row.GetInt64(3) is <= 0 or > 1048576)
                throw new InvalidDataException("organization_rulebook_source_invalid");
            var digest = row.GetString(1);
            RequireDigest(digest);
            scope = scope with
            {
                ImportedDefinitionRevision = row.GetInt64(0),
                TransportSha256 = digest
            };
            var provenanceJson = NpcCrewJson.Parse(
                row.GetString(2), MaximumImportProvenanceBytes,
                "organization_import_provenance_size_invalid");
            var hasRulebooks = provenanceJson.TryGetProperty("Rulebooks", out var rulebooks);
            RequireProjectionImportFields(provenanceJson);
            // Unlike the refresh check, the Rulebooks member is allowed here, because this path
            // reads it rather than fills it.
            if (NpcCrewJson.Integer(NpcCrewJson.Field(provenanceJson, "SchemaVersion"), 1, 1) != 1
                || NpcCrewJson.Id(provenanceJson, "OrganizationId") != OrganizationId
                || NpcCrewJson.Id(NpcCrewJson.Field(provenanceJson, "Identity"), "LayoutId")
                    != layout.LayoutId
                || NpcCrewJson.Text(provenanceJson, "TransportSha256", 64, required: true) != digest)
                throw new InvalidDataException("organization_rulebook_source_invalid");
            // An import with no Rulebooks yet needs a refresh, unless a stray source artifact
            // makes it unauthenticated.
            if (!hasRulebooks || rulebooks.ValueKind == JsonValueKind.Null)
                return new OrganizationRulebookCapture(scope, null, null,
                    hasSource ? "organization_rulebook_source_unauthenticated"
                        : "organization_rulebook_refresh_required");
            OrganizationImportedRulebookProvenance proof;
            try
            {
                // A JSON null deserializes to null, and that is mapped to the same error as
                // malformed JSON.
                proof = JsonSerializer.Deserialize<OrganizationImportedRulebookProvenance>(
                    rulebooks, RulebookProvenanceJson)
                    ?? throw new InvalidDataException("organization_rulebook_source_invalid");
            }
            catch (JsonException exception)
            {
                // The JsonException is kept as the inner exception while callers see one error
                // code.
                throw new InvalidDataException("organization_rulebook_source_invalid", exception);
            }
            // The catalog is projected from the caller's layout and the stored proof. The returned
            // scope gains the proof's source digest, which the refresh check requires to be
            // absent.
            var catalog = OrganizationRulebookProjection.Read(layout, proof);
            return new OrganizationRulebookCapture(scope with { SourceSha256 = proof.SourceSha256},
                proof, catalog, OrganizationRulebookProjection.Reason(proof));
        });
    }
    private static SqliteConnection OpenConnection(string path, bool readOnly)
    {
        // The main file and any journal, WAL or shared-memory sidecar that exists are all checked
        // before SQLite opens them.
        WorkingStoreFiles.RequireFile(path, false);
        foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
            if (File.Exists(path + suffix)) WorkingStoreFiles.RequireFile(path + suffix, true);
        // Pooling is off and the cache is private, so disposing the connection releases its files.
        // DefaultTimeout sets a one-second default command timeout.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = SqliteFilePath.Native(path),
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 1,
            // .NET's Windows read-write SQLite path is not extension-prefixed and
            // is limited to MAX_PATH; use SQLite's explicit Win32 long-path VFS.
            Vfs = OperatingSystem.IsWindows() ? "win32-longpath" : null
        }.ToString());
        try
        {
            db.Open();
            // SQLite leaves foreign keys off per connection, so they are turned on each open.
            // trusted_schema=OFF limits what functions schema-defined objects may call, and
            // synchronous=FULL syncs on every commit.
            Execute(db, null, "PRAGMA trusted_schema=OFF; PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL;");
            return db;
        }
        catch { db.Dispose(); throw; }
    }
    /// <summary>
    /// Does nothing when the file is missing. Otherwise it opens the file read-only and accepts the
    /// organization and kind at any upgradeable schema version.
    /// </summary>
    private void VerifyExistingIdentity(string file, string kind)
    {
        var path = Path.Combine(directory, file);
        if (!File.Exists(path)) return;
        using var db = OpenConnection(path, true);
        RequireIdentity(db, kind, allowUpgrade: true);
    }
    private SqliteConnection OpenWriter(string file, string kind, string schema)
    {
        var path = Path.Combine(directory, file);
        var existed = File.Exists(path);
        // CreateNew fails if the file appeared since the existence check, so two writers cannot
        // both initialize it.
        if (!existed) using (WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew)) { }
        var db = OpenConnection(path, false);
        try
        {
            // The file must actually switch to WAL. If SQLite reports any other journal mode,
            // opening fails.
            using (var wal = SessionStatisticsSql.Command(db, null, "PRAGMA journal_mode=WAL"))
                if (!string.Equals(wal.ExecuteScalar() as string, "wal",
                    StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("organization_wal_unavailable");
            if (!existed)
            {
                using var transaction = db.BeginTransaction();
                // A new file gets its identity row, already at the target version, and its full
                // schema in one transaction. A crash therefore leaves either no identity or a
                // complete one.
                Execute(db, transaction, """
                    CREATE TABLE identity(singleton INTEGER PRIMARY KEY CHECK(singleton=1), organization_id TEXT NOT NULL,
                      kind TEXT NOT NULL, schema_version INTEGER NOT NULL) STRICT;
                    """);
                Execute(db, transaction, "INSERT INTO identity VALUES(1,$organization,$kind,$version)",
                    ("$organization", OrganizationId.ToString("D")), ("$kind", kind),
                    ("$version", kind == "design" ? 4 : 7));
                Execute(db, transaction, schema);
                transaction.Commit();
            }
            var observed = RequireIdentity(db, kind, allowUpgrade: true);
            var target = kind == "design" ? 4 : 7;
            // Each step applies when the file is at or below the version it upgrades from. For
            // example, a design file at 2 skips the imported-source step and gets the
            // speed-profile and hardware-learn steps. A state file at 3 gets every step from
            // measurement upload up to switch counts, but not the real-length migration, which
            // needs 4 to 6.
            if (observed < target)
            {
                using var upgrade = db.BeginTransaction();
                if (kind == "design" && observed == 1)
                    Execute(db, upgrade, ImportedSourceSchema);
                if (kind == "design" && observed <= 2)
                    Execute(db, upgrade, LocomotiveSpeedProfileSchema);
                if (kind == "design" && observed <= 3)
                    Execute(db, upgrade, HardwareLearnSchema);
                if (kind == "state" && observed <= 2)
                    Execute(db, upgrade, AccumulatorStateSchema);
                if (kind == "state" && observed <= 3)
                    Execute(db, upgrade, MeasurementUploadSchema);
                if (kind == "state" && observed <= 4)
                    Execute(db, upgrade, StopPlanMigrationSchema);
                if (kind == "state" && observed <= 5)
                    Execute(db, upgrade, SwitchThrowCountSchema);
                if (kind == "state" && observed is >= 4 and <= 6)
                    Execute(db, upgrade, MeasurementUploadRealLengthMigration);
                // The version update only matches a row still at the observed version, and the
                // whole ladder commits as one transaction.
                Execute(db, upgrade, "UPDATE identity SET schema_version=$version WHERE singleton=1 AND schema_version=$from",
                    ("$version", target), ("$from", observed));
                upgrade.Commit();
            }
            // After any upgrade the version must equal the target exactly; upgradeable versions
            // are no longer accepted.
            RequireIdentity(db, kind);
            using var integrity = SessionStatisticsSql.Command(db, null, "PRAGMA quick_check");
            if (!string.Equals(integrity.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                throw new InvalidDataException("organization_database_integrity_failed");
            return db;
        }
        catch { db.Dispose(); throw; }
    }
    /// <summary>
    /// Returns the stored schema version after checking the single identity row. Any kind other
    /// than "design" is held to version 7.
    /// </summary>
    private long RequireIdentity(SqliteConnection db, string kind, bool allowUpgrade = false)
    {
        // LIMIT 2 lets a second Read detect a table with more than one identity row.
        using var command = SessionStatisticsSql.Command(db, null,
            "SELECT organization_id,kind,schema_version FROM identity LIMIT 2");
        using var row = command.ExecuteReader();
        if (!row.Read() || row.GetString(0) != OrganizationId.ToString("D") || row.GetString(1) != kind)
            throw new InvalidDataException("organization_database_identity_mismatch");
        var observed = row.GetInt64(2);
        var expected = kind == "design" ? 4 : 7;
        // With allowUpgrade, design files at 1..3 and other kinds at 1..6 are also accepted.
        // Higher, zero or negative versions never are.
        var upgradeable = allowUpgrade && observed >= 1 && observed < expected && (kind == "design"
            ? observed is >= 1 and <= 3 : observed is >= 1 and <= 6);
        if ((observed != expected && !upgradeable) || row.Read())
            throw new InvalidDataException("organization_database_identity_mismatch");
        return observed;
    }
    internal NativeLocomotiveSpeedLibrarySnapshot ReadLocomotiveSpeedProfiles() =>
        Read(DesignFileName, ReadLocomotiveSpeedProfiles);
    internal (OrganizationDesignCatalog Catalog, NativeLocomotiveSpeedLibrarySnapshot SpeedProfiles)
        ReadDesignWithSpeedProfiles() => Read(DesignFileName, (db, transaction) =>
            (LoadCatalog(db, transaction), ReadLocomotiveSpeedProfiles(db, transaction)));
    internal (long Revision, NativeLocomotiveSpeedLibrary Library) ReadLocomotiveSpeedLibrary(Guid locomotiveId)
    {
        return Read(DesignFileName, (db, transaction) =>
        {
            // The empty-id check runs inside the callback, so it fails with the file already
            // opened by Read.
            if (locomotiveId == Guid.Empty) throw new InvalidDataException("native_speed_profile_locomotive_invalid");
            // The catalog revision is returned alongside the library, giving callers a value to
            // pass back as an expected revision.
            return (RequireCatalogRevision(db, transaction), ReadLibrary(db, transaction, locomotiveId));
        });
    }
    internal Task<NativeLocomotiveSpeedWriteResult> SaveLocomotiveSpeedVariantAsync(
        Guid locomotiveId, NativeLocomotiveSpeedVariant variant,
        long expectedCatalogRevision, long expectedLibraryRevision,
        CancellationToken cancellationToken = default)
    {
        // The variant is checked against the locomotive id, validated, then serialized on its own
        // into an empty library. A variant that cannot be stored fails before any write.
        ArgumentNullException.ThrowIfNull(variant);
        if (locomotiveId == Guid.Empty || variant.Binding.LocomotiveId != locomotiveId)
            throw new InvalidDataException("native_speed_profile_locomotive_invalid");
        variant.Validate();
        NativeLocomotiveSpeedJson.Serialize(NativeLocomotiveSpeedLibrary.Empty(OrganizationId, locomotiveId)
            .Append(variant));
        // The write appends the variant to whatever library is current. WriteLibraryAsync receives
        // both expected revisions to compare against.
        return WriteLibraryAsync(524544L, current => current.Append(variant),
            locomotiveId, expectedCatalogRevision, expectedLibraryRevision, cancellationToken);
    }
}
