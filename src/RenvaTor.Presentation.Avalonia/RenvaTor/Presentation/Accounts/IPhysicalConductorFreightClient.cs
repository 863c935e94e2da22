namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// Conductor-owned MU freight receive/deliver over the loopback native host. The
/// host builds no vocabulary: it transports the submitted Ed25519 envelope only, so it
/// cannot author or recycle the engineer's per-capability challenge or any identifier,
/// nonce, code, or optimistic sequence. The success body is the sole authority for
/// every movement authority-state tint.
/// </summary>
public interface IPhysicalConductorFreightClient
{
    /// <summary>
    /// The host only transports the submitted Ed25519 envelope and cannot author a challenge, nonce
    /// or sequence; the success body alone sets every tint.
    /// </summary>
    Task<PhysicalConductorFreightResult> CommandPhysicalConductorFreightAsync(
        PhysicalConductorFreightRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalConductorFreightAsync();
}
