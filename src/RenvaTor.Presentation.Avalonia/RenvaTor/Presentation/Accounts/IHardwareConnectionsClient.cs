using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Native access to the account's saved hardware connections of one layout.
/// </summary>
public interface IHardwareConnectionsClient
{
    Task<HardwareConnectionsResult> ReadHardwareConnectionsAsync(
        ReadHardwareConnectionsRequest request,
        CancellationToken cancellationToken = default);

    Task<HardwareConnectionsResult> SaveHardwareConnectionAsync(
        SaveHardwareConnectionRequest request,
        CancellationToken cancellationToken = default);

    Task DrainHardwareConnectionsAsync();
}
