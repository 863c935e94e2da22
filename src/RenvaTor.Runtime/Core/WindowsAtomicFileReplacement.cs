using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Puts a flushed file in the place of another on Windows in one step: the rename replaces an
/// existing destination and returns only once it has been written through to disk.
/// </summary>
internal static class WindowsAtomicFileReplacement
{
    internal static void Replace(string source, string destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        // MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH
        const uint replaceExisting = 0x1, writeThrough = 0x8;
        if (!MoveFileExW(source, destination, replaceExisting | writeThrough))
            throw new IOException("Cannot replace the file.", new Win32Exception(Marshal.GetLastPInvokeError()));
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileExW(string existing, string replacement, uint flags);
}
