/*
 * Reads a file's device, inode, owner, mode and link count through libc, using lstat64 and fstat64
 * on macOS and statx on Linux, and checks that an admission path is private. Read inspects a path
 * without following a final symbolic link, while ReadHandle inspects an already open handle.
 * RequirePrivate demands the effective user as owner, the expected file type, exact owner-only
 * permissions and, for files, a single link. Other platforms throw PlatformNotSupportedException.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RenvaTor.Runtime.Core;

internal readonly record struct UnixFileIdentity(ulong Device, ulong Inode, uint UserId, ushort Mode, uint Links)
{
    /// <summary>
    /// Only the leading fields of the native buffer are mapped. Size reserves room for the whole
    /// structure so the native call has space for every field it fills in.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 144)]
    private struct DarwinStat
    {
        [FieldOffset(0)] public int Device;
        [FieldOffset(4)] public ushort Mode;
        [FieldOffset(6)] public ushort Links;
        [FieldOffset(8)] public ulong Inode;
        [FieldOffset(16)] public uint UserId;
    }

    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct LinuxStatx
    {
        [FieldOffset(0)] public uint Mask;
        [FieldOffset(16)] public uint Links;
        [FieldOffset(20)] public uint UserId;
        [FieldOffset(28)] public ushort Mode;
        [FieldOffset(32)] public ulong Inode;
        [FieldOffset(136)] public uint DeviceMajor;
        [FieldOffset(140)] public uint DeviceMinor;
    }

    [DllImport("libc", EntryPoint = "fstat64", SetLastError = true)]
    private static extern int Fstat64(int descriptor, out DarwinStat info);

    [DllImport("libc", EntryPoint = "lstat64", SetLastError = true)]
    private static extern int Lstat64([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out DarwinStat info);

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int Statx(
        int directory,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int flags,
        uint mask,
        out LinuxStatx info);

    [DllImport("libc", EntryPoint = "geteuid")]
    internal static extern uint GetEffectiveUserId();

    public static UnixFileIdentity Read(string path)
    {
        if (OperatingSystem.IsMacOS())
        {
            // lstat describes a symlink itself rather than its target, so a link placed at the
            // path reports a link file type and fails RequirePrivate.
            if (Lstat64(path, out var stat) != 0)
                throw new IOException("Cannot inspect admission identity.", new Win32Exception());
            // Device is signed, and casting through uint keeps a negative value from
            // sign-extending into the high 32 bits.
            return new((uint)stat.Device, stat.Inode, stat.UserId, stat.Mode, stat.Links);
        }
        if (OperatingSystem.IsLinux())
        {
            const int noFollow = 0x100, mask = 0x10f;
            // The call must succeed and report every requested field in Mask. A result that leaves
            // one out is treated as a failure rather than trusting zeroed fields.
            if (Statx(-100, path, noFollow, mask, out var stat) != 0 ||
                (stat.Mask & mask) != mask)
                throw new IOException(
                    "Cannot inspect admission identity.",
                    new Win32Exception());
            // Major goes in the high 32 bits and minor in the low 32 bits, so major 8 and minor 1
            // give 0x0000000800000001.
            return new((ulong)stat.DeviceMajor << 32 | stat.DeviceMinor,
                       stat.Inode,
                       stat.UserId,
                       stat.Mode,
                       stat.Links);
        }
        throw new PlatformNotSupportedException();
    }

    internal static UnixFileIdentity ReadHandle(SafeFileHandle handle)
    {
        var held = false;
        try
        {
            // The added reference keeps the descriptor from being closed and reused while the
            // native call runs. held records whether the finally block must release it.
            handle.DangerousAddRef(ref held);
            var descriptor = checked((int)handle.DangerousGetHandle());
            if (OperatingSystem.IsMacOS())
            {
                if (Fstat64(descriptor, out var stat) != 0)
                    throw new IOException(
                        "Cannot inspect retained file identity.",
                        new Win32Exception());
                return new((uint)stat.Device,
                           stat.Inode,
                           stat.UserId,
                           stat.Mode,
                           stat.Links);
            }
            if (OperatingSystem.IsLinux())
            {
                const int empty = 0x1000, mask = 0x10f;
                // An empty path combined with the empty flag makes statx describe the descriptor
                // itself.
                if (Statx(descriptor, string.Empty, empty, mask, out var stat) != 0 ||
                    (stat.Mask & mask) != mask)
                    throw new IOException(
                        "Cannot inspect retained file identity.",
                        new Win32Exception());
                return new((ulong)stat.DeviceMajor << 32 | stat.DeviceMinor,
                           stat.Inode,
                           stat.UserId,
                           stat.Mode,
                           stat.Links);
            }
            throw new PlatformNotSupportedException();
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    public void RequirePrivate(bool directory)
    {
        const int fileTypeMask = 0xf000, directoryType = 0x4000, fileType = 0x8000;
        // This is the exact permission value required: 0700 for a directory and 0600 for a file.
        var unsafeMode = directory ? 0b111_000_000 : 0b110_000_000;
        // Masking with 0xfff also takes in the setuid, setgid and sticky bits, so any of them
        // fails the check. A file with mode 0100600, one link and the caller's effective uid
        // passes, while 0100644 or a hard-linked file throws.
        if (UserId != GetEffectiveUserId() ||
            (Mode & fileTypeMask) != (directory ? directoryType : fileType) ||
            (Mode & 0xfff) != unsafeMode ||
            (!directory && Links != 1))
            throw new UnauthorizedAccessException(
                "Admission path must be privately owned and unaliased.");
    }
}
