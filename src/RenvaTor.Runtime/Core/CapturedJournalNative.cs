using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The native file steps the journals and private stores are checked with: a directory held open
/// by handle, the identity and link count of an open object, a file opened by name inside a held
/// directory without following a link, and a flush of a held directory.
/// </summary>
internal static class CapturedJournalNative
{
    /// <summary>Opens a directory (not a link to one) read-only and holds it.</summary>
    internal static SafeFileHandle OpenDirectory(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (OperatingSystem.IsWindows()) return OpenWindows(path, directory: true);
        var descriptor = open(path, OpenReadOnly | OpenDirectoryFlag | OpenNoFollow | OpenCloseOnExec);
        if (descriptor < 0)
            throw new IOException("Cannot open the directory.", new Win32Exception(Marshal.GetLastPInvokeError()));
        var handle = new SafeFileHandle(descriptor, ownsHandle: true);
        try { _ = Identity(handle, directory: true); return handle; }
        catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// The identity of an open object. It must be a directory when <paramref name="directory"/> is
    /// true and a regular file otherwise; anything else throws.
    /// </summary>
    internal static PackageFileObjectIdentity Identity(SafeFileHandle handle, bool directory)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (OperatingSystem.IsWindows())
        {
            var information = ReadWindows(handle);
            const uint directoryAttribute = 0x10, reparseAttribute = 0x400;
            if ((information.Attributes & reparseAttribute) != 0
                || ((information.Attributes & directoryAttribute) != 0) != directory)
                throw new IOException("The opened object is not of the expected type.");
            return new(information.VolumeSerialNumber, (ulong)information.FileIndexHigh << 32 | information.FileIndexLow);
        }
        var identity = UnixFileIdentity.ReadHandle(handle);
        RequireType(identity.Mode, directory);
        return new(identity.Device, identity.Inode);
    }

    /// <summary>The number of names (hard links) the open object has.</summary>
    internal static uint Links(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        return OperatingSystem.IsWindows() ? ReadWindows(handle).NumberOfLinks : UnixFileIdentity.ReadHandle(handle).Links;
    }

    /// <summary>
    /// Opens <paramref name="leaf"/> read-only inside the held directory <paramref name="parent"/>
    /// (whose path is <paramref name="directory"/>), refusing a link and anything but a regular file.
    /// </summary>
    internal static FileStream OpenReadFile(SafeFileHandle parent, string directory, string leaf)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentException.ThrowIfNullOrWhiteSpace(leaf);
        if (leaf is "." or ".." || leaf.IndexOfAny(['/', '\\', '\0']) >= 0)
            throw new ArgumentException("A file name without a directory part is required.", nameof(leaf));
        SafeFileHandle handle;
        if (OperatingSystem.IsWindows())
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(directory);
            handle = OpenWindows(Path.Combine(directory, leaf), directory: false);
        }
        else
        {
            var held = false;
            int descriptor;
            try
            {
                parent.DangerousAddRef(ref held);
                descriptor = openat(checked((int)parent.DangerousGetHandle()), leaf,
                    OpenReadOnly | OpenNoFollow | OpenCloseOnExec);
            }
            finally
            {
                if (held) parent.DangerousRelease();
            }
            if (descriptor < 0)
                throw new IOException("Cannot open the file.", new Win32Exception(Marshal.GetLastPInvokeError()));
            handle = new SafeFileHandle(descriptor, ownsHandle: true);
        }
        try
        {
            _ = Identity(handle, directory: false);
            return new FileStream(handle, FileAccess.Read);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>Makes the entries of a held directory durable (not on Windows, which has no directory flush).</summary>
    internal static void Flush(SafeFileHandle directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        if (OperatingSystem.IsWindows()) return;
        var held = false;
        try
        {
            directory.DangerousAddRef(ref held);
            if (fsync(checked((int)directory.DangerousGetHandle())) != 0)
                throw new IOException("Cannot flush the directory.", new Win32Exception(Marshal.GetLastPInvokeError()));
        }
        finally
        {
            if (held) directory.DangerousRelease();
        }
    }

    internal static void RequireType(ushort mode, bool directory)
    {
        // 0xF000 masks the file type: 0x4000 is a directory, 0x8000 a regular file.
        if ((mode & 0xF000) != (directory ? 0x4000 : 0x8000))
            throw new IOException("The opened object is not of the expected type.");
    }

    /// <summary>Opens a path on Windows without following a reparse point (FILE_FLAG_OPEN_REPARSE_POINT).</summary>
    internal static SafeFileHandle OpenWindows(string path, bool directory)
    {
        const uint readAttributes = 0x80, genericRead = 0x80000000, shareAll = 0x7, openExisting = 3;
        const uint backupSemantics = 0x02000000, openReparsePoint = 0x00200000;
        var handle = CreateFileW(path, directory ? readAttributes : genericRead, shareAll, IntPtr.Zero, openExisting,
            openReparsePoint | (directory ? backupSemantics : 0), IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new IOException("Cannot open the path.", new Win32Exception(error));
        }
        try { _ = Identity(handle, directory); return handle; }
        catch { handle.Dispose(); throw; }
    }

    private static WindowsFileInformation ReadWindows(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out var information))
            throw new IOException("Cannot inspect the open object.", new Win32Exception(Marshal.GetLastPInvokeError()));
        return information;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct WindowsFileInformation
    {
        public uint Attributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    private const int OpenReadOnly = 0;

    /// <summary>O_DIRECTORY: 0x10000 on Linux, 0x100000 on macOS.</summary>
    private static int OpenDirectoryFlag => OperatingSystem.IsMacOS() ? 0x100000 : 0x10000;

    /// <summary>O_NOFOLLOW: 0x20000 on Linux, 0x100 on macOS.</summary>
    private static int OpenNoFollow => OperatingSystem.IsMacOS() ? 0x100 : 0x20000;

    /// <summary>O_CLOEXEC: 0x80000 on Linux, 0x1000000 on macOS.</summary>
    private static int OpenCloseOnExec => OperatingSystem.IsMacOS() ? 0x1000000 : 0x80000;

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int openat(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int descriptor);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out WindowsFileInformation information);
}
