namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0211 §7 native client for the selected rolling stock's lifecycle. The host builds
/// no vocabulary: it projects selection evidence to the Presentation DTO and transports
/// the submitted Ed25519 envelope, so it cannot author or recycle a challenge, identifier,
/// nonce, code, or rights authority. The cloud response is the sole authority for every
/// lifecycle tint and the single setout count.
/// </summary>
public interface IPhysicalFreightClient
{
    /// <summary>
    /// The cloud response is the sole authority for lifecycle tints and the single setout count.
    /// </summary>
    Task<PhysicalFreightResult> ReadPhysicalFreightAsync(
        PhysicalFreightRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The host transports the submitted envelope only and cannot recycle a challenge or nonce.
    /// </summary>
    Task<PhysicalFreightResult> SetoutPhysicalFreightAsync(
        PhysicalFreightRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalFreightResult> PickupPhysicalFreightAsync(
        PhysicalFreightRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalFreightResult> BeginPhysicalFreightCouplingAsync(
        PhysicalFreightRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalFreightAsync();
}
