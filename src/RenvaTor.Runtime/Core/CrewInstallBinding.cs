/*
 * Binds a package's signed crew claims to the local enrolled installation and returns those claims
 * together with the local install id and public key. Resolve rejects a payload that has no crew
 * claims. Unless the claims require a local anchor, the bound install id and the base64 public key
 * must both equal the local ones.
 */
namespace RenvaTor.Runtime.Core;

internal sealed class CrewInstallBinding
{
    private CrewInstallBinding(SignedCrewAuthorityClaims claims, Guid id, byte[] key)
    { Claims = claims; InstallId = id; PublicKey = key; }
    internal SignedCrewAuthorityClaims Claims { get; }
    internal Guid InstallId { get; }
    internal byte[] PublicKey { get; }
    internal static CrewInstallBinding Resolve(RspkgPayload payload, LocalInstallIdentityStore localInstall)
    {
        ArgumentNullException.ThrowIfNull(payload); ArgumentNullException.ThrowIfNull(localInstall);
        var claims = payload.CrewAuthority ?? throw new InvalidDataException("Signed crew claims are required for install binding.");
        var id = localInstall.InstallId; var key = localInstall.PublicKey;
        // The key comparison is fixed-time and fails on a length mismatch. When
        // RequiresLocalAnchor is true, neither the id nor the key is checked here. A malformed
        // BoundInstallPublicKey throws FormatException from the base64 decode instead.
        if (!claims.RequiresLocalAnchor && (claims.BoundInstallId != id ||
            !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(claims.BoundInstallPublicKey), key)))
            throw new InvalidDataException("Package crew authority belongs to another or unavailable enrolled installation.")
            { Data = { ["reasonCode"] = "crew_call_authority_bound_elsewhere" } };
        return new CrewInstallBinding(claims, id, key);
    }
}
