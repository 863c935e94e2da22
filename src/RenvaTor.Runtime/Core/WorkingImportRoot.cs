using System.IO;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The private directory that holds imported working stores. It is created owner-only when missing,
/// and Verify proves it is still a private directory before each use.
/// </summary>
internal sealed class WorkingImportRoot : IDisposable
{
    private bool disposed;

    internal WorkingImportRoot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = System.IO.Path.GetFullPath(path);
        WorkingStoreFiles.CreateDirectory(Path);
    }

    internal string Path { get; }

    internal void Verify()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        WorkingStoreFiles.RequireDirectory(Path);
    }

    public void Dispose() => disposed = true;
}
