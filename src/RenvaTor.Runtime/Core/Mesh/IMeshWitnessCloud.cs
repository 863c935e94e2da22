using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The acquisition window's transport seam (FULFILLMENT-ZERO-AUTHORITY-CERTIFICATES-DESIGN.md Normative
/// Contract: "the transport supports acquire, takeover, renew, release and exact scope read"): certificate
/// witness calls rather than a lease path. Abstracted so the startup/cloud-bearing sweep can exercise a
/// real arbiter without this node ever gaining one. Reasons: FULFILLMENT-ZERO-CONFIG-CONTROL-PLANE-DESIGN.md.
/// </summary>
internal interface IMeshWitnessCloud
{
    /// <summary>
    /// Returns null when no organization and layout scope can be read, and acquisition must not go
    /// ahead without one.
    /// </summary>
    Task<(Guid OrganizationId, Guid LayoutId)?> ScopeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Acquires the certificate witness for one organization and layout, backed by a proof.
    /// </summary>
    Task<MeshWitnessCallResult> AcquireAsync(
        Guid organization,
        Guid layout,
        string proof,
        CloudMeshWitnessDescriptor descriptor,
        CancellationToken cancellationToken);

    /// <summary>
    /// The generation must be the one this node holds, so a release can never free a claim that was
    /// taken over in the meantime.
    /// </summary>
    Task<MeshWitnessCallResult> ReleaseAsync(
        Guid organization, Guid layout, long generation, string proof, CancellationToken cancellationToken);

    /// <summary>
    /// Succeeds only when expectedHolder and expectedGeneration still match, acting as a
    /// compare-and-swap that fails if another node moved first.
    /// </summary>
    Task<MeshWitnessCallResult> TakeOverAsync(
        Guid organization,
        Guid layout,
        Guid expectedHolder,
        long expectedGeneration,
        CloudMeshWitnessDescriptor descriptor,
        CancellationToken cancellationToken);
}
