/*
 * Copies the store's design and state SQLite databases into an empty directory, reads a stored
 * final-session checkpoint with identity checks, and runs write work one job at a time.
 * CreateSnapshotAsync passes its copy through WriteAdmittedAsync, so a snapshot never overlaps
 * another admitted write. WriteAdmittedAsync waits on the writes semaphore and runs the work on
 * the thread pool. Every exit path then releases the semaphore if it was taken, lowers
 * admittedWrites and admittedBytes under the lifetime lock, and calls CompleteOperation.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileStore : IAsyncDisposable
{
    public Task CreateSnapshotAsync(
        string targetDirectory,
        CancellationToken cancellationToken = default)
    {
        return WriteAdmittedAsync(() =>
        {
            WorkingStoreFiles.RequireDirectory(targetDirectory);
            // A non-empty target is refused, so a snapshot never mixes with or overwrites existing
            // files.
            if (Directory.EnumerateFileSystemEntries(targetDirectory).Any())
            {
                throw new IOException("organization_snapshot_target_not_empty");
            }
            CopyDatabase(design, DesignFileName);
            CopyDatabase(state, StateFileName);
            return true;
        }, cancellationToken);

        void CopyDatabase(SqliteConnection source, string file)
        {
            var path = Path.Combine(targetDirectory, file);
            // FileMode.CreateNew creates the file empty and throws if it already exists, before
            // SQLite opens the path.
            using (WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew))
            {
            }
            using var target = OpenConnection(path, false);
            // The SQLite backup API copies the whole live database into the new file.
            source.BackupDatabase(target);
            // A TRUNCATE checkpoint moves any write-ahead-log content into the main file and
            // empties the log, so the database file holds all the data.
            Execute(target, null, "PRAGMA wal_checkpoint(TRUNCATE)");
        }
    }

    private OrganizationStateCheckpoint? ReadFinalSessionCheckpoint(
        SqliteConnection db,
        SqliteTransaction transaction,
        Guid layoutId,
        Guid sessionId)
    {
        using var command = SessionStatisticsSql.Command(db, transaction,
            "SELECT layout_id,state_revision,payload FROM final_sessions WHERE session_id=$session",
            ("$session", sessionId.ToString("D")));
        using var reader = command.ExecuteReader();
        // A missing row gives null, while a row that disagrees with the request throws below.
        if (!reader.Read())
        {
            return null;
        }
        var checkpoint = DecodeCheckpoint(reader.GetString(2));
        // The layout column, the decoded layout, the revision column and the embedded session id
        // must all match the request. For example, a revision column of 7 with a checkpoint
        // revision of 6 throws.
        if (reader.GetString(0) != layoutId.ToString("D") ||
            checkpoint.LayoutId != layoutId ||
            checkpoint.Revision != reader.GetInt64(1) ||
            checkpoint.FinalSession is null ||
            checkpoint.FinalSession.Session.OpsSessionId != sessionId)
        {
            throw new InvalidDataException("organization_final_session_identity_mismatch");
        }
        return checkpoint;
    }

    private Task<T> WriteAdmittedAsync<T>(
        Func<T> work,
        CancellationToken cancellationToken)
    {
        return WriteAdmittedAsync(work, 0, cancellationToken);
    }

    private async Task<T> WriteAdmittedAsync<T>(
        Func<T> work,
        long payloadBytes,
        CancellationToken cancellationToken)
    {
        var acquired = false;
        try
        {
            using (var admission = RuntimeBoundaryTrace.Measure(
                diagnostic, diagnosticOwner, RuntimeBoundaryKind.StoreWriteAdmission))
            {
                // If cancellation ends this wait, acquired stays false and the finally block does
                // not release a slot it never took.
                await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
                acquired = true;
                admission.Acquired();
            }
            // Task.Run gets CancellationToken.None so the queued delegate is never dropped unseen.
            // Cancellation is checked inside it, just before the work starts.
            return await Task.Run(
                () =>
                {
                    using var execution = RuntimeBoundaryTrace.Measure(
                        diagnostic, diagnosticOwner, RuntimeBoundaryKind.StoreWriteWork);
                    cancellationToken.ThrowIfCancellationRequested();
                    return work();
                },
                CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            if (acquired)
            {
                writes.Release();
            }
            // The counters are lowered even when the semaphore was never acquired, and
            // payloadBytes is zero for the overload above.
            lock (lifetime)
            {
                admittedWrites--;
                admittedBytes -= payloadBytes;
            }
            CompleteOperation();
        }
    }
}
