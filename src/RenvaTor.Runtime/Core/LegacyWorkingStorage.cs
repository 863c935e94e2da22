/*
 * Classifies Working Store failures into a typed refusal and moves an unusable application-root
 * directory to a dated sibling name, then recreates an empty private root in its place. Classify
 * reports Identity only when Windows access control is in effect, the exception is a
 * WorkingStorageIdentityException naming the same path as the root, and that directory exists.
 * Every other case is NotADirectory. MoveAside requires an absolute, existing directory that is
 * not a link, and picks a free backup name through Reserve. It moves the directory there and calls
 * WorkingStoreFiles.CreatePrivateApplicationRoot, trying to move the backup back if that creation
 * fails.
 */
namespace RenvaTor.Runtime.Core;

using System.Globalization;

/// <summary>Why the active Working Store directory is absent or unusable as typed state.</summary>
public enum WorkingStorageRefusalKind
{
    /// <summary>Active storage exists but a collaborator rejected its typed contents.</summary>
    Identity,

    /// <summary>The fixed home location contains another form of entry.</summary>
    NotADirectory,
}

/// <summary>The typed classification of a Working Store failure and presented path.</summary>
public sealed record WorkingStorageRefusal(
    WorkingStorageRefusalKind Kind,
    string ApplicationRoot,
    string Reason);

/// <summary>Classifies Working Store failures and keeps an obsolete local directory from destruction.</summary>
public static class LegacyWorkingStorage
{
    /// <summary>The deterministic local-time name prefix for a directory moved from active storage.</summary>
    public const string BackupPrefix = "RenvaTor-UE-backup-";

    /// <summary>
    /// After the bare stem, suffixes 2 through 99 are tried, giving at most 99 backup names per
    /// date.
    /// </summary>
    private const int MaximumBackupOrdinal = 99;

    /// <summary>Classifies a Working Store failure for the current platform.</summary>
    public static WorkingStorageRefusal Classify(Exception error, string applicationRoot) =>
        Classify(error, applicationRoot, OperatingSystem.IsWindows());

    /// <summary>
    /// The platform flag is a parameter rather than read here. It decides both whether Identity is
    /// possible and whether SamePath ignores case.
    /// </summary>
    internal static WorkingStorageRefusal Classify(
        Exception error,
        string applicationRoot,
        bool windowsAccessControl)
    {
        ArgumentNullException.ThrowIfNull(error);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationRoot);

        // All conditions must hold. With the flag false, any error yields NotADirectory even when
        // the directory exists.
        var directoryExists = windowsAccessControl &&
            error is WorkingStorageIdentityException proof &&
            proof.RefusedPath is { } refused &&
            SamePath(refused, applicationRoot, windowsAccessControl) &&
            Directory.Exists(applicationRoot);

        // The exception message is kept unchanged as Reason.
        return new WorkingStorageRefusal(
            directoryExists ? WorkingStorageRefusalKind.Identity : WorkingStorageRefusalKind.NotADirectory,
            applicationRoot,
            error.Message);
    }

    /// <summary>Moves the directory aside, taking the first free date-suffixed name.</summary>
    public static string MoveAside(string applicationRoot, DateOnly date)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationRoot);
        // Requiring a fully qualified path keeps GetFullPath below from resolving it against the
        // process's current directory.
        if (!Path.IsPathFullyQualified(applicationRoot))
        {
            throw new ArgumentException("An absolute application root is required.", nameof(applicationRoot));
        }

        // Trimming the trailing separator makes GetDirectoryName return the real parent. For
        // "C:\App\" it would otherwise return "C:\App" itself.
        var refused = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationRoot));
        if (!Directory.Exists(refused))
        {
            throw new DirectoryNotFoundException("The folder to keep aside is absent.");
        }

        var attributes = File.GetAttributes(refused);
        // A symbolic link or junction is refused rather than moved.
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The folder to keep aside is a link, not a directory.");
        }

        // A root path such as "C:\" has no parent, and GetDirectoryName returns null for it.
        var parent = Path.GetDirectoryName(refused) ??
            throw new InvalidDataException("The folder to keep aside has no parent directory.");
        var backup = Reserve(parent, date);
        // The backup stays in the same parent directory as the original.
        Directory.Move(refused, backup);
        try
        {
            // A fresh empty root takes the original path, so the store location stays the same
            // after the move.
            WorkingStoreFiles.CreatePrivateApplicationRoot(refused, null);
        }
        catch
        {
            try
            {
                // The backup is moved back only when nothing is left at the original path. Any
                // failure of that restore is swallowed so the creation error is what propagates.
                if (!Directory.Exists(refused))
                {
                    Directory.Move(backup, refused);
                }
            }
            catch
            {
            }
            // A bare throw rethrows the creation failure with its original stack.
            throw;
        }

        return backup;
    }

    private static string Reserve(string parent, DateOnly date)
    {
        var stem = Path.Combine(
            parent,
            BackupPrefix + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The invariant-culture format keeps the digits and separators fixed regardless of locale.
        // Both a directory and a file at the name block it.
        if (!Directory.Exists(stem) && !File.Exists(stem))
        {
            return stem;
        }

        // If the stem and "-2" are taken, the method returns stem + "-3".
        for (var ordinal = 2; ordinal <= MaximumBackupOrdinal; ordinal++)
        {
            var candidate = stem + "-" + ordinal.ToString(CultureInfo.InvariantCulture);
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Reached only after the stem and all 98 numbered names exist.
        throw new IOException("Every kept-aside folder name for this date is already taken.");
    }

    /// <summary>
    /// Malformed paths compare as different instead of throwing, so Classify falls back to
    /// NotADirectory.
    /// </summary>
    private static bool SamePath(string left, string right, bool windowsAccessControl)
    {
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                windowsAccessControl ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception error) when (error is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }
}
