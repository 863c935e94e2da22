/*
 * Holds the decrypted archive bytes with the organization id, container format, hex ciphertext
 * digest and optional signed identity, license and crew claims. The constructor wraps the given
 * archive array without copying it, so Dispose can zero that same array in place.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

/// <summary>Decrypted, authenticated package payload. Dispose clears its owned heap buffer.</summary>
public sealed class RspkgPayload : IDisposable
{
    internal RspkgPayload(Guid organizationId, ushort formatVersion, byte[] archive, string encryptedSha256, SignedPackageIdentity? identity = null, SignedPackageLicense? license = null, SignedCrewAuthorityClaims? crewAuthority = null)
    {
        CrewAuthority = crewAuthority;
        License = license;
        Identity = identity;
        OrganizationId = organizationId;
        FormatVersion = formatVersion;
        Archive = archive;
        EncryptedSha256 = encryptedSha256;
    }

    public SignedCrewAuthorityClaims? CrewAuthority { get; }

    public SignedPackageLicense? License { get; }

    public SignedPackageIdentity? Identity { get; }

    public Guid OrganizationId { get; }

    public ushort FormatVersion { get; }

    public ReadOnlyMemory<byte> Archive { get; }

    public string EncryptedSha256 { get; }

    public void Dispose()
    {
        // TryGetArray recovers the wrapped array, and zeroing it leaves later Archive readers
        // seeing only zeros; calling Dispose again just zeroes it once more.
        if (MemoryMarshal.TryGetArray(Archive, out ArraySegment<byte> segment))
            CryptographicOperations.ZeroMemory(segment);
    }
}
