namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// The network probes hardware detection runs. Every timeout, cancellation or socket failure
/// comes back as an inconclusive answer (false, null or an empty list), never as an exception.
/// </summary>
public interface IHardwareDetectionNetwork
{
    Task<bool> TryConnectAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken);

    Task<string?> ExchangeTextAsync(string host, int port, string probe, TimeSpan timeout, CancellationToken cancellationToken);

    Task<byte[]?> ExchangeBinaryAsync(string host, int port, ReadOnlyMemory<byte> probe, int minimumReplyBytes, TimeSpan timeout, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> BroadcastAsync(int port, ReadOnlyMemory<byte> payload, int minimumReplyBytes, TimeSpan window, CancellationToken cancellationToken);

    Task<IReadOnlyList<DnsSdService>> BrowseAsync(string serviceType, TimeSpan window, CancellationToken cancellationToken);
}
