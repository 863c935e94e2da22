namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

/// <summary>
/// Native physical act-layer projection and capacity-projected shaper. Every
/// observation carries no lab name, credentials, raw device payload, MAC,
/// channel, pin or GPIO. Expected sequence, challenge, nonce and poison stay host-side.
/// </summary>
public interface IPhysicalHostedTurnoutClient
{
    /// <summary>
    /// Expected sequence, challenge, nonce and poison stay host-side and never appear in this
    /// snapshot.
    /// </summary>
    PhysicalHostedTurnoutSnapshot CurrentPhysicalHostedTurnouts { get; }

    Task<PhysicalHostedTurnoutResult> ReadPhysicalHostedTurnoutsAsync(
        PhysicalHostedTurnoutRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalHostedTurnoutResult> ObservePhysicalHostedTurnoutsAsync(
        PhysicalHostedTurnoutRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The path selects the turnout command route.
    /// </summary>
    Task<PhysicalHostedTurnoutResult> SendPhysicalHostedTurnoutsAsync(
        string path,
        PhysicalHostedTurnoutRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalHostedTurnoutsAsync();
}
