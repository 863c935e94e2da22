namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

/// <summary>
/// Native physical dispatch and authority control. Every observation carries no machine
/// locator, credential, raw device payload, sequence, nonce, code, or rights authority.
/// </summary>
public interface IPhysicalDispatchClient
{
    /// <summary>
    /// Observations carry no locator, credential, sequence, nonce, code or rights authority.
    /// </summary>
    PhysicalDispatchSnapshot CurrentPhysicalDispatch { get; }

    Task<PhysicalDispatchResult> ReadPhysicalDispatchAsync(
        PhysicalDispatchRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalDispatchResult> ObservePhysicalDispatchAsync(
        PhysicalDispatchRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The path selects the dispatch command route; authority material stays host-side.
    /// </summary>
    Task<PhysicalDispatchResult> SendPhysicalDispatchAsync(
        string path,
        PhysicalDispatchRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalDispatchAsync();
}
