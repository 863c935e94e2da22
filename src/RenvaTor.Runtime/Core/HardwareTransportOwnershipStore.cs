namespace RenvaTor.Runtime.Core;

/// <summary>
/// Where this installation records which serial transports it holds open, so two processes never
/// drive the same port: one directory shared by every process of the user.
/// </summary>
internal sealed class HardwareTransportOwnershipStore
{
    internal HardwareTransportOwnershipStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
    }

    internal string Path { get; }
}
