/*
 * Creates RSA 2048 leaf certificates, either self-signed or signed by an issuer that carries a
 * private key, and returns them with their private keys attached. Also produces fingerprints and
 * PEM text, and decides whether presented certificates are usable. VerifiesOwnSignature parses the
 * DER by hand and checks the signature against the certificate's own public key. Both usability
 * checks rely on it, so they accept only certificates that sign themselves. Every check compares
 * validity times in whole Unix seconds.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Asn1 = System.Formats.Asn1;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal static class MicroNodeCertificates
{
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";
    private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";
    private const string BasicConstraintsOid = "2.5.29.19";

    /// <summary>
    /// Throws when commonName is blank or the validity window is empty. Example: notAfter equal to
    /// notBefore is rejected.
    /// </summary>
    internal static X509Certificate2 CreateSelfSigned(string commonName, DateTimeOffset notBefore, DateTimeOffset notAfter, bool serverAuth, bool clientAuth)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commonName);
        if (notAfter <= notBefore) throw new ArgumentException("micro_node_certificate_validity_empty", nameof(notAfter));
        using RSA key = RSA.Create(2048);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(commonName);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        AddLeafExtensions(request, serverAuth, clientAuth);
        using X509Certificate2 template = request.CreateSelfSigned(notBefore, notAfter);
        return ReloadWithPrivateKey(template.RawData, key);
    }

    /// <summary>
    /// The issuer certificate must carry an RSA private key, and the new leaf's issuer name is
    /// copied from issuer.SubjectName.
    /// </summary>
    internal static X509Certificate2 CreateIssuedBy(X509Certificate2 issuer, string commonName, DateTimeOffset notBefore, DateTimeOffset notAfter, bool clientAuth)
    {
        ArgumentNullException.ThrowIfNull(issuer);
        ArgumentException.ThrowIfNullOrWhiteSpace(commonName);
        using RSA issuerKey = issuer.GetRSAPrivateKey() ?? throw new ArgumentException("micro_node_certificate_issuer_key_required", nameof(issuer));
        using RSA subjectKey = RSA.Create(2048);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(commonName);
        var request = new CertificateRequest(subject.Build(), subjectKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        AddLeafExtensions(request, false, clientAuth);
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit of the first byte keeps the 16-byte serial a positive DER INTEGER.
        serial[0] &= 0x7f;
        X509SignatureGenerator generator = X509SignatureGenerator.CreateForRSA(issuerKey, RSASignaturePadding.Pkcs1);
        using X509Certificate2 issued = request.Create(issuer.SubjectName, generator, notBefore, notAfter, serial);
        return ReloadWithPrivateKey(issued.RawData, subjectKey);
    }

    internal static X509Certificate2 WithPrivateKey(byte[] certificateDer, RSA privateKey)
    {
        ArgumentNullException.ThrowIfNull(certificateDer);
        ArgumentNullException.ThrowIfNull(privateKey);
        return ReloadWithPrivateKey(certificateDer, privateKey);
    }

    internal static string Fingerprint(X509Certificate certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // Lowercase hex of SHA-256 over the DER bytes, so always 64 characters. This matches the
        // length checks on fingerprints elsewhere.
        return Convert.ToHexStringLower(SHA256.HashData(certificate.GetRawCertData()));
    }

    internal static string ToPem(X509Certificate certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return new string(PemEncoding.Write("CERTIFICATE", certificate.GetRawCertData())) + "\n";
    }

    /// <summary>
    /// Returns false, never throws, for malformed DER, mismatched algorithm fields, unlisted
    /// algorithms or a signature that fails. Only a certificate signed by its own key can pass.
    /// </summary>
    internal static bool VerifiesOwnSignature(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ReadOnlyMemory<byte> tbs;
        byte[] outer;
        byte[] inner;
        byte[] signature;
        try
        {
            var document = new Asn1.AsnReader(certificate.RawData, Asn1.AsnEncodingRules.DER);
            Asn1.AsnReader certificateReader = document.ReadSequence();
            document.ThrowIfNotEmpty();
            // The outer certificate sequence holds three elements in order: the signed
            // tbsCertificate bytes, the outer signature algorithm and the signature bit string.
            // Anything after them fails the read.
            tbs = certificateReader.ReadEncodedValue();
            outer = certificateReader.ReadEncodedValue().ToArray();
            signature = certificateReader.ReadBitString(out int unusedBits);
            certificateReader.ThrowIfNotEmpty();
            // A signature whose bit string has padding bits cannot be used as raw bytes.
            if (unusedBits != 0) return false;
            var certificateTbs = new Asn1.AsnReader(tbs, Asn1.AsnEncodingRules.DER).ReadSequence();
            // Inside tbsCertificate the optional [0] version is skipped and then the serial
            // number, which leaves the inner signature algorithm to read.
            if (certificateTbs.PeekTag().HasSameClassAndValue(new Asn1.Asn1Tag(Asn1.TagClass.ContextSpecific, 0)))
                certificateTbs.ReadEncodedValue();
            certificateTbs.ReadEncodedValue();
            inner = certificateTbs.ReadEncodedValue().ToArray();
        }
        catch (Asn1.AsnContentException)
        {
            return false;
        }

        // The outer and inner algorithm identifiers must match byte for byte before either is
        // trusted for verification.
        if (!outer.AsSpan().SequenceEqual(inner)) return false;
        string signatureAlgorithm;
        try
        {
            var algorithm = new Asn1.AsnReader(outer, Asn1.AsnEncodingRules.DER).ReadSequence();
            // Only the algorithm OID is read, and any parameters are ignored.
            signatureAlgorithm = algorithm.ReadObjectIdentifier();
        }
        catch (Asn1.AsnContentException)
        {
            return false;
        }

        try
        {
            // Each listed OID maps to RSA with PKCS#1 v1.5 padding or to ECDSA, with the hash
            // named in that case. Any other OID fails.
            switch (signatureAlgorithm)
            {
                case "1.2.840.113549.1.1.5":
                    return VerifyRsa(certificate, tbs.Span, signature, HashAlgorithmName.SHA1);
                case "1.2.840.113549.1.1.11":
                    return VerifyRsa(certificate, tbs.Span, signature, HashAlgorithmName.SHA256);
                case "1.2.840.113549.1.1.12":
                    return VerifyRsa(certificate, tbs.Span, signature, HashAlgorithmName.SHA384);
                case "1.2.840.113549.1.1.13":
                    return VerifyRsa(certificate, tbs.Span, signature, HashAlgorithmName.SHA512);
                case "1.2.840.10045.4.1":
                    return VerifyEcdsa(certificate, tbs.Span, signature, HashAlgorithmName.SHA1);
                case "1.2.840.10045.4.3.2":
                    return VerifyEcdsa(certificate, tbs.Span, signature, HashAlgorithmName.SHA256);
                case "1.2.840.10045.4.3.3":
                    return VerifyEcdsa(certificate, tbs.Span, signature, HashAlgorithmName.SHA384);
                case "1.2.840.10045.4.3.4":
                    return VerifyEcdsa(certificate, tbs.Span, signature, HashAlgorithmName.SHA512);
                default:
                    return false;
            }
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects null, a certificate that is not yet valid or already expired, and one whose subject
    /// and issuer names differ in raw bytes. Example: notAfter equal to now in seconds is rejected.
    /// </summary>
    internal static bool IsUsablePresentedClientCertificate(X509Certificate2? certificate, DateTimeOffset now)
    {
        if (certificate is null) return false;
        long unixNow = now.ToUnixTimeSeconds();
        long notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime()).ToUnixTimeSeconds();
        long notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime()).ToUnixTimeSeconds();
        if (notBefore > unixNow || notAfter <= unixNow ||
            !certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData)) return false;
        return VerifiesOwnSignature(certificate);
    }

    /// <summary>
    /// Parses PEM and requires a self-verifying signature and validity at now. The certificate must
    /// also expire strictly after requestedExpiry and carry exactly one basic-constraints extension
    /// that is not a CA. Unparseable PEM returns false.
    /// </summary>
    internal static bool IsUsableSelfSignedLeaf(string certificatePem, DateTimeOffset now, DateTimeOffset requestedExpiry)
    {
        if (string.IsNullOrEmpty(certificatePem)) return false;
        X509Certificate2 certificate;
        try { certificate = X509Certificate2.CreateFromPem(certificatePem.AsSpan()); }
        catch (CryptographicException) { return false; }
        using (certificate)
        {
            long unixNow = now.ToUnixTimeSeconds(), unixRequestedExpiry = requestedExpiry.ToUnixTimeSeconds();
            long notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime()).ToUnixTimeSeconds();
            long notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime()).ToUnixTimeSeconds();
            X509BasicConstraintsExtension? constraints = null;
            int basicConstraintsCount = 0;
            foreach (X509Extension extension in certificate.Extensions)
            {
                if (extension.Oid?.Value == BasicConstraintsOid)
                {
                    basicConstraintsCount++;
                    // An extension may not come back as the typed class, so it is rebuilt from its
                    // raw data to read CertificateAuthority.
                    constraints = extension as X509BasicConstraintsExtension ??
                        new X509BasicConstraintsExtension(new AsnEncodedData(extension.Oid, extension.RawData), extension.Critical);
                }
            }
            return VerifiesOwnSignature(certificate) && notBefore <= unixNow &&
                notAfter > unixNow && notAfter > unixRequestedExpiry && basicConstraintsCount == 1 &&
                constraints is not null && !constraints.CertificateAuthority;
        }
    }

    private static void AddLeafExtensions(CertificateRequest request, bool serverAuth, bool clientAuth)
    {
        // Marks the certificate critical, not a CA, with no path length. Key usage is also
        // critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
        var usages = new OidCollection();
        if (serverAuth) usages.Add(new Oid(ServerAuthenticationOid));
        if (clientAuth) usages.Add(new Oid(ClientAuthenticationOid));
        // Enhanced key usage is added only when at least one of serverAuth or clientAuth is set.
        if (usages.Count > 0) request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usages, false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
    }

    /// <summary>
    /// Pairs the certificate with the key, exports it as PKCS#12 under a random one-off password
    /// and loads it back. The returned certificate then carries a key loaded from that blob, not
    /// the RSA object that the callers dispose.
    /// </summary>
    private static X509Certificate2 ReloadWithPrivateKey(byte[] certificateDer, RSA privateKey)
    {
        using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(certificateDer);
        using X509Certificate2 paired = certificate.CopyWithPrivateKey(privateKey);
        string exportPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        byte[] pkcs12 = paired.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, exportPassword);
        try
        {
            // On Linux the loaded key is ephemeral, held in memory rather than stored. Other
            // systems use the default key set.
            var keyStorageFlags = OperatingSystem.IsLinux()
                ? X509KeyStorageFlags.EphemeralKeySet
                : X509KeyStorageFlags.DefaultKeySet;
            return X509CertificateLoader.LoadPkcs12(pkcs12, exportPassword, keyStorageFlags);
        }
        finally
        {
            // The exported PKCS#12 bytes are zeroed even when loading throws.
            CryptographicOperations.ZeroMemory(pkcs12);
        }
    }

    private static bool VerifyRsa(X509Certificate2 certificate, ReadOnlySpan<byte> tbs, byte[] signature, HashAlgorithmName hash)
    {
        using RSA? key = certificate.GetRSAPublicKey();
        return key is not null && key.VerifyData(tbs, signature, hash, RSASignaturePadding.Pkcs1);
    }

    private static bool VerifyEcdsa(X509Certificate2 certificate, ReadOnlySpan<byte> tbs, byte[] signature, HashAlgorithmName hash)
    {
        using ECDsa? key = certificate.GetECDsaPublicKey();
        // Certificate ECDSA signatures are a DER SEQUENCE of r and s, hence this format.
        return key is not null && key.VerifyData(tbs, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
    }
}
