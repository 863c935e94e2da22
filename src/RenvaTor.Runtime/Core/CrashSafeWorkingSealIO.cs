/*
 * Keeps a SQLite working store whose every commit advances a generation counter in a meta table,
 * and requires its directory and files to stay private to the current account.
 * WorkingStoreDatabase opens state.db only after privacy, journal-mode and integrity checks, holds
 * a writer lock file, and runs its reads, commits and snapshots under one monitor. Each commit
 * raises store_generation by exactly one inside the caller's transaction. Snapshot copies the live
 * database with the SQLite backup API and checks that the copy reports the same generation.
 * WorkingStoreFiles supplies the privacy checks and the owner-only creation, using Unix modes or
 * Windows ACLs, that each of these steps relies on.
 */
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Records how far the working store's generation has run ahead of the last sealed package,
/// together with that package's path, hash and inspection result.
/// </summary>
internal sealed record WorkingSealState(
    long WorkingGeneration,
    long SealedGeneration,
    string PackagePath,
    string PackageSha256,
    PackageInspection Package)
{
    /// <summary>
    /// Counts the commits made since the seal, so working 12 and sealed 9 give 3. The value is not
    /// clamped, so a sealed generation above the working one gives a negative result.
    /// </summary>
    internal long UnsealedChanges => WorkingGeneration - SealedGeneration;
}

/// <summary>
/// Thrown by the Windows privacy check when the owner or an allow rule admits another identity.
/// Because it derives from UnauthorizedAccessException, handlers for that type also catch it, and
/// RefusedPath carries the refused path.
/// </summary>
internal sealed class WorkingStorageIdentityException(string message, string path) : UnauthorizedAccessException(message)
{
    internal string RefusedPath { get; } = path;
}

internal sealed class WorkingStoreDatabase : IDisposable
{
    private readonly string directory;
    /// <summary>
    /// Holds the directory's device and inode, captured at open on non-Windows hosts.
    /// VerifyDirectory compares against it, so a different directory moved to the same path is
    /// refused. It is null on Windows, where only the privacy check runs.
    /// </summary>
    private readonly UnixFileIdentity? directoryIdentity;
    /// <summary>
    /// Opened with FileShare.None on state.writer.lock and held for the instance's lifetime, so a
    /// second opener of the same directory fails while this one lives. Dispose releases it last.
    /// </summary>
    private readonly FileStream ownership;
    private readonly SqliteConnection connection;
    private readonly object gate = new();
    private bool disposed;
    /// <summary>
    /// Set when transaction.Commit throws, because the on-disk outcome is then unknown. From then
    /// on EnsureUsable refuses every call until the store is reopened.
    /// </summary>
    private bool poisoned;

    internal WorkingStoreDatabase(string directory, bool initializeGeneration = false)
    {
        this.directory = Path.GetFullPath(directory);
        // The absolute-path check runs on the caller's argument, not on the normalised value, so a
        // relative path is refused even though GetFullPath has already resolved it.
        if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("Working directory must be absolute.");
        WorkingStoreFiles.RequireDirectory(this.directory);
        if (!OperatingSystem.IsWindows()) directoryIdentity = UnixFileIdentity.Read(this.directory);
        var path = Path.Combine(this.directory, "state.db");
        WorkingStoreFiles.RequireFile(path);
        // The lock file is taken before any connection opens. OpenOrCreate lets the first opener
        // create it owner-only.
        ownership = WorkingStoreFiles.OpenPrivate(Path.Combine(this.directory, "state.writer.lock"), FileMode.OpenOrCreate);
        // ReadWrite without Create means a missing database is never created here. With pooling
        // off, disposing the connection really closes the file. DefaultTimeout of 1 makes commands
        // give up after one second. On Windows the win32-longpath VFS lets SQLite open long paths.
        connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = SqliteFilePath.Native(path),
            Mode = SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private,
            Vfs = OperatingSystem.IsWindows() ? "win32-longpath" : null,
            Pooling = false,
            DefaultTimeout = 1
        }.ToString());
        // Any failure from here disposes the connection and releases the lock file before
        // rethrowing, so a refused open holds nothing.
        try
        {
            VerifyDirectory();
            // Leftover rollback-journal or WAL sidecars must also be private regular files before
            // SQLite may read them. On Windows their owner may be the process token's owner
            // instead of the user.
            foreach (var sidecar in new[] { "-journal", "-wal", "-shm" })
                if (File.Exists(path + sidecar)) WorkingStoreFiles.RequireFile(path + sidecar, true);
            connection.Open();
            using var command = connection.CreateCommand();
            // trusted_schema=OFF stops schema-defined code from running with full trust, and
            // foreign keys are enforced. synchronous=FULL syncs each commit to disk before it
            // returns.
            command.CommandText = "PRAGMA trusted_schema=OFF; PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL;";
            command.ExecuteNonQuery();
            command.CommandText = "PRAGMA journal_mode=DELETE";
            if (!string.Equals(command.ExecuteScalar() as string, "delete", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Working store did not enter the required journal mode.");
            // A sound database returns the single row ok. Any other first row aborts the open
            // without changing the file.
            command.CommandText = "PRAGMA integrity_check";
            if (!string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                throw new InvalidDataException("Working store integrity check failed; state is preserved.");
            // Meant for a freshly created empty database. CREATE TABLE has no IF NOT EXISTS, so on
            // an existing store it throws, and the catch aborts the open.
            if (initializeGeneration)
            {
                using var transaction = connection.BeginTransaction();
                using var init = connection.CreateCommand();
                init.Transaction = transaction;
                init.CommandText = "CREATE TABLE meta(key TEXT PRIMARY KEY NOT NULL, value INTEGER NOT NULL); INSERT INTO meta VALUES('store_generation',0)";
                init.ExecuteNonQuery();
                transaction.Commit();
            }
            // Reading the generation once here means an open succeeds only when exactly one
            // non-negative integer generation row exists.
            _ = ReadGeneration();
        }
        catch
        {
            connection.Dispose(); ownership.Dispose(); throw;
        }
    }

    /// <summary>
    /// Runs caller work under the same monitor as reads and commits, after the disposed, poisoned
    /// and directory checks. The work is given no connection.
    /// </summary>
    internal T ExecuteExclusive<T>(Func<T> work)
    {
        lock (gate)
        {
            EnsureUsable();
            return work();
        }
    }

    /// <summary>
    /// The connection is handed to the callback only while gate is held, so the callback must not
    /// keep it after returning.
    /// </summary>
    internal T Read<T>(Func<SqliteConnection, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        lock (gate)
        {
            EnsureUsable();
            return read(connection);
        }
    }
    /// <summary>
    /// Each get queries the database under the lock; no value is cached.
    /// </summary>
    internal long Generation { get { lock (gate) { EnsureUsable(); return ReadGeneration(); } } }

    /// <summary>
    /// Runs the caller's writes and the generation bump in one transaction, so both land or neither
    /// does. With store_generation 7, write runs, the update moves 7 to 8 only if the row still
    /// reads 7, and the method returns 8. If write throws, disposing the uncommitted transaction
    /// rolls it back and the generation stays 7.
    /// </summary>
    internal long Commit(Action<SqliteConnection, SqliteTransaction> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        lock (gate)
        {
            EnsureUsable();
            using var transaction = connection.BeginTransaction();
            var generation = ReadGeneration(transaction);
            // Checked before any write runs, so the +1 below cannot overflow.
            if (generation == long.MaxValue) throw new InvalidDataException("Working store generation is exhausted.");
            write(connection, transaction);
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // Compares against the value read earlier, which detects a write callback that changed
            // or removed the generation row. Exactly one affected row is required.
            update.CommandText = "UPDATE meta SET value=$next WHERE key='store_generation' AND typeof(value)='integer' AND value=$previous";
            update.Parameters.AddWithValue("$next", generation + 1);
            update.Parameters.AddWithValue("$previous", generation);
            if (update.ExecuteNonQuery() != 1) throw new InvalidDataException("Write changed the generation outside the owning transaction.");
            // The directory is checked again just before commit, so nothing is committed into a
            // directory that was replaced or exposed while the writes ran.
            VerifyDirectory();
            // Only a throw from Commit poisons the instance, because it leaves unknown whether the
            // transaction reached disk. Failures before this point roll back and leave the store
            // usable.
            try { transaction.Commit(); }
            catch { poisoned = true; throw; }
            return generation + 1;
        }
    }

    /// <summary>
    /// Copies the live database to state.db inside an existing private snapshot directory and
    /// returns the copied generation. The lock keeps commits out, so the generation read before the
    /// backup must equal the one read back from the copy.
    /// </summary>
    internal long Snapshot(string snapshotDirectory)
    {
        lock (gate)
        {
            EnsureUsable();
            WorkingStoreFiles.RequireDirectory(snapshotDirectory);
            var target = Path.Combine(snapshotDirectory, "state.db");
            var expected = ReadGeneration();
            // CreateNew refuses to overwrite an earlier snapshot, and it creates the target
            // owner-only before SQLite opens it, so the copy never exists with wider permissions.
            using (WorkingStoreFiles.OpenPrivate(target, FileMode.CreateNew)) { }
            using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = SqliteFilePath.Native(target),
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private,
                Vfs = OperatingSystem.IsWindows() ? "win32-longpath" : null,
                Pooling = false
            }.ToString()))
            {
                destination.Open();
                // SQLite's online backup fills the empty destination with the live database's
                // pages.
                connection.BackupDatabase(destination);
            }
            // The copy is reopened separately and its generation is compared with the live value.
            using (var package = PackageSnapshotDatabase.Open(target))
                if (ReadGeneration(package) != expected) throw new InvalidDataException("Snapshot generation differs from the live store.");
            // Flush(true) asks the OS to write the copied file through to storage. Opening with
            // FileShare.None also fails if anything still holds the copy.
            using (var metadata = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                metadata.Flush(true);
            VerifyDirectory();
            return expected;
        }
    }

    /// <summary>
    /// Returns null when the imported database has no object named meta, matched
    /// case-insensitively. A meta that is not a table is refused. Otherwise the same single-row
    /// integer check used for the live store applies.
    /// </summary>
    internal static long? ReadImportedGeneration(string path)
    {
        using var database = PackageSnapshotDatabase.Open(path);
        using var command = database.CreateCommand();
        command.CommandText = "SELECT type FROM sqlite_master WHERE name='meta' COLLATE NOCASE";
        var type = command.ExecuteScalar();
        if (type is null) return null;
        if (!string.Equals(type as string, "table", StringComparison.Ordinal)) throw new InvalidDataException("Imported generation metadata is not a table.");
        return ReadGeneration(database);
    }

    private long ReadGeneration(SqliteTransaction? transaction = null) => ReadGeneration(connection, transaction);

    /// <summary>
    /// Shared by the live connection, snapshot copies and imports. LIMIT 2 fetches just enough rows
    /// to tell one row from several. A missing row, a non-integer value or a negative value is
    /// malformed, and a second row is a duplicate.
    /// </summary>
    private static long ReadGeneration(SqliteConnection database, SqliteTransaction? transaction = null)
    {
        using var command = database.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value,typeof(value) FROM meta WHERE key='store_generation' LIMIT 2";
        using var reader = command.ExecuteReader();
        // typeof is checked before GetInt64, so a text or real value is rejected instead of being
        // converted.
        if (!reader.Read() || reader.GetString(1) != "integer" || reader.GetInt64(0) < 0)
            throw new InvalidDataException("Working store generation is missing or malformed.");
        var generation = reader.GetInt64(0);
        if (reader.Read()) throw new InvalidDataException("Working store generation is duplicated.");
        return generation;
    }

    /// <summary>
    /// Checks that the directory is still private and, where an identity was captured, that its
    /// device and inode are unchanged.
    /// </summary>
    private void VerifyDirectory()
    {
        WorkingStoreFiles.RequireDirectory(directory);
        if (directoryIdentity is { } identity)
        {
            var current = UnixFileIdentity.Read(directory);
            if (current.Device != identity.Device || current.Inode != identity.Inode)
                throw new IOException("Working directory identity changed.");
        }
    }

    /// <summary>
    /// Every instance operation passes this check first: disposed, then poisoned, then the
    /// directory.
    /// </summary>
    private void EnsureUsable()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (poisoned) throw new IOException("Working store commit outcome requires reopening and reconciliation.");
        VerifyDirectory();
    }

    /// <summary>
    /// Repeated calls do nothing. The finally releases the writer lock file even if closing the
    /// connection throws, so later openers are not shut out.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            try { connection.Dispose(); }
            finally { ownership.Dispose(); }
        }
    }
}

// Private files/directories defend against other OS principals and do not claim to
// resist an already-compromised process running as the same account.
internal static class WorkingStoreFiles
{
    /// <summary>
    /// Creates a private subdirectory whose parent must itself pass RequireDirectory. An existing
    /// directory is accepted only if already private. A new one gets an inheriting full-control ACL
    /// for the current user on Windows, or mode 0700 elsewhere, and is checked again.
    /// </summary>
    internal static void CreateDirectory(string path)
    {
        RequireDirectory(Path.GetDirectoryName(path));
        if (Directory.Exists(path)) { RequireDirectory(path); return; }
        if (OperatingSystem.IsWindows())
        {
            using var user = System.Security.Principal.WindowsIdentity.GetCurrent();
            var sid = user.User ?? throw new UnauthorizedAccessException("Current identity is unavailable.");
            var security = new System.Security.AccessControl.DirectorySecurity();
            security.SetOwner(sid);
            // Protecting the ACL drops entries inherited from the parent, leaving the explicit
            // grant below as the only one.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            new DirectoryInfo(path).Create(security);
        }
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        RequireDirectory(path);
    }

    /// <summary>
    /// Unlike CreateDirectory, the root's parent only has to exist, not be private. An existing
    /// root on Unix is narrowed to owner-only when this account owns it, and note is told when that
    /// happened. In every case the root must then pass RequireDirectory.
    /// </summary>
    internal static void CreatePrivateApplicationRoot(string path, Action<string>? note = null)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("An absolute application root is required.");
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
        if (parent is null || !Directory.Exists(parent)) throw new DirectoryNotFoundException("The application root's parent must already exist.");
        if (!Directory.Exists(path))
        {
            if (OperatingSystem.IsWindows())
            {
                using var user = System.Security.Principal.WindowsIdentity.GetCurrent();
                var sid = user.User ?? throw new UnauthorizedAccessException("Current identity is unavailable.");
                var security = new System.Security.AccessControl.DirectorySecurity();
                security.SetOwner(sid);
                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    sid,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
                new DirectoryInfo(path).Create(security);
            }
            else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        else if (!OperatingSystem.IsWindows() && TightenOwnedApplicationRoot(path) && note is not null)
            note($"working storage: the application root {path} was open to other accounts and is now private (owner only)");
        RequireDirectory(path);
    }

    // Tightens only a directory this account owns and that is not owner-only already;
    // anything owned by another account is left untouched.
    internal static bool TightenOwnedApplicationRoot(string path)
    {
        // Returns true only when the mode was actually changed.
        if (OperatingSystem.IsWindows()) return false;
        var identity = UnixFileIdentity.Read(path);
        // Declines anything whose file-type bits do not mark a directory, anything owned by a
        // different effective user, and a directory whose permission bits are already exactly
        // owner read, write and execute.
        if ((identity.Mode & 0xF000) != 0x4000
            || identity.UserId != UnixFileIdentity.GetEffectiveUserId()
            || (identity.Mode & 0xFFF) == 0x1C0) return false;
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return true;
    }

    internal static void RequireDirectory(string? path)
    {
        // Null, relative and missing paths are refused, as are reparse points such as symlinks,
        // before the platform privacy check runs.
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Working storage requires an existing private absolute directory.");
        if (!OperatingSystem.IsWindows()) UnixFileIdentity.Read(path).RequirePrivate(directory: true);
        else RequireWindowsPrivate(new DirectoryInfo(path).GetAccessControl(), path);
    }

    internal static void RequireFile(string path, bool nativeJournal = false)
    {
        // Directories, devices and reparse points are refused. nativeJournal relaxes the Windows
        // owner check to accept the process token's owner.
        if (!File.Exists(path) || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("Working storage file is not a regular private file.");
        if (!OperatingSystem.IsWindows()) UnixFileIdentity.Read(path).RequirePrivate(directory: false);
        else RequireWindowsPrivate(new FileInfo(path).GetAccessControl(), path, nativeJournal);
    }

    /// <summary>
    /// Checks through the open handle, so the check applies to the object actually opened even if
    /// the path has since changed.
    /// </summary>
    internal static void RequireOpenFile(FileStream stream)
    {
        if (OperatingSystem.IsWindows()) RequireWindowsPrivate(stream.GetAccessControl(), stream.Name);
        else UnixFileIdentity.ReadHandle(stream.SafeFileHandle).RequirePrivate(directory: false);
    }

    /// <summary>
    /// Opens with FileShare.None, giving newly created files owner-only access: an explicit ACL on
    /// Windows, or mode 0600 on Unix. An existing file is checked before opening and the path is
    /// checked again afterwards; if that check fails, the stream is disposed.
    /// </summary>
    internal static FileStream OpenPrivate(string path, FileMode mode)
    {
        if (File.Exists(path)) RequireFile(path);
        FileStream stream;
        if (OperatingSystem.IsWindows())
        {
            using var user = System.Security.Principal.WindowsIdentity.GetCurrent();
            var sid = user.User ?? throw new UnauthorizedAccessException("Current identity is unavailable.");
            var security = new System.Security.AccessControl.FileSecurity();
            security.SetOwner(sid);
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            stream = new FileInfo(path).Create(mode, System.Security.AccessControl.FileSystemRights.FullControl,
                FileShare.None, 4096, FileOptions.None, security);
        }
        else
        {
            var options = new FileStreamOptions { Mode = mode, Access = FileAccess.ReadWrite, Share = FileShare.None };
            // UnixCreateMode is only accepted with modes that can create a file, hence the filter.
            if (mode is FileMode.CreateNew or FileMode.Create or FileMode.OpenOrCreate or FileMode.Append)
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            stream = new FileStream(path, options);
        }
        try { RequireFile(path); return stream; }
        catch { stream.Dispose(); throw; }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RequireWindowsPrivate(System.Security.AccessControl.FileSystemSecurity security, string path, bool allowTokenOwner = false)
    {
        using var user = System.Security.Principal.WindowsIdentity.GetCurrent();
        var sid = user.User ?? throw new UnauthorizedAccessException("Current identity is unavailable.");
        var owner = security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
        if (!sid.Equals(owner) && !(allowTokenOwner && user.Owner?.Equals(owner) == true))
            throw new WorkingStorageIdentityException("Working storage owner differs.", path);
        foreach (var rule in security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)).Cast<System.Security.AccessControl.FileSystemAccessRule>())
        {
            if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
                && !sid.Equals(rule.IdentityReference)
                && !new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null).Equals(rule.IdentityReference))
                throw new WorkingStorageIdentityException("Working storage permits another identity.", path);
        }
    }
}
