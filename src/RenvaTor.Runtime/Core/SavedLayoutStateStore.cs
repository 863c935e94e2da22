/*
 * Describes a saved layout state, how to give it a stable identity, and how to check and prepare
 * its SQLite table. Prepare runs inside ExecuteExclusive: it reads a plan of DDL statements,
 * returns the current Generation when the plan is empty, and otherwise applies the plan in one
 * commit and replans to confirm nothing is left. Plan and both Require methods depend on Columns,
 * which rejects any table shape it does not expect before they compare column names.
 * RequireReadable needs only the base columns, while RequirePrepared also needs both metadata
 * columns and a prepared lineage table.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>Saved, branchable working state within a selected WorkingStore.</summary>
internal sealed record SavedLayoutStateRecord(
	Guid Id,
	Guid LayoutId,
	string Name,
	string StateJson,
	string FastClockTime,
	bool IsCanonical,
	int SchemaVersion,
	DateTimeOffset? CapturedAtUtc)
{
	internal const int CurrentSchemaVersion = 2;
	internal const string UnsupportedVersion = "state_schema_version_unsupported";
	/// <summary>
	/// Accepts versions 0 through 2; 0 is the default that Prepare gives snapshot_schema_version,
	/// so rows from before that column existed still read, while -1 or 3 throws.
	/// </summary>
	internal static void RequireReadable(int schemaVersion)
	{
		if (schemaVersion is < 0 or > CurrentSchemaVersion)
			throw new InvalidDataException(UnsupportedVersion);
	}

	/// <summary>
	/// Replaces the generated ToString so Name, StateJson and FastClockTime never appear in logs or
	/// exception text.
	/// </summary>
	public override string ToString() =>
		$"SavedLayoutStateRecord {{ Id = {Id}, LayoutId = {LayoutId}, SchemaVersion = {SchemaVersion}, Payload = [redacted] }}";
}

internal static class SavedLayoutStateRecordIdentity
{
	internal static SavedLayoutStateRecord Normalize(SavedLayoutStateRecord record)
	{
		ArgumentNullException.ThrowIfNull(record);
		if (record.CapturedAtUtc is not { } moment) return record;
		long ticks = moment.UtcTicks;
		// Drops ticks below a millisecond and sets the offset to zero, e.g. UtcTicks 12345 becomes
		// 10000, so values that differ only below a millisecond normalize to equal records.
		return record with { CapturedAtUtc = new DateTimeOffset(ticks - ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero) };
	}

	internal static SavedCheckpointReference Reference(SavedLayoutStateRecord record)
	{
		ArgumentNullException.ThrowIfNull(record);
		// The digest covers every serialized property, so changing any field gives a different hex
		// string; the buffer is zeroed in finally even if hashing throws.
		byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(record);
		try { return new SavedCheckpointReference(record.Id, record.SchemaVersion, Convert.ToHexStringLower(SHA256.HashData(bytes))); }
		finally { CryptographicOperations.ZeroMemory(bytes); }
	}
}

internal static class SavedLayoutStateSchema
{
	private static readonly string[] BaseColumns = ["id", "layout_id", "name", "state_json", "fast_clock_time", "is_canonical"];
	private static readonly string[] MetadataColumns = ["snapshot_schema_version", "captured_at_utc"];
	private const string Create = """
CREATE TABLE saved_layout_state (
  id TEXT PRIMARY KEY, layout_id TEXT NOT NULL, name TEXT, state_json TEXT NOT NULL,
  fast_clock_time TEXT NOT NULL, is_canonical INTEGER NOT NULL,
  snapshot_schema_version INTEGER NOT NULL DEFAULT 0, captured_at_utc TEXT NOT NULL DEFAULT '')
""";

	internal static long Prepare(WorkingStoreDatabase database) => database.ExecuteExclusive(() =>
	{
		// Planning first lets an already prepared store return without opening a write
		// transaction.
		List<string> plan = database.Read(db => Plan(db));
		if (plan.Count == 0) return database.Generation;
		return database.Commit((db, tx) =>
		{
			foreach (string sql in plan)
			{
				using SqliteCommand command = Command(db, tx, sql);
				command.ExecuteNonQuery();
			}

			// Replanning inside the same transaction checks that the DDL left a shape needing no
			// further changes; otherwise the callback throws instead of returning.
			if (Plan(db, tx).Count != 0)
				throw new InvalidDataException("saved_state_schema_not_converged");
		});
	});

	internal static void RequirePrepared(SqliteConnection db, SqliteTransaction? tx = null)
	{
		(bool snapshot, bool captured) = RequireReadable(db, tx);
		if (!snapshot || !captured)
			throw new InvalidDataException("saved_state_storage_shape_invalid");
		AutomationCheckpointLineageSchema.RequirePrepared(db, tx);
	}

	internal static (bool Snapshot, bool Captured) RequireReadable(SqliteConnection db, SqliteTransaction? tx = null)
	{
		HashSet<string>? columns = Columns(db, tx);
		if (columns == null || BaseColumns.Any(column => !columns.Contains(column)))
			throw new InvalidDataException("saved_state_storage_shape_invalid");
		// Tells the caller which metadata columns exist, so an older table that lacks them can
		// still be read.
		return (columns.Contains(MetadataColumns[0]), columns.Contains(MetadataColumns[1]));
	}

	private static List<string> Plan(SqliteConnection db, SqliteTransaction? tx = null)
	{
		HashSet<string>? columns = Columns(db, tx);
		if (columns == null)
		{
			List<string> create = [Create];
			// When saved_layout_state is missing, the lineage table is created in the same plan,
			// but only if ExistsOrValidate reports that it is absent.
			if (!AutomationCheckpointLineageSchema.ExistsOrValidate(db, tx))
				create.Add("""
CREATE TABLE rc_automation_checkpoint_lineage (
  checkpoint_id TEXT PRIMARY KEY NOT NULL,
  layout_id TEXT NOT NULL,
  checkpoint_schema INTEGER NOT NULL,
  record_sha256 TEXT NOT NULL,
  metadata_version INTEGER NOT NULL,
  metadata_json TEXT NOT NULL
)
""");
			return create;
		}
		if (BaseColumns.Any(c => !columns.Contains(c)))
			throw new InvalidDataException("saved_state_storage_shape_invalid");
		var plan = new List<string>();
		// Each column is added with a default, so existing rows read as version 0 with an empty
		// capture time.
		if (!columns.Contains("snapshot_schema_version"))
			plan.Add("ALTER TABLE saved_layout_state ADD COLUMN snapshot_schema_version INTEGER NOT NULL DEFAULT 0");
		if (!columns.Contains("captured_at_utc"))
			plan.Add("ALTER TABLE saved_layout_state ADD COLUMN captured_at_utc TEXT NOT NULL DEFAULT ''");
		if (!AutomationCheckpointLineageSchema.ExistsOrValidate(db, tx))
			plan.Add("""
CREATE TABLE rc_automation_checkpoint_lineage (
  checkpoint_id TEXT PRIMARY KEY NOT NULL,
  layout_id TEXT NOT NULL,
  checkpoint_schema INTEGER NOT NULL,
  record_sha256 TEXT NOT NULL,
  metadata_version INTEGER NOT NULL,
  metadata_json TEXT NOT NULL
)
""");
		return plan;
	}

	// Exact SQLite type inspection without table-valued-function eponymous hazards.
	private static HashSet<string>? Columns(SqliteConnection db, SqliteTransaction? tx)
	{
		using SqliteCommand meta = Command(db, tx, "SELECT type,sql FROM sqlite_master WHERE name='saved_layout_state' COLLATE NOCASE");
		using (SqliteDataReader metaReader = meta.ExecuteReader())
		{
			// Returns null only when no schema object of that name exists, matched without regard
			// to case.
			if (!metaReader.Read()) return null;
			// Rejects views, indexes or triggers that use the name, entries with no SQL text, and
			// virtual tables.
			if (metaReader.GetString(0) != "table" ||
			    metaReader.IsDBNull(1) ||
			    metaReader.GetString(1).Contains("CREATE VIRTUAL TABLE", StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("saved_state_storage_shape_invalid");
		}
		// table_xinfo also lists hidden columns; ordinal 2 is the declared type, 5 the primary key
		// position and 6 the hidden flag.
		meta.CommandText = "PRAGMA table_xinfo(saved_layout_state)";
		var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		using (SqliteDataReader reader = meta.ExecuteReader())
		{
			bool sawPrimaryKey = false;
			while (reader.Read())
			{
				string name = reader.GetString(1);
				columns.Add(name);
				// A real column named rowid, _rowid_ or oid would shadow the implicit rowid, so it
				// is refused.
				if (name.Equals("rowid", StringComparison.OrdinalIgnoreCase) ||
				    name.Equals("_rowid_", StringComparison.OrdinalIgnoreCase) ||
				    name.Equals("oid", StringComparison.OrdinalIgnoreCase) ||
				    reader.GetInt32(6) != 0)
					throw new InvalidDataException("saved_state_storage_shape_invalid");
				if (reader.GetInt32(5) != 0)
				{
					// The key must be id alone, at position 1, declared TEXT; a composite key puts
					// a second column at position 2 and fails.
					if (!name.Equals("id", StringComparison.OrdinalIgnoreCase) ||
					    reader.GetInt32(5) != 1 ||
					    !reader.GetString(2).Equals("TEXT", StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException("saved_state_storage_shape_invalid");
					sawPrimaryKey = true;
				}
			}
			if (!sawPrimaryKey)
				throw new InvalidDataException("saved_state_storage_shape_invalid");
		}
		// The reader is never read, and the column set is returned only after this probe succeeds.
		meta.CommandText = "SELECT rowid FROM saved_layout_state LIMIT 0";
		// WITHOUT ROWID tables reject rowid.
		using SqliteDataReader rowidProbe = meta.ExecuteReader();
		return columns;
	}

	internal static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql,
		params (string Name, object? Value)[] parameters)
	{
		// The caller owns the returned command and must dispose it; a null tx runs it outside any
		// transaction.
		SqliteCommand command = db.CreateCommand();
		command.Transaction = tx;
		command.CommandText = sql;
		foreach ((string name, object? value) in parameters) command.Parameters.AddWithValue(name, value);
		return command;
	}
}
