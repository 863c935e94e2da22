/*
 * Creates and checks the SQLite schema for session usage storage, and defines the stored usage
 * state with its consistency rules. Prepare runs inside ExecuteExclusive: it reads whether the
 * usage objects already exist, prepares the session storage schema, then creates all usage objects
 * in one committed transaction only when none were found. A schema that is partial or differs from
 * the expected text is reported as an error, not repaired.
 */
namespace RenvaTor.Runtime.Core;
using Microsoft.Data.Sqlite;
using static UsageJson;

internal static class SessionUsageSchema
{
    /// <summary>
    /// Order matters: the sessions table is created before the index and the batches table that
    /// reference it.
    /// </summary>
    private static readonly (string Name, string Sql)[] Objects =
    [
        ("rcd_usage_v1_sessions", "CREATE TABLE rcd_usage_v1_sessions (\n  session_id TEXT NOT NULL PRIMARY KEY, active INTEGER NOT NULL CHECK(active IN (0,1)), state_json TEXT NOT NULL)"),
        ("rcd_usage_v1_active", "CREATE UNIQUE INDEX rcd_usage_v1_active ON rcd_usage_v1_sessions(active) WHERE active=1"),
        ("rcd_usage_v1_batches", "CREATE TABLE rcd_usage_v1_batches (\n  batch_id TEXT NOT NULL PRIMARY KEY, session_id TEXT NOT NULL REFERENCES rcd_usage_v1_sessions(session_id),\n  change_id TEXT NOT NULL UNIQUE, payload_json TEXT NOT NULL, payload_sha256 TEXT NOT NULL,\n  acknowledged INTEGER NOT NULL CHECK(acknowledged IN (0,1)))"),
    ];

    internal static void Prepare(WorkingStoreDatabase database) =>
        database.ExecuteExclusive(() =>
        {
            var complete = database.Read(Validate);
            SessionStorageSchema.Prepare(database);
            // A true result means all three objects exist and match, so nothing is created.
            if (!complete)
                database.Commit((db, tx) =>
                {
                    foreach (var o in Objects)
                        using (var c = db.CreateCommand())
                        {
                            c.Transaction = tx;
                            c.CommandText = o.Sql;
                            c.ExecuteNonQuery();
                        }
                });
            return true;
        });

    private static bool Validate(SqliteConnection db)
    {
        var found = 0;
        foreach (var o in Objects)
            using (var c = db.CreateCommand())
            {
                c.CommandText = "SELECT sql FROM sqlite_master WHERE name=$name COLLATE NOCASE"; c.Parameters.AddWithValue("$name", o.Name);
                // A missing object is skipped, and a present one must match after whitespace
                // normalization, so an extra newline passes but any other text change throws.
                var sql = c.ExecuteScalar(); if (sql is null) continue; if (sql is not string storedSql || Normalize(storedSql) != Normalize(o.Sql)) throw new InvalidDataException("Usage storage has an unsupported schema; state is preserved."); found++;
            }
        // For example, finding 2 of 3 objects throws instead of creating only the missing one.
        if (found != 0 && found != Objects.Length) throw new InvalidDataException("Usage storage schema is incomplete; state is preserved.");
        return found != 0;
    }

    /// <summary>
    /// A null separator array splits on any whitespace, so "(\n  session_id" becomes "(
    /// session_id".
    /// </summary>
    private static string Normalize(string sql) => string.Join(' ', sql.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
}
internal sealed record SessionUsageState
{
    public Guid SessionId { get; init; }
    public Guid LayoutId { get; init; }
    public Guid BindingId { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; set; }
    public long LastTick { get; set; }
    public string LastTickDigest { get; set; } = "";
    public Guid? LastTickBatchId { get; set; }
    public Guid? EndBatchId { get; set; }
    public decimal SecondsSinceFlush { get; set; }
    public long UnresolvableUnitTicks { get; set; }
    public SortedDictionary<Guid, UsageAccrual> Units { get; init; } = new();

    internal void Validate(Guid session, Guid layout)
    {
        RequireUtc(StartedAt);
        if (EndedAt is { } endedAt)
            RequireUtc(endedAt);
        // LastTick 0 requires an empty digest and a positive LastTick requires one passing
        // IsDigest, while EndBatchId is allowed only once EndedAt is set.
        if (SessionId != session || LayoutId != layout || session == Guid.Empty || layout == Guid.Empty || BindingId == Guid.Empty || LastTick < 0 || LastTickDigest is null || LastTick == 0 && LastTickDigest != "" || LastTick > 0 && !IsDigest(LastTickDigest) || SecondsSinceFlush < 0m || UnresolvableUnitTicks < 0 || Units is null || LastTickBatchId == Guid.Empty || EndBatchId == Guid.Empty && EndBatchId is not null || EndedAt is null && EndBatchId is not null)
            throw new InvalidDataException("Usage state is invalid or outside the mounted scope.");
        // Before the first tick, the state must hold no accruals, pending seconds or batch ids.
        if (LastTick == 0 && (Units.Count != 0 || SecondsSinceFlush != 0m || UnresolvableUnitTicks != 0
            || LastTickBatchId is not null || EndBatchId is not null))
            throw new InvalidDataException("Unticked usage state contains activity.");
        foreach (var (id, state) in Units)
        {
            // Each accrual needs a non-empty id, non-negative miles and seconds, and a UTC
            // LastMotionAt.
            if (id == Guid.Empty || state is null || state.Miles < 0m || state.Seconds < 0m)
                throw new InvalidDataException("Usage accrual is invalid.");
            RequireUtc(state.LastMotionAt);
        }
    }
}
