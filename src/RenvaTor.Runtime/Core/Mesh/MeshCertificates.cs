using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Certificate rules shared by every mesh client and process: raw
/// subject/issuer identity, the SPIFFE URI SAN, the NodeId fingerprint,
/// and the single strict EC P-256 self-signed node certificate.
/// </summary>
internal static class MeshCertificates
{
    private const string SubjectAlternativeNameOid = "2.5.29.17";

    /// <summary>SHA-256 of DER bytes, lowercase hex (the NodeId fingerprint).</summary>
    public static string Fingerprint(ReadOnlySpan<byte> der) =>
        Convert.ToHexStringLower(SHA256.HashData(der));

    /// <summary>Critical SAN carrying the node's single SPIFFE URI.</summary>
    public static X509Extension SpiffeExtension(Guid nodeId)
    {
        var san = new SubjectAlternativeNameBuilder();
        san.AddUri(new Uri(MeshTransportProtocol.SpiffeId(nodeId)));
        return san.Build(critical: true);
    }

    /// <summary>The URI SAN node id when the SAN list is exactly one valid
    /// SPIFFE GeneralName of this RenvaTor Mesh, else null.</summary>
    public static Guid? SpiffeNode(X509Certificate2 certificate)
    {
        var sans = certificate.Extensions.Cast<X509Extension>()
            .Where(candidate => candidate.Oid?.Value == SubjectAlternativeNameOid).ToArray();
        // Zero SAN extensions, or more than one, gives null.
        if (sans.Length != 1) return null;
        try
        {
            var reader = new AsnReader(sans[0].RawData, AsnEncodingRules.DER);
            var list = reader.ReadSequence();
            // Bytes after the outer sequence make the extension malformed rather than being
            // ignored.
            reader.ThrowIfNotEmpty();
            string? id = null;
            while (list.HasData)
            {
                var tag = list.PeekTag();
                // A second GeneralName, or any name other than a URI (context tag 6), rejects the
                // whole SAN, so a certificate can never claim two identities.
                if (id is not null || tag.TagClass != TagClass.ContextSpecific || tag.TagValue != 6) return null;
                id = list.ReadCharacterString(UniversalTagNumber.IA5String, new Asn1Tag(TagClass.ContextSpecific, 6));
            }
            if (id is null || !id.StartsWith("spiffe://renvator.mesh/node/", StringComparison.Ordinal)) return null;
            // The round trip through SpiffeId rejects every spelling that is not the canonical
            // one, for example uppercase hex, and the empty Guid is refused.
            return Guid.TryParseExact(id["spiffe://renvator.mesh/node/".Length..], "D", out var guid)
                && guid != Guid.Empty && MeshTransportProtocol.SpiffeId(guid) == id ? guid : null;
        }
        catch (AsnContentException) { return null; }
    }

    /// <summary>The raw DER node certificate when it is one valid EC P-256
    /// self-signed certificate authority for this exact node, else null; the
    /// caller disposes the certificate.</summary>
    public static X509Certificate2? ReadNodeCertificate(byte[] der, Guid nodeId)
    {
        X509Certificate2 certificate;
        try { certificate = X509CertificateLoader.LoadCertificate(der); }
        catch (CryptographicException) { return null; }
        try
        {
            // A leaf that carries its private key is refused, so only a bare public node
            // certificate is accepted, and subject and issuer are compared as raw DER bytes rather
            // than as decoded names.
            using var key = certificate.GetECDsaPublicKey();
            if (key is null || key.KeySize != 256 || certificate.HasPrivateKey
                || !certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData)) { certificate.Dispose(); return null; }
            var constraints = certificate.Extensions.OfType<X509BasicConstraintsExtension>().SingleOrDefault();
            if (constraints is null || !constraints.CertificateAuthority || !constraints.HasPathLengthConstraint
                || constraints.PathLengthConstraint != 0) { certificate.Dispose(); return null; }
            var san = SpiffeNode(certificate);
            if (san != nodeId || !SelfSigned(certificate)) { certificate.Dispose(); return null; }
            return certificate;
        }
        catch (CryptographicException) { certificate.Dispose(); return null; }
    }

    private static bool SelfSigned(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(certificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Self-signature is checked one minute after NotBefore, so the check tests the signature
        // and the CA shape, not whether the certificate is valid now.
        chain.ChainPolicy.VerificationTime = certificate.NotBefore.AddMinutes(1);
        chain.ChainPolicy.VerificationTimeIgnored = false;
        // A count of exactly one proves the certificate chained to itself and not through any
        // other certificate.
        return chain.Build(certificate) && chain.ChainElements.Count == 1;
    }

    /// <summary>Null when the announced leaf is a conforming EC P-256
    /// TLS-capable certificate for this node born from that node; else the
    /// public auth reason it is not.</summary>
    public static string? CheckLeaf(X509Certificate2 leaf, X509Certificate2 nodeCertificate, Guid nodeId, DateTimeOffset now)
    {
        try
        {
            using var key = leaf.GetECDsaPublicKey();
            if (key is null || key.KeySize != 256) return "mesh_peer_certificate_invalid";
            if (SpiffeNode(leaf) != nodeId) return "mesh_peer_certificate_invalid";
            var constraints = leaf.Extensions.OfType<X509BasicConstraintsExtension>().SingleOrDefault();
            if (constraints is null || constraints.CertificateAuthority) return "mesh_peer_certificate_invalid";
            var instant = now.UtcDateTime;
            // Leaf lifetime is checked before the chain is built, so an out-of-window leaf reports
            // expired even when its chain would also fail.
            if (instant < leaf.NotBefore.ToUniversalTime() || instant >= leaf.NotAfter.ToUniversalTime())
                return "mesh_peer_certificate_expired";
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(nodeCertificate);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationTime = instant;
            chain.ChainPolicy.VerificationTimeIgnored = false;
            // The second element must be byte-identical to the given node certificate, so an
            // equal-named certificate with another key cannot stand in as the issuer.
            if (chain.Build(leaf) && chain.ChainElements.Count == 2 && chain.ChainElements[1].Certificate.RawData.AsSpan()
                .SequenceEqual(nodeCertificate.RawData))
                return null;
            // A chain failure that involves time maps to the expired reason, and every other
            // failure maps to invalid.
            return chain.ChainStatus.Any(status => status.Status.HasFlag(X509ChainStatusFlags.NotTimeValid))
                ? "mesh_peer_certificate_expired" : "mesh_peer_certificate_invalid";
        }
        catch (CryptographicException) { return "mesh_peer_certificate_invalid"; }
    }

    /// <summary>Loads a private+public certificate for TLS use: export to
    /// PKCS#12 with a random per-use key password, load back.</summary>
    public static X509Certificate2 LoadForTls(X509Certificate2 withKey)
    {
        // 16 random bytes give a 32-character hex password that lives only for this export and
        // reload.
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var bytes = withKey.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password);
        try
        {
            // On Linux the key is kept only in memory, while elsewhere the default storage is
            // used.
            var storage = OperatingSystem.IsLinux() ? X509KeyStorageFlags.EphemeralKeySet : 0;
            return X509CertificateLoader.LoadPkcs12(bytes, password, storage);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
