/*
 * Keeps a per-organization record of install milestones in a private SQLite file that outlives the
 * process. Open creates or checks the file, turns on WAL, creates the schema or upgrades a
 * version-1 file in place, and runs an integrity check before handing out the store. A milestone
 * is inserted once in the waiting state by RecordAsync. While it waits, SettleClicksAsync can land
 * its click count once and NoteAsync can update its reason. CompleteAsync then sets it to recorded
 * or refused. Every query method shares one connection behind a single-slot semaphore, and
 * DisposeAsync takes the same semaphore.
 */
using System.Collections.Immutable;
using System.Data;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Clicks defaults to null and ClicksSettled to true, which matches a row that never carries a
/// click snapshot.
/// </summary>
internal sealed record InstallMilestoneRow(
    Guid OrganizationId, string Milestone, DateTimeOffset OccurredAtUtc,
    Guid? LayoutId, string State, string? LastReason,
    int? Clicks = null, bool ClicksSettled = true);

internal sealed class InstallMilestoneStore : IAsyncDisposable
{
    /// <summary>
    /// These strings must match the state CHECK list in Schema; CompleteAsync accepts only Recorded
    /// or Refused, so a row gets Waiting only from the insert in RecordAsync.
    /// </summary>
    internal const string Waiting = "waiting";
    internal const string Recorded = "recorded";
    internal const string Refused = "refused";
    /// <summary>
    /// Enforced across all organizations: RecordAsync counts rows after inserting and before
    /// committing, and ReadKnownAsync reads one row past this limit to detect an oversized file.
    /// </summary>
    internal const int MaximumRows = 4096;
    /// <summary>
    /// Kept equal to the length(last_reason)&lt;=128 CHECK, so oversized reasons are rejected in C#
    /// before SQLite would reject them.
    /// </summary>
    internal const int MaximumReasonLength = 128;
    private const string FileName = "install-milestones.db";
    private const int SchemaVersion = 2;
    // A version-1 file (pre-click snapshot) is upgraded forward in place: only
    // install_sequence milestones are born unsettled, so every v1 row predates
    // the field and settles as written (the default of 1).
    private const string UpgradeFromVersion1 =
        """
        ALTER TABLE milestones ADD COLUMN clicks INTEGER CHECK(clicks IS NULL OR (clicks>=0 AND clicks<=10000));
        ALTER TABLE milestones ADD COLUMN clicks_settled INTEGER NOT NULL DEFAULT 1 CHECK(clicks_settled IN (0,1));
        UPDATE identity SET schema_version=2 WHERE singleton=1;
        """;
    /// <summary>
    /// The primary key allows one row per organization and milestone, and the final CHECK makes
    /// first_sign_in the only milestone without a layout. The partial index covers only rows that
    /// are still waiting.
    /// </summary>
    private const string Schema =
        """
        CREATE TABLE identity(singleton INTEGER PRIMARY KEY CHECK(singleton=1), kind TEXT NOT NULL CHECK(kind='install-milestones'),
          schema_version INTEGER NOT NULL) STRICT;
        CREATE TABLE milestones(organization_id TEXT NOT NULL, milestone TEXT NOT NULL
            CHECK(milestone IN ('first_sign_in','first_session','first_simulated_movement','first_physical_movement')),
          occurred_ticks INTEGER NOT NULL CHECK(occurred_ticks>0), layout_id TEXT,
          state TEXT NOT NULL CHECK(state IN ('waiting','recorded','refused')), last_reason TEXT CHECK(last_reason IS NULL OR length(last_reason)<=128),
          clicks INTEGER CHECK(clicks IS NULL OR (clicks>=0 AND clicks<=10000)),
          clicks_settled INTEGER NOT NULL DEFAULT 1 CHECK(clicks_settled IN (0,1)),
          PRIMARY KEY(organization_id,milestone),
          CHECK((milestone='first_sign_in' AND layout_id IS NULL) OR (milestone<>'first_sign_in' AND layout_id IS NOT NULL))) STRICT;
        CREATE INDEX waiting_milestones ON milestones(organization_id,occurred_ticks) WHERE state='waiting';
        """;

    private readonly SqliteConnection db;
    /// <summary>
    /// Serializes every query and disposal on the single connection, which must not run two
    /// commands at once.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private bool disposed;

    private InstallMilestoneStore(SqliteConnection db) { this.db = db; }

    /// <summary>
    /// The order matters: the file is created empty if absent because the connection opens in
    /// ReadWrite mode, which does not create files. The main file and any leftover journal, WAL or
    /// shared-memory sidecar are checked before SQLite opens them.
    /// </summary>
    internal static InstallMilestoneStore Open(string directory)
    {
        WorkingStoreFiles.RequireDirectory(directory);
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) using (WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew)) { }
        WorkingStoreFiles.RequireFile(path, false);
        foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
            if (File.Exists(path + suffix)) WorkingStoreFiles.RequireFile(path + suffix, true);

        // Pooling is off so that disposing the connection closes the file. DefaultTimeout is one
        // second, and Windows uses the long-path VFS.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = SqliteFilePath.Native(path), Mode = SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private, Pooling = false, DefaultTimeout = 1,
            Vfs = OperatingSystem.IsWindows() ? "win32-longpath" : null,
        }.ToString());
        // Any failure below disposes the connection before rethrowing, so a rejected file is never
        // left open.
        try
        {
            db.Open();
            Execute(db, null, "PRAGMA trusted_schema=OFF; PRAGMA synchronous=FULL;");
            using var wal = SessionStatisticsSql.Command(db, null, "PRAGMA journal_mode=WAL");
            if (!string.Equals(wal.ExecuteScalar() as string, "wal", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("install_milestones_wal_unavailable");
            using var schemaCount = SessionStatisticsSql.Command(db, null, "SELECT COUNT(*) FROM sqlite_schema WHERE type='table'");
            // A file with no tables is treated as freshly created. The schema and identity row are
            // written in one transaction, so a crash cannot leave a half-built schema.
            if ((long)schemaCount.ExecuteScalar()! is 0)
            {
                using var tx = db.BeginTransaction();
                Execute(db, tx, Schema);
                Execute(db, tx, "INSERT INTO identity VALUES(1,'install-milestones',$version)", ("$version", SchemaVersion));
                tx.Commit();
            }
            using var version = SessionStatisticsSql.Command(db, null, "SELECT schema_version FROM identity WHERE singleton=1 AND kind='install-milestones'");
            var versionValue = version.ExecuteScalar();
            // Version 1 is upgraded by its script, which also writes version 2, so the value is
            // not read again. Version 2 passes, and anything else, including a missing identity
            // row (null), is rejected.
            if (versionValue is 1L)
            {
                using var tx = db.BeginTransaction();
                Execute(db, tx, UpgradeFromVersion1);
                tx.Commit();
            }
            else if (versionValue is not (long)SchemaVersion) throw new InvalidDataException("install_milestones_identity_mismatch");
            using var integrity = SessionStatisticsSql.Command(db, null, "PRAGMA quick_check");
            if (!string.Equals(integrity.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                throw new InvalidDataException("install_milestones_integrity_failed");
            return new InstallMilestoneStore(db);
        }
        catch { db.Dispose(); throw; }
    }

    /// <summary>
    /// Arguments are checked before entering the gate, and the timestamp must be UTC with an offset
    /// of zero. It returns true only when a new row was created. If the pair already exists, DO
    /// NOTHING keeps the first occurrence time and state unchanged.
    /// </summary>
    internal Task<bool> RecordAsync(
        Guid organizationId, string milestone, DateTimeOffset occurredAtUtc, Guid? layoutId,
        CancellationToken cancellationToken = default)
    {
        if (organizationId == Guid.Empty || !InstallMilestoneProtocol.Valid(milestone, layoutId)
            || occurredAtUtc.UtcTicks <= 0 || occurredAtUtc.Offset != TimeSpan.Zero)
            throw new InvalidDataException("install_milestone_invalid");
        return RunAsync(() =>
        {
            using var tx = db.BeginTransaction();
            using var insert = SessionStatisticsSql.Command(db, tx,
                """
                INSERT INTO milestones(organization_id,milestone,occurred_ticks,layout_id,state,last_reason,clicks,clicks_settled)
                VALUES($organization,$milestone,$ticks,$layout,'waiting',NULL,NULL,$settled)
                ON CONFLICT(organization_id,milestone) DO NOTHING
                """,
                ("$organization", organizationId.ToString("D")), ("$milestone", milestone),
                ("$ticks", occurredAtUtc.UtcTicks), ("$layout", layoutId?.ToString("D") ?? (object)DBNull.Value),
                // Only install_sequence milestones can carry a click snapshot; every
                // other one is decidable at record time, so it is settled from birth.
                ("$settled", InstallMilestoneProtocol.CountsClicks(milestone) ? 0L : 1L));
            // ExecuteNonQuery reports 0 rows when the conflict clause skipped the insert.
            var inserted = insert.ExecuteNonQuery() is 1;
            using var count = SessionStatisticsSql.Command(db, tx, "SELECT COUNT(*) FROM milestones");
            // Example: with 4096 rows, a new milestone makes 4097 and this throws; the transaction
            // is disposed uncommitted, so the insert rolls back. A duplicate leaves the count at
            // 4096 and succeeds.
            if ((long)count.ExecuteScalar()! > MaximumRows) throw new InvalidDataException("install_milestones_capacity");
            tx.Commit();
            return inserted;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns every organization and milestone pair across the whole file; reading a 4097th row
    /// throws instead of returning a truncated list.
    /// </summary>
    internal Task<ImmutableArray<(Guid OrganizationId, string Milestone)>> ReadKnownAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() =>
        {
            var rows = ImmutableArray.CreateBuilder<(Guid OrganizationId, string Milestone)>();
            using var command = SessionStatisticsSql.Command(db, null, "SELECT organization_id,milestone FROM milestones LIMIT $limit",
                ("$limit", MaximumRows + 1));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (rows.Count is MaximumRows) throw new InvalidDataException("install_milestones_capacity");
                rows.Add((Guid.Parse(reader.GetString(0)), reader.GetString(1)));
            }
            return rows.ToImmutable();
        }, cancellationToken);

    internal Task<ImmutableArray<InstallMilestoneRow>> ReadWaitingAsync(
        Guid organizationId, CancellationToken cancellationToken = default) =>
        ReadAsync("WHERE organization_id=$organization AND state='waiting'", organizationId, cancellationToken);

    internal Task<ImmutableArray<InstallMilestoneRow>> ReadAllAsync(
        Guid organizationId, CancellationToken cancellationToken = default) =>
        ReadAsync("WHERE organization_id=$organization", organizationId, cancellationToken);

    /// <summary>
    /// The filter is always one of the two fixed strings from the callers above, never outside
    /// input. LIMIT 8 is above the four milestone names the schema allows per organization, so no
    /// row of that organization is cut off.
    /// </summary>
    private Task<ImmutableArray<InstallMilestoneRow>> ReadAsync(
        string filter, Guid organizationId, CancellationToken cancellationToken) =>
        RunAsync(() =>
        {
            var rows = ImmutableArray.CreateBuilder<InstallMilestoneRow>();
            using var command = SessionStatisticsSql.Command(db, null,
                "SELECT milestone,occurred_ticks,layout_id,state,last_reason,clicks,clicks_settled FROM milestones " + filter + "\n" +
                "ORDER BY occurred_ticks,milestone LIMIT 8", ("$organization", organizationId.ToString("D")));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var milestone = reader.GetString(0);
                Guid? layout = reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2));
                // Stored rows are checked against the same protocol rules as writes, and a
                // violation fails the whole read.
                if (!InstallMilestoneProtocol.Valid(milestone, layout)) throw new InvalidDataException("install_milestone_invalid");
                rows.Add(new InstallMilestoneRow(organizationId, milestone,
                    new DateTimeOffset(reader.GetInt64(1), TimeSpan.Zero),
                    layout, reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : checked((int)reader.GetInt64(5)),
                    reader.GetInt64(6) is 1));
            }
            return rows.ToImmutable();
        }, cancellationToken);

    // Lands the single set-once click snapshot for a milestone whose install
    // entry count was warming when it was taken. `AND clicks_settled=0` is
    // the whole set-once guarantee: a milestone carries at most one landing,
    // and this can never move a number that was already old. Returns whether
    // a row actually changed, so the caller replies truthfully.
    internal Task<bool> SettleClicksAsync(
        Guid organizationId, string milestone, int? clicks,
        CancellationToken cancellationToken = default)
    {
        // Only milestones that count clicks are accepted. A null count is allowed and settles the
        // row with no number.
        if (organizationId == Guid.Empty || !InstallMilestoneProtocol.CountsClicks(milestone)
            || clicks is < 0 or > 10000)
            throw new InvalidDataException("install_milestone_invalid");
        return RunAsync(() =>
        {
            using var command = SessionStatisticsSql.Command(db, null,
                "UPDATE milestones SET clicks=$clicks,clicks_settled=1\n" +
                "WHERE organization_id=$organization AND milestone=$milestone AND state='waiting' AND clicks_settled=0",
                ("$clicks", clicks ?? (object)DBNull.Value),
                ("$organization", organizationId.ToString("D")), ("$milestone", milestone));
            // False means the row is missing, is no longer waiting, or was already settled.
            return command.ExecuteNonQuery() is 1;
        }, cancellationToken);
    }

    /// <summary>
    /// The update has no state filter, so it also rewrites a row that was already recorded or
    /// refused. A null reason clears last_reason, and a missing row changes nothing without
    /// reporting it.
    /// </summary>
    internal Task CompleteAsync(
        Guid organizationId, string milestone, string state, string? reason,
        CancellationToken cancellationToken = default)
    {
        // && binds tighter than ||, so the length check runs only for a non-null reason.
        if (state is not (Recorded or Refused) || reason is not null && reason.Length > MaximumReasonLength)
            throw new InvalidDataException("install_milestone_invalid");
        return RunAsync(() =>
        {
            using var command = SessionStatisticsSql.Command(db, null,
                "UPDATE milestones SET state=$state,last_reason=$reason WHERE organization_id=$organization AND milestone=$milestone",
                ("$state", state), ("$reason", reason ?? (object)DBNull.Value),
                ("$organization", organizationId.ToString("D")), ("$milestone", milestone));
            command.ExecuteNonQuery();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Changes only the reason of a waiting row, leaving its state alone; completed or missing rows
    /// are left untouched.
    /// </summary>
    internal Task NoteAsync(
        Guid organizationId, string milestone, string reason,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(reason) || reason.Length > MaximumReasonLength)
            throw new InvalidDataException("install_milestone_invalid");
        return RunAsync(() =>
        {
            using var command = SessionStatisticsSql.Command(db, null,
                "UPDATE milestones SET last_reason=$reason WHERE organization_id=$organization AND milestone=$milestone AND state='waiting'",
                ("$reason", reason), ("$organization", organizationId.ToString("D")), ("$milestone", milestone));
            command.ExecuteNonQuery();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// The cancellation token only cancels the wait for the gate, and work runs synchronously once
    /// the gate is held. Checking disposed inside the gate means a concurrent DisposeAsync cannot
    /// close the connection mid-query.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { ObjectDisposedException.ThrowIf(disposed, this); return work(); }
        finally { gate.Release(); }
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string, object)[] values)
    {
        using var command = SessionStatisticsSql.Command(connection, transaction, sql, values);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// It waits without a token, so in-flight work finishes first. A second call returns early, and
    /// later calls through RunAsync throw ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try { if (disposed) return; disposed = true; await db.DisposeAsync().ConfigureAwait(false); }
        finally { gate.Release(); }
    }
}
