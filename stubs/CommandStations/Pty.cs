using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// A pseudo-terminal the stand-in opens itself (Linux): the program opens its device path (/dev/pts/N) as the
/// serial port the connection names, the stand-in reads and writes the other end. The stand-in keeps the device
/// end open itself, so the line stays up between the program's opens; both go when the stand-in stops.
/// </summary>
internal sealed class Pty : IDisposable
{
    private const int ReadWrite = 2, NoControllingTerminal = 0x100;
    private readonly FileStream master;
    private readonly int device;
    private readonly string? link;

    private Pty(FileStream master, int device, string path, string? link)
    {
        this.master = master;
        this.device = device;
        this.link = link;
        Path = path;
    }

    /// <summary>The device path the program opens.</summary>
    internal string Path { get; }

    /// <summary>Opens a pair; with <paramref name="link"/>, a symbolic link of that name points at the device.</summary>
    internal static Pty Open(string? link)
    {
        var fd = posix_openpt(ReadWrite | NoControllingTerminal);
        if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0) throw new IOException("pseudo-terminal: " + Marshal.GetLastPInvokeError());
        var name = new byte[128];
        if (ptsname_r(fd, name, name.Length) != 0) throw new IOException("ptsname: " + Marshal.GetLastPInvokeError());
        var path = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        var device = open(path, ReadWrite | NoControllingTerminal);
        if (device < 0) throw new IOException("open " + path + ": " + Marshal.GetLastPInvokeError());
        // Raw bytes both ways: no echo, no line editing, no CR/LF translation (termios is opaque here).
        var termios = new byte[256];
        if (tcgetattr(device, termios) == 0) { cfmakeraw(termios); tcsetattr(device, 0, termios); }
        if (link is not null)
        {
            File.Delete(link);
            File.CreateSymbolicLink(link, path);
        }
        return new Pty(new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1), device, path, link);
    }

    /// <summary>Reads what the program wrote; blocks until some bytes arrive.</summary>
    internal int Read(byte[] buffer) => master.Read(buffer, 0, buffer.Length);

    internal void Write(ReadOnlySpan<byte> bytes)
    {
        lock (master)
        {
            master.Write(bytes);
            master.Flush();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        if (link is not null) File.Delete(link);
        master.Dispose();
        close(device);
    }

    private int disposed;

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buffer, nint length);
    [DllImport("libc", SetLastError = true)] private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
}
