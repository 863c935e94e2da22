/*
 * Holds a package byte buffer with its generation and snapshot directory until disposal. The
 * constructor keeps the caller's array without copying, so Package exposes that same array and
 * Dispose wipes it. After Dispose, Package throws; repeated Dispose calls return early.
 */
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

internal sealed class PreparedPackageSave : IDisposable
{
    private readonly byte[] bytes;
    private bool disposed;

    internal long Generation { get; }
    internal string SnapshotDirectory { get; }

    internal ReadOnlyMemory<byte> Package
    {
        get
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return this.bytes;
        }
    }

    internal PreparedPackageSave(long generation, string directory, byte[] bytes)
    {
        this.Generation = generation;
        this.SnapshotDirectory = directory;
        this.bytes = bytes;
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;
        // Zeroing runs only on the first Dispose because the flag is set before it and checked on
        // entry.
        CryptographicOperations.ZeroMemory(this.bytes);
    }
}
