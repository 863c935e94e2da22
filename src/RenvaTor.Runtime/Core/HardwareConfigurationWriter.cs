/*
 * Replaces the stored hardware connection rows of one layout with a requested set and can undo
 * that replacement. Each call runs under the database's exclusive lock, and the writes happen
 * inside a single `database.Commit` transaction. Replace validates the input, builds a normalized
 * snapshot and writes nothing when it matches the stored one. Otherwise it rewrites the rows,
 * resets the layout's manifest marker and queues a pending change for every added, altered or
 * removed connection, then re-reads everything before the transaction ends. The returned commit
 * carries the database, generation, both snapshots and the queued rows, and Rollback needs all of
 * these unchanged to restore the previous rows and delete those queued changes.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal static class HardwareConfigurationWriter
{
    internal static HardwareConfigurationCommit Replace(
        WorkingStoreDatabase database,
        HardwareConfigurationSnapshot previous,
        IEnumerable<HardwareConnectionConfiguration> requested,
        long expectedGeneration,
        DateTimeOffset at,
        Action<HardwareConfigurationCheckpoint>? checkpoint = null)
        => database.ExecuteExclusive<HardwareConfigurationCommit>(() =>
        {
            // Rejects a timestamp that is not UTC, because it is stored as `updated_at` and
            // `created_at` text.
            UsageJson.RequireUtc(at);
            // The caller's `previous` snapshot is only trusted while the database generation still
            // equals the one the caller expected.
            if (database.Generation != expectedGeneration) throw new InvalidDataException("local_hardware_generation_changed");
            HardwareConfigurationDatabase.RequireExact(previous, "local_hardware_existing_manifest_invalid");
            // Taking at most 4097 items is enough to detect an oversized input without enumerating
            // all of it: 5000 requested rows stop at 4097, which exceeds 4096 and throws.
            var candidate = requested.Take(4097).ToArray();
            if (candidate.Length > 4096 || candidate.Any(static r => r is null)) throw new InvalidDataException("local_hardware_manifest_limit");
            var desired = HardwareConfigurationJson.Snapshot(previous.LayoutId,
                candidate.Select(r => HardwareConfigurationJson.NormalizeForWrite(r, previous.LayoutId)).OrderBy(static r => r.ConnectionId, StringComparer.Ordinal), true);
            HardwareConfigurationDatabase.RequireExact(desired, "local_hardware_desired_manifest_invalid");
            // Returns an unchanged commit when nothing differs, with no transaction, the old
            // generation and no pending rows.
            if (Equivalent(previous, desired)) return new(database, expectedGeneration, false, previous, previous, Array.Empty<HardwareConfigurationPendingChange>());
            // Keys are parsed Guids, so a duplicate connection id would make `ToDictionary` throw.
            var old = previous.Connections.ToDictionary(static r => Guid.Parse(r.ConnectionId));
            var next = desired.Connections.ToDictionary(static r => Guid.Parse(r.ConnectionId));
            var pending = new List<HardwareConfigurationPendingChange>();
            HardwareConfigurationSnapshot? current = null;
            // `pending` and `current` are filled inside the transaction delegate and read after it
            // returns.
            var generation = database.Commit((db, tx) =>
            {
                ReplaceRows(db, tx, desired, at);
                SetComplete(db, tx, previous.LayoutId, true);
                // Connections are visited in Guid order so sequence numbers are assigned
                // deterministically. A new or unequal row queues type 6 carrying the full row
                // JSON.
                foreach (var pair in next.OrderBy(static p => p.Key))
                    if (!old.TryGetValue(pair.Key, out var oldRow) || oldRow != pair.Value)
                        pending.Add(Enqueue(db, tx, 6, UsageJson.Write(pair.Value), at));
                // A connection present only in the old snapshot queues type 7 with just its id.
                foreach (var pair in old.OrderBy(static p => p.Key))
                    if (!next.ContainsKey(pair.Key))
                        pending.Add(Enqueue(db, tx, 7, UsageJson.Write(new IdPayload<string>(pair.Value.ConnectionId)), at));
                // Runs the checkpoint inside the transaction, before the read-back checks.
                checkpoint?.Invoke(HardwareConfigurationCheckpoint.BeforeCommit);
                // Reading through `tx` sees this transaction's uncommitted writes, so the check
                // covers what is about to be committed.
                current = HardwareConfigurationDatabase.Read(db, previous.LayoutId, tx: tx);
                if (!current.CompleteWorkingManifest || !Equivalent(current, desired)) throw new InvalidDataException("local_hardware_write_not_retained");
                foreach (var row in pending) RequirePending(db, tx, row);
            });
            // `current` is non-null here because the delegate assigned it before completing.
            return new(database, generation, true, previous, current!, pending.AsReadOnly());
        });

    internal static long Rollback(WorkingStoreDatabase database, HardwareConfigurationCommit commit, DateTimeOffset at,
        Action<HardwareConfigurationCheckpoint>? checkpoint = null)
        => database.ExecuteExclusive(() =>
        {
            // A commit can only be undone on the same database object, and only while no other
            // commit has moved the generation.
            if (!ReferenceEquals(database, commit.Owner) || database.Generation != commit.Generation) throw new InvalidDataException("local_hardware_rollback_state_changed");
            if (!commit.Changed) return database.Generation;
            var current = database.Read(db => HardwareConfigurationDatabase.Read(db, commit.Current.LayoutId));
            // The stored rows must still equal what Replace wrote; later edits block the rollback.
            if (!current.CompleteWorkingManifest || !Equivalent(current, commit.Current)) throw new InvalidDataException("local_hardware_rollback_state_changed");
            return database.Commit((db, tx) =>
            {
                // Aborts if any queued change was consumed or altered since Replace, before
                // anything is rewritten.
                foreach (var row in commit.Pending) RequirePending(db, tx, row);
                ReplaceRows(db, tx, commit.Previous, at);
                SetComplete(db, tx, commit.Previous.LayoutId, true);
                // Deletes exactly the rows Replace queued, and each delete must affect one row.
                foreach (var row in commit.Pending)
                    using (var c = HardwareConfigurationDatabase.Command(db, tx, "DELETE FROM pending_changes WHERE id=$id", ("$id", row.Id)))
                        if (c.ExecuteNonQuery() != 1) throw new InvalidDataException("local_hardware_rollback_pending_delete_failed");
                checkpoint?.Invoke(HardwareConfigurationCheckpoint.BeforeRollbackCommit);
                var read = HardwareConfigurationDatabase.Read(db, commit.Previous.LayoutId, tx: tx);
                if (!Equivalent(read, commit.Previous) || !read.CompleteWorkingManifest) throw new InvalidDataException("local_hardware_rollback_not_retained");
            });
        });

    /// <summary>
    /// Both snapshots are validated first, so a malformed one throws instead of comparing false.
    /// Rows are re-sorted by Guid, so their stored order does not matter.
    /// </summary>
    internal static bool Equivalent(HardwareConfigurationSnapshot left, HardwareConfigurationSnapshot right)
    {
        HardwareConfigurationDatabase.RequireExact(left, "local_hardware_existing_manifest_invalid");
        HardwareConfigurationDatabase.RequireExact(right, "local_hardware_desired_manifest_invalid");
        return left.LayoutId == right.LayoutId && left.Connections.Count == right.Connections.Count &&
            left.Connections.OrderBy(static r => Guid.Parse(r.ConnectionId)).SequenceEqual(right.Connections.OrderBy(static r => Guid.Parse(r.ConnectionId)));
    }

    /// <summary>
    /// Scans every layout's rows, not just this one. Any row with an unparsable or empty layout id,
    /// or more than 4096 rows in total, throws. Rowids are collected first and deleted after the
    /// reader is closed.
    /// </summary>
    private static void ReplaceRows(SqliteConnection db, SqliteTransaction tx, HardwareConfigurationSnapshot desired, DateTimeOffset at)
    {
        var delete = new List<long>();
        using (var c = HardwareConfigurationDatabase.Command(db, tx, "SELECT rowid,layout_id FROM hardware_connections LIMIT 4097"))
        using (var r = c.ExecuteReader())
        {
            var scanned = 0;
            while (r.Read())
            {
                if (++scanned > 4096 || !Guid.TryParse(HardwareConfigurationDatabase.Text(r, 1), out var scanned_layout) || scanned_layout == Guid.Empty)
                    throw new InvalidDataException("local_hardware_database_layout_invalid");
                if (scanned_layout == desired.LayoutId) delete.Add(r.GetInt64(0));
            }
        }
        foreach (var rowid in delete)
            using (var c = HardwareConfigurationDatabase.Command(db, tx, "DELETE FROM hardware_connections WHERE rowid=$id", ("$id", rowid)))
                if (c.ExecuteNonQuery() != 1) throw new InvalidDataException("local_hardware_delete_failed");
        foreach (var r in desired.Connections)
        {
            // Booleans are stored as 1/0 and a null SlotNumber as DBNull. The 22 values must match
            // `HardwareConfigurationDatabase.Fields` in count and order.
            object?[] fields =
            {
                r.ConnectionId, r.LayoutId, r.DriverType, r.DisplayName, r.ConnectionString, r.DriverConfig,
                r.CanTrackPower ? 1 : 0, r.CanLocoControl ? 1 : 0, r.CanTurnoutControl ? 1 : 0, r.CanDetection ? 1 : 0,
                r.CanSignalControl ? 1 : 0, r.CanRailCom ? 1 : 0, r.CanProgramming ? 1 : 0, r.IsPrimary ? 1 : 0,
                r.IsEnabled ? 1 : 0, r.AutoConnect ? 1 : 0, r.SortOrder, r.Source, r.Mode, r.Port, r.BaudRate,
                (object?)r.SlotNumber ?? DBNull.Value
            };
            // Parameters are named by position, $p0 to $p21, plus `$at` as a round-trip ISO 8601
            // UTC string.
            var parameters = fields.Select((v, i) => ($"$p{i}", v)).Append(("$at", at.UtcDateTime.ToString("O"))).ToArray();
            using var c = HardwareConfigurationDatabase.Command(db, tx,
                "INSERT INTO hardware_connections(" + string.Join(',', HardwareConfigurationDatabase.Fields) + ",updated_at) VALUES(" +
                string.Join(',', fields.Select((_, i) => $"$p{i}")) + ",$at)", parameters);
            if (c.ExecuteNonQuery() != 1) throw new InvalidDataException("local_hardware_insert_failed");
        }
    }

    /// <summary>
    /// Removes every marker row whose text parses to this layout, whatever its formatting, and
    /// ignores unparsable rows. When `complete` is true, it then writes a single marker with
    /// schema_version 1 in "D" format.
    /// </summary>
    private static void SetComplete(SqliteConnection db, SqliteTransaction tx, Guid layout, bool complete)
    {
        var rows = new List<long>();
        using (var c = HardwareConfigurationDatabase.Command(db, tx, "SELECT rowid,layout_id FROM rcd_hardware_v1_manifests"))
        using (var r = c.ExecuteReader())
            while (r.Read())
                if (Guid.TryParse(HardwareConfigurationDatabase.Text(r, 1), out var found) && found == layout) rows.Add(r.GetInt64(0));
        foreach (var rowid in rows)
            using (var c = HardwareConfigurationDatabase.Command(db, tx, "DELETE FROM rcd_hardware_v1_manifests WHERE rowid=$row", ("$row", rowid))) c.ExecuteNonQuery();
        if (complete)
            using (var c = HardwareConfigurationDatabase.Command(db, tx,
                "INSERT INTO rcd_hardware_v1_manifests(layout_id,schema_version) VALUES($layout,1)", ("$layout", layout.ToString("D"))))
                if (c.ExecuteNonQuery() != 1) throw new InvalidDataException("local_hardware_manifest_marker_write_failed");
    }

    /// <summary>
    /// Refuses to append when any stored sequence is non-integer or negative.
    /// </summary>
    private static HardwareConfigurationPendingChange Enqueue(SqliteConnection db, SqliteTransaction tx, int type, string payload, DateTimeOffset at)
    {
        using (var bad = HardwareConfigurationDatabase.Command(db, tx, "SELECT 1 FROM pending_changes WHERE typeof(sequence)!='integer' OR sequence<0 LIMIT 1"))
            if (bad.ExecuteScalar() is not null) throw new InvalidDataException("local_hardware_pending_order_invalid");
        // The next sequence is the maximum plus one: an empty table gives 1 and a maximum of 41
        // gives 42. Overflow throws through `checked`. Later calls in the same transaction see
        // earlier inserts, so their numbers run consecutively.
        using var c = HardwareConfigurationDatabase.Command(db, tx, "SELECT COALESCE(MAX(sequence),0) FROM pending_changes");
        var row = new HardwareConfigurationPendingChange(Guid.NewGuid().ToString("D"), type, payload, at.UtcDateTime.ToString("O"), checked((long)c.ExecuteScalar()! + 1));
        using var n = HardwareConfigurationDatabase.Command(db, tx,
            "INSERT INTO pending_changes(id,change_type,payload_json,created_at,sequence) VALUES($id,$type,$payload,$at,$sequence)",
            ("$id", row.Id), ("$type", type), ("$payload", payload), ("$at", row.CreatedAt), ("$sequence", row.Sequence));
        if (n.ExecuteNonQuery() != 1) throw new InvalidDataException("local_hardware_pending_change_failed");
        return row;
    }

    /// <summary>
    /// Requires exactly one row with this id, whose sequence is stored as an integer and whose
    /// rebuilt record equals the expected one. The second `Read` rejects duplicate ids.
    /// </summary>
    private static void RequirePending(SqliteConnection db, SqliteTransaction tx, HardwareConfigurationPendingChange expected)
    {
        using var c = HardwareConfigurationDatabase.Command(db, tx,
            "SELECT id,change_type,payload_json,created_at,sequence FROM pending_changes WHERE id=$id", ("$id", expected.Id));
        using var r = c.ExecuteReader();
        if (!r.Read() || r.GetValue(4) is not long sequence ||
            new HardwareConfigurationPendingChange(HardwareConfigurationDatabase.Text(r, 0), HardwareConfigurationDatabase.Integer(r, 1),
                HardwareConfigurationDatabase.Text(r, 2), HardwareConfigurationDatabase.Text(r, 3), sequence) != expected || r.Read())
            throw new InvalidDataException("local_hardware_pending_change_changed");
    }
}
