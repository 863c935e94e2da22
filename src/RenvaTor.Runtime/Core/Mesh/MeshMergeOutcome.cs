namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// How a hello from a known peer resolves the zero-authority lifetime claim once that peer's own
/// verifiably-signed claim has been accounted for (Yield only when its claim verifies; without a claim,
/// or with one that does not verify, this is never reached - see MergeSequencerClaim). Reasons:
/// FULFILLMENT-MESH-LIFETIME-CLAIM-DESIGN.md ("Merge Policy"), extended for
/// FULFILLMENT-MESH-LAYOUT-IDENTITY-DESIGN.md ("Layout Identity": a different travel layout is a
/// deliberate conflict, never a silent takeover).
/// </summary>
internal enum MeshMergeOutcome
{
    /// <summary>
    /// Keep retains this node's claim, Yield is reached only when the peer's signed claim verifies,
    /// and Conflict marks a different layout, never a silent takeover.
    /// </summary>
    Keep,
    Yield,
    Conflict,
}
