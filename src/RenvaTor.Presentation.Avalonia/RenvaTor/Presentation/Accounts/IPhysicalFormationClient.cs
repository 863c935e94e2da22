namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0208 §7 native client for the active shape's physical formation. The host projects
/// and submits natural Ed25519 envelopes only; it contributes no path text, sequence,
/// nonce, code, or rights authority, and the returned canonical body is the sole authority
/// for every faceplate tint and identifying value.
/// </summary>
public interface IPhysicalFormationClient
{
    /// <summary>
    /// The returned canonical body is the sole authority for faceplate tints and identifying
    /// values.
    /// </summary>
    Task<PhysicalFormationResult> ReadPhysicalFormationAsync(
        PhysicalFormationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The host contributes no path text, sequence, nonce or rights; it submits the envelope as
    /// given.
    /// </summary>
    Task<PhysicalFormationResult> SavePhysicalFormationAsync(
        PhysicalFormationRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalFormationAsync();
}
