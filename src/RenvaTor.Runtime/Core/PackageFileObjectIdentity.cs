using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The identity of one file-system object: its volume (device) and file id (inode). Two handles or
/// paths that give the same identity name the same object, so a path swapped for another file,
/// directory or link between two reads shows as a changed identity.
/// </summary>
internal readonly record struct PackageFileObjectIdentity(ulong Volume, ulong FileId)
{
    /// <summary>The identity of the object an open stream holds, taken from its handle.</summary>
    internal static PackageFileObjectIdentity Read(FileStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        return CapturedJournalNative.Identity(stream.SafeFileHandle, directory: false);
    }

    /// <summary>
    /// The identity of the object a path names, without following a final link (a link fails the
    /// type check and throws).
    /// </summary>
    internal static PackageFileObjectIdentity ReadPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (OperatingSystem.IsWindows())
        {
            using var handle = CapturedJournalNative.OpenWindows(path, directory: false);
            return CapturedJournalNative.Identity(handle, directory: false);
        }
        var identity = UnixFileIdentity.Read(path);
        CapturedJournalNative.RequireType(identity.Mode, directory: false);
        return new(identity.Device, identity.Inode);
    }

    /// <summary>
    /// The physical path of the object an open stream holds, as the system resolves it now (links
    /// and redirections followed), so a caller can reopen exactly that object and compare.
    /// </summary>
    internal static string PhysicalPath(FileStream stream, string path)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var handle = stream.SafeFileHandle;
        var held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            if (OperatingSystem.IsLinux())
            {
                var descriptor = checked((int)handle.DangerousGetHandle());
                return new FileInfo("/proc/self/fd/" + descriptor).LinkTarget
                    ?? throw new IOException("Cannot resolve the physical path of an open file.");
            }
            if (OperatingSystem.IsMacOS())
            {
                // F_GETPATH fills a MAXPATHLEN (1024) buffer with the path of the descriptor.
                const int getPath = 50;
                var buffer = new byte[1024];
                if (fcntl(checked((int)handle.DangerousGetHandle()), getPath, buffer) == -1)
                    throw new IOException("Cannot resolve the physical path of an open file.", new Win32Exception());
                var length = Array.IndexOf(buffer, (byte)0);
                return System.Text.Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
            }
            if (OperatingSystem.IsWindows())
            {
                var text = new char[32768];
                var length = GetFinalPathNameByHandleW(handle, text, (uint)text.Length, 0);
                if (length == 0 || length >= text.Length)
                    throw new IOException("Cannot resolve the physical path of an open file.", new Win32Exception());
                var result = new string(text, 0, (int)length);
                // The \\?\ prefix is dropped so the path reopens like any other absolute path.
                return result.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + result[8..]
                    : result.StartsWith(@"\\?\", StringComparison.Ordinal) ? result[4..] : result;
            }
            throw new PlatformNotSupportedException();
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int fcntl(int descriptor, int command, byte[] buffer);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, char[] path, uint length, uint flags);
}
