using NorraTia.App.Services;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The LocoNet inventory where the screen was given none: it lists no connection and refuses every
/// ask, so the inventory panel shows itself as unavailable.
/// </summary>
public sealed class UnavailableLocoNetConnectionInventory : ILocoNetConnectionInventory
{
    public Task<IReadOnlyList<LocoNetInventoryConnection>> ListAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<LocoNetInventoryConnection>>(Array.Empty<LocoNetInventoryConnection>());

    public Task<LocoNetInventoryResult> InventoryAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new LocoNetInventoryResult(false, false, null!, "loconet_inventory_unavailable"));
}
