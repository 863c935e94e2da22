/*
 * Creates an absolute directory under an existing parent and returns the new directory's identity,
 * checking along the way that neither path was swapped for another object. On systems other than
 * Windows both directories are flushed, the child first. The optional hooks run between the
 * flushes and after them, and a check follows each one.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

internal static class PrivateDirectoryPublication
{
    internal static PackageFileObjectIdentity CreatePrivate(
        string absoluteDirectory,
        Action? beforeParentFlush = null,
        Action? afterParentFlush = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(absoluteDirectory);
        if (!Path.IsPathFullyQualified(absoluteDirectory)) throw new ArgumentException("private_directory_absolute_path_required");
        string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(absoluteDirectory));
        // A root path has no parent and is rejected.
        string parentPath = Path.GetDirectoryName(directory) ?? throw new ArgumentException("private_directory_parent_required");
        WorkingStoreFiles.RequireDirectory(parentPath);
        using var parent = CapturedJournalNative.OpenDirectory(parentPath);
        PackageFileObjectIdentity parentIdentity = CapturedJournalNative.Identity(parent, true);
        // The parent's identity is checked on both sides of the creation, so a parent replaced
        // during creation throws.
        RequireCurrent(parentPath, parentIdentity);
        WorkingStoreFiles.CreateDirectory(directory);
        RequireCurrent(parentPath, parentIdentity);
        using var child = CapturedJournalNative.OpenDirectory(directory);
        PackageFileObjectIdentity childIdentity = CapturedJournalNative.Identity(child, true);
        // Checks the parent both before and after the child, so a parent swapped while the child
        // is being checked is still caught.
        void Verify()
        {
            RequireCurrent(parentPath, parentIdentity);
            RequireCurrent(directory, childIdentity);
            RequireCurrent(parentPath, parentIdentity);
        }
        Verify();
        if (!OperatingSystem.IsWindows()) CapturedJournalNative.Flush(child);
        beforeParentFlush?.Invoke();
        Verify();
        if (!OperatingSystem.IsWindows()) CapturedJournalNative.Flush(parent);
        Verify();
        afterParentFlush?.Invoke();
        Verify();
        return childIdentity;
    }
    private static void RequireCurrent(string directory, PackageFileObjectIdentity expected)
    {
        WorkingStoreFiles.RequireDirectory(directory);
        using SafeFileHandle current = CapturedJournalNative.OpenDirectory(directory);
        if (CapturedJournalNative.Identity(current, true) != expected) throw new IOException("private_directory_publication_changed");
    }
}
