namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0229 mechanic-locomotive repair. Authority is native-signed: the engineer
/// signs an envelope over an opaque freshness nonce the cloud issued
/// (RFC 0001 §3.1). The observation carries
/// no machine locator, credential or raw device payload and no helper verbs.
/// </summary>
public interface IPhysicalMechanicClient
{
    /// <summary>
    /// Carries no locator, credential, raw payload or helper verbs.
    /// </summary>
    PhysicalMechanicSnapshot CurrentPhysicalMechanic { get; }

    Task<PhysicalMechanicResult> ReadPhysicalMechanicAsync(
        PhysicalMechanicRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The engineer signs an envelope over a cloud-issued freshness nonce.
    /// </summary>
    Task<PhysicalMechanicResult> CommandPhysicalMechanicAsync(
        PhysicalMechanicRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalMechanicAsync();
}
