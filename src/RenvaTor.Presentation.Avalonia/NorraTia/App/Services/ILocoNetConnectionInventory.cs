using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// Lists a Workspace's LocoNet connections, and runs one inventory sweep on
/// them.
/// </summary>
public interface ILocoNetConnectionInventory
{
    /// <summary>
    /// Takes no layout id, so the listing is for the current Workspace as the implementation
    /// defines it.
    /// </summary>
    Task<IReadOnlyList<LocoNetInventoryConnection>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sweeps exactly one connection; the id is expected to come from ListAsync.
    /// </summary>
    Task<LocoNetInventoryResult> InventoryAsync(Guid connectionId, CancellationToken cancellationToken = default);
}
