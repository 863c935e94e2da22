/*
 * Declares the client the presentation layer uses to reach the hardware runtime. Each operation
 * takes a HardwareRuntimeRequest and returns a HardwareRuntimeResult. The operations read and
 * observe runtime state, connect and disconnect, request status, switch track power and drain. The
 * two LocoNet inventory members have default bodies. These return an already completed,
 * unsuccessful result with an unavailable reason rather than throwing, so implementers need not
 * supply them.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface IHardwareRuntimeClient
{
    HardwareRuntimeSnapshot? CurrentHardwareRuntime { get; }
    Task<HardwareRuntimeResult> ReadHardwareRuntimeAsync(HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default);
    Task<HardwareRuntimeResult> ObserveHardwareRuntimeAsync(HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default);
    Task<HardwareRuntimeResult> ConnectHardwareAsync(HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default);
    Task<HardwareRuntimeResult> DisconnectHardwareAsync(HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default);
    Task<HardwareRuntimeResult> RequestHardwareStatusAsync(HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// One call covers both directions, with on choosing whether track power goes on or off.
    /// </summary>
    Task<HardwareRuntimeResult> SetHardwareTrackPowerAsync(HardwareRuntimeRequest request, bool on,
        CancellationToken cancellationToken = default);
    Task DrainHardwareRuntimeAsync();

    /// <summary>Run a LocoNet inventory through a hardware connection. Implementations that do
    /// not own a LocoNet route keep the default fallback.</summary>
    public Task<LocoNetInventoryResult> StartConnectionInventoryAsync(HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new LocoNetInventoryResult(false, false, null,
            "loconet_inventory_connection_unavailable"));

    /// <summary>Observe an active LocoNet inventory's result.</summary>
    public Task<LocoNetInventoryResult> ObserveConnectionInventoryAsync(HardwareRuntimeRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new LocoNetInventoryResult(false, false, null,
            "loconet_inventory_connection_unavailable"));
}
