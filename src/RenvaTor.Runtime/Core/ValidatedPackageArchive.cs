using System.Collections.ObjectModel;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The decompressed, checked files of one package archive, by entry name. Dispose zeroes every
/// buffer, so the content does not outlive its use.
/// </summary>
public sealed class ValidatedPackageArchive : IDisposable
{
    private readonly Dictionary<string, byte[]> buffers;

    internal ValidatedPackageArchive(Dictionary<string, byte[]> files)
    {
        buffers = files;
        Files = new ReadOnlyDictionary<string, ReadOnlyMemory<byte>>(
            files.ToDictionary(pair => pair.Key, pair => new ReadOnlyMemory<byte>(pair.Value), StringComparer.Ordinal));
    }

    public IReadOnlyDictionary<string, ReadOnlyMemory<byte>> Files { get; }

    /// <summary>The named file; a missing one is refused.</summary>
    public ReadOnlyMemory<byte> GetFile(string path) =>
        Files.TryGetValue(path, out var file) ? file : throw new InvalidDataException("package_file_missing:" + path);

    public void Dispose()
    {
        foreach (var buffer in buffers.Values) CryptographicOperations.ZeroMemory(buffer);
    }
}
