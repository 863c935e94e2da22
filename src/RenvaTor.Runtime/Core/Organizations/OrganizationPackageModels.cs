/*
 * Adds session history and usage rows to the state database inside a signed package, then seals
 * the result again. The source is decrypted with the issuer key, its layout is checked, and every
 * archive entry is copied out. The state entry is swapped for a version updated through SQLite on
 * a private staged copy. All entries are then zipped in ordinal name order and passed with the
 * original source and the verify callback to the resealer. The final entry arrays and the archive
 * bytes are cleared in a finally block, whether the method succeeds or throws.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class OrganizationReturnPackage
{
    /// <summary>
    /// Name of the archive entry that must be present and whose contents are replaced. The lookup
    /// is ordinal, so the case must match exactly.
    /// </summary>
    internal const string StateEntry = "state.db";
    /// <summary>
    /// Value stored in change_type for every usage row this class inserts.
    /// </summary>
    internal const int DriverUsageChangeType = 12;
    /// <summary>
    /// Returns the resealed package bytes. It throws InvalidDataException when the layout or the
    /// state entry does not match, and when a session is invalid.
    /// </summary>
    internal static byte[] Build(byte[] source, RSA trustedIssuer, Guid layoutId, IReadOnlyList<OrganizationFinalSession> sessions, IReadOnlyList<OrganizationReturnUsageBatch> usage, string? trustedScratchRoot, Action<byte[]> verify)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(sessions); ArgumentNullException.ThrowIfNull(usage);
        Dictionary<string, byte[]> entries;
        using (var payload = RspkgEnvelopeReader.Decrypt(source, trustedIssuer))
        {
            // A null Identity makes the lifted comparison unequal to any layoutId, so a package
            // without an identity is rejected here too.
            if (payload.Identity?.LayoutId != layoutId) throw new InvalidDataException("organization_return_source_layout_mismatch");
            using var archive = PackageArchiveReader.Validate(payload);
            // The entries are copied to arrays so they outlive the disposed payload and can be
            // zeroed afterwards.
            entries = archive.Files.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);
        }
        byte[]? archiveBytes = null;
        try
        {
            // The missing-entry check runs before any staging or database work.
            if (!entries.TryGetValue(StateEntry, out var database)) throw new InvalidDataException("organization_return_state_missing");
            // Only this key is overwritten, so every other entry goes back into the archive
            // unchanged.
            entries[StateEntry] = AppendHistory(database, layoutId, sessions, usage, trustedScratchRoot);
            using (var output = new MemoryStream())
            {
                // leaveOpen keeps output usable, and the zip must be disposed before ToArray so
                // the central directory is written.
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                    foreach (var pair in entries.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    {
                        // Ordinal ordering puts uppercase names before lowercase ones, for example
                        // "Z.bin" before "a.txt", so the same entries always produce the same zip
                        // layout.
                        using var stream = zip.CreateEntry(pair.Key, CompressionLevel.Optimal).Open();
                        stream.Write(pair.Value);
                    }
                archiveBytes = output.ToArray();
            }
            // The resealer receives the untouched source alongside the new archive bytes.
            return RspkgResealer.Reseal(source, archiveBytes, trustedIssuer, verify);
        }
        finally
        {
            // The entry arrays are zeroed even when resealing throws.
            foreach (var value in entries.Values) CryptographicOperations.ZeroMemory(value);
            if (archiveBytes is not null) CryptographicOperations.ZeroMemory(archiveBytes);
        }
    }
    /// <summary>
    /// Writes the database to a private stage, inserts the rows in one transaction and returns the
    /// updated file bytes.
    /// </summary>
    private static byte[] AppendHistory(byte[] original, Guid layoutId, IReadOnlyList<OrganizationFinalSession> sessions, IReadOnlyList<OrganizationReturnUsageBatch> usage, string? trustedScratchRoot)
    {
        // The stage is disposed when the method ends, which is after the file is read back at the
        // end.
        using var stage = new PrivatePackageStage(trustedScratchRoot);
        stage.WriteDatabase(original);
        // ReadWrite requires the staged file to exist already. Turning pooling off stops a pooled
        // handle from outliving this connection. The long-path VFS is only used on Windows.
        var builder = new SqliteConnectionStringBuilder
        { DataSource = SqliteFilePath.Native(stage.DatabasePath), Pooling = false, Mode = SqliteOpenMode.ReadWrite, Vfs = OperatingSystem.IsWindows() ? "win32-longpath" : null };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using (var table = connection.CreateCommand())
        {
            table.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='session_logs'";
            // The database needs exactly one table named session_logs. Otherwise it is rejected as
            // unsupported.
            if (Convert.ToInt64(table.ExecuteScalar(), CultureInfo.InvariantCulture) != 1) throw new InvalidDataException("organization_return_source_unsupported");
        }
        // The pending_changes columns are only required when there is usage to insert.
        if (usage.Count > 0)
            using (var table = connection.CreateCommand())
            {
                table.CommandText = "SELECT COUNT(*) FROM pragma_table_info('pending_changes') WHERE name IN ('id','change_type','payload_json','created_at','sequence')";
                if (Convert.ToInt64(table.ExecuteScalar(), CultureInfo.InvariantCulture) != 5) throw new InvalidDataException("organization_return_source_unsupported");
            }
        var transaction = connection.BeginTransaction();
        try
        {
            // Sorting by session id gives a repeatable insert order.
            foreach (var item in sessions.OrderBy(row => row.Session.OpsSessionId))
            {
                var session = item.Session;
                // Throwing here skips Commit, and the finally block disposes the transaction,
                // which rolls back rows already inserted.
                if (session.LayoutId != layoutId || session.OpsSessionId == Guid.Empty) throw new InvalidDataException("organization_return_session_invalid");
                // Missing statistics fall back to the session's own creation and completion times,
                // and the counters fall back to 0.
                var statistics = item.Statistics; var started = statistics?.StartedAt ?? session.CreatedAtUtc; var ended = statistics?.EndedAt ?? session.CompletedAtUtc;
                using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                // A session whose id is already logged keeps its existing row. total_scale_miles
                // is always written as 0.
                insert.CommandText = """
INSERT INTO session_logs(id,layout_id,started_at,ended_at,duration_minutes,turnouts_thrown,routes_set,trains_operated,total_scale_miles)
VALUES($id,$layout,$started,$ended,$duration,$turnouts,$routes,$trains,0)
ON CONFLICT(id) DO NOTHING
""";
                insert.Parameters.AddWithValue("$id", session.OpsSessionId.ToString("D"));
                insert.Parameters.AddWithValue("$layout", layoutId.ToString("D"));
                insert.Parameters.AddWithValue("$started", Stamp(started));
                // A session that has no end time is stored with a NULL ended_at.
                insert.Parameters.AddWithValue("$ended", ended is null ? DBNull.Value : Stamp(ended.Value));
                // The decimal is converted to double for storage, for example 90.5m becomes 90.5.
                insert.Parameters.AddWithValue("$duration", (double)(statistics?.DurationMinutes ?? 0m));
                insert.Parameters.AddWithValue("$turnouts", statistics?.TurnoutsThrown ?? 0);
                insert.Parameters.AddWithValue("$routes", statistics?.RoutesSet ?? 0);
                insert.Parameters.AddWithValue("$trains", statistics?.TrainsOperated ?? 0);
                insert.ExecuteNonQuery();
            }
            // Usage rows are inserted in the order given. Each row takes the current maximum
            // sequence plus one, so an empty table yields 1, 2, 3 and a table whose highest
            // sequence is 7 gives the next row 8.
            foreach (var batch in usage)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
INSERT OR IGNORE INTO pending_changes(id,change_type,payload_json,created_at,sequence)
SELECT $id,$type,$payload,$created,COALESCE(MAX(sequence),0)+1 FROM pending_changes
""";
                // OR IGNORE skips a row that would break a table constraint instead of failing the
                // whole batch.
                command.Parameters.AddWithValue("$id", batch.RowId.ToString("D"));
                command.Parameters.AddWithValue("$type", DriverUsageChangeType);
                // The payload bytes are decoded as UTF-8 and stored as text.
                command.Parameters.AddWithValue("$payload", Encoding.UTF8.GetString(batch.Payload));
                command.Parameters.AddWithValue("$created", Stamp(batch.RecordedThrough));
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            // VACUUM runs after the commit because SQLite rejects it inside a transaction. It
            // compacts the file before the bytes are read back.
            using (var vacuum = connection.CreateCommand())
            {
                vacuum.CommandText = "VACUUM";
                vacuum.ExecuteNonQuery();
            }
        }
        finally { transaction.Dispose(); }
        // The file is read after the commit and VACUUM, so the returned bytes include the inserted
        // rows.
        return File.ReadAllBytes(stage.DatabasePath);
    }
    /// <summary>
    /// The offset is converted to UTC first, so a +02:00 time is written two hours earlier, with
    /// milliseconds and a Z suffix.
    /// </summary>
    private static string Stamp(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
