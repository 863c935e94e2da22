/*
 * Checks peer signatures against certificates pinned in MeshTrustStore. The flow is: look up the
 * pinned certificate, load its ECDsa public key, then verify. Each key is cached by fingerprint,
 * so a certificate is parsed once and the cached key is shared by concurrent callers.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

internal sealed class MeshTrustVerifier : IMeshPeerVerifier
{
    private MeshTrustStore trust;

    private readonly ConcurrentDictionary<string, ECDsa> keys;

    public MeshTrustVerifier(MeshTrustStore trust)
    {
        this.trust = trust;
        keys = new ConcurrentDictionary<string, ECDsa>(StringComparer.Ordinal);
    }

    public bool Verify(Guid nodeId, string fingerprint, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (fingerprint is null || nodeId == Guid.Empty)
        {
            return false;
        }
        // A signature only counts if the store pins a certificate for this exact node and
        // fingerprint pair.
        byte[] pinnedCertificate = trust.PinnedCertificate(nodeId, fingerprint);
        if (pinnedCertificate is null)
        {
            return false;
        }
        if (!keys.TryGetValue(fingerprint, out ECDsa key))
        {
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(pinnedCertificate);
            ECDsa loadedKey = certificate.GetECDsaPublicKey();
            // Only 256-bit EC keys are accepted; other keys are disposed and rejected.
            if (loadedKey is null || loadedKey.KeySize != 256)
            {
                loadedKey?.Dispose();
                return false;
            }
            // When two threads load the same key at once, the loser disposes its copy, so one
            // instance stays cached.
            key = keys.GetOrAdd(fingerprint, loadedKey);
            if (!object.ReferenceEquals(key, loadedKey))
            {
                loadedKey.Dispose();
            }
        }
        // The cached key is shared, so the lock serializes verification on it.
        lock (key)
        {
            // The signature must be a fixed-length r||s concatenation over a SHA-256 hash.
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
    }
}
