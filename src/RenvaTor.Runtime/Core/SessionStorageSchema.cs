/*
 * Brings the local_sessions and pending_changes tables and their layout/status index into the
 * expected shape. It adds missing columns and drops two named ones rather than rebuilding a table.
 * Prepare computes a plan in a read and returns the current generation at once if the plan is
 * empty. Otherwise it applies the plan in one Commit, plans again in the same transaction to
 * confirm convergence, and returns the generation that Commit produces. The optional checkpoint
 * callback is told when the commit is about to finish and when it has finished.
 */
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal static class SessionStorageSchema
{
    /// <summary>
    /// The full form already contains every column the ALTER steps add, so a freshly created table
    /// needs no further steps.
    /// </summary>
    private const string Sessions = "CREATE TABLE local_sessions (\n  creation_request_id TEXT NOT NULL UNIQUE, gameplay_session_id TEXT PRIMARY KEY,\n  ops_session_id TEXT NOT NULL UNIQUE, layout_id TEXT NOT NULL, name TEXT NOT NULL,\n  host_role TEXT NOT NULL DEFAULT '', era TEXT NOT NULL DEFAULT '', mode TEXT NOT NULL DEFAULT '',\n  status TEXT NOT NULL, created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL,\n  completed_at_utc TEXT, participant_id TEXT, participant_display_name TEXT,\n  participant_type TEXT, participant_authority_level TEXT, participant_joined_at_utc TEXT)";
    private const string Pending = "CREATE TABLE pending_changes (\n  id TEXT PRIMARY KEY, change_type INTEGER NOT NULL, payload_json TEXT NOT NULL, created_at TEXT NOT NULL,\n  sequence INTEGER NOT NULL DEFAULT 0, crew_authority_revision INTEGER, chain_previous_digest TEXT,\n  chain_digest TEXT, install_signature TEXT)";
    private const string Index = "CREATE INDEX ix_local_sessions_layout_status ON local_sessions(layout_id,status,updated_at_utc)";

    internal static long Prepare(WorkingStoreDatabase database, Action<SessionSchemaCheckpoint>? checkpoint = null) => database.ExecuteExclusive(() =>
    {
        var plan = database.Read(Plan);
        // When nothing is planned, no write happens and the checkpoint is never invoked.
        if (plan.Count == 0) return database.Generation;
        var generation = database.Commit((connection, transaction) =>
        {
            // Statements run in plan order, so a table is created or altered before its index is
            // created and before the sequence backfill runs.
            foreach (var sql in plan) using (var command = connection.CreateCommand()) { command.Transaction = transaction; command.CommandText = sql; command.ExecuteNonQuery(); }
            if (Plan(connection, transaction).Count > 0) throw new InvalidDataException("Session schema migration did not converge.");
            // BeforeCommit fires inside the commit delegate only after convergence is confirmed;
            // AfterCommit fires once Commit has returned.
            checkpoint?.Invoke(SessionSchemaCheckpoint.BeforeCommit);
        });
        checkpoint?.Invoke(SessionSchemaCheckpoint.AfterCommit);
        return generation;
    });

    private static List<string> Plan(SqliteConnection connection) => Plan(connection, null);

    private static List<string> Plan(SqliteConnection connection, SqliteTransaction? transaction)
    {
        var plan = new List<string>();
        var columns = Columns(connection, transaction, "local_sessions");
        if (columns is null) plan.Add(Sessions);
        else
        {
            Require(columns, "creation_request_id", "gameplay_session_id", "ops_session_id", "layout_id", "name", "status", "created_at_utc", "updated_at_utc", "completed_at_utc");
            // These two columns are dropped only when present, so running the plan again adds
            // nothing for them.
            foreach (var column in new[] { "plant_session_id", "richness" }) if (columns.Contains(column)) plan.Add("ALTER TABLE local_sessions DROP COLUMN " + column);
            // SQLite needs a default when adding a NOT NULL column; existing rows receive an empty
            // string.
            foreach (var column in new[] { "host_role", "era", "mode" }) if (!columns.Contains(column)) plan.Add("ALTER TABLE local_sessions ADD COLUMN " + column + " TEXT NOT NULL DEFAULT ''");
            foreach (var column in new[] { "participant_id", "participant_display_name", "participant_type", "participant_authority_level", "participant_joined_at_utc" }) if (!columns.Contains(column)) plan.Add("ALTER TABLE local_sessions ADD COLUMN " + column + " TEXT");
        }
        // If local_sessions is absent, the index cannot exist yet, so both the CREATE TABLE and
        // CREATE INDEX are queued, in that order.
        if (!HasExpectedIndex(connection, transaction)) plan.Add(Index);
        var pending = Columns(connection, transaction, "pending_changes");
        if (pending is null) plan.Add(Pending);
        else
        {
            Require(pending, "id", "change_type", "payload_json", "created_at");
            // The backfill only touches rows that received the default 0, so existing rows with
            // rowids 1, 2, 3 get sequence 1, 2, 3.
            if (!pending.Contains("sequence")) { plan.Add("ALTER TABLE pending_changes ADD COLUMN sequence INTEGER NOT NULL DEFAULT 0"); plan.Add("UPDATE pending_changes SET sequence=rowid WHERE sequence=0"); }
            foreach (var (column, value) in new[] { ("crew_authority_revision", "INTEGER"), ("chain_previous_digest", "TEXT"), ("chain_digest", "TEXT"), ("install_signature", "TEXT") })
                if (!pending.Contains(column)) plan.Add("ALTER TABLE pending_changes ADD COLUMN " + column + " " + value);
        }
        return plan;
    }

    private static HashSet<string>? Columns(SqliteConnection connection, SqliteTransaction? transaction, string table)
    {
        using var master = connection.CreateCommand(); master.Transaction = transaction; master.CommandText = "SELECT type FROM sqlite_master WHERE name=$name COLLATE NOCASE";
        master.Parameters.AddWithValue("$name", table); var kind = master.ExecuteScalar(); if (kind is null) return null;
        if (!string.Equals(kind as string, "table", StringComparison.Ordinal)) throw new InvalidDataException("Session storage name is not a table.");
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) result.Add(reader.GetString(1));
        return result;
    }

    private static void Require(HashSet<string> columns, params string[] required)
    {
        // Base columns are never added by migration; their absence stops the migration with the
        // data left untouched.
        if (required.Any(name => !columns.Contains(name))) throw new InvalidDataException("Existing operational table is missing required base columns; state is preserved.");
    }

    /// <summary>
    /// Returns false when the index is absent. It throws if the name is taken by another object or
    /// an index on a different table, or if the columns differ.
    /// </summary>
    private static bool HasExpectedIndex(SqliteConnection connection, SqliteTransaction? transaction)
    {
        using (var master = connection.CreateCommand())
        {
            master.Transaction = transaction;
            master.CommandText = "SELECT type,tbl_name FROM sqlite_master WHERE name='ix_local_sessions_layout_status' COLLATE NOCASE";
            using var result = master.ExecuteReader(); if (!result.Read()) return false;
            if (result.GetString(0) != "index" || !result.GetString(1).Equals("local_sessions", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Session index name belongs to another schema object.");
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA index_info(ix_local_sessions_layout_status)";
        using var reader = command.ExecuteReader();
        var actual = new List<string>();
        while (reader.Read()) actual.Add(reader.IsDBNull(2) ? "" : reader.GetString(2));
        // Order matters: an index on (status, layout_id, updated_at_utc) throws rather than being
        // recreated.
        if (!actual.SequenceEqual(["layout_id", "status", "updated_at_utc"], StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Existing session index has an unexpected column shape.");
        return true;
    }
}
