/*
 * Decrypts and validates a source package against the trusted issuer key, requires a signed
 * package identity, then builds a new package that keeps the source's envelope bytes and appends a
 * fresh AES-GCM encryption of the replacement snapshot. The encryption uses the AES key read from
 * the package's manifest JSON. The output layout after the envelope is a 12-byte nonce, a 16-byte
 * tag, then the ciphertext. The caller's verify callback sees the finished bytes before they are
 * returned. Every working buffer is zeroed in the finally block, and the output is also zeroed if
 * any step throws, including verify.
 */
using System.Buffers.Binary;
using System.IO;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>Verifies a source package before re-encrypting a replacement snapshot under its session AES key.</summary>
internal static class RspkgResealer
{
    internal static byte[] Reseal(ReadOnlySpan<byte> sourcePackage, ReadOnlySpan<byte> snapshotArchive,
        RSA trustedIssuer, Action<byte[]> verify)
    {
        ArgumentNullException.ThrowIfNull(verify);
        // Both inputs are bounded before they are copied, so oversized spans are rejected before
        // any allocation.
        if (sourcePackage.Length > 553648128 || snapshotArchive.Length > 553648128)
            throw new InvalidDataException("Reseal input exceeds the package bound.");
        // Private copies let the finally block zero the bytes without touching caller memory.
        var original = sourcePackage.ToArray();
        var snapshot = snapshotArchive.ToArray();
        byte[]? aesKey = null;
        byte[]? output = null;
        try
        {
            using var payload = RspkgEnvelopeReader.Decrypt(original, trustedIssuer);
            using (var archive = PackageArchiveReader.Validate(payload)) PackageManifestValidator.Validate(payload, archive);
            if (payload.Identity is null) throw new InvalidDataException("Source package has no signed package identity and cannot be resealed.");
            int manifestLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(original.AsSpan(256, 4)));
            int certificateLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(original.AsSpan(260, 4)));
            // For example, manifestLength 100 and certificateLength 50 give envelopeEnd 414, and
            // checked arithmetic turns overflow into an exception.
            int envelopeEnd = checked(264 + manifestLength + certificateLength);
            if (payload.FormatVersion == 2)
                envelopeEnd = checked(envelopeEnd + 4 + (int)BinaryPrimitives.ReadUInt32LittleEndian(original.AsSpan(envelopeEnd, 4)));
            // Each call gets 28 bytes for nonce and tag plus one byte per snapshot byte, so with
            // envelopeEnd 414 and a 1000-byte snapshot the length is 1442.
            int length = checked(envelopeEnd + 12 + 16 + snapshot.Length);
            if (length > 553648128) throw new InvalidDataException("Resealed package exceeds its bound.");
            using (var manifest = JsonDocument.Parse(original.AsMemory(264, manifestLength)))
            {
                var key = manifest.RootElement.GetProperty("AesKey").GetString();
                aesKey = Convert.FromBase64String(key!);
            }
            output = new byte[length];
            original.AsSpan(0, envelopeEnd).CopyTo(output);
            var nonce = output.AsSpan(envelopeEnd, 12);
            // A new random nonce on each call keeps nonces from repeating under a reused key.
            RandomNumberGenerator.Fill(nonce);
            var tag = output.AsSpan(envelopeEnd + 12, 16);
            var ciphertext = output.AsSpan(envelopeEnd + 12 + 16);
            using (var encryption = new AesGcm(aesKey, 16))
                encryption.Encrypt(nonce, snapshot, ciphertext, tag);
            // The ciphertext hash overwrites 32 bytes of the copied header at offset 95.
            SHA256.HashData(ciphertext).CopyTo(output, 95);
            verify(output);
            var result = output;
            // Clearing the local keeps the finally block from zeroing the buffer being returned.
            output = null;
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(snapshot);
            if (aesKey is not null) CryptographicOperations.ZeroMemory(aesKey);
            if (output is not null) CryptographicOperations.ZeroMemory(output);
        }
    }
}
