using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The durable file steps the working stores, imports and identities are built from: a private
/// file written and flushed whole, a bounded read, a rename that replaces or publishes in one
/// step, and a flush of the directory entry so the rename itself survives a crash.
/// </summary>
internal static class WorkingImportPersistence
{
    /// <summary>Creates <paramref name="path"/> (it must not exist) private and flushes the bytes to disk.</summary>
    internal static void Write(string path, ReadOnlySpan<byte> bytes)
    {
        using var stream = WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Reads a whole file; a file longer than <paramref name="maximumBytes"/> is refused unread.</summary>
    internal static byte[] Read(string path, int maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maximumBytes)
        {
            throw new InvalidDataException("working_file_too_large");
        }
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Renames a flushed file over <paramref name="destination"/> in one step.</summary>
    internal static void ReplaceFile(string source, string destination) =>
        File.Move(source, destination, overwrite: true);

    /// <summary>Moves a file aside; the destination must not exist.</summary>
    internal static void MoveFile(string source, string destination) =>
        File.Move(source, destination, overwrite: false);

    /// <summary>
    /// Publishes a fully flushed staging directory under its final name in one rename; the final
    /// name must not exist yet.
    /// </summary>
    internal static void Publish(string staging, string destination)
    {
        if (Directory.Exists(destination) || File.Exists(destination))
        {
            throw new IOException("working_publish_destination_exists");
        }
        Directory.Move(staging, destination);
    }

    /// <summary>
    /// Makes the entries of a directory (a create or a rename in it) durable. Windows has no
    /// directory flush, so there it does nothing.
    /// </summary>
    internal static void FlushDirectory(string? directory)
    {
        if (string.IsNullOrEmpty(directory) || OperatingSystem.IsWindows())
        {
            return;
        }
        int handle = open(directory, OpenReadOnly | OpenDirectory | OpenCloseOnExec);
        if (handle < 0)
        {
            throw new IOException("working_directory_flush_failed errno=" + Marshal.GetLastPInvokeError());
        }
        try
        {
            if (fsync(handle) != 0)
            {
                throw new IOException("working_directory_flush_failed errno=" + Marshal.GetLastPInvokeError());
            }
        }
        finally
        {
            _ = close(handle);
        }
    }

    private const int OpenReadOnly = 0;

    /// <summary>O_DIRECTORY: 0x10000 on Linux, 0x100000 on macOS.</summary>
    private static int OpenDirectory => OperatingSystem.IsMacOS() ? 0x100000 : 0x10000;

    /// <summary>O_CLOEXEC: 0x80000 on Linux, 0x1000000 on macOS.</summary>
    private static int OpenCloseOnExec => OperatingSystem.IsMacOS() ? 0x1000000 : 0x80000;

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int descriptor);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int descriptor);
}
