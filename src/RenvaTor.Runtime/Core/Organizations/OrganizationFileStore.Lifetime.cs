/*
 * Manages the lifetime of one organization's store: a directory holding a design and a state
 * SQLite file, guarded by a writer lock file. The constructor checks that the files are consistent
 * and verifies their identity. It then keeps one writer connection per file and caches each
 * layout's definition revision. Reads open their own read-only connection per call. Writes are
 * first admitted against a count and byte budget, then run one at a time on the writer
 * connections. Every operation registers in a shared active counter under the lifetime lock, so
 * DisposeAsync can wait for in-flight work to drain before closing the connections and releasing
 * the lock file.
 */
using System;
using System.Collections.Frozen;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileStore : IAsyncDisposable
{
    /// <summary>
    /// Ordinal prefix test. WithinArtifactCap uses it to count sound audio entries apart from all
    /// other artifacts; "layout/sounds.json" itself does not match and counts as an ordinary
    /// artifact.
    /// </summary>
    internal static bool IsSoundAudio(string name)
    {
        return name.StartsWith("layout/sounds/", StringComparison.Ordinal);
    }
    /// <summary>
    /// Builds the fourteen fixed named bindings for an accumulator row and appends any extra
    /// bindings from index 14 on, so two extras give an array of 16.
    /// </summary>
    private static (string Key, object? Value)[] AccumulatorParameters(
        NativeAccumulatorPersistedRow row,
        params (string Key, object? Value)[] extra)
    {
        var parameters = new (string Key, object? Value)[14 + extra.Length];
        parameters[0] = ("$id", row.Id.ToString("D"));
        parameters[1] = ("$organization", row.OrganizationId.Value.ToString("D"));
        parameters[2] = ("$key", row.Key);
        parameters[3] = ("$scope", row.Scope);
        // Absent optional Guids and strings are bound as DBNull so SQLite stores NULL; present
        // Guids use the "D" text form, matching what RequiredGuid and OptionalGuid parse back.
        parameters[4] = ("$entity", row.EntityId is null ? DBNull.Value : row.EntityId.Value.ToString("D"));
        parameters[5] = ("$entityType", row.EntityType ?? (object)DBNull.Value);
        parameters[6] = ("$layout", row.LayoutId is null ? DBNull.Value : row.LayoutId.Value.ToString("D"));
        parameters[7] = ("$carrier", row.CarrierId is null ? DBNull.Value : row.CarrierId.Value.ToString("D"));
        parameters[8] = ("$value", NativeAccumulatorDecimal.Format(row.Value));
        parameters[9] = ("$time", NativeAccumulatorDecimal.FormatTimestamp(row.LastUpdatedSimTime));
        parameters[10] = ("$history", row.HistoryJson ?? (object)DBNull.Value);
        parameters[11] = ("$generation", row.ResetGeneration);
        parameters[12] = ("$version", row.StoreVersion);
        parameters[13] = ("$digest", row.SeedSourceSha256);
        extra.CopyTo(parameters, 14);
        return parameters;
    }

    /// <summary>
    /// The column must hold "D"-formatted Guid text that is not Guid.Empty; any other text,
    /// including the empty Guid, throws InvalidDataException.
    /// </summary>
    private static Guid RequiredGuid(SqliteDataReader reader, int ordinal)
    {
        var value = reader.GetString(ordinal);
        if (!Guid.TryParseExact(value, "D", out var parsed) || parsed == Guid.Empty)
            throw new InvalidDataException("accumulator_row_invalid");
        return parsed;
    }

    /// <summary>
    /// Same rule as RequiredGuid, except that a NULL column yields null instead of throwing.
    /// </summary>
    private static Guid? OptionalGuid(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return null;
        var value = reader.GetString(ordinal);
        if (!Guid.TryParseExact(value, "D", out var parsed) || parsed == Guid.Empty)
            throw new InvalidDataException("accumulator_row_invalid");
        return parsed;
    }

    internal Task<NativeLocomotiveSpeedWriteResult> SaveLocomotiveBrakingObservationAsync(
        Guid locomotiveId,
        NativeLocomotiveBrakingObservation observation,
        long expectedCatalogRevision,
        long expectedLibraryRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // The observation must be bound to the same non-empty locomotive the caller names, and
        // must then validate against this organization.
        if (locomotiveId == Guid.Empty || observation.OriginalBinding.LocomotiveId != locomotiveId)
            throw new InvalidDataException("native_speed_profile_locomotive_invalid");
        observation.Validate(OrganizationId, locomotiveId);
        return WriteLibraryAsync(
            524544L,
            apply: current =>
            {
                var next = current.AppendObservation(observation);
                // Round-trips the appended library through serialize and deserialize and discards
                // the result. A library that would not read back therefore throws inside apply,
                // and next is never returned.
                NativeLocomotiveSpeedJson.Deserialize(
                    NativeLocomotiveSpeedJson.Serialize(next),
                    OrganizationId,
                    locomotiveId);
                return next;
            },
            locomotiveId,
            expectedCatalogRevision,
            expectedLibraryRevision,
            cancellationToken);
    }

    internal Guid OrganizationId { get; }
    private OrganizationFileStore(string directory, Guid organizationId, RuntimeBoundaryTrace? diagnostic)
    {
        // Falls back to the ambient trace; when there is none, the owner id is 0.
        this.diagnostic = diagnostic ?? RuntimeBoundaryTrace.Current;
        diagnosticOwner = this.diagnostic?.NewOwner() ?? 0;
        using var opened = RuntimeBoundaryTrace.Measure(this.diagnostic, diagnosticOwner, RuntimeBoundaryKind.StoreOpen);
        if (organizationId == Guid.Empty) throw new ArgumentException("organization_identity_invalid");
        if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("organization_directory_must_be_absolute");
        this.directory = Path.GetFullPath(directory);
        OrganizationId = organizationId;
        WorkingStoreFiles.RequireDirectory(this.directory);
        // The lock file is opened before either database is touched and stays open until
        // DisposeCoreAsync releases it.
        var ownershipPath = Path.Combine(this.directory, "organization.writer.lock");
        // Captured before OpenOrCreate, which would otherwise create the file and hide whether a
        // previous open had already begun here.
        var existed = File.Exists(ownershipPath);
        using (RuntimeBoundaryTrace.Measure(this.diagnostic, diagnosticOwner, RuntimeBoundaryKind.StoreOwnership)) ownership = WorkingStoreFiles.OpenPrivate(ownershipPath, FileMode.OpenOrCreate);
        SqliteConnection? createdDesign = null;
        SqliteConnection? createdState = null;
        try
        {
            var designExists = File.Exists(Path.Combine(this.directory, DesignFileName));
            var stateExists = File.Exists(Path.Combine(this.directory, StateFileName));
            var sidecars = new[] { DesignFileName, StateFileName }
                .SelectMany(file => new[] { "-journal", "-wal", "-shm" }
                    .Select(suffix => Path.Combine(this.directory, file + suffix)));
            // Either both database files exist or neither does. When neither exists, an older lock
            // file or any journal, wal or shm sidecar marks a partial store and fails the open. A
            // fresh empty directory passes and the writers create both files.
            if (designExists != stateExists || !designExists && (existed || sidecars.Any(File.Exists)))
                throw new InvalidDataException("organization_store_incomplete");
            using (RuntimeBoundaryTrace.Measure(this.diagnostic, diagnosticOwner, RuntimeBoundaryKind.StoreVerify, 0)) VerifyExistingIdentity(DesignFileName, "design");
            using (RuntimeBoundaryTrace.Measure(this.diagnostic, diagnosticOwner, RuntimeBoundaryKind.StoreVerify, 1)) VerifyExistingIdentity(StateFileName, "state");
            using (RuntimeBoundaryTrace.Measure(this.diagnostic, diagnosticOwner, RuntimeBoundaryKind.StoreWriter, 0))
                createdDesign = OpenWriter(DesignFileName, "design", DesignSchema);
            using (RuntimeBoundaryTrace.Measure(this.diagnostic, diagnosticOwner, RuntimeBoundaryKind.StoreWriter, 1))
                createdState = OpenWriter(StateFileName, "state", StateSchema);
            design = createdDesign;
            state = createdState;
            // Caches layout id to definition revision. SaveDesignTransaction checks incoming
            // revisions against this cache and replaces it after each commit.
            definitions = LoadCatalog(design).Layouts.ToImmutableDictionary(
                static row => row.LayoutId,
                static row => row.DefinitionRevision);
        }
        catch
        {
            // Disposes in reverse order of opening, including the lock file, so a failed open
            // leaves nothing held before rethrowing.
            createdState?.Dispose();
            createdDesign?.Dispose();
            ownership.Dispose();
            throw;
        }
    }

    internal static OrganizationFileStore Open(string directory, Guid organizationId, RuntimeBoundaryTrace? diagnostic = null)
    {
        return new OrganizationFileStore(directory, organizationId, diagnostic);
    }

    private T Read<T>(string file, Func<SqliteConnection, SqliteTransaction?, T> work)
    {
        // Registers the read as active before doing any work, so a concurrent DisposeAsync waits
        // for it instead of closing underneath it.
        lock (lifetime)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            ++active;
        }
        try
        {
            using var connection = OpenConnection(Path.Combine(directory, file), readOnly: true);
            // Any file other than the design file is checked as "state". Reads never upgrade the
            // schema.
            RequireIdentity(connection, file == DesignFileName ? "design" : "state", allowUpgrade: false);
            // A deferred transaction gives the callback one consistent snapshot across its several
            // queries.
            using var transaction = connection.BeginTransaction(deferred: true);
            return work(connection, transaction);
        }
        finally { CompleteOperation(); }
    }

    private Task<T> WriteAsync<T>(long payloadBytes, Func<T> work, CancellationToken cancellationToken)
    {
        lock (lifetime)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            cancellationToken.ThrowIfCancellationRequested();
            // The payload must lie between 0 and 134217728 bytes. The byte test is written as a
            // subtraction so the sum cannot overflow. For example, with 100,000,000 bytes
            // admitted, a 40,000,000-byte payload is rejected because 134217728 minus 40,000,000
            // is only 94,217,728.
            if (payloadBytes < 0 || payloadBytes > 134217728L ||
                admittedWrites >= MaximumAdmittedWrites ||
                admittedBytes > 134217728L - payloadBytes)
                throw new InvalidOperationException("organization_write_queue_full");
            ++active;
            ++admittedWrites;
            admittedBytes += payloadBytes;
        }
        // All admission checks run before the async part, so a disposed store, a cancelled token
        // or a full queue throws to the caller directly rather than through a faulted task.
        return CoreAsync();

        async Task<T> CoreAsync()
        {
            try
            {
                // Writes run one at a time through the semaphore. Counters are taken before
                // waiting, so a queued write still holds its share of the budget and blocks
                // disposal until it finishes or is cancelled; both are given back below.
                await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // The token can fire after the semaphore is granted, so it is checked again
                    // before any work starts.
                    cancellationToken.ThrowIfCancellationRequested();
                    return work();
                }
                finally { writes.Release(); }
            }
            finally
            {
                // Returns this write's share of the budget before CompleteOperation, which may
                // finish draining for disposal.
                lock (lifetime) { admittedWrites--; admittedBytes -= payloadBytes; }
                CompleteOperation();
            }
        }
    }

    /// <summary>
    /// The last operation to finish after closing completes drained, which DisposeCoreAsync awaits.
    /// TrySetResult tolerates drained having already been set by DisposeAsync.
    /// </summary>
    private void CompleteOperation()
    {
        lock (lifetime)
        {
            --active;
            if (closing && active == 0) drained.TrySetResult();
        }
    }

    internal Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Goes through the write queue with a zero payload, so the checkpoint is serialized with
        // writes and holds off disposal. A passive checkpoint runs on the state file only and does
        // not wait for other connections.
        return WriteAsync(0, () =>
        {
            Execute(state, null, "PRAGMA wal_checkpoint(PASSIVE)");
            return true;
        }, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        lock (lifetime)
        {
            // Repeated calls return the same disposal task.
            if (disposal is not null) return new ValueTask(disposal);
            // Once closing is set, new Read and WriteAsync calls throw ObjectDisposedException.
            // With nothing active, drained is completed at once.
            closing = true;
            if (active == 0) drained.TrySetResult();
            disposal = DisposeCoreAsync();
            return new ValueTask(disposal);
        }
    }

    private async Task DisposeCoreAsync()
    {
        await drained.Task.ConfigureAwait(false);
        // The nested finally blocks close the design connection, the lock file and the semaphore
        // even if disposing the state connection throws. The semaphore goes last, after every
        // write has drained.
        try { await state.DisposeAsync().ConfigureAwait(false); }
        finally
        {
            try { await design.DisposeAsync().ConfigureAwait(false); }
            finally
            {
                ownership.Dispose();
                writes.Dispose();
            }
        }
    }

    private static void Execute(SqliteConnection db, SqliteTransaction? transaction, string sql, params (string Key, object? Value)[] parameters)
    {
        using var command = SessionStatisticsSql.Command(db, transaction, sql, parameters);
        command.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection db, SqliteTransaction? transaction, string sql, params (string Key, object? Value)[] parameters)
    {
        using var command = SessionStatisticsSql.Command(db, transaction, sql, parameters);
        // Convert.ToInt64 maps a null result, such as a query with no row, to 0.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    internal static bool WithinArtifactCap(IReadOnlyDictionary<string, ImmutableArray<byte>> artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        // At most 64 non-sound artifacts are allowed. Sound entries must not outnumber the count
        // SoundCount derives from layout/sounds.json, or from null when that entry is absent. For
        // example, 70 artifacts with 10 sounds leaves 60 non-sound, which passes, and then 10 is
        // compared to SoundCount.
        var sounds = artifacts.Keys.Count(IsSoundAudio);
        if (artifacts.Count - sounds > 64) return false;
        return sounds == 0 || sounds <= RuntimeLayoutSoundsReader.SoundCount(
            artifacts.TryGetValue("layout/sounds.json", out var json) ? json.AsMemory() : (ReadOnlyMemory<byte>?)null);
    }

    internal OrganizationDesignCatalog ReadLayouts()
    {
        return Read(DesignFileName, (db, transaction) => LoadCatalog(db, transaction));
    }

    internal OrganizationLayoutDesign ReadLayout(Guid layoutId)
    {
        // Loads and validates the whole catalog, then scans it; an unknown id throws.
        return ReadLayouts().Layouts.FirstOrDefault(row => row.LayoutId == layoutId)
            ?? throw new InvalidDataException("organization_layout_not_found");
    }

    internal Task RenameLayoutAsync(Guid layoutId, string name, CancellationToken cancellationToken = default)
    {
        // Length limits apply to the untrimmed name; the stored name is trimmed. The payload
        // estimate is 2 bytes per char plus 64.
        if (layoutId == Guid.Empty || string.IsNullOrWhiteSpace(name) || name.Length > 512 || StrictUtf8.GetByteCount(name) > 2048)
            throw new InvalidDataException("organization_layout_name_invalid");
        var trimmed = name.Trim();
        return WriteAsync(trimmed.Length * 2L + 64L, () =>
        {
            using var transaction = design.BeginTransaction();
            // The existence check runs inside the transaction, so a missing layout throws instead
            // of the update silently touching no rows. A rename changes neither the catalog
            // revision nor the definition revision.
            if (Scalar(design, transaction, "SELECT COUNT(*) FROM layouts WHERE layout_id=$layout",
                    ("$layout", layoutId.ToString("D"))) != 1)
                throw new InvalidDataException("organization_layout_not_found");
            Execute(design, transaction, "UPDATE layouts SET name=$name WHERE layout_id=$layout",
                ("$layout", layoutId.ToString("D")), ("$name", trimmed));
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    internal Task<long> SaveLayoutsAsync(
        IReadOnlyList<OrganizationLayoutDesign> layouts,
        long expectedCatalogRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layouts);
        // Accepts 1 to 4096 layouts. The list is snapshotted so later changes by the caller cannot
        // reach the queued write. Validation runs before admission, so an invalid design throws
        // synchronously and its summed size becomes the write's budget.
        if (layouts.Count is < 1 or > 4096) throw new InvalidDataException("organization_layout_limit");
        var captured = layouts.ToImmutableArray();
        var payload = captured.Sum(ValidateDesign);
        return WriteAsync(payload, () => SaveDesignTransaction(captured, expectedCatalogRevision), cancellationToken);
    }

    private long SaveDesignTransaction(
        ImmutableArray<OrganizationLayoutDesign> captured,
        long expectedCatalogRevision,
        Action<SqliteTransaction>? retainImport = null)
    {
        using var transaction = design.BeginTransaction();
        var current = Scalar(design, transaction, "SELECT revision FROM catalog WHERE singleton=1");
        // Optimistic concurrency: the caller's expected catalog revision must match the stored
        // one. long.MaxValue is rejected so the +1 below cannot overflow.
        if (expectedCatalogRevision != current || current == long.MaxValue)
            throw new InvalidDataException("organization_catalog_revision_conflict");
        var next = definitions;
        var seen = new HashSet<Guid>();
        foreach (var layout in captured)
        {
            if (!seen.Add(layout.LayoutId)) throw new InvalidDataException("organization_layout_duplicate");
            var currentDefinition = ImmutableDictionary.GetValueOrDefault(next, layout.LayoutId);
            // Layouts missing from the cache default to 0, so a new layout must arrive with
            // revision 1 and one cached at 3 must arrive as 4. Layouts not in the batch are left
            // untouched.
            if (currentDefinition == long.MaxValue || layout.DefinitionRevision != currentDefinition + 1)
                throw new InvalidDataException("organization_definition_revision_conflict");
            Execute(design, transaction,
                """
                INSERT INTO layouts VALUES($layout,$name,$revision,$definition)
                ON CONFLICT(layout_id) DO UPDATE SET name=excluded.name,definition_revision=excluded.definition_revision,definition=excluded.definition
                """,
                ("$layout", layout.LayoutId.ToString("D")), ("$name", layout.Name),
                ("$revision", layout.DefinitionRevision), ("$definition", layout.Definition.ToArray()));
            // A layout's artifacts are replaced as a whole: all stored rows are deleted before the
            // new set is inserted.
            Execute(design, transaction, "DELETE FROM artifacts WHERE layout_id=$layout",
                ("$layout", layout.LayoutId.ToString("D")));
            foreach (var artifact in layout.Artifacts)
                Execute(design, transaction, "INSERT INTO artifacts VALUES($layout,$name,$content)",
                    ("$layout", layout.LayoutId.ToString("D")), ("$name", artifact.Key),
                    ("$content", artifact.Value.ToArray()));
            next = next.SetItem(layout.LayoutId, layout.DefinitionRevision);
        }
        // Limits are checked on the stored totals after the upserts, so existing layouts count
        // too.
        if (next.Count > 4096 ||
            Scalar(design, transaction, CatalogSizeSql) > 134217728L)
            throw new InvalidDataException("organization_catalog_size_limit");
        Execute(design, transaction, "UPDATE catalog SET revision=$revision WHERE singleton=1", ("$revision", current + 1));
        // Runs inside the same transaction, so anything it writes commits or rolls back together
        // with the layouts.
        retainImport?.Invoke(transaction);
        transaction.Commit();
        // The cache changes only after a successful commit. A throw before that disposes the
        // transaction uncommitted and leaves definitions as they were.
        Volatile.Write(ref definitions, next);
        return current + 1;
    }

    internal long ValidateDesign(OrganizationLayoutDesign layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        RequireScope(layout.OrganizationId, layout.LayoutId);
        Text(layout.Name, 512, "organization_layout_name_invalid");
        if (layout.DefinitionRevision <= 0 || layout.Definition.IsDefaultOrEmpty ||
            layout.Definition.Length > MaximumArtifactBytes || layout.Artifacts is null ||
            !WithinArtifactCap(layout.Artifacts))
            throw new InvalidDataException("organization_design_payload_invalid");
        // Estimates stored size. The name counts as the larger of its UTF-16 and UTF-8 byte
        // counts, plus 256 overhead. For example, a 1000-byte definition named "Yard" gives
        // 1000+8+256 = 1264. An artifact "a.png" with 2000 bytes adds 2000+10+128 = 2138, for 3402
        // in all.
        long total = layout.Definition.Length + Math.Max(layout.Name.Length * 2L, StrictUtf8.GetByteCount(layout.Name)) + 256;
        foreach (var artifact in layout.Artifacts)
        {
            Text(artifact.Key, 512, "organization_artifact_name_invalid");
            if (artifact.Value.IsDefault || artifact.Value.Length > MaximumArtifactBytes)
                throw new InvalidDataException("organization_artifact_size_invalid");
            total += artifact.Value.Length + Math.Max(artifact.Key.Length * 2L, StrictUtf8.GetByteCount(artifact.Key)) + 128;
        }
        if (total > 134217728L) throw new InvalidDataException("organization_catalog_size_limit");
        return total;
    }

    private OrganizationDesignCatalog LoadCatalog(SqliteConnection db, SqliteTransaction? transaction = null)
    {
        var revision = Scalar(db, transaction, "SELECT revision FROM catalog WHERE singleton=1");
        // The revision, layout count and total size are checked before any row is read. An
        // oversized or corrupt file therefore fails early.
        if (revision < 0 || Scalar(db, transaction, "SELECT COUNT(*) FROM layouts") > 4096 ||
            Scalar(db, transaction, CatalogSizeSql) > 134217728L)
            throw new InvalidDataException("organization_catalog_size_limit");
        var layouts = ImmutableArray.CreateBuilder<OrganizationLayoutDesign>();
        using var layoutsCommand = SessionStatisticsSql.Command(db, transaction,
            "SELECT layout_id,name,definition_revision,definition FROM layouts ORDER BY layout_id");
        using var layoutReader = layoutsCommand.ExecuteReader();
        while (layoutReader.Read())
        {
            var id = Guid.Parse(layoutReader.GetString(0));
            var artifacts = ImmutableDictionary.CreateBuilder<string, ImmutableArray<byte>>(StringComparer.Ordinal);
            using var artifactsCommand = SessionStatisticsSql.Command(db, transaction,
                "SELECT name,content FROM artifacts WHERE layout_id=$layout LIMIT $limit",
                ("$layout", id.ToString("D")),
                ("$limit", 1089));
            using var artifactReader = artifactsCommand.ExecuteReader();
            while (artifactReader.Read())
            {
                // The query limit and the in-loop counter together bound how many artifacts are
                // materialized for one layout.
                if (artifacts.Count == MaximumStoredArtifactsPerLayout)
                    throw new InvalidDataException("organization_artifact_limit");
                artifacts.Add(artifactReader.GetString(0), ImmutableArray.Create((byte[])artifactReader.GetValue(1)));
            }
            var layout = new OrganizationLayoutDesign(OrganizationId, id, layoutReader.GetString(1),
                layoutReader.GetInt64(2), ImmutableArray.Create((byte[])layoutReader.GetValue(3)), artifacts.ToImmutable());
            // Each stored layout is revalidated against the same rules used for saving, so rows
            // that break them make the whole load throw.
            ValidateDesign(layout);
            layouts.Add(layout);
        }
        return new OrganizationDesignCatalog(OrganizationId, revision, layouts.ToImmutable());
    }

    internal HardwareLearnStoreSession? ReadHardwareLearnSession(Guid layoutId, Guid? exactSessionId = null)
    {
        // Runs against the design file through the read-only Read path.
        return Read(DesignFileName,
            (db, transaction) => ReadLearnSession(db, transaction, layoutId, exactSessionId));
    }
}
