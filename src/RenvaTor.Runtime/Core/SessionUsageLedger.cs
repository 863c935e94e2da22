/*
 * Keeps a per-session usage ledger in SQLite. A session is bound, then receives numbered ticks
 * whose movements add miles and seconds to each rolling-stock unit. Those totals are frozen into
 * fact batches, either periodically or when the session ends, and each batch is written both to
 * the batches table and to pending_changes until it is acknowledged. Each session's state is one
 * canonical JSON row, and every write goes through Persist or Commit, which re-read the rows
 * inside the transaction and compare them before committing. The expected order of calls is Bind,
 * Accrue with consecutive sequence numbers, End, then Pending and Acknowledge for each queued
 * batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
namespace RenvaTor.Runtime.Core;
internal sealed class SessionUsageLedger
{
    /// <summary>
    /// Accrue freezes a batch once the seconds accrued since the last flush reach this value less
    /// Epsilon. Freeze then subtracts this value rather than resetting the counter to zero.
    /// </summary>
    private const decimal FlushSeconds = 300m;
    /// <summary>
    /// Absorbs decimal rounding, both in the flush threshold test and when Freeze floors accrued
    /// seconds to whole seconds.
    /// </summary>
    private const decimal Epsilon = 0.0001m;
    private readonly WorkingStoreDatabase database;
    private readonly Guid layout;
    /// <summary>
    /// Optional hook that Commit calls with BeforeCommit inside each transaction and with
    /// AfterCommit once the commit has returned.
    /// </summary>
    private readonly Action<UsageCommitCheckpoint>? checkpoint;
    /// <summary>
    /// The layout id is stamped on each new session state and passed to Validate on every load and
    /// save. The schema is prepared before any other call can use the instance.
    /// </summary>
    internal SessionUsageLedger(WorkingStoreDatabase database, Guid layout, Action<UsageCommitCheckpoint>? checkpoint = null)
    {
        if (layout == Guid.Empty)
        {
            throw new ArgumentException("Mounted layout is required.", nameof(layout));
        }
        this.database = database; this.layout = layout; this.checkpoint = checkpoint;
        SessionUsageSchema.Prepare(database);
    }
    /// <summary>
    /// Binding is idempotent for an open session: it returns the stored BindingId with NewlyBound
    /// false and writes nothing. An ended session throws. A new session throws while any row is
    /// still active; otherwise it is created and saved, and composedWrite runs in the same
    /// transaction after the save.
    /// </summary>
    internal SessionUsageBinding Bind(Guid session, DateTimeOffset startedAt, Action<SqliteConnection, SqliteTransaction, SessionUsageState>? composedWrite = null)
    {
        return database.ExecuteExclusive(() =>
        {
            if (session == Guid.Empty)
            {
                throw new InvalidDataException("Usage session is required.");
            }
            UsageJson.RequireUtc(startedAt);
            var current = database.Read(db => Load(db, session));
            if (current is not null)
            {
                if (current.EndedAt is not null)
                {
                    throw new InvalidDataException("Ended usage session cannot be rebound.");
                }
                return new SessionUsageBinding(session, current.BindingId, false);
            }
            // Checks whether any row has active=1, with no filter on layout, so at most one
            // session can be bound at a time across the whole table.
            if (database.Read(db => Scalar(db, "SELECT session_id FROM rcd_usage_v1_sessions WHERE active=1")) is not null)
            {
                throw new InvalidDataException("Another usage session is still bound.");
            }
            var created = new SessionUsageState { SessionId = session, LayoutId = layout, BindingId = Guid.NewGuid(), StartedAt = startedAt };
            Persist(created, null, composedWrite);
            return new SessionUsageBinding(session, created.BindingId, true);
        });
    }
    /// <summary>
    /// Undoes a binding only when this binding object created it, the stored BindingId still
    /// matches, no tick has been accepted (LastTick 0) and the session has not ended. In every
    /// other case it returns false without writing anything.
    /// </summary>
    internal bool RollbackEmptyBinding(SessionUsageBinding binding, Action<SqliteConnection, SqliteTransaction>? composedWrite = null)
    {
        return database.ExecuteExclusive(() =>
        {
            if (!binding.NewlyBound)
            {
                return false;
            }
            var current = database.Read(db => Load(db, binding.SessionId));
            if (current is null || current.BindingId != binding.BindingId || current.LastTick != 0 || current.EndedAt is not null)
            {
                return false;
            }
            Commit((db, tx) =>
            {
                // composedWrite runs before the delete in the same transaction. The delete must
                // remove exactly one row, and the row must no longer load inside that transaction.
                composedWrite?.Invoke(db, tx);
                if (Execute(db, tx, "DELETE FROM rcd_usage_v1_sessions WHERE session_id=$id", ("$id", binding.SessionId.ToString("D"))) != 1
                    || Load(db, binding.SessionId, tx) is not null)
                {
                    throw new InvalidDataException("Empty usage binding rollback did not persist.");
                }
            });
            return true;
        });
    }
    /// <summary>
    /// Unlike Load, this throws when the session has no row instead of returning null.
    /// </summary>
    internal SessionUsageState Read(Guid session) => database.Read(db => Load(db, session) ?? throw new InvalidDataException("Usage session is not bound."));
    internal UsageTickResult Accrue(Guid session, long sequence, double deltaSeconds, DateTimeOffset occurredAt, IReadOnlyList<UsageMovement> movements)
    {
        return database.ExecuteExclusive(() =>
        {
            UsageJson.RequireUtc(occurredAt);
            // The checks run in this order: a non-positive sequence, a non-finite or non-positive
            // delta, and a null movement list all reject the whole tick.
            if (sequence <= 0 || !double.IsFinite(deltaSeconds) || deltaSeconds <= 0 || movements is null)
            {
                throw new InvalidDataException("Usage tick is invalid.");
            }
            // A tiny positive double can convert to a decimal zero; for example, 1e-30 becomes 0,
            // so the tick is rejected here.
            var deltaDecimal = AsDecimal(deltaSeconds);
            if (deltaDecimal <= 0)
            {
                throw new InvalidDataException("Usage tick duration is below accounting precision.");
            }
            // A sorted map gives a fixed key order, so the same accruals always serialise to the
            // same digest input.
            var add = new SortedDictionary<Guid, UsageAccrual>();
            long unresolvable = 0;
            foreach (var movement in movements)
            {
                // A null movement or consist fails the whole tick. A movement with an unusable
                // speed or scale is skipped silently.
                if (movement?.RollingStockIds is null) { throw new InvalidDataException("Usage consist is missing."); }
                var speed = movement.SpeedMillimetresPerSecond;
                var scale = movement.ScaleRatio;
                if (!double.IsFinite(speed) || speed <= 0 || !double.IsFinite(scale) || scale < 1 || scale > 1_000_000)
                {
                    continue;
                }
                // Example: speed 447.04, scale 87 and delta 1 give 447.04 / (447.04 / 87 × 3600) =
                // 87 / 3600 ≈ 0.0242. A result of zero after conversion skips the movement.
                var miles = AsDecimal(speed * deltaSeconds / (447.04 / scale * 3600d));
                if (miles <= 0)
                {
                    continue;
                }
                // A unit listed twice in one consist accrues once, but a unit that appears in two
                // movements accrues once for each. Empty ids are counted as unresolvable on every
                // occurrence and are not deduplicated.
                var seen = new HashSet<Guid>();
                foreach (var unit in movement.RollingStockIds)
                {
                    if (unit == Guid.Empty) { unresolvable = checked(unresolvable + 1); continue; }
                    if (!seen.Add(unit))
                    {
                        continue;
                    }
                    add.TryGetValue(unit, out var previous);
                    add[unit] = new UsageAccrual((previous?.Miles ?? 0) + miles, (previous?.Seconds ?? 0) + deltaDecimal, occurredAt);
                }
            }
            // The digest covers the tick's inputs and its computed accruals, so resending an
            // identical tick can be recognised without changing the state.
            var digest = UsageJson.Digest(UsageJson.Write(new { session, sequence, deltaDecimal, occurredAt, unresolvable, add }));
            var current = Read(session);
            // A replay of the latest tick returns the batch id recorded for that tick and writes
            // nothing. A replay of an older sequence fails the check below.
            if (current.LastTick == sequence && current.LastTickDigest == digest)
            {
                return new UsageTickResult(false, current.LastTickBatchId);
            }
            // The long.MaxValue test stops LastTick + 1 from overflowing. Each sequence must be
            // exactly one more than the last, so a session whose LastTick is 0 accepts only
            // sequence 1.
            if (current.EndedAt is not null || current.LastTick == long.MaxValue || sequence != current.LastTick + 1)
            {
                throw new InvalidDataException("Usage tick is ended, conflicting or out of sequence.");
            }
            foreach (var item in add)
            {
                current.Units.TryGetValue(item.Key, out var previous);
                // Merges this tick into the stored per-unit totals and moves each touched unit's
                // LastMotionAt to occurredAt.
                current.Units[item.Key] = new UsageAccrual((previous?.Miles ?? 0) + item.Value.Miles, (previous?.Seconds ?? 0) + item.Value.Seconds, occurredAt);
            }
            current.UnresolvableUnitTicks = checked(current.UnresolvableUnitTicks + unresolvable);
            current.SecondsSinceFlush += deltaDecimal;
            current.LastTick = sequence;
            current.LastTickDigest = digest;
            // Example: with 1-second ticks, the 300th tick brings SecondsSinceFlush to 300, which
            // is at least 299.9999, so the units are frozen and the counter drops back to 0.
            var flush = current.SecondsSinceFlush >= FlushSeconds - Epsilon ? Freeze(current, occurredAt) : null;
            // Stored so that a replay of this tick can return the same batch id.
            current.LastTickBatchId = flush?.BatchId;
            Persist(current, flush);
            return new UsageTickResult(true, flush?.BatchId);
        });
    }
    /// <summary>
    /// End is idempotent: once a session has ended, later calls return the stored EndBatchId. On
    /// the first call, every remaining accrual is frozen whatever the flush counter shows, and the
    /// batch id is null when nothing has accrued. Setting EndedAt makes Save write active=0.
    /// </summary>
    internal Guid? End(Guid session, DateTimeOffset endedAt, Action<SqliteConnection, SqliteTransaction, SessionUsageState>? composedWrite = null)
    {
        return database.ExecuteExclusive(() =>
        {
            UsageJson.RequireUtc(endedAt);
            var state = Read(session);
            if (state.EndedAt is not null)
            {
                return state.EndBatchId;
            }
            var batch = Freeze(state, endedAt);
            state.EndedAt = endedAt;
            state.EndBatchId = batch?.BatchId;
            Persist(state, batch, composedWrite);
            return batch?.BatchId;
        });
    }
    /// <summary>
    /// Returns unacknowledged batches in insertion order. Each one must parse consistently, belong
    /// to a session that loads, and have a matching pending change; any mismatch throws rather than
    /// skipping the batch.
    /// </summary>
    internal IReadOnlyList<QueuedUsageBatch> Pending()
    {
        return database.Read(db =>
        {
            var rows = new List<QueuedUsageBatch>();
            using (var command = Command(db, null, "SELECT batch_id,session_id,change_id,payload_json,payload_sha256 FROM rcd_usage_v1_batches WHERE acknowledged=0 ORDER BY rowid"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read()) { rows.Add(Batch(reader)); }
            }
            foreach (var batch in rows)
            {
                if (Load(db, batch.SessionId) is null) { throw new InvalidDataException("Usage batch session is missing."); }
                RequirePending(db, batch);
            }
            return rows;
        });
    }
    /// <summary>
    /// The caller must supply the batch's exact session, change id and digest. The method returns
    /// false if the batch was already acknowledged and its pending change is gone. It returns true
    /// when this call deletes the pending change and marks the batch acknowledged in one commit.
    /// </summary>
    internal bool Acknowledge(Guid batchId, Guid session, Guid changeId, string payloadSha256)
    {
        return database.ExecuteExclusive(() =>
        {
            var saved = database.Read(db =>
            {
                using var command = Command(db, null, "SELECT batch_id,session_id,change_id,payload_json,payload_sha256,acknowledged FROM rcd_usage_v1_batches WHERE batch_id=$id", ("$id", batchId.ToString("D")));
                using var row = command.ExecuteReader();
                if (!row.Read()) { throw new InvalidDataException("Usage batch is unknown."); }
                var queued = Batch(row);
                var acknowledged = row.GetInt64(5);
                // The cast to ulong turns negative values into large ones, so only 0 and 1 pass
                // this check.
                if ((ulong)acknowledged > 1) { throw new InvalidDataException("Usage acknowledgement is malformed."); }
                return (queued, acknowledged == 1);
            });
            if (saved.queued.SessionId != session || saved.queued.ChangeId != changeId || saved.queued.PayloadSha256 != payloadSha256)
            {
                throw new InvalidDataException("Usage acknowledgement identity conflicts.");
            }
            // Called only for its check: it throws if the session row is missing or does not
            // validate.
            Read(session);
            if (saved.Item2)
            {
                if (database.Read(db => Scalar(db, "SELECT id FROM pending_changes WHERE id=$id", ("$id", changeId.ToString("D")))) is not null)
                {
                    throw new InvalidDataException("Acknowledged usage unexpectedly remains queued.");
                }
                return false;
            }
            // Confirms that the pending change still matches the batch before the commit that
            // removes it.
            database.Read(db => { RequirePending(db, saved.queued); return true; });
            Commit((db, tx) =>
            {
                if (Execute(db, tx, "DELETE FROM pending_changes WHERE id=$id", ("$id", changeId.ToString("D"))) != 1)
                {
                    throw new InvalidDataException("Usage handoff disappeared.");
                }
                if (Execute(db, tx, "UPDATE rcd_usage_v1_batches SET acknowledged=1 WHERE batch_id=$id", ("$id", batchId.ToString("D"))) != 1)
                {
                    throw new InvalidDataException("Usage acknowledgement was not recorded.");
                }
                // Re-reads both tables inside the transaction to confirm that the acknowledged
                // flag is set and the pending row is gone.
                using var command = Command(db, tx, "SELECT acknowledged,(SELECT COUNT(*) FROM pending_changes WHERE id=$change) FROM rcd_usage_v1_batches WHERE batch_id=$id", ("$id", batchId.ToString("D")), ("$change", changeId.ToString("D")));
                using var rows = command.ExecuteReader();
                if (!rows.Read() || rows.GetInt64(0) != 1 || rows.GetInt64(1) != 0) { throw new InvalidDataException("Usage acknowledgement did not converge."); }
            });
            return true;
        });
    }
    /// <summary>
    /// Returns null only when no row exists. Re-serialising the parsed state must reproduce the
    /// stored text exactly, and the active flag must be 1 exactly when the session has not ended.
    /// </summary>
    private SessionUsageState? Load(SqliteConnection db, Guid session, SqliteTransaction? tx = null)
    {
        using var command = Command(db, tx, "SELECT active,state_json FROM rcd_usage_v1_sessions WHERE session_id=$id", ("$id", session.ToString("D")));
        using var rows = command.ExecuteReader();
        if (!rows.Read())
        {
            return null;
        }
        var json = rows.GetString(1);
        var state = UsageJson.Read<SessionUsageState>(json);
        state.Validate(session, layout);
        if (UsageJson.Write(state) != json || rows.GetInt64(0) != (state.EndedAt is null ? 1 : 0))
        {
            throw new InvalidDataException("Usage state is noncanonical or has inconsistent lifecycle state.");
        }
        return state;
    }
    /// <summary>
    /// The upsert is expected to report exactly one changed row, whether it inserts a new row or
    /// updates an existing one.
    /// </summary>
    private void Save(SqliteConnection db, SqliteTransaction? tx, SessionUsageState state)
    {
        state.Validate(state.SessionId, layout);
        if (Execute(db, tx,
                "INSERT INTO rcd_usage_v1_sessions(session_id,active,state_json) VALUES($id,$active,$state)\nON CONFLICT(session_id) DO UPDATE SET active=excluded.active,state_json=excluded.state_json",
                ("$id", state.SessionId.ToString("D")), ("$active", state.EndedAt is null ? 1 : 0), ("$state", UsageJson.Write(state))) != 1)
        {
            throw new InvalidDataException("Usage state was not written.");
        }
    }
    /// <summary>
    /// The steps run in this order: save the state, queue the batch, run composedWrite, reload the
    /// row and compare it, then verify the batch. If composedWrite alters the session row, the
    /// comparison throws inside the transaction.
    /// </summary>
    private void Persist(SessionUsageState state, UsageFactBatch? batch, Action<SqliteConnection, SqliteTransaction, SessionUsageState>? composedWrite = null)
    {
        Commit((db, tx) =>
        {
            Save(db, tx, state);
            QueuedUsageBatch? expected = batch is null ? null : Queue(db, tx, batch);
            composedWrite?.Invoke(db, tx, state);
            if (UsageJson.Write(Load(db, state.SessionId, tx)!) != UsageJson.Write(state))
            {
                throw new InvalidDataException("Usage accounting did not persist the complete state.");
            }
            if (expected is not null) { RequireBatch(db, tx, expected); }
        });
    }
    /// <summary>
    /// Mutates the state in place. Each unit's miles are emitted in full and reset, while seconds
    /// are floored and any fractional remainder is carried forward. Example: 7.4 seconds emits 7
    /// and keeps 0.4. With 12.99995 seconds, the floor of 13.00005 is 13, the remainder clamps to
    /// 0, and the unit is removed.
    /// </summary>
    private static UsageFactBatch? Freeze(SessionUsageState state, DateTimeOffset now)
    {
        var facts = new List<UnitUsageFact>();
        // Iterates over a snapshot because the loop overwrites and removes dictionary entries.
        foreach (var item in state.Units.ToArray())
        {
            var unit = item.Key; var accrual = item.Value;
            var wholeSeconds = decimal.Floor(accrual.Seconds + Epsilon);
            if (wholeSeconds > int.MaxValue)
            {
                // Thrown during Freeze, before Persist runs, so nothing from this call is written.
                throw new InvalidDataException("Usage run time exceeds the wire range; state is preserved.");
            }
            var seconds = (int)wholeSeconds;
            if (accrual.Miles > 0 || seconds > 0)
            {
                facts.Add(new UnitUsageFact(unit, state.SessionId, accrual.Miles, seconds, accrual.LastMotionAt));
                state.Units[unit] = accrual with { Miles = 0, Seconds = Math.Max(0, accrual.Seconds - seconds) };
            }
            if (state.Units[unit] is { Miles: 0, Seconds: 0 })
            {
                state.Units.Remove(unit);
            }
        }
        // The counter is reduced by FlushSeconds and clamped at 0, so after End it is normally 0.
        state.SecondsSinceFlush = Math.Max(0, state.SecondsSinceFlush - FlushSeconds);
        return facts.Count == 0 ? null : new UsageFactBatch(Guid.NewGuid(), state.SessionId, now, facts);
    }
    /// <summary>
    /// Refuses to queue if any pending change has a negative or non-integer sequence. The next
    /// sequence is the maximum plus one (1 for an empty table), checked for overflow. Both tables
    /// receive the same payload and digest under a fresh change id.
    /// </summary>
    private static QueuedUsageBatch Queue(SqliteConnection db, SqliteTransaction? tx, UsageFactBatch batch)
    {
        using (var invalid = Command(db, tx, "SELECT 1 FROM pending_changes WHERE typeof(sequence)!='integer' OR sequence<0 LIMIT 1"))
        {
            if (invalid.ExecuteScalar() is not null) { throw new InvalidDataException("Pending change order is malformed."); }
        }
        using var ordering = Command(db, tx, "SELECT COALESCE(MAX(sequence),0) FROM pending_changes");
        var sequence = checked((long)ordering.ExecuteScalar()! + 1);
        var change = Guid.NewGuid(); var payload = batch.Payload();
        if (Execute(db, tx,
                "INSERT INTO rcd_usage_v1_batches(batch_id,session_id,change_id,payload_json,payload_sha256,acknowledged)\nVALUES($batch,$session,$change,$payload,$digest,0)",
                ("$batch", batch.BatchId.ToString("D")), ("$session", batch.SessionId.ToString("D")), ("$change", change.ToString("D")), ("$payload", payload), ("$digest", UsageJson.Digest(payload))) != 1)
        {
            throw new InvalidDataException("Usage batch was not recorded.");
        }
        if (Execute(db, tx,
                "INSERT INTO pending_changes(id,change_type,payload_json,created_at,sequence) VALUES($id,8,$payload,$at,$sequence)",
                ("$id", change.ToString("D")), ("$payload", payload), ("$at", batch.FlushedAt.UtcDateTime.ToString("O")), ("$sequence", sequence)) != 1)
        {
            throw new InvalidDataException("Usage batch was not queued.");
        }
        return new QueuedUsageBatch(batch.BatchId, batch.SessionId, change, payload, UsageJson.Digest(payload));
    }
    /// <summary>
    /// Checks, inside the transaction, that both the pending change and the batch row read back as
    /// expected and that the batch is still unacknowledged.
    /// </summary>
    private static void RequireBatch(SqliteConnection db, SqliteTransaction? tx, QueuedUsageBatch expected)
    {
        RequirePending(db, expected, tx);
        using var command = Command(db, tx, "SELECT batch_id,session_id,change_id,payload_json,payload_sha256,acknowledged FROM rcd_usage_v1_batches WHERE batch_id=$id", ("$id", expected.BatchId.ToString("D")));
        using var rows = command.ExecuteReader();
        if (!rows.Read() || Batch(rows) != expected || rows.GetInt64(5) != 0)
        {
            throw new InvalidDataException("Usage batch metadata did not persist exactly.");
        }
    }
    /// <summary>
    /// The id columns must match the parsed payload. The change id must be a non-empty GUID in D
    /// format, and the stored digest must equal the digest recomputed from the payload.
    /// </summary>
    private static QueuedUsageBatch Batch(SqliteDataReader rows)
    {
        var payload = rows.GetString(3); var batch = UsageFactBatch.Parse(payload);
        if (rows.GetString(0) != batch.BatchId.ToString("D") || rows.GetString(1) != batch.SessionId.ToString("D")
            || !Guid.TryParseExact(rows.GetString(2), "D", out var change) || change == Guid.Empty || rows.GetString(4) != UsageJson.Digest(payload))
        {
            throw new InvalidDataException("Usage batch metadata conflicts with its payload.");
        }
        return new QueuedUsageBatch(batch.BatchId, batch.SessionId, change, payload, rows.GetString(4));
    }
    /// <summary>
    /// Requires exactly one row, with change_type 8, an identical payload and a positive integer
    /// sequence. The second Read rejects a duplicated id.
    /// </summary>
    private static void RequirePending(SqliteConnection db, QueuedUsageBatch batch, SqliteTransaction? tx = null)
    {
        using var command = Command(db, tx, "SELECT change_type,payload_json,typeof(sequence),sequence FROM pending_changes WHERE id=$id", ("$id", batch.ChangeId.ToString("D")));
        using var rows = command.ExecuteReader();
        if (!rows.Read() || rows.GetInt64(0) != 8 || rows.GetString(1) != batch.Payload
            || rows.GetString(2) != "integer" || rows.GetInt64(3) <= 0 || rows.Read())
        {
            throw new InvalidDataException("Usage batch has no matching durable pending change.");
        }
    }
    /// <summary>
    /// If write throws, neither checkpoint fires. BeforeCommit fires after all writes but still
    /// inside the transaction.
    /// </summary>
    private void Commit(Action<SqliteConnection, SqliteTransaction> write)
    {
        database.Commit((db, tx) =>
        {
            write(db, tx);
            checkpoint?.Invoke(UsageCommitCheckpoint.BeforeCommit);
        });
        checkpoint?.Invoke(UsageCommitCheckpoint.AfterCommit);
    }
    /// <summary>
    /// Doubles outside the decimal range raise OverflowException, which is rethrown as
    /// InvalidDataException.
    /// </summary>
    private static decimal AsDecimal(double value)
    {
        try
        {
            return checked((decimal)value);
        }
        catch (OverflowException error)
        {
            throw new InvalidDataException("Usage exceeds accounting precision.", error);
        }
    }
    /// <summary>
    /// Parameters are bound by name, and the caller owns and disposes the returned command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object Value)[] values)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var value in values)
        {
            command.Parameters.AddWithValue(value.Name, value.Value);
        }
        return command;
    }
    private static int Execute(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object Value)[] values)
    {
        using var command = Command(db, tx, sql, values);
        return command.ExecuteNonQuery();
    }
    /// <summary>
    /// Runs with no transaction, so it is used only for reads made outside Commit.
    /// </summary>
    private static object? Scalar(SqliteConnection db, string sql, params (string Name, object Value)[] values)
    {
        using var command = Command(db, null, sql, values);
        return command.ExecuteScalar();
    }
}
