using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

public static class RspkgEnvelopeReader
{
    /// <summary>
    /// Equals 528 MiB.
    /// </summary>
    public const int MaximumPackageBytes = 553_648_128;

    internal const string SignatureInvalidMessage = "Package signature is invalid.";

    internal const string TruncatedPrefix = "Truncated ";

    // Envelope layout. The places of the manifest length (256), certificate length (260), manifest
    // (264) and ciphertext digest (95) are those RspkgResealer writes; the other header fields sit
    // at the plainest places before the digest, and the rest of the 256-byte header is zero.
    //   0   "RSPKG" magic (5 bytes)
    //   5   container format version, UInt16 little-endian (1 or 2)
    //   7   organization id (16 bytes, Guid byte order)
    //   23  export time, Unix milliseconds, Int64 little-endian
    //   31  reserved, zero (64 bytes)
    //   95  SHA-256 of the ciphertext (32 bytes)
    //   127 reserved, zero (129 bytes)
    //   256 manifest length, 260 certificate length, 264 manifest JSON, then the certificate,
    //   which is the issuer's RSA PKCS#1 SHA-256 signature; format 2 then adds a length-prefixed
    //   extension block. Then a 12-byte nonce, a 16-byte tag and the AES-GCM ciphertext.
    // The signature covers the header without the ciphertext digest, the manifest and, in format
    // 2, the extension block with its length prefix. The digest and the ciphertext are left out,
    // so a reseal under the package's own key keeps the signature; the ciphertext is bound by the
    // GCM tag under the signed key and by the digest.
    private const int HeaderBytes = 256;
    private const int ManifestOffset = 264;
    private const int CiphertextDigestOffset = 95;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int MaximumManifestBytes = 1024 * 1024;
    private const int MaximumCertificateBytes = 64 * 1024;
    private static ReadOnlySpan<byte> Magic => "RSPKG"u8;

    /// <summary>
    /// Verifies the envelope's signature with the trusted issuer key, checks the ciphertext digest,
    /// and decrypts the archive. The returned payload owns the plaintext buffer.
    /// </summary>
    public static RspkgPayload Decrypt(ReadOnlySpan<byte> package, RSA trustedIssuer)
    {
        ArgumentNullException.ThrowIfNull(trustedIssuer);
        if (package.Length > MaximumPackageBytes)
            throw new InvalidDataException("Package exceeds the maximum package size.");
        if (package.Length < ManifestOffset)
            throw new InvalidDataException(TruncatedPrefix + "package header.");
        if (!package[..Magic.Length].SequenceEqual(Magic))
            throw new InvalidDataException("Package header is not an rspkg envelope.");
        ushort format = BinaryPrimitives.ReadUInt16LittleEndian(package.Slice(5, 2));
        if (format is not (1 or 2))
            throw new InvalidDataException("Package container format is unsupported.");
        if (package[31..CiphertextDigestOffset].ContainsAnyExcept((byte)0) ||
            package[(CiphertextDigestOffset + 32)..HeaderBytes].ContainsAnyExcept((byte)0))
            throw new InvalidDataException("Package header reserved bytes are not zero.");
        var organizationId = new Guid(package.Slice(7, 16));
        long exportedAt = BinaryPrimitives.ReadInt64LittleEndian(package.Slice(23, 8));

        uint manifestLength = BinaryPrimitives.ReadUInt32LittleEndian(package.Slice(256, 4));
        uint certificateLength = BinaryPrimitives.ReadUInt32LittleEndian(package.Slice(260, 4));
        if (manifestLength == 0 || manifestLength > MaximumManifestBytes ||
            certificateLength == 0 || certificateLength > MaximumCertificateBytes)
            throw new InvalidDataException("Package envelope lengths are invalid.");
        int manifestEnd = ManifestOffset + (int)manifestLength;
        int certificateEnd = manifestEnd + (int)certificateLength;
        if (package.Length < certificateEnd)
            throw new InvalidDataException(TruncatedPrefix + "package envelope.");
        int envelopeEnd = certificateEnd;
        if (format == 2)
        {
            if (package.Length < envelopeEnd + 4)
                throw new InvalidDataException(TruncatedPrefix + "package extension.");
            uint extensionLength = BinaryPrimitives.ReadUInt32LittleEndian(package.Slice(envelopeEnd, 4));
            if (extensionLength > MaximumManifestBytes)
                throw new InvalidDataException("Package extension length is invalid.");
            envelopeEnd += 4 + (int)extensionLength;
            if (package.Length < envelopeEnd)
                throw new InvalidDataException(TruncatedPrefix + "package extension.");
        }
        if (package.Length < envelopeEnd + NonceBytes + TagBytes)
            throw new InvalidDataException(TruncatedPrefix + "package payload.");

        // The signed bytes: header before and after the digest, the manifest, and the extension.
        byte[] signed = new byte[CiphertextDigestOffset + (manifestEnd - CiphertextDigestOffset - 32) + (envelopeEnd - certificateEnd)];
        package[..CiphertextDigestOffset].CopyTo(signed);
        package[(CiphertextDigestOffset + 32)..manifestEnd].CopyTo(signed.AsSpan(CiphertextDigestOffset));
        package[certificateEnd..envelopeEnd].CopyTo(signed.AsSpan(manifestEnd - 32));
        // The signed copy holds the manifest and so the package key; it is cleared once checked.
        bool signatureValid;
        try
        {
            signatureValid = trustedIssuer.VerifyData(signed, package[manifestEnd..certificateEnd],
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signed);
        }
        if (!signatureValid)
            throw new CryptographicException(SignatureInvalidMessage);

        ReadOnlySpan<byte> nonce = package.Slice(envelopeEnd, NonceBytes);
        ReadOnlySpan<byte> tag = package.Slice(envelopeEnd + NonceBytes, TagBytes);
        ReadOnlySpan<byte> ciphertext = package[(envelopeEnd + NonceBytes + TagBytes)..];
        ReadOnlySpan<byte> digest = package.Slice(CiphertextDigestOffset, 32);
        RequireHash(ciphertext, digest, "Package ciphertext digest does not match its header.");

        SignedPackageIdentity? identity;
        SignedPackageLicense license;
        SignedCrewAuthorityClaims? crew;
        byte[]? key = null;
        byte[] manifestBytes = package[ManifestOffset..manifestEnd].ToArray();
        byte[] archive = new byte[ciphertext.Length];
        try
        {
            try
            {
                using var manifest = JsonDocument.Parse(manifestBytes);
                JsonElement root = manifest.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("Package manifest is not an object.");
                key = Convert.FromBase64String(root.GetProperty("AesKey").GetString() ?? "");
                if (key.Length != 32)
                    throw new InvalidDataException("Package key length is invalid.");
                identity = SignedPackageIdentity.Parse(root, format, exportedAt);
                license = SignedPackageLicense.Parse(root);
                crew = SignedCrewAuthorityClaims.Parse(root);
            }
            catch (Exception exception) when (exception is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
            {
                throw new InvalidDataException("Package manifest is malformed.", exception);
            }
            using (var aes = new AesGcm(key, TagBytes))
                aes.Decrypt(nonce, ciphertext, tag, archive);
            return new RspkgPayload(organizationId, format, archive, Convert.ToHexStringLower(digest), identity, license, crew);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(archive);
            throw;
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(manifestBytes);
        }
    }

    private static void RequireHash(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> expected, string message)
    {
        byte[] actual = SHA256.HashData(bytes);
        // Fixed-time comparison keeps timing from showing how many hash bytes match; any mismatch
        // throws.
        if (expected.Length != actual.Length || !CryptographicOperations.FixedTimeEquals(actual, expected))
            throw new CryptographicException(message);
    }
}
