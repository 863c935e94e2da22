/*
 * Persists imported layout packages, their retained source files and hardware-learn state in the
 * organization's SQLite store, and reads them back. Each write is queued through WriteAsync with a
 * byte estimate and runs in one transaction. That transaction checks the expected catalog revision
 * first and enforces row-count and size limits before it commits, so throwing on a limit discards
 * the transaction's earlier statements as well. Imported source bytes are streamed into a
 * zero-filled blob and hashed with SHA-256 as they are copied. The open file handle is then
 * rechecked against its path. Reads validate stored JSON shape, sizes and digests, and report any
 * mismatch as an InvalidDataException carrying a fixed code.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileStore : IAsyncDisposable
{
    /// <summary>
    /// The session and the materializations are each optional: a null session skips the session
    /// upsert, and null materializations skip the artifact write. The returned value is the catalog
    /// revision, which is unchanged when no artifact is written and one higher when one is.
    /// </summary>
    internal Task<long> SaveHardwareLearnAsync(Guid layoutId, long expectedCatalogRevision,
        HardwareLearnStoreSession? session, ImmutableArray<HardwareLearnMaterialization>? materializations,
        CancellationToken cancellationToken = default)
    {
        var payload = session is null ? null : JsonSerializer.Serialize(session, HardwareLearnJson);
        // Length here counts UTF-16 characters, so the cap applies to the serialized string rather
        // than to encoded bytes.
        if (payload is not null && payload.Length > 4 * 1024 * 1024)
            throw new InvalidDataException("local_hardware_learn_replay_serialize_failed");
        var artifact = materializations is { } pruningWork
            ? JsonSerializer.SerializeToUtf8Bytes(
                new HardwareLearnReplayArtifact(1, OrganizationId, layoutId, pruningWork),
                HardwareLearnJson)
            : null;
        if (artifact is not null && artifact.Length > MaximumArtifactBytes) throw new InvalidDataException("organization_catalog_size_limit");
        // The write estimate counts two bytes per payload character, plus the artifact bytes, plus
        // 4096 bytes of overhead. For example, a 1000-character payload and a 500-byte artifact
        // give 2000 + 500 + 4096 = 6596.
        var bytes = (payload?.Length * 2L ?? 0) + (artifact?.Length ?? 0) + 4096;
        return WriteAsync(bytes, () => {
            using var transaction = design.BeginTransaction();
            var revision = Scalar(design, transaction, "SELECT revision FROM catalog WHERE singleton=1");
            // The long.MaxValue check keeps the revision + 1 below from overflowing. A stale
            // expected revision aborts the save before anything is written.
            if (revision != expectedCatalogRevision || revision == long.MaxValue)
                throw new InvalidDataException("organization_catalog_revision_conflict");
            if (session is not null && payload is not null)
            {
                Execute(design, transaction, """
INSERT INTO hardware_learn_sessions VALUES($session,$layout,$state,$payload)
ON CONFLICT(learn_session_id) DO UPDATE SET layout_id=excluded.layout_id,state=excluded.state,payload=excluded.payload
""", ("$session", session.LearnSessionId.ToString("D")), ("$layout", layoutId.ToString("D")),
                    ("$state", session.State), ("$payload", payload));
                // This pruning keeps only the 64 newest non-Active sessions for the layout,
                // ordered by rowid. Active sessions are never deleted here. An upsert that updates
                // an existing row keeps its old rowid, so that session keeps its old age.
                Execute(design, transaction, """
DELETE FROM hardware_learn_sessions WHERE layout_id=$layout AND state<>'Active'
  AND learn_session_id NOT IN (
    SELECT learn_session_id FROM hardware_learn_sessions WHERE layout_id=$layout AND state<>'Active'
    ORDER BY rowid DESC LIMIT $keep)
""", ("$layout", layoutId.ToString("D")), ("$keep", 64));
            }
            // In the session-only path the transaction commits without bumping the catalog
            // revision, and the caller gets the revision it passed in.
            if (artifact is null) { transaction.Commit(); return revision; }
            Execute(design, transaction, """
INSERT INTO artifacts VALUES($layout,$name,$content)
ON CONFLICT(layout_id,name) DO UPDATE SET content=excluded.content
""", ("$layout", layoutId.ToString("D")), ("$name", "roster/learned-materializations.json"), ("$content", artifact));
            // The limits are checked after the insert so the new artifact is counted. Throwing
            // here leaves the transaction uncommitted, which also undoes the session upsert above.
            if (Scalar(design, transaction, RuntimeArtifactCountSql, ("$layout", layoutId.ToString("D"))) > 64 ||
                Scalar(design, transaction, CatalogSizeSql) > 128L * 1024 * 1024)
                throw new InvalidDataException("organization_catalog_size_limit");
            Execute(design, transaction, "UPDATE catalog SET revision=$revision WHERE singleton=1", ("$revision", revision + 1));
            transaction.Commit();
            return revision + 1;
        }, cancellationToken);
    }

    /// <summary>
    /// When exactSessionId is given, this looks up that one session for the layout; otherwise it
    /// looks up the layout's Active session. It returns null when no row matches.
    /// </summary>
    private static HardwareLearnStoreSession? ReadLearnSession(SqliteConnection db, SqliteTransaction transaction,
        Guid layoutId, Guid? exactSessionId)
    {
        // LIMIT 2 is enough to detect a second match without reading every row.
        using var command = exactSessionId is { } sessionId
            ? SessionStatisticsSql.Command(db, transaction, """
SELECT payload FROM hardware_learn_sessions WHERE layout_id=$layout AND learn_session_id=$session LIMIT 2
""", ("$layout", layoutId.ToString("D")), ("$session", sessionId.ToString("D")))
            : SessionStatisticsSql.Command(db, transaction, """
SELECT payload FROM hardware_learn_sessions WHERE layout_id=$layout AND state='Active' LIMIT 2
""", ("$layout", layoutId.ToString("D")));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        var payload = reader.GetString(0);
        // A second row means the lookup is not unique, so the method fails rather than picking one
        // of the rows.
        if (reader.Read()) throw new InvalidDataException("local_hardware_learn_session_ambiguous");
        HardwareLearnStoreSession? value;
        try { value = JsonSerializer.Deserialize<HardwareLearnStoreSession>(payload, HardwareLearnJson); }
        catch (JsonException exception) { throw new InvalidDataException("local_hardware_learn_payload_invalid", exception); }
        // The decoded payload must agree with the row it came from: same layout, same requested
        // session id, and a state that HardwareLearnProtocol recognizes.
        if (value == null || value.LayoutId != layoutId ||
            exactSessionId is { } expected && value.LearnSessionId != expected ||
            !HardwareLearnProtocol.IsSessionState(value.State)) {
            throw new InvalidDataException("local_hardware_learn_payload_invalid");
        }
        return value;
    }

    /// <summary>
    /// Validation of the capture and of the path happens before the write is queued. Inside the
    /// queued work, the snapshot and provenance are serialized and size-checked, the source file is
    /// opened, and SaveDesignTransaction runs the callback. The callback retains the source,
    /// appends a history row, checks the history limits and merges speed libraries, all in the
    /// design transaction.
    /// </summary>
    internal Task<OrganizationImportSaved> SaveImportedLayoutAsync(
        OrganizationPackageImportCapture capture, string privateSourcePath, long expectedCatalogRevision,
        CancellationToken cancellationToken = default)
    {
        // ImportedInputBytes both validates the capture and produces the write estimate.
        var inputBytes = ImportedInputBytes(capture);
        RequirePrivatePath(privateSourcePath);
        return WriteAsync(inputBytes, () => {
            var snapshot = JsonSerializer.Serialize(capture.SavedState);
            Text(snapshot, MaximumImportedSnapshotBytes, "organization_import_snapshot_size_invalid", false);
            var provenance = JsonSerializer.Serialize(capture.Provenance);
            Text(provenance, MaximumImportProvenanceBytes, "organization_import_provenance_size_invalid", false);
            using var source = new FileStream(privateSourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                SourceBufferBytes, FileOptions.SequentialScan);
            // The path is rechecked right after opening, so later reads come from the same file
            // that passed the path checks.
            RecheckSource(source, privateSourcePath);
            var length = source.Length;
            // The same 264 to 553648128 byte bounds are enforced again when reading and exporting
            // a stored source.
            if (length < 264 || length > 553648128)
                throw new InvalidDataException("organization_import_source_size_invalid");
            // This builder is filled by MergePackageSpeedLibraries and returned as the second part
            // of the result.
            var kept = ImmutableArray.CreateBuilder<Guid>();
            var imported = SaveDesignTransaction(
                ImmutableCollectionsMarshal.AsImmutableArray([capture.Design]), expectedCatalogRevision,
                transaction => {
                    // The source is stored inside the design transaction, so a hash mismatch or a
                    // changed file aborts the whole import, design included.
                    RetainSource(source, privateSourcePath, length, capture.Provenance.TransportSha256,
                        transaction, cancellationToken);
                    // The history table is append-only here, with no upsert. Inserting the same
                    // layout and revision twice therefore depends on the table's constraints.
                    Execute(design, transaction, """
INSERT INTO imported_layout_revisions VALUES($layout,$revision,$digest,$state,$provenance)
""", ("$layout", capture.Design.LayoutId.ToString("D")), ("$revision", capture.Design.DefinitionRevision),
                        ("$digest", capture.Provenance.TransportSha256), ("$state", snapshot),
                        ("$provenance", provenance));
                    // There are two history caps: 4096 rows, and 128 MiB estimated as UTF-8
                    // lengths plus 256 bytes per row. For example, 10 rows of 1000 + 500 bytes
                    // each add up to 10 × 1756 = 17560.
                    if (Scalar(design, transaction, "SELECT COUNT(*) FROM imported_layout_revisions") > 4096 ||
                        Scalar(design, transaction, """
SELECT COALESCE(SUM(length(CAST(saved_state AS BLOB))+length(CAST(provenance AS BLOB))+256),0)
FROM imported_layout_revisions
""") > 128L * 1024 * 1024)
                        throw new InvalidDataException("organization_import_history_limit");
                    MergePackageSpeedLibraries(transaction, capture.SpeedLibraries, kept);
                    // A cancellation seen here still throws before the transaction commits, so
                    // nothing from this import is kept.
                    cancellationToken.ThrowIfCancellationRequested();
                });
            return new OrganizationImportSaved(imported, kept.ToImmutable());
        }, cancellationToken);
    }

    /// <summary>
    /// This returns only a snapshot saved for the layout's current definition revision, or null if
    /// there is none.
    /// </summary>
    internal PackageSavedStateSnapshot? ReadImportedState(Guid layoutId) =>
        ReadImportedStateCore(layoutId, exactDefinition: true)?.Snapshot;

    /// <summary>
    /// This falls back to the newest import at or below the current definition revision.
    /// </summary>
    internal OrganizationImportedState? ReadLatestImportedState(Guid layoutId) =>
        ReadImportedStateCore(layoutId, exactDefinition: false);

    /// <summary>
    /// The query picks the highest imported definition revision that does not exceed the layout's
    /// current one; with exactDefinition it must equal the current one. The LEFT JOIN turns a
    /// missing source into null columns, so a missing source raises an error instead of silently
    /// dropping the row.
    /// </summary>
    private OrganizationImportedState? ReadImportedStateCore(Guid layoutId, bool exactDefinition)
    {
        RequireLayout(layoutId);
        return Read(DesignFileName, (db, transaction) => {
            using var command = SessionStatisticsSql.Command(db, transaction, """
SELECT i.saved_state,length(CAST(i.saved_state AS BLOB)),s.rowid,length(s.content),i.transport_sha256,
  i.definition_revision
FROM imported_layout_revisions i
JOIN layouts l ON l.layout_id=i.layout_id AND i.definition_revision<=l.definition_revision
LEFT JOIN imported_sources s ON s.transport_sha256=i.transport_sha256
WHERE l.layout_id=$layout AND ($exact=0 OR i.definition_revision=l.definition_revision)
ORDER BY i.definition_revision DESC LIMIT 1
""", ("$layout", layoutId.ToString("D")), ("$exact", exactDefinition ? 1 : 0));
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            // Columns 2 and 3 are the source rowid and blob length. A null means the retained
            // source is gone, and the length must stay within the bounds used when saving.
            if (reader.IsDBNull(2) || reader.IsDBNull(3) ||
                reader.GetInt64(3) is < 264 or > 553648128)
                throw new InvalidDataException("organization_import_source_missing_or_invalid");
            RequireDigest(reader.GetString(4));
            if (reader.GetInt64(5) <= 0) throw new InvalidDataException("organization_import_definition_revision_invalid");
            // The byte length is computed in SQL, so an oversized snapshot is rejected before its
            // text is read into a string.
            if (reader.GetInt64(1) > MaximumImportedSnapshotBytes)
                throw new InvalidDataException("organization_import_snapshot_size_invalid");
            var json = reader.GetString(0);
            try
            {
                // MaxDepth 64 bounds nesting when the stored JSON is parsed.
                using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
                // The property set must match exactly: extra or missing top-level fields fail
                // before deserialization.
                RequireImportFields(document.RootElement, nameof(PackageSavedStateSnapshot.CanonicalRecord),
                    nameof(PackageSavedStateSnapshot.AutomationLineage));
                var record = document.RootElement.GetProperty(nameof(PackageSavedStateSnapshot.CanonicalRecord));
                // CanonicalRecord may be a JSON null. Only an object record has its fields
                // checked.
                if (record.ValueKind != JsonValueKind.Null)
                    RequireImportFields(record, nameof(SavedLayoutStateRecord.Id),
                        nameof(SavedLayoutStateRecord.LayoutId), nameof(SavedLayoutStateRecord.Name),
                        nameof(SavedLayoutStateRecord.StateJson), nameof(SavedLayoutStateRecord.FastClockTime),
                        nameof(SavedLayoutStateRecord.IsCanonical), nameof(SavedLayoutStateRecord.SchemaVersion),
                        nameof(SavedLayoutStateRecord.CapturedAtUtc));
                ValidateSerializedLineage(document.RootElement);
                var saved = JsonSerializer.Deserialize<PackageSavedStateSnapshot>(json) ??
                    throw new InvalidDataException("organization_import_snapshot_invalid");
                // The call is made for its validation. Its byte count is discarded.
                ImportedStateInputBytes(saved, layoutId);
                return new OrganizationImportedState(reader.GetInt64(5), reader.GetString(4), saved);
            }
            catch (JsonException exception) { throw new InvalidDataException("organization_import_snapshot_invalid", exception); }
        });
    }

    /// <summary>
    /// This copies a stored source out to a new private file, hashing while it copies, so the
    /// exported bytes are verified against the digest.
    /// </summary>
    internal Task ExportImportedSourceAsync(string transportSha256, string privateTargetPath,
        CancellationToken cancellationToken = default)
    {
        RequireDigest(transportSha256);
        RequirePrivatePath(privateTargetPath);
        return WriteAsync(SourceBufferBytes, () => {
            // The transaction is opened as deferred. The blob is read within it.
            using var transaction = design.BeginTransaction(true);
            var (row, length) = FindSource(design, transaction, transportSha256);
            if (row == 0) throw new InvalidDataException("organization_import_source_not_found");
            if (length is < 264 or > 553648128)
                throw new InvalidDataException("organization_import_source_size_invalid");
            using var blob = new SqliteBlob(design, "imported_sources", "content", row, readOnly: true);
            // FileMode.CreateNew makes the export fail if the target file already exists.
            using var destination = WorkingStoreFiles.OpenPrivate(privateTargetPath, FileMode.CreateNew);
            WorkingStoreFiles.RequireOpenFile(destination);
            CopyAndVerify(blob, destination, length, transportSha256, cancellationToken);
            // Flushing to disk before returning means a completed task implies durable bytes.
            destination.Flush(flushToDisk: true);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// This rejects a capture whose provenance is missing fields, names another organization or
    /// layout, disagrees with the capture's license disposition, has an empty install id or
    /// MinValue time, or was not recorded in UTC. The returned estimate is the validated design
    /// size plus the saved-state estimate plus the maximum provenance and buffer sizes.
    /// </summary>
    internal long ImportedInputBytes(OrganizationPackageImportCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        var designBytes = ValidateDesign(capture.Design);
        var provenance = capture.Provenance;
        if (provenance is null || provenance.SchemaVersion != 1 ||
            provenance.OrganizationId != OrganizationId || provenance.Identity is null ||
            provenance.Identity.LayoutId != capture.Design.LayoutId || provenance.License is null ||
            provenance.LicenseDisposition is null || provenance.LicenseDisposition != capture.LicenseDisposition ||
            provenance.InspectedLocalInstallId == Guid.Empty || provenance.InspectedAtUtc == DateTimeOffset.MinValue ||
            provenance.InspectedAtUtc.Offset != TimeSpan.Zero || provenance.SourceArtifactSha256 is null ||
            provenance.SourceArtifactSha256.Count > MaximumStoredArtifactsPerLayout)
            throw new InvalidDataException("organization_import_provenance_invalid");
        RequireDigest(provenance.TransportSha256);
        RequireDigest(provenance.EncryptedPayloadSha256);
        RequireDigest(provenance.IssuerPublicKeySha256);
        Text(provenance.Identity.PackageNonce, MaximumMeasurementReasonLength, "organization_import_provenance_invalid", false);
        // The editorial base is optional and is only length-checked when present.
        if (provenance.Identity.EditorialBaseSha256 is { } editorialBase)
            Text(editorialBase, MaximumMeasurementReasonLength, "organization_import_provenance_invalid", false);
        // Each logical name is capped at 512 characters, and each artifact hash must be a valid
        // digest.
        foreach (var (logical, sha) in provenance.SourceArtifactSha256)
        {
            Text(logical, 512, "organization_import_provenance_invalid", false);
            RequireDigest(sha);
        }
        return designBytes + ImportedStateInputBytes(capture.SavedState, capture.Design.LayoutId) +
            MaximumImportProvenanceBytes + SourceBufferBytes;
    }

    /// <summary>
    /// The estimate starts at 4096 bytes. A null canonical record is only valid when there is also
    /// no lineage.
    /// </summary>
    internal static long ImportedStateInputBytes(PackageSavedStateSnapshot saved, Guid layout)
    {
        ArgumentNullException.ThrowIfNull(saved);
        long bytes = 4096;
        var record = saved.CanonicalRecord;
        if (record is null)
        {
            if (saved.AutomationLineage is not null) throw new InvalidDataException("organization_import_lineage_orphaned");
            return bytes;
        }
        // SchemaVersion 0 may omit CapturedAtUtc, while any positive version requires it. The
        // record must be canonical and belong to the given layout.
        if (record.LayoutId != layout || !record.IsCanonical || record.SchemaVersion < 0 ||
            !record.CapturedAtUtc.HasValue && record.SchemaVersion > 0)
            throw new InvalidDataException("organization_import_snapshot_invalid");
        Text(record.StateJson, MaximumArtifactBytes, "organization_import_snapshot_size_invalid", true);
        if (record.StateJson.Length == 0) throw new InvalidDataException("organization_import_snapshot_invalid");
        Text(record.Name, SourceBufferBytes, "organization_import_snapshot_size_invalid", true);
        Text(record.FastClockTime, SourceBufferBytes, "organization_import_snapshot_size_invalid", true);
        // Six bytes are counted per character. For example, StateJson of 100, Name of 10 and
        // FastClockTime of 8 characters give 118 × 6 = 708, for a total of 4804.
        bytes += (record.StateJson.Length + record.Name.Length + record.FastClockTime.Length) * 6;
        if (saved.AutomationLineage is { } lineage)
        {
            // The lineage is encoded against the record, and its encoded length is counted at six
            // bytes per character plus 8192.
            var encodedLineage = AutomationCheckpointLineageSchema.Encode(lineage, record);
            bytes += encodedLineage.Length * 6 + 8192;
        }
        return bytes;
    }

    /// <summary>
    /// A new digest gets a row and a zero-filled blob of exactly the source's length, then the file
    /// is streamed into it while being hashed. If the digest is already stored, nothing is written:
    /// both the file and the stored blob are hashed against the digest. Either way the path is
    /// rechecked afterwards.
    /// </summary>
    private void RetainSource(FileStream source, string path, long length, string digest,
        SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        var (row, storedLength) = FindSource(design, transaction, digest);
        if (row == 0)
        {
            // The total-size test subtracts length from the cap instead of adding it to the sum.
            if (Scalar(design, transaction, "SELECT COUNT(*) FROM imported_sources") >= 4096 ||
                Scalar(design, transaction, "SELECT COALESCE(SUM(length(content)),0) FROM imported_sources") >
                    MaximumImportedSourceBytes - length) throw new InvalidDataException("organization_import_source_limit");
            Execute(design, transaction, "INSERT INTO imported_sources VALUES($digest,zeroblob($length))",
                ("$digest", digest), ("$length", length));
            // The blob is opened by the rowid of the row just inserted. zeroblob reserved its full
            // size so it can be written in place.
            row = Scalar(design, transaction, "SELECT last_insert_rowid()");
            using var blob = new SqliteBlob(design, "imported_sources", "content", row);
            CopyAndVerify(source, blob, length, digest, cancellationToken);
        }
        else
        {
            // If the stored length differs from the file length, the content cannot match the
            // shared digest.
            if (storedLength != length) throw new InvalidDataException("organization_import_source_hash_mismatch");
            CopyAndVerify(source, Stream.Null, length, digest, cancellationToken);
            using var blob = new SqliteBlob(design, "imported_sources", "content", row, readOnly: true);
            CopyAndVerify(blob, Stream.Null, length, digest, cancellationToken);
        }
        RecheckSource(source, path);
        // A file that grew or shrank during the copy is rejected even if the copied prefix hashed
        // correctly.
        if (source.Length != length) throw new InvalidDataException("organization_import_source_changed");
    }

    /// <summary>
    /// When no source has the digest, the result is (0, 0), and callers treat row 0 as absent.
    /// </summary>
    private static (long Row, long Length) FindSource(SqliteConnection db, SqliteTransaction transaction, string digest)
    {
        using var command = SessionStatisticsSql.Command(db, transaction,
            "SELECT rowid,length(content) FROM imported_sources WHERE transport_sha256=$digest",
            ("$digest", digest));
        using var reader = command.ExecuteReader();
        return reader.Read() ? (reader.GetInt64(0), reader.GetInt64(1)) : (0, 0);
    }

    /// <summary>
    /// Exactly length bytes are copied in buffer-sized chunks. Running out early means the source
    /// shrank. Any extra byte left after length, or a digest other than the expected lowercase hex
    /// SHA-256, fails the copy.
    /// </summary>
    private static void CopyAndVerify(Stream source, Stream destination, long length, string digest,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[SourceBufferBytes];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (long copied = 0; copied < length;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, length - copied));
            if (read == 0) throw new InvalidDataException("organization_import_source_changed");
            hash.AppendData(buffer.AsSpan(0, read));
            destination.Write(buffer, 0, read);
            copied += read;
        }
        if (source.ReadByte() != -1 || Convert.ToHexStringLower(hash.GetHashAndReset()) != digest)
            throw new InvalidDataException("organization_import_source_hash_mismatch");
    }

    private static void RequireDigest(string? digest)
    {
        // Only 64 lowercase hex characters are accepted, so an uppercase digest is rejected.
        if (digest is null || digest.Length != 64 || digest.Any(static character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new InvalidDataException("organization_import_digest_invalid");
    }

    private static void RequireImportFields(JsonElement value, params string[] fields)
    {
        // The element must be an object with exactly these properties, so unknown or duplicated
        // fields make the count differ.
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != fields.Length ||
            fields.Any(field => !value.TryGetProperty(field, out _)))
            throw new InvalidDataException("organization_import_snapshot_invalid");
    }

    /// <summary>
    /// The path must be absolute and its directory must pass WorkingStoreFiles checks. An existing
    /// file at the path must also pass those checks.
    /// </summary>
    private static void RequirePrivatePath(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("organization_import_path_must_be_absolute");
        WorkingStoreFiles.RequireDirectory(Path.GetDirectoryName(path));
        if (File.Exists(path)) WorkingStoreFiles.RequireFile(path);
    }

    private static void RecheckSource(FileStream source, string path)
    {
        WorkingStoreFiles.RequireFile(path);
        WorkingStoreFiles.RequireOpenFile(source);
        // On non-Windows systems, the file identity read from the path must match the identity of
        // the open handle. Otherwise the path now names a different file than the one being read.
        if (!OperatingSystem.IsWindows() &&
            UnixFileIdentity.Read(path) != UnixFileIdentity.ReadHandle(source.SafeFileHandle))
            throw new InvalidDataException("organization_import_source_changed");
    }

    /// <summary>
    /// Queued measurement uploads are returned for the layout, oldest measurement first, with rowid
    /// breaking ties.
    /// </summary>
    internal ImmutableArray<OrganizationBlockMeasurementUpload> ReadMeasurementUploads(Guid layoutId)
    {
        RequireLayout(layoutId);
        return Read(StateFileName, (db, transaction) => {
            var values = ImmutableArray.CreateBuilder<OrganizationBlockMeasurementUpload>();
            // The query asks for one row past the limit, so a queue over 4096 raises an error
            // instead of being silently truncated.
            using var command = SessionStatisticsSql.Command(db, transaction, """
SELECT id,block_id,block_cell_id,kind,length_mm,markers,measured_ticks,operator_id,device,last_reason
FROM measurement_uploads WHERE layout_id=$layout ORDER BY measured_ticks,rowid LIMIT $limit
""", ("$layout", layoutId.ToString("D")), ("$limit", 4096 + 1));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (values.Count == 4096) throw new InvalidDataException("organization_measurement_queue_limit");
                var kind = reader.GetString(3);
                var markers = reader.IsDBNull(5) ? default : DecodeMarkers(reader.GetString(5));
                // measured_ticks are read back as UTC ticks. Optional columns map to null, and
                // absent markers map to default.
                var upload = new OrganizationBlockMeasurementUpload(Guid.Parse(reader.GetString(0)), OrganizationId,
                    layoutId, Guid.Parse(reader.GetString(1)), Guid.Parse(reader.GetString(2)), kind,
                    reader.IsDBNull(4) ? null : reader.GetDouble(4), markers,
                    new DateTimeOffset(reader.GetInt64(6), TimeSpan.Zero),
                    Guid.Parse(reader.GetString(7)), reader.IsDBNull(8) ? null : reader.GetString(8),
                    reader.IsDBNull(9) ? null : reader.GetString(9));
                // Every row is revalidated by RequireUpload before it is returned.
                RequireUpload(upload);
                values.Add(upload);
            }
            return values.ToImmutable();
        });
    }
}
