using System.IO;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A package file held open (others may read it, nobody may change or delete it) for as long as it
/// is mounted or being imported. Its full physical path and the SHA-256 of its bytes are fixed when
/// it is opened; Verify proves the file is still that one.
/// </summary>
internal sealed class RetainedPackageSource : IDisposable
{
    internal const int MaximumBytes = 512 * 1024 * 1024;

    private readonly FileStream stream;
    private readonly long length;
    private readonly DateTime lastWriteUtc;

    internal RetainedPackageSource(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        PhysicalPath = Path.GetFullPath(path);
        stream = new FileStream(PhysicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            length = stream.Length;
            if (length is <= 0 or > MaximumBytes) throw new InvalidDataException("package_source_size_invalid");
            lastWriteUtc = File.GetLastWriteTimeUtc(PhysicalPath);
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(ReadCore()));
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    internal string PhysicalPath { get; }

    /// <summary>Lowercase hex SHA-256 of the retained bytes.</summary>
    internal string Sha256 { get; }

    /// <summary>Whether <paramref name="path"/> names this retained file.</summary>
    internal bool Names(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && string.Equals(Path.GetFullPath(path), PhysicalPath,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>The retained bytes, read again from the held handle.</summary>
    internal byte[] Read()
    {
        var bytes = ReadCore();
        if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != Sha256)
            throw new InvalidDataException("package_source_changed");
        return bytes;
    }

    /// <summary>
    /// Throws unless the file is still the retained one: same path, length and write time, and
    /// (when <paramref name="requireTransportSeal"/> is set) the same bytes.
    /// </summary>
    internal void Verify(bool requireTransportSeal)
    {
        if (!File.Exists(PhysicalPath) || stream.Length != length
            || File.GetLastWriteTimeUtc(PhysicalPath) != lastWriteUtc)
            throw new InvalidDataException("package_source_changed");
        if (requireTransportSeal) Read();
    }

    public void Dispose() => stream.Dispose();

    private byte[] ReadCore()
    {
        var bytes = new byte[length];
        stream.Position = 0;
        stream.ReadExactly(bytes);
        return bytes;
    }
}
