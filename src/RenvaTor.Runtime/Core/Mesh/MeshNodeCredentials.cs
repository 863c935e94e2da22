/*
 * Holds a node's P-256 key together with a self-signed CA certificate built from that key. Create
 * generates both fresh, and Restore reloads them. The key signs claims and issues TLS leaf
 * certificates that chain to the node certificate. The instance owns both the key and the
 * certificate. Dispose releases them, after which ExportKey, SignClaim and IssueLeaf throw
 * ObjectDisposedException. The fingerprint is computed once, from the certificate's DER bytes, in
 * the constructor.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RenvaTor.Runtime.Core.Mesh;

// The device private key plus the self-signed per-node CA root.
internal sealed class MeshNodeCredentials : IDisposable
{
    private readonly ECDsa key;
    private bool disposed;

    private MeshNodeCredentials(Guid nodeId, ECDsa key, X509Certificate2 certificate)
    {
        NodeId = nodeId; this.key = key; NodeCertificate = certificate; Fingerprint = MeshCertificates.Fingerprint(certificate.RawData);
    }
    internal Guid NodeId { get; }
    internal X509Certificate2 NodeCertificate { get; }
    internal string Fingerprint { get; }

    internal static MeshNodeCredentials Create(Guid nodeId, DateTimeOffset now)
    {
        if (nodeId == Guid.Empty) throw new ArgumentException("A node id is required.", nameof(nodeId));
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            var request = new CertificateRequest(Name(nodeId, "node"), key, HashAlgorithmName.SHA256);
            // Marks the node certificate as a CA with path length 0, so it can sign leaf
            // certificates but no intermediate CA below it.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            request.CertificateExtensions.Add(MeshCertificates.SpiffeExtension(nodeId));
            // Validity starts one day before now, so a peer whose clock runs up to a day behind
            // still sees the certificate as valid, and it lasts 30 years.
            using var generated = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(30));
            // Reloading from raw bytes gives a certificate without the private key attached; the
            // key is kept in its own field.
            var certificate = X509CertificateLoader.LoadCertificate(generated.RawData);
            return new(nodeId, key, certificate);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    internal static MeshNodeCredentials Restore(Guid nodeId, ReadOnlySpan<byte> pkcs8, ReadOnlySpan<byte> certificateDer)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8, out var consumed);
            // The PKCS#8 blob must be consumed completely and must hold a 256-bit key, which
            // matches what Create generates.
            if (consumed != pkcs8.Length || key.KeySize != 256) throw new CryptographicException("mesh_identity_invalid");
            var certificate = MeshCertificates.ReadNodeCertificate(certificateDer.ToArray(), nodeId) ?? throw new CryptographicException("mesh_identity_invalid");
            using var issuerKey = certificate.GetECDsaPublicKey() ?? throw new CryptographicException("mesh_identity_invalid");
            // Proof of possession: a random challenge signed with the imported private key must
            // verify under the certificate's public key. If it does not, the key and the
            // certificate belong to different pairs.
            var challenge = RandomNumberGenerator.GetBytes(32);
            var signature = key.SignData(challenge, HashAlgorithmName.SHA256);
            if (!issuerKey.VerifyData(challenge, signature, HashAlgorithmName.SHA256))
            {
                certificate.Dispose(); throw new CryptographicException("mesh_identity_invalid");
            }
            return new(nodeId, key, certificate);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    internal byte[] ExportKey()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Produces the PKCS#8 form that Restore accepts.
        return key.ExportPkcs8PrivateKey();
    }

    internal byte[] SignClaim(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // P1363 format gives a fixed 64-byte r-then-s signature for P-256 instead of
        // variable-length DER.
        return key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    internal X509Certificate2 IssueLeaf(DateTimeOffset now, TimeSpan lifetime, TimeSpan backdate)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (lifetime <= TimeSpan.Zero || backdate < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime));
        }
        // Each leaf gets its own new key pair; the node key only signs the leaf.
        using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(Name(NodeId, "link"), leafKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // Allows both TLS server and TLS client authentication, so the same leaf can serve either
        // end of a link.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(NodeCertificate, true, false));
        request.CertificateExtensions.Add(MeshCertificates.SpiffeExtension(NodeId));
        var serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the 16-byte serial a positive DER integer.
        serial[0] &= 0x7f;
        var notAfter = now + lifetime;
        // A leaf may not outlive its issuer. Example: a lifetime of 1 day with a backdate of 5
        // minutes gives validity from now minus 5 minutes to now plus 1 day. That is rejected only
        // if the node certificate expires sooner.
        if (notAfter > NodeCertificate.NotAfter.ToUniversalTime()) throw new CryptographicException("mesh_identity_expired");
        using var issued = request.Create(NodeCertificate.SubjectName, X509SignatureGenerator.CreateForECDsa(key), now - backdate, notAfter, serial);
        using var withKey = issued.CopyWithPrivateKey(leafKey);
        return MeshCertificates.LoadForTls(withKey);
    }

    private static X500DistinguishedName Name(Guid nodeId, string role) => new($"CN=RenvaTor mesh {role} {nodeId:D}");

    public void Dispose()
    {
        // Repeated calls return early, so the key and the certificate are disposed only once.
        if (disposed) return;
        disposed = true; key.Dispose(); NodeCertificate.Dispose();
    }
}
