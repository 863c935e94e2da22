namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0227 native physical operation timers and ephemeral low-voltage auxiliary
/// tethers. Every observation carries no machine locator, credential, raw device
/// payload, MAC, channel, pin, expected sequence, nonce, code or helper authority.
/// The first form/change is one TOFU adoption; its replay cannot reset the target or
/// remaining elapsed measurement.
/// </summary>
public interface IPhysicalOperationsClient
{
    /// <summary>
    /// Observations carry no device addressing, sequence, nonce or helper authority.
    /// </summary>
    PhysicalOperationsSnapshot CurrentPhysicalOperations { get; }

    Task<PhysicalOperationsResult> ReadPhysicalOperationsAsync(
        PhysicalOperationsRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalOperationsResult> ObservePhysicalOperationsAsync(
        PhysicalOperationsRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The first form or change is one adoption; a replay cannot reset the target or the remaining
    /// elapsed measurement.
    /// </summary>
    Task<PhysicalOperationsResult> SendPhysicalOperationsAsync(
        string path,
        PhysicalOperationsRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalOperationsAsync();
}
