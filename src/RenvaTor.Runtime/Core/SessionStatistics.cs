/*
 * Checks that the statistics tables exist in exactly the expected form, and that a session_logs
 * table with the required columns exists. Prepare reads a plan of missing DDL first and prepares
 * the usage schema. It then applies the plan inside one Commit and plans again within the same
 * transaction, requiring an empty result. SessionStatisticsSql builds parameterized commands for
 * callers. SessionStatisticsState carries one session's counters and final payload, and rejects
 * any state that breaks its rules.
 */
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal static class SessionStatisticsSchema
{
    /// <summary>
    /// Created only when session_logs is absent and neither owned table exists; its columns are the
    /// same nine that an existing session_logs must contain.
    /// </summary>
    private const string Logs = "CREATE TABLE session_logs (\n  id TEXT PRIMARY KEY, layout_id TEXT NOT NULL, started_at TEXT, ended_at TEXT, duration_minutes REAL,\n  turnouts_thrown INTEGER DEFAULT 0, routes_set INTEGER DEFAULT 0, trains_operated INTEGER DEFAULT 0, total_scale_miles REAL DEFAULT 0)";
    /// <summary>
    /// Order matters because plan statements run in this order: the actions table references the
    /// sessions table, which references the usage sessions table.
    /// </summary>
    private static readonly (string Name, string Sql)[] Owned = [("rcd_stats_v1_sessions", "CREATE TABLE rcd_stats_v1_sessions (\n  session_id TEXT NOT NULL PRIMARY KEY REFERENCES rcd_usage_v1_sessions(session_id), state_json TEXT NOT NULL)"), ("rcd_stats_v1_actions", "CREATE TABLE rcd_stats_v1_actions (\n  action_id TEXT NOT NULL PRIMARY KEY, session_id TEXT NOT NULL REFERENCES rcd_stats_v1_sessions(session_id), kind TEXT NOT NULL)")];

    internal static void Prepare(WorkingStoreDatabase database) => database.ExecuteExclusive(() =>
    {
        var plan = database.Read(Plan);
        // The usage schema is prepared before any statistics DDL runs, so the table that
        // rcd_stats_v1_sessions references exists first.
        SessionUsageSchema.Prepare(database);
        if (plan.Count > 0) database.Commit((db, tx) =>
        {
            foreach (var sql in plan)
                using (var command = SessionStatisticsSql.Command(db, tx, sql)) command.ExecuteNonQuery();
            // Planning again on the same transaction confirms the applied DDL now matches;
            // anything still missing is an error rather than a partial schema.
            if (Plan(db, tx).Count > 0) throw new InvalidDataException("Statistics schema preparation did not converge.");
        });
        return true;
    });

    private static List<string> Plan(SqliteConnection db) => Plan(db, null);
    /// <summary>
    /// Returns the DDL still needed, and an empty list when storage already matches. It never
    /// alters an existing object; a mismatch throws instead.
    /// </summary>
    private static List<string> Plan(SqliteConnection db, SqliteTransaction? tx)
    {
        var plan = new List<string>(); var present = 0;
        foreach (var (name, sql) in Owned)
        {
            using var exists = SessionStatisticsSql.Command(db, tx, "SELECT sql FROM sqlite_master WHERE name=$name COLLATE NOCASE", ("$name", name));
            var value = exists.ExecuteScalar(); if (value is null) { plan.Add(sql); continue; }
            // The comparison ignores only whitespace, so a differing column, constraint or letter
            // case is rejected.
            if (value is not string actual || Normalize(actual) != Normalize(sql)) throw new InvalidDataException("Statistics storage has an unsupported schema.");
            present++;
        }
        // All or none: if only the sessions table exists, present is 1 of 2 and this throws
        // instead of creating the actions table.
        if (present != 0 && present != Owned.Length) throw new InvalidDataException("Statistics storage is incomplete.");
        using var legacy = SessionStatisticsSql.Command(db, tx, "SELECT type FROM sqlite_master WHERE name='session_logs' COLLATE NOCASE"); var legacyValue = legacy.ExecuteScalar();
        // A missing session_logs is created only on fresh storage; if owned tables already exist,
        // its absence is treated as damage.
        if (legacyValue is null) { if (present != 0) throw new InvalidDataException("Existing statistics storage has lost its session logs; state is preserved."); plan.Add(Logs); return plan; }
        if (legacyValue is not string kind || kind != "table") throw new InvalidDataException("Session logs are not a real table.");
        using var pragma = SessionStatisticsSql.Command(db, tx, "PRAGMA table_info(session_logs)"); using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var idPrimary = false;
        // In table_info output, column 1 is the column name and column 5 is the primary key
        // position, so 1 means id is the first key column.
        while (reader.Read()) { columns.Add(reader.GetString(1)); if (reader.GetString(1).Equals("id", StringComparison.OrdinalIgnoreCase) && reader.GetInt64(5) == 1) idPrimary = true; }
        // Extra columns are allowed; only these nine names and the id key are required.
        if (!idPrimary || new[] { "id", "layout_id", "started_at", "ended_at", "duration_minutes", "turnouts_thrown", "routes_set", "trains_operated", "total_scale_miles" }.Any(c => !columns.Contains(c))) throw new InvalidDataException("Existing session logs are missing the required shape; history is preserved.");
        return plan;
    }
    /// <summary>
    /// Splitting on default(char[]) splits on every whitespace character, so "(\n  id" becomes "(
    /// id".
    /// </summary>
    private static string Normalize(string sql) => string.Join(' ', sql.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}

internal static class SessionStatisticsSql
{
    /// <summary>
    /// The caller owns and disposes the returned command; tx may be null for reads outside a
    /// transaction.
    /// </summary>
    internal static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object Value)[] values)
    {
        var command = db.CreateCommand(); command.Transaction = tx; command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }
    internal static void WriteOne(SqliteConnection db, SqliteTransaction tx, string sql, params (string Name, object Value)[] values)
    {
        using var command = Command(db, tx, sql, values);
        // A write matching zero rows, or more than one, becomes an error instead of passing
        // silently.
        if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("Session statistics write did not affect exactly one row.");
    }
}

internal sealed record SessionStatisticsState
{
    public Guid SessionId { get; init; } public Guid LayoutId { get; init; } public Guid BindingId { get; init; }
    public DateTimeOffset StartedAt { get; init; } public DateTimeOffset? EndedAt { get; set; }
    public int TurnoutsThrown { get; set; } public int RoutesSet { get; set; } public int TrainsOperated { get; set; }
    public long AcceptedActions { get; set; } public Guid? ChangeId { get; set; } public string? FinalPayload { get; set; } public bool Acknowledged { get; set; }
    /// <summary>
    /// A minute is 600,000,000 ticks (10,000,000 per second × 60), so 90 seconds gives 1.5. An open
    /// session yields 0, and a negative span is clamped to 0.
    /// </summary>
    internal decimal DurationMinutes => EndedAt is not { } end ? 0M : Math.Max(0M, (decimal)(end.UtcTicks - StartedAt.UtcTicks) / 600_000_000M);
    /// <summary>
    /// Flags the case where DurationMinutes was clamped because the end precedes the start.
    /// </summary>
    internal bool ClockRegressed => EndedAt is { } end && end < StartedAt;
    internal void Validate(Guid layout, Guid session)
    {
        UsageJson.RequireUtc(StartedAt); if (EndedAt is { } end) UsageJson.RequireUtc(end);
        // The counter sum is cast to long so adding three large ints cannot overflow; for example,
        // 3 turnouts, 2 routes and 1 train require at least 6 accepted actions. An open session
        // must carry no change id, payload or acknowledgement, and an ended one needs both a
        // change id and a payload.
        if (session == Guid.Empty || SessionId != session || LayoutId != layout || BindingId == Guid.Empty || TurnoutsThrown < 0 || RoutesSet < 0 || TrainsOperated < 0 || AcceptedActions < (long)TurnoutsThrown + RoutesSet + TrainsOperated || (ChangeId is not null && ChangeId.Value == Guid.Empty) || (EndedAt is null && (ChangeId is not null || FinalPayload is not null || Acknowledged)) || (EndedAt is not null && (ChangeId is null || FinalPayload is null))) throw new InvalidDataException("Session statistics are malformed or outside the mounted scope.");
        // The stored payload must equal, exactly as a string, what SessionStatisticsPayload.Write
        // produces for this state now.
        if (EndedAt is not null && FinalPayload != SessionStatisticsPayload.Write(this)) throw new InvalidDataException("Final session statistics disagree with the retained payload.");
    }
}
