/*
 * Checks LegacyWorkingStorage against real folders. MoveAside renames a working folder to a dated
 * backup name beside it and recreates the original path empty, and it throws when the folder is
 * missing. Classify wraps an IOException in a typed refusal. Each test that writes to disk makes
 * its own temporary parent and deletes it in a finally block.
 */
using RenvaTor.Runtime.Core;
using Xunit;

namespace RenvaTor.Tests;

// The head's start on a working folder it cannot use: the old folder is kept aside, never deleted.
public sealed class LegacyWorkingStorageTests
{
    [Fact]
    public void KeepsTheOldFolderAsideUnderTheFirstFreeDatedNameAndStartsAnEmptyOne()
    {
        // A fresh parent per run matters because the backups are made beside the root, inside this
        // parent, so they cannot collide with another run's names.
        var parent = Directory.CreateTempSubdirectory("renvator-legacy").FullName;
        try
        {
            var root = Path.Combine(parent, "RenvaTor");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "old.db"), "kept");
            var date = new DateOnly(2026, 12, 13);

            var first = LegacyWorkingStorage.MoveAside(root, date);
            Assert.Equal(Path.Combine(parent, "RenvaTor-UE-backup-2026-12-13"), first);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(first, "old.db")));
            Assert.True(Directory.Exists(root));
            Assert.Empty(Directory.EnumerateFileSystemEntries(root));

            // The same day again takes the next numbered name; the first backup stays as it was.
            var second = LegacyWorkingStorage.MoveAside(root, date);
            // StartsWith shows that the second backup's name is the first dated name with
            // something appended, not a different base name.
            Assert.NotEqual(first, second);
            Assert.StartsWith(first, second);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(first, "old.db")));
        }
        finally
        {
            Directory.Delete(parent, recursive: true);
        }
    }

    [Fact]
    public void RefusesToMoveAFolderThatIsNotThere()
    {
        // A random name under the temp folder that is never created, so the folder is absent
        // without any setup or cleanup.
        var missing = Path.Combine(Path.GetTempPath(), "renvator-absent-" + Guid.NewGuid().ToString("N"));
        Assert.Throws<DirectoryNotFoundException>(() => LegacyWorkingStorage.MoveAside(missing, new DateOnly(2026, 12, 13)));
    }

    [Fact]
    public void ClassifiesAFailureOffWindowsAsNotADirectory()
    {
        // The path is Unix-style. The exception's message is passed through unchanged as the
        // refusal's Reason.
        var refusal = LegacyWorkingStorage.Classify(new IOException("in the way"), "/home/someone/RenvaTor");
        Assert.Equal(WorkingStorageRefusalKind.NotADirectory, refusal.Kind);
        Assert.Equal("in the way", refusal.Reason);
    }
}
