/*
 * Creates a uniquely named inspection directory under an existing scratch root, readable only by
 * the current user, so one database file can be written there and later removed. The constructor
 * checks the root, then creates the directory with owner-only access: a protected access list on
 * Windows, mode 0700 elsewhere. On Unix it records the directory's device and inode. Both
 * WriteDatabase and Dispose re-check the directory before touching it, and Dispose removes the
 * file, then the empty directory.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace RenvaTor.Runtime.Core;

internal sealed class PrivatePackageStage : IDisposable
{
    private readonly string directory;
    private bool disposed;
    private readonly UnixFileIdentity? identity;

    public string DatabasePath => Path.Combine(this.directory, "state.db");

    public PrivatePackageStage(string trustedScratchRoot)
    {
        // The root must be an absolute, existing path and not a reparse point (for example a
        // symbolic link).
        if (!Path.IsPathFullyQualified(trustedScratchRoot)
            || !Directory.Exists(trustedScratchRoot)
            || (File.GetAttributes(trustedScratchRoot) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("Package scratch root must be an existing trusted directory.");
        }

        if (!OperatingSystem.IsWindows())
        {
            UnixFileIdentity root = UnixFileIdentity.Read(trustedScratchRoot);
            // The mask covers the group-write and other-write bits (octal 020 and 002), so a root
            // whose mode is 0775 or 0757 is rejected.
            if (root.UserId != UnixFileIdentity.GetEffectiveUserId() || (root.Mode & 0b000_010_010) != 0)
            {
                throw new UnauthorizedAccessException(
                    "Package scratch root must be owned and not writable by other users.");
            }
        }

        // A fresh GUID in "N" format gives a 32-hex-digit name, so each stage gets its own
        // directory.
        this.directory = Path.Combine(trustedScratchRoot, "inspection-" + Guid.NewGuid().ToString("N"));
        if (OperatingSystem.IsWindows())
        {
            using WindowsIdentity current = WindowsIdentity.GetCurrent();
            SecurityIdentifier user = current.User
                ?? throw new UnauthorizedAccessException("Current user identity is unavailable.");
            DirectorySecurity security = new();
            security.SetOwner(user);
            // Blocks inheritance from the parent and drops inherited rules, so only the owner rule
            // added next applies.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(
                user,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            new DirectoryInfo(this.directory).Create(security);
        }
        else
        {
            Directory.CreateDirectory(
                this.directory,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            // Device and inode are kept so later checks can detect a directory swapped in under
            // the same path.
            this.identity = UnixFileIdentity.Read(this.directory);
            this.identity.Value.RequirePrivate(directory: true);
        }
    }

    public void WriteDatabase(ReadOnlySpan<byte> database)
    {
        this.RequireOwnedDirectory();
        // CreateNew makes the write fail if state.db already exists instead of overwriting it.
        FileStreamOptions options = new()
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        }

        using FileStream stream = new(this.DatabasePath, options);
        stream.Write(database);
        // Flush(true) asks the OS to push the written bytes through to the storage device before
        // returning.
        stream.Flush(true);
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.RequireOwnedDirectory();
        File.Delete(this.DatabasePath);
        // Non-recursive delete fails if anything besides state.db remains in the directory.
        Directory.Delete(this.directory, recursive: false);
        // The flag is set only after both deletes succeed, so a Dispose that throws can be called
        // again.
        this.disposed = true;
    }

    private void RequireOwnedDirectory()
    {
        if ((File.GetAttributes(this.directory) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Package inspection directory was replaced.");
        }

        // Only the Unix path records an identity, so on Windows just the reparse-point check runs.
        if (this.identity is { } recorded)
        {
            UnixFileIdentity current = UnixFileIdentity.Read(this.directory);
            current.RequirePrivate(directory: true);
            if (current.Device != recorded.Device || current.Inode != recorded.Inode)
            {
                throw new IOException("Package inspection directory identity changed.");
            }
        }
    }
}
