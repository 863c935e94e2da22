/*
 * Keeps a layout's hardware connection configuration in a local SQLite working store and replaces
 * it under exclusive locks. HardwareConfigurationSchema.Prepare brings the tables to the expected
 * shape and checks that the result converges. HardwareConfigurationService.Replace takes the
 * package database, stage journal and session authority locks in that order. Write then commits
 * the new configuration, re-reads it and saves the package, comparing the sealed generation with
 * the committed one. If a later step fails after a commit that changed data, it rolls back and
 * saves again, or holds the package lifecycle when that cannot be done.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal sealed record HardwareConfigurationPendingChange(
    string Id,
    int Type,
    string Payload,
    string CreatedAt,
    long Sequence)
{
    /// <summary>
    /// The override makes logging print a fixed marker instead of the id or payload.
    /// </summary>
    public override string ToString() => "HardwareConfigurationPendingChange(redacted)";
}

internal sealed record HardwareConfigurationSnapshot(
    Guid LayoutId,
    IReadOnlyList<HardwareConnectionConfiguration> Connections,
    bool CompleteWorkingManifest,
    string Json,
    string Sha256)
{
    public override string ToString() => "HardwareConfigurationSnapshot(redacted)";
}

/// <summary>
/// Accepted is true only on full success. Compensated is true only after a completed rollback.
/// SealedGeneration stays null for refusals and holds.
/// </summary>
internal sealed record HardwareConfigurationResult(
    bool Accepted,
    bool Changed,
    bool Compensated,
    string? Reason,
    HardwareConfigurationSnapshot? Configuration,
    long? SealedGeneration = null);

internal static class HardwareConfigurationSchema
{
    /// <summary>
    /// Planning reads the schema without a transaction. If it yields no statements, the current
    /// generation is returned and nothing is committed.
    /// </summary>
    internal static long Prepare(WorkingStoreDatabase database) =>
        database.ExecuteExclusive(() =>
        {
            var plan = database.Read(db => Plan(db, null));
            return plan.Count == 0 ? database.Generation : database.Commit((db, tx) =>
            {
                foreach (var sql in plan)
                {
                    using var command = HardwareConfigurationDatabase.Command(db, tx, sql);
                    command.ExecuteNonQuery();
                }
                // Re-planning inside the same transaction must find nothing left to do, otherwise
                // the statements did not produce the expected schema and an exception is thrown
                // instead of returning a generation.
                if (Plan(db, tx).Count != 0) throw new InvalidDataException("local_hardware_schema_not_converged");
            });
        });

    /// <summary>
    /// Builds the DDL needed to reach the current shape. A null column set from Columns is handled
    /// as a missing table. Tables that exist but lack required columns raise InvalidDataException
    /// instead of being repaired.
    /// </summary>
    private static List<string> Plan(SqliteConnection db, SqliteTransaction? tx)
    {
        var sql = new List<string>();
        var columns = HardwareConfigurationDatabase.Columns(db, "hardware_connections", tx);
        if (columns is null) sql.Add("""
CREATE TABLE hardware_connections(id TEXT PRIMARY KEY,layout_id TEXT,driver_type TEXT NOT NULL,display_name TEXT,
connection_string TEXT,driver_config TEXT,can_track_power INTEGER DEFAULT 0,can_loco_control INTEGER DEFAULT 0,
can_turnout_control INTEGER DEFAULT 0,can_detection INTEGER DEFAULT 0,can_signal_control INTEGER DEFAULT 0,
can_railcom INTEGER DEFAULT 0,can_programming INTEGER DEFAULT 0,is_primary INTEGER DEFAULT 0,is_enabled INTEGER DEFAULT 1,
auto_connect INTEGER DEFAULT 1,sort_order INTEGER DEFAULT 0,source TEXT,mode TEXT,port TEXT,baud_rate INTEGER DEFAULT 0,slot_number INTEGER,updated_at TEXT NOT NULL)
""");
        else
        {
            // Every name in Fields except the four that can be added later, plus updated_at, must
            // already exist.
            if (HardwareConfigurationDatabase.Fields.Except([
                    "mode",
                    "port",
                    "baud_rate",
                    "slot_number"
                ]).Append("updated_at").Any(f => !columns.Contains(f)))
            {
                throw new InvalidDataException("local_hardware_database_shape_invalid");
            }
            // For example, a table lacking port and slot_number yields exactly two ALTER
            // statements, in this listed order.
            foreach (var (name, type) in new[]{("mode","TEXT"),("port","TEXT"),("baud_rate","INTEGER DEFAULT 0"),("slot_number","INTEGER")})
                if (!columns.Contains(name)) sql.Add($"ALTER TABLE hardware_connections ADD COLUMN {name} {type}");
        }
        var pending = HardwareConfigurationDatabase.Columns(db, "pending_changes", tx);
        if (pending is null) sql.Add("""
CREATE TABLE pending_changes(id TEXT PRIMARY KEY,change_type INTEGER NOT NULL,payload_json TEXT NOT NULL,created_at TEXT NOT NULL,
sequence INTEGER NOT NULL DEFAULT 0,crew_authority_revision INTEGER,chain_previous_digest TEXT,chain_digest TEXT,install_signature TEXT)
""");
        else
        {
            if (new[] { "id", "change_type", "payload_json", "created_at" }.Any(f => !pending.Contains(f)))
            {
                throw new InvalidDataException("local_hardware_pending_shape_invalid");
            }
            if (!pending.Contains("sequence"))
            {
                sql.Add("ALTER TABLE pending_changes ADD COLUMN sequence INTEGER NOT NULL DEFAULT 0");
                // Existing rows get sequence 0 from the default, so backfilling with rowid gives
                // them distinct values in insertion order. Rows that already have a nonzero
                // sequence are left unchanged.
                sql.Add("UPDATE pending_changes SET sequence=rowid WHERE sequence=0");
            }
        }
        var manifests = HardwareConfigurationDatabase.Columns(
            db, "rcd_hardware_v1_manifests", tx);
        if (manifests is null)
        {
            // The CHECK constraint lets a marker row only record schema_version 1.
            sql.Add("""
CREATE TABLE rcd_hardware_v1_manifests(layout_id TEXT PRIMARY KEY,schema_version INTEGER NOT NULL CHECK(schema_version=1))
""");
        }
        else if (!manifests.Contains("layout_id") || !manifests.Contains("schema_version"))
        {
            throw new InvalidDataException("local_hardware_manifest_marker_invalid");
        }
        return sql;
    }
}

internal sealed class HardwareConfigurationService(
    PackageWorkingStore package,
    PackageStageJournalStore stages,
    SessionAuthority authority,
    System.Security.Cryptography.RSA issuer,
    LocalInstallIdentityStore install,
    TimeProvider? clock = null)
{
    /// <summary>
    /// Falls back to the system clock when no TimeProvider is supplied.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;

    internal HardwareConfigurationResult Replace(
        Guid layout,
        long expectedGeneration,
        IEnumerable<HardwareConnectionConfiguration> requested,
        Action<HardwareConfigurationCheckpoint>? checkpoint = null,
        Action<WorkingSealCheckpoint>? saveCheckpoint = null)
    {
        HardwareConnectionConfiguration[] desired;
        try
        {
            // The sequence is enumerated before any lock is taken, and at most 4097 items are
            // read, so a huge or endless input stays bounded.
            desired = requested.Take(4097).ToArray();
            // The nesting fixes the lock order: package database, then stage journal, then session
            // authority.
            return package.Database.ExecuteExclusive(() =>
                stages.ExecuteExclusive(() =>
                    authority.ExecuteExclusive(() => Write(
                        layout,
                        expectedGeneration,
                        desired,
                        checkpoint,
                        saveCheckpoint))));
        }
        catch (Exception error) when (Failure(error))
        {
            // Only exception types accepted by Failure become a refusal. Any other exception
            // propagates to the caller.
            return Refuse("local_hardware_configuration_unavailable");
        }
    }

    private HardwareConfigurationResult Write(
        Guid layout,
        long generation,
        IReadOnlyList<HardwareConnectionConfiguration> desired,
        Action<HardwareConfigurationCheckpoint>? checkpoint,
        Action<WorkingSealCheckpoint>? saveCheckpoint)
    {
        // Writing is refused while the authority snapshot is active, hardware setup is in
        // progress, or hardware writes are pending.
        if (authority.Snapshot.Active || authority.HardwareSetupInProgress ||
            authority.HasPendingHardwareWrites)
        {
            return Refuse("hardware_configuration_operation_active");
        }
        var previous = package.ReadRuntimeDefinition(
            layout,
            stages,
            issuer,
            install,
            time).Definition.HardwareConfiguration;
        HardwareConfigurationCommit? committed = null;
        // Up to the commit, a failure reports a manifest write failure. After it, the reason
        // switches to a reseal failure, so the message shows which phase broke.
        var commitFailureReason = "local_hardware_manifest_write_failed";
        try
        {
            committed = HardwareConfigurationWriter.Replace(
                package.Database,
                previous,
                desired,
                generation,
                time.GetUtcNow(),
                checkpoint);
            checkpoint?.Invoke(HardwareConfigurationCheckpoint.AfterCommit);
            commitFailureReason = "local_hardware_reseal_failed";
            checkpoint?.Invoke(HardwareConfigurationCheckpoint.BeforeSave);
            // The check runs before and after Save, so a concurrent change to generation or
            // contents on either side of the save aborts the operation.
            RequireCurrent(layout, committed.Generation, committed.Current);
            var saved = package.Save(issuer, install, time, saveCheckpoint);
            RequireCurrent(layout, committed.Generation, committed.Current);
            // The save must seal exactly the generation this commit produced.
            if (saved.SealedGeneration != committed.Generation)
                throw new InvalidDataException("local_hardware_sealed_generation_mismatch");
            return new(
                true,
                committed.Changed,
                false,
                null,
                committed.Current,
                saved.SealedGeneration);
        }
        catch (Exception error) when (Failure(error))
        {
            // A message starting with local_hardware_ is passed through as the reason. For
            // example, a SqliteException thrown by Save after the commit becomes
            // "local_hardware_reseal_failed".
            var reason = error is InvalidDataException invalid &&
                invalid.Message.StartsWith("local_hardware_", StringComparison.Ordinal)
                    ? invalid.Message
                    : commitFailureReason;
            // Nothing to undo when no commit happened or the commit reported no change.
            if (committed is not { Changed: true })
                return Refuse(reason);
            // If the authority became active, rolling back could race with runtime use, so the
            // lifecycle is held instead.
            if (authority.Snapshot.Active || authority.HasPendingHardwareWrites)
                return Hold(reason + ";runtime_authority_changed");
            try
            {
                checkpoint?.Invoke(HardwareConfigurationCheckpoint.BeforeRollback);
                var rolledBack = HardwareConfigurationWriter.Rollback(
                    package.Database,
                    committed,
                    time.GetUtcNow(),
                    checkpoint);
                checkpoint?.Invoke(HardwareConfigurationCheckpoint.AfterRollbackCommit);
                checkpoint?.Invoke(HardwareConfigurationCheckpoint.BeforeRollbackSave);
                // The rollback target is the previous configuration, expected to read back with
                // CompleteWorkingManifest set.
                var expectedRollback = committed.Previous with
                {
                    CompleteWorkingManifest = true
                };
                RequireCurrent(layout, rolledBack, expectedRollback);
                var saved = package.Save(issuer, install, time, saveCheckpoint);
                RequireCurrent(layout, rolledBack, expectedRollback);
                if (saved.SealedGeneration != rolledBack)
                    throw new InvalidDataException("local_hardware_rollback_seal_mismatch");
                // Reports a rejected but compensated change, returning the restored configuration
                // as read back after the rollback save.
                var restored = package.ReadRuntimeDefinition(
                    layout,
                    stages,
                    issuer,
                    install,
                    time).Definition.HardwareConfiguration;
                return new(
                    false,
                    true,
                    true,
                    reason,
                    restored,
                    saved.SealedGeneration);
            }
            catch (Exception rollbackError) when (Failure(rollbackError))
            {
                // Both the original reason and the compensation failure are kept in the hold
                // reason.
                return Hold(reason + ";local_hardware_compensation_failed");
            }
        }
    }

    /// <summary>
    /// Throws if the authority became active, writes are pending, or the database generation moved.
    /// It also throws if the stored configuration differs from the expected snapshot in
    /// completeness or per Equivalent.
    /// </summary>
    private void RequireCurrent(
        Guid layout,
        long generation,
        HardwareConfigurationSnapshot expected)
    {
        if (authority.Snapshot.Active || authority.HasPendingHardwareWrites ||
            package.Database.Generation != generation)
        {
            throw new InvalidDataException("local_hardware_operation_state_changed");
        }
        var restored = package.ReadRuntimeDefinition(
            layout,
            stages,
            issuer,
            install,
            time).Definition.HardwareConfiguration;
        if (restored.CompleteWorkingManifest != expected.CompleteWorkingManifest ||
            !HardwareConfigurationWriter.Equivalent(restored, expected))
        {
            throw new InvalidDataException("local_hardware_operation_state_changed");
        }
    }

    /// <summary>
    /// Changed is reported true because the stored state may no longer match the request. No
    /// configuration is returned.
    /// </summary>
    private HardwareConfigurationResult Hold(string reason)
    {
        package.HoldLifecycle(reason);
        return new(false, true, false, reason, null);
    }

    private static HardwareConfigurationResult Refuse(string reason) =>
        new(false, false, false, reason, null);

    /// <summary>
    /// Lists the I/O, data, database, cryptography, access, disposal, overflow and JSON exception
    /// types that are turned into refusals or compensation instead of propagating.
    /// </summary>
    private static bool Failure(Exception error) =>
        error is IOException or InvalidDataException or SqliteException or
            System.Security.Cryptography.CryptographicException or
            UnauthorizedAccessException or ObjectDisposedException or OverflowException or
            System.Text.Json.JsonException;
}
