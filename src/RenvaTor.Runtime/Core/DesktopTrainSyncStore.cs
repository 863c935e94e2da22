/*
 * Keeps a SQLite record of train states per layout for syncing. The accepted table holds the last
 * acknowledged state of each train, and desired holds changes not yet acknowledged, each stamped
 * with a per-layout revision. The batches table holds at most one outgoing batch per layout, built
 * from the oldest desired rows. PrimeAsync registers a layout and seeds accepted, and RecordAsync
 * diffs a snapshot into desired and starts a batch if none is waiting. ReadWaitingAsync lists
 * batches, and CompleteAsync or DropAsync fold a batch into accepted and build the next one. Every
 * call goes through RunAsync, so work on the single connection never overlaps, and multi-step
 * writes use a transaction that rolls back if it is disposed without Commit.
 */
using System.Collections.Immutable;
using System.IO;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal sealed class DesktopTrainSyncStore : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on the text passed to DropAsync and NoteAsync; the batches table enforces the
    /// same 128-character limit in its CHECK clause.
    /// </summary>
    internal const int MaximumReasonLength = 128;
    /// <summary>
    /// MaximumLayouts caps the rows in layouts and the batches returned per organization;
    /// MaximumTrainsPerLayout caps each input list, and twice its value (8192) caps accepted plus
    /// desired rows for one layout.
    /// </summary>
    internal const int MaximumLayouts = 4096, MaximumTrainsPerLayout = 4096;
    private const string FileName = "desktop-train-sync.db";
    private const int SchemaVersion = 1;
    /// <summary>
    /// The CHECK clauses in desired mean a live row carries a state and no absorbed target, while a
    /// removal carries no state. The UNIQUE layout_id in batches means at most one batch per
    /// layout. The cascades are only enforced because Open turns foreign_keys on.
    /// </summary>
    private const string Schema = """
        CREATE TABLE identity(singleton INTEGER PRIMARY KEY CHECK(singleton=1), kind TEXT NOT NULL CHECK(kind='desktop-train-sync'),
          schema_version INTEGER NOT NULL) STRICT;
        CREATE TABLE layouts(layout_id TEXT PRIMARY KEY, organization_id TEXT NOT NULL,
          next_revision INTEGER NOT NULL CHECK(next_revision>=1)) STRICT;
        CREATE TABLE accepted(layout_id TEXT NOT NULL, train_id TEXT NOT NULL, state BLOB NOT NULL,
          PRIMARY KEY(layout_id,train_id), FOREIGN KEY(layout_id) REFERENCES layouts(layout_id) ON DELETE CASCADE) STRICT;
        CREATE TABLE desired(layout_id TEXT NOT NULL, train_id TEXT NOT NULL, revision INTEGER NOT NULL CHECK(revision>=1),
          removed INTEGER NOT NULL CHECK(removed IN (0,1)), state BLOB, absorbed_into TEXT,
          PRIMARY KEY(layout_id,train_id), FOREIGN KEY(layout_id) REFERENCES layouts(layout_id) ON DELETE CASCADE,
          CHECK((removed=0 AND state IS NOT NULL AND absorbed_into IS NULL) OR (removed=1 AND state IS NULL))) STRICT;
        CREATE TABLE batches(seq INTEGER PRIMARY KEY AUTOINCREMENT, operation_id TEXT NOT NULL UNIQUE,
          organization_id TEXT NOT NULL, layout_id TEXT NOT NULL UNIQUE, payload BLOB NOT NULL,
          last_reason TEXT CHECK(last_reason IS NULL OR length(last_reason)<=128),
          FOREIGN KEY(layout_id) REFERENCES layouts(layout_id) ON DELETE CASCADE) STRICT;
        CREATE INDEX batches_by_organization ON batches(organization_id,seq);
        """;
    /// <summary>
    /// Single connection shared by every operation; access to it is serialized through gate.
    /// </summary>
    private readonly SqliteConnection db;
    /// <summary>
    /// Binary semaphore that RunAsync and DisposeAsync hold while touching db, so one query or
    /// transaction runs at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set under gate by DisposeAsync; RunAsync checks it after acquiring gate, so calls queued
    /// behind a dispose fail with ObjectDisposedException instead of using a closed connection.
    /// </summary>
    private bool disposed;

    private DesktopTrainSyncStore(SqliteConnection db) => this.db = db;

    /// <summary>
    /// Opens or creates the database in the given directory, verifies it, and returns a store. On
    /// any failure after the connection is created, the connection is disposed and the exception is
    /// rethrown, so a half-opened file is never handed out.
    /// </summary>
    internal static DesktopTrainSyncStore Open(string directory)
    {
        WorkingStoreFiles.RequireDirectory(directory);
        var path = Path.Combine(directory, FileName);
        // FileMode.CreateNew throws if the file appears between the existence check and the
        // create, rather than opening a file made by someone else.
        if (!File.Exists(path)) using (WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew)) { }
        WorkingStoreFiles.RequireFile(path, false);
        // The rollback journal and WAL sidecar files are only checked when they already exist,
        // with a different flag than the main file.
        foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
            if (File.Exists(path + suffix)) WorkingStoreFiles.RequireFile(path + suffix, true);
        // Pooling is off, so disposing the connection closes the file handle. DefaultTimeout is
        // one second, and on Windows the win32-longpath VFS is used.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = SqliteFilePath.Native(path), Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private, Pooling = false, DefaultTimeout = 1,
            Vfs = OperatingSystem.IsWindows() ? "win32-longpath" : null
        };
        var db = new SqliteConnection(builder.ToString());
        try
        {
            db.Open();
            // foreign_keys must be on for each connection or the ON DELETE CASCADE clauses are
            // ignored. synchronous=FULL syncs on each commit.
            Execute(db, null, "PRAGMA trusted_schema=OFF; PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL;");
            using (var command = SessionStatisticsSql.Command(db, null, "PRAGMA journal_mode=WAL"))
                if (!string.Equals(command.ExecuteScalar() as string, "wal", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("desktop_train_sync_wal_unavailable");
            // The schema is only created when the file has no tables at all. A file with unrelated
            // tables is not modified here and fails the identity check below.
            using (var command = SessionStatisticsSql.Command(db, null, "SELECT COUNT(*) FROM sqlite_schema WHERE type='table'"))
                if ((long)command.ExecuteScalar()! == 0)
                {
                    // The schema and the identity row are written in one transaction, so a crash
                    // cannot leave tables without the identity row.
                    using var transaction = db.BeginTransaction();
                    Execute(db, transaction, Schema);
                    Execute(db, transaction,
                        "INSERT INTO identity VALUES(1,'desktop-train-sync',$version)", ("$version", SchemaVersion));
                    transaction.Commit();
                }
            // The identity row must exist with the expected kind and a version equal to
            // SchemaVersion; a null result or a different version both fail.
            using (var command = SessionStatisticsSql.Command(db, null, "SELECT schema_version FROM identity WHERE singleton=1 AND kind='desktop-train-sync'"))
                if (command.ExecuteScalar() is not long version || version != SchemaVersion) throw new InvalidDataException("desktop_train_sync_identity_mismatch");
            // quick_check returns the single text "ok" when it finds no problems; any other first
            // row aborts the open.
            using (var command = SessionStatisticsSql.Command(db, null, "PRAGMA quick_check"))
                if (!string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                    throw new InvalidDataException("desktop_train_sync_integrity_failed");
            return new DesktopTrainSyncStore(db);
        }
        catch { db.Dispose(); throw; }
    }

    /// <summary>
    /// Registers a layout under an organization and, only for a layout with no rows anywhere, seeds
    /// accepted with the given package trains. The trains are sorted, and duplicate train ids are
    /// rejected before any database work.
    /// </summary>
    internal Task PrimeAsync(Guid organizationId, Guid layoutId, long highestDesktopRevision,
        IEnumerable<DesktopTrainSyncState> packageTrains, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(packageTrains);
        var rows = packageTrains.OrderBy(row => row.TrainId).ToArray();
        // highestDesktopRevision must be below long.MaxValue so that adding one cannot overflow.
        if (organizationId == Guid.Empty || layoutId == Guid.Empty || highestDesktopRevision is < 0 or >= long.MaxValue ||
            rows.Length > MaximumTrainsPerLayout || rows.Select(row => row.TrainId).Distinct().Count() != rows.Length)
            throw Invalid();
        // States are encoded outside the lock so serialization does not hold gate.
        var encoded = rows.Select(row => (row.TrainId, DesktopTrainSyncProtocol.StateBytes(row))).ToArray();
        return RunAsync(() =>
        {
            using var transaction = db.BeginTransaction();
            // The upsert only raises next_revision, never lowers it, and only when the
            // organization matches. For example, stored 42 with highestDesktopRevision 10 stays
            // 42, while highestDesktopRevision 50 makes it 51. If the organization differs,
            // nothing changes and RequireLayout below throws, rolling the insert back.
            using (var command = SessionStatisticsSql.Command(db, transaction,
                "INSERT INTO layouts(layout_id,organization_id,next_revision) VALUES($layout,$organization,$next)\n" +
                "ON CONFLICT(layout_id) DO UPDATE SET next_revision=max(next_revision,excluded.next_revision)\n" +
                "  WHERE organization_id=excluded.organization_id",
                ("$layout", Id(layoutId)), ("$organization", Id(organizationId)), ("$next", checked(highestDesktopRevision + 1))))
                command.ExecuteNonQuery();
            RequireLayout(transaction, organizationId, layoutId);
            // Seeding is skipped once the layout has any accepted, desired or batch rows, so
            // repeated priming never overwrites synced state.
            using (var command = SessionStatisticsSql.Command(db, transaction,
                "SELECT (SELECT COUNT(*) FROM accepted WHERE layout_id=$layout)\n" +
                "     + (SELECT COUNT(*) FROM desired WHERE layout_id=$layout)\n" +
                "     + (SELECT COUNT(*) FROM batches WHERE layout_id=$layout)", ("$layout", Id(layoutId))))
                if ((long)command.ExecuteScalar()! == 0)
                    foreach (var (trainId, bytes) in encoded)
                        Execute(db, transaction,
                            "INSERT INTO accepted(layout_id,train_id,state) VALUES($layout,$train,$state)",
                            ("$layout", Id(layoutId)), ("$train", Id(trainId)), ("$state", bytes));
            // The layout count is checked after the insert; exceeding MaximumLayouts throws before
            // Commit, so the new layout is rolled back.
            using (var command = SessionStatisticsSql.Command(db, transaction, "SELECT COUNT(*) FROM layouts"))
                if ((long)command.ExecuteScalar()! > MaximumLayouts) throw Capacity();
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Compares a full snapshot of current trains plus explicit removals against desired and
    /// accepted, and writes only the differences. Returns false when nothing changed. Inputs must
    /// have non-empty, unique ids, no train may be both current and removed, and an absorbed target
    /// must differ from the removed train.
    /// </summary>
    internal Task<bool> RecordAsync(Guid organizationId, Guid layoutId, IEnumerable<DesktopTrainSyncState> current,
        IEnumerable<(Guid TrainId, Guid? AbsorbedInto)> removed, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(removed);
        var rows = current.OrderBy(row => row.TrainId).ToArray();
        var removals = removed.OrderBy(row => row.TrainId).ToArray();
        if (organizationId == Guid.Empty || layoutId == Guid.Empty || rows.Length > MaximumTrainsPerLayout ||
            removals.Length > MaximumTrainsPerLayout || rows.Select(row => row.TrainId).Concat(removals.Select(row => row.TrainId)).Any(id => id == Guid.Empty) ||
            rows.Select(row => row.TrainId).Intersect(removals.Select(row => row.TrainId)).Any() ||
            rows.Select(row => row.TrainId).Distinct().Count() != rows.Length ||
            removals.Select(row => row.TrainId).Distinct().Count() != removals.Length ||
            removals.Any(row => row.AbsorbedInto is Guid id && (id == Guid.Empty || id == row.TrainId)))
            throw Invalid();
        var encoded = rows.Select(row => (row.TrainId, DesktopTrainSyncProtocol.StateBytes(row))).ToArray();
        return RunAsync(() =>
        {
            using var transaction = db.BeginTransaction();
            RequireLayout(transaction, organizationId, layoutId);
            // Both tables are read once into dictionaries inside the transaction, so the
            // comparisons below see a consistent view.
            var desired = ReadDesired(transaction, layoutId); var accepted = ReadAccepted(transaction, layoutId);
            var changes = new List<(Guid TrainId, bool Removed, byte[]? State, Guid? AbsorbedInto)>();
            // A current train is skipped when its pending desired state already matches.
            // Otherwise, with no desired row, it is skipped when accepted already holds identical
            // bytes. If a desired row exists, an upsert is always written, even when the state
            // equals accepted. For example, accepted A, pending B, current A writes A again so B
            // is superseded.
            foreach (var (trainId, state) in encoded)
                if (!desired.TryGetValue(trainId, out var pending) || pending.Removed || !pending.State!.AsSpan().SequenceEqual(state))
                    if (!desired.ContainsKey(trainId) && accepted.TryGetValue(trainId, out var old) && old.AsSpan().SequenceEqual(state)) continue;
                    else changes.Add((trainId, false, state, null));
            foreach (var (trainId, absorbedInto) in removals)
            {
                // A removal already pending with the same absorbed target is skipped; a removal of
                // a train absent from both tables is ignored.
                if (desired.TryGetValue(trainId, out var pending) && pending.Removed && pending.AbsorbedInto == absorbedInto) continue;
                if (desired.ContainsKey(trainId) || accepted.ContainsKey(trainId)) changes.Add((trainId, true, null, absorbedInto));
            }
            // With no changes, the transaction is committed and no revision is consumed.
            if (changes.Count == 0) { transaction.Commit(); return false; }
            // All changes from one call share a single revision number taken from the layout
            // counter.
            var revision = NextRevision(transaction, layoutId);
            foreach (var (trainId, remove, state, absorbedInto) in changes)
                Execute(db, transaction,
                    "INSERT INTO desired(layout_id,train_id,revision,removed,state,absorbed_into)\n" +
                    "VALUES($layout,$train,$revision,$removed,$state,$absorbed)\n" +
                    "ON CONFLICT(layout_id,train_id) DO UPDATE SET revision=excluded.revision,removed=excluded.removed,\n" +
                    "  state=excluded.state,absorbed_into=excluded.absorbed_into",
                    ("$layout", Id(layoutId)), ("$train", Id(trainId)), ("$revision", revision), ("$removed", remove ? 1L : 0L),
                    ("$state", (object?)state ?? DBNull.Value), ("$absorbed", absorbedInto is { } id ? Id(id) : (object)DBNull.Value));
            // Capacity is checked after the writes so the new rows count; exceeding it throws and
            // rolls back the whole call.
            RequireCapacity(transaction, layoutId);
            // Only builds a batch if the layout has none; changes recorded while a batch is in
            // flight wait for the next one.
            EnsureBatch(transaction, organizationId, layoutId);
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Lists the waiting batches for an organization in creation order. Reading one row past
    /// MaximumLayouts lets an overflow throw instead of being silently truncated.
    /// </summary>
    internal Task<ImmutableArray<DesktopTrainSyncPendingBatch>> ReadWaitingAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        if (organizationId == Guid.Empty) throw Invalid();
        return RunAsync(() =>
        {
            var rows = ImmutableArray.CreateBuilder<DesktopTrainSyncPendingBatch>();
            using var command = SessionStatisticsSql.Command(db, null,
                "SELECT seq,layout_id,operation_id,payload,last_reason FROM batches\n" +
                "WHERE organization_id=$organization ORDER BY seq LIMIT $limit",
                ("$organization", Id(organizationId)), ("$limit", MaximumLayouts + 1));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (rows.Count == MaximumLayouts) throw Capacity();
                rows.Add(new DesktopTrainSyncPendingBatch(reader.GetInt64(0), organizationId, Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)), (byte[])reader[3], reader.IsDBNull(4) ? null : reader.GetString(4)));
            }
            return rows.ToImmutable();
        }, cancellationToken);
    }

    /// <summary>
    /// Accepts only a successful receipt whose operation id matches the one given; the
    /// train-by-train check happens in FinishAsync.
    /// </summary>
    internal Task CompleteAsync(Guid operationId, DesktopTrainSyncReceipt receipt, CancellationToken cancellationToken = default)
    {
        if (operationId == Guid.Empty || receipt is null || receipt.OperationId != operationId || !receipt.Success)
            throw Invalid();
        return FinishAsync(operationId, receipt, null, cancellationToken);
    }

    /// <summary>
    /// Takes the same path as CompleteAsync without a receipt, so the batch is folded into accepted
    /// and removed just as on completion.
    /// </summary>
    internal Task DropAsync(Guid operationId, string reason, CancellationToken cancellationToken = default)
    {
        if (operationId == Guid.Empty || string.IsNullOrWhiteSpace(reason) || reason.Length > MaximumReasonLength) throw Invalid();
        return FinishAsync(operationId, null, reason, cancellationToken);
    }

    /// <summary>
    /// Applies the batch for operationId to accepted, clears the desired rows it carried, deletes
    /// the batch and builds the next one. An unknown operation id commits nothing and returns, so a
    /// repeated completion is harmless.
    /// </summary>
    private Task FinishAsync(Guid operationId, DesktopTrainSyncReceipt? receipt, string? dropped, CancellationToken cancellationToken)
    {
        return RunAsync(() =>
        {
            using var transaction = db.BeginTransaction();
            Guid organizationId, layoutId; byte[] payload;
            using (var command = SessionStatisticsSql.Command(db, transaction,
                "SELECT organization_id,layout_id,payload FROM batches WHERE operation_id=$operation", ("$operation", Id(operationId))))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) { transaction.Commit(); return true; }
                organizationId = Guid.Parse(reader.GetString(0)); layoutId = Guid.Parse(reader.GetString(1));
                payload = (byte[])reader[2];
            }
            var batch = DesktopTrainSyncProtocol.ReadBatch(payload);
            // With a receipt, its (train, revision) pairs must equal those in the stored batch
            // exactly as a set; any extra or missing pair throws and rolls back.
            if (batch.OperationId != operationId || receipt is not null &&
                !batch.Trains.Select(row => (row.TrainId, row.Revision)).ToHashSet()
                    .SetEquals(receipt.Trains.Select(row => (row.TrainId, row.Revision))))
                throw Invalid();
            foreach (var change in batch.Trains)
            {
                if (change.Removed)
                    Execute(db, transaction, "DELETE FROM accepted WHERE layout_id=$layout AND train_id=$train",
                        ("$layout", Id(layoutId)), ("$train", Id(change.TrainId)));
                else
                {
                    var state = new DesktopTrainSyncState(change.TrainId, change.Name, change.NameOrigin, change.LeftBy,
                        change.IsSet, change.Members!.Value, change.Placement);
                    Execute(db, transaction,
                        "INSERT INTO accepted(layout_id,train_id,state) VALUES($layout,$train,$state)\n" +
                        "ON CONFLICT(layout_id,train_id) DO UPDATE SET state=excluded.state", ("$layout", Id(layoutId)),
                        ("$train", Id(change.TrainId)), ("$state", DesktopTrainSyncProtocol.StateBytes(state)));
                }
                // The desired row is deleted only if its revision still matches the batch. For
                // example, if the batch carried train T at revision 5 and RecordAsync later wrote
                // revision 7, the row at 7 survives and goes into the next batch.
                Execute(db, transaction,
                    "DELETE FROM desired WHERE layout_id=$layout AND train_id=$train AND revision=$revision",
                    ("$layout", Id(layoutId)), ("$train", Id(change.TrainId)), ("$revision", change.Revision));
            }
            Execute(db, transaction, "DELETE FROM batches WHERE operation_id=$operation", ("$operation", Id(operationId)));
            // Building the next batch here keeps changes moving without another RecordAsync call.
            EnsureBatch(transaction, organizationId, layoutId);
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Removes placements that holds rejects from the pending batch and from live desired rows, and
    /// returns how many distinct trains lost a placement. A train touched in both places counts
    /// once because dropped is a set.
    /// </summary>
    internal Task<int> ResolvePlacementsAsync(Guid organizationId, Guid layoutId,
        Func<DesktopTrainSyncPlacement, bool> holds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(holds);
        if (organizationId == Guid.Empty || layoutId == Guid.Empty) throw Invalid();
        return RunAsync(() =>
        {
            using var transaction = db.BeginTransaction();
            RequireLayout(transaction, organizationId, layoutId);
            var dropped = new HashSet<Guid>();
            byte[]? pendingBytes = null;
            using (var command = SessionStatisticsSql.Command(db, transaction,
                "SELECT payload FROM batches WHERE layout_id=$layout", ("$layout", Id(layoutId))))
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read()) pendingBytes = (byte[])reader[0];
            }
            if (pendingBytes is not null)
            {
                var pending = DesktopTrainSyncProtocol.ReadBatch(pendingBytes);
                var trains = pending.Trains.Select(change =>
                {
                    var placement = change.Placement;
                    // Changes without a placement, or whose placement holds, pass through
                    // unchanged.
                    if (placement is null || holds(placement)) return change;
                    dropped.Add(change.TrainId);
                    return change with { Placement = null };
                }).ToImmutableArray();
                if (dropped.Count != 0)
                {
                    // The rewritten batch gets a fresh operation id and a cleared last_reason. A
                    // receipt for the old id then finds no batch in FinishAsync and is ignored.
                    var replacement = new DesktopTrainSyncBatch(Guid.NewGuid(), trains);
                    Execute(db, transaction,
                        "UPDATE batches SET operation_id=$operation,payload=$payload,last_reason=NULL WHERE layout_id=$layout",
                        ("$operation", Id(replacement.OperationId)), ("$payload", DesktopTrainSyncProtocol.Write(replacement)),
                        ("$layout", Id(layoutId)));
                }
            }
            // Only live desired rows with a placement are checked. Their revision is left as is,
            // so a batch carrying that revision still clears them on completion.
            foreach (var (trainId, desiredValue) in ReadDesired(transaction, layoutId))
                if (!desiredValue.Removed && DesktopTrainSyncProtocol.ReadState(desiredValue.State!) is { Placement: { } placement } state && !holds(placement))
                {
                    dropped.Add(trainId);
                    Execute(db, transaction,
                        "UPDATE desired SET state=$state WHERE layout_id=$layout AND train_id=$train",
                        ("$state", DesktopTrainSyncProtocol.StateBytes(state with { Placement = null })),
                        ("$layout", Id(layoutId)), ("$train", Id(trainId)));
                }
            transaction.Commit();
            return dropped.Count;
        }, cancellationToken);
    }

    /// <summary>
    /// Stores a reason on the batch with the given operation id; if no batch has that id, the
    /// update matches no rows and nothing happens.
    /// </summary>
    internal Task NoteAsync(Guid operationId, string reason, CancellationToken cancellationToken = default)
    {
        if (operationId == Guid.Empty || string.IsNullOrWhiteSpace(reason) || reason.Length > MaximumReasonLength) throw Invalid();
        return RunAsync(() =>
        {
            Execute(db, null, "UPDATE batches SET last_reason=$reason WHERE operation_id=$operation",
                ("$reason", reason), ("$operation", Id(operationId)));
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Reports the revision counter and row counts for one layout along with its waiting batch, if
    /// any. Throws when the layout is missing or belongs to another organization.
    /// </summary>
    internal Task<DesktopTrainSyncStoreStatus> ReadStatusAsync(Guid organizationId, Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        if (organizationId == Guid.Empty || layoutId == Guid.Empty) throw Invalid();
        return RunAsync(() =>
        {
            RequireLayout(null, organizationId, layoutId);
            using var command = SessionStatisticsSql.Command(db, null,
                "SELECT next_revision,\n" +
                "  (SELECT COUNT(*) FROM accepted WHERE layout_id=$layout),\n" +
                "  (SELECT COUNT(*) FROM desired WHERE layout_id=$layout),\n" +
                "  (SELECT COUNT(*) FROM batches WHERE layout_id=$layout),\n" +
                "  (SELECT operation_id FROM batches WHERE layout_id=$layout),\n" +
                "  (SELECT last_reason FROM batches WHERE layout_id=$layout)\n" +
                "FROM layouts WHERE layout_id=$layout", ("$layout", Id(layoutId)));
            using var reader = command.ExecuteReader();
            if (!reader.Read()) throw Invalid();
            // Counts are converted with checked casts, so a count beyond int range throws instead
            // of wrapping.
            return new DesktopTrainSyncStoreStatus(reader.GetInt64(0), checked((int)reader.GetInt64(1)),
                checked((int)reader.GetInt64(2)), checked((int)reader.GetInt64(3)),
                reader.IsDBNull(4) ? null : Guid.Parse(reader.GetString(4)),
                reader.IsDBNull(5) ? null : reader.GetString(5));
        }, cancellationToken);
    }

    /// <summary>
    /// Creates a batch for the layout only when none exists and desired is non-empty. It takes at
    /// most 500 rows, oldest revision first and then by train id, so equal revisions come in a
    /// stable order.
    /// </summary>
    private void EnsureBatch(SqliteTransaction transaction, Guid organizationId, Guid layoutId)
    {
        using (var count = SessionStatisticsSql.Command(db, transaction,
            "SELECT COUNT(*) FROM batches WHERE layout_id=$layout", ("$layout", Id(layoutId))))
            if ((long)count.ExecuteScalar()! != 0) return;
        var desired = ReadDesired(transaction, layoutId).OrderBy(row => row.Value.Revision).ThenBy(row => row.Key)
            .Take(500).ToArray();
        if (desired.Length == 0) return;
        var trains = desired.Select(row => row.Value.Removed
            ? DesktopTrainSyncChange.Removal(row.Key, row.Value.Revision, row.Value.AbsorbedInto)
            : DesktopTrainSyncChange.Upsert(DesktopTrainSyncProtocol.ReadState(row.Value.State!), row.Value.Revision)).ToImmutableArray();
        var batch = new DesktopTrainSyncBatch(Guid.NewGuid(), trains);
        Execute(db, transaction,
            "INSERT INTO batches(operation_id,organization_id,layout_id,payload,last_reason)\n" +
            "VALUES($operation,$organization,$layout,$payload,NULL)", ("$operation", Id(batch.OperationId)),
            ("$organization", Id(organizationId)), ("$layout", Id(layoutId)), ("$payload", DesktopTrainSyncProtocol.Write(batch)));
    }

    /// <summary>
    /// Returns the layout's current next_revision and stores it plus one. The range check keeps the
    /// increment from overflowing; a value of 1 returns 1 and stores 2.
    /// </summary>
    private long NextRevision(SqliteTransaction transaction, Guid layoutId)
    {
        long revision;
        using (var read = SessionStatisticsSql.Command(db, transaction,
            "SELECT next_revision FROM layouts WHERE layout_id=$layout", ("$layout", Id(layoutId))))
            revision = (long)(read.ExecuteScalar() ?? throw Invalid());
        if (revision is < 1 or >= long.MaxValue) throw new InvalidDataException("desktop_train_sync_revision_exhausted");
        Execute(db, transaction, "UPDATE layouts SET next_revision=$next WHERE layout_id=$layout",
            ("$next", checked(revision + 1)), ("$layout", Id(layoutId)));
        return revision;
    }

    /// <summary>
    /// Maps train id to the stored state bytes for one layout.
    /// </summary>
    private Dictionary<Guid, byte[]> ReadAccepted(SqliteTransaction transaction, Guid layoutId)
    {
        var result = new Dictionary<Guid, byte[]>();
        using var command = SessionStatisticsSql.Command(db, transaction,
            "SELECT train_id,state FROM accepted WHERE layout_id=$layout", ("$layout", Id(layoutId)));
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Guid.Parse(reader.GetString(0)), (byte[])reader[1]);
        return result;
    }

    /// <summary>
    /// Maps train id to its pending change; removed is stored as 0 or 1, and state and
    /// absorbed_into may be null.
    /// </summary>
    private Dictionary<Guid, Desired> ReadDesired(SqliteTransaction transaction, Guid layoutId)
    {
        var result = new Dictionary<Guid, Desired>();
        using var command = SessionStatisticsSql.Command(db, transaction,
            "SELECT train_id,revision,removed,state,absorbed_into FROM desired WHERE layout_id=$layout", ("$layout", Id(layoutId)));
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Guid.Parse(reader.GetString(0)), new Desired(reader.GetInt64(1), reader.GetInt64(2) == 1,
            reader.IsDBNull(3) ? null : (byte[])reader[3], reader.IsDBNull(4) ? null : Guid.Parse(reader.GetString(4))));
        return result;
    }

    /// <summary>
    /// Throws unless the layout exists and its stored organization parses to organizationId; a
    /// missing row and a foreign organization give the same error.
    /// </summary>
    private void RequireLayout(SqliteTransaction? transaction, Guid organizationId, Guid layoutId)
    {
        using var command = SessionStatisticsSql.Command(db, transaction,
            "SELECT organization_id FROM layouts WHERE layout_id=$layout", ("$layout", Id(layoutId)));
        if (command.ExecuteScalar() is not string actual || !Guid.TryParse(actual, out var parsed) || parsed != organizationId)
            throw new InvalidDataException("desktop_train_sync_layout_unknown");
    }

    /// <summary>
    /// Limits accepted plus desired rows for a layout to twice MaximumTrainsPerLayout, since one
    /// train can have a row in each.
    /// </summary>
    private void RequireCapacity(SqliteTransaction transaction, Guid layoutId)
    {
        using var command = SessionStatisticsSql.Command(db, transaction,
            "SELECT (SELECT COUNT(*) FROM accepted WHERE layout_id=$layout)\n" +
            "     + (SELECT COUNT(*) FROM desired WHERE layout_id=$layout)", ("$layout", Id(layoutId)));
        if ((long)command.ExecuteScalar()! > MaximumTrainsPerLayout * 2L) throw Capacity();
    }

    /// <summary>
    /// Waits for gate, honoring cancellation only while waiting; once acquired, work runs
    /// synchronously to completion and gate is always released.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { ObjectDisposedException.ThrowIf(disposed, this); return work(); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Ids are stored as 36-character hyphenated text, the format Guid.Parse reads back.
    /// </summary>
    private static string Id(Guid id) => id.ToString("D");
    private static InvalidDataException Invalid() => new("desktop_train_sync_invalid");
    private static InvalidDataException Capacity() => new("desktop_train_sync_capacity");

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object Value)[] values)
    {
        using var command = SessionStatisticsSql.Command(connection, transaction, sql, values);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes gate so disposal waits for running work. A second call returns without disposing
    /// again, and gate itself is not disposed, so later calls fail in RunAsync instead.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed) return;
            disposed = true;
            await db.DisposeAsync().ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// In-memory copy of one desired row as returned by ReadDesired.
    /// </summary>
    private sealed record Desired(long Revision, bool Removed, byte[]? State, Guid? AbsorbedInto);
}
