/*
 * Persists an installation identity (a random install Guid, an Ed25519 signing seed, a 32-byte
 * HMAC key and an optional suffix byte) as JSON bytes. InstallIdentityRecordCodec writes the
 * version 3 record and strictly parses versions 1 to 3, while InstallIdentityDiskCodec on Windows
 * wraps that record in a three-field JSON envelope whose payload has passed through
 * PlatformReceiptProtection, and elsewhere stores the plain record. Decode prefers the envelope on
 * Windows, falls back to plain records, and reports through needsMigration when a version 1 or 2
 * plain record was read. InstallIdentityRecord owns the key material behind one lock, and the
 * codecs zero their temporary secret buffers in finally blocks.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class InstallIdentityDiskCodec
{
    /// <summary>
    /// Encode and Decode pass these same bytes to the protection transform, so both directions use
    /// identical entropy.
    /// </summary>
    private static readonly byte[] Entropy = "renvator-install-identity-v3"u8.ToArray();

    internal static byte[] Encode(InstallIdentityRecord record)
    {
        var plain = InstallIdentityRecordCodec.Encode(record);
        // Off Windows the plain record is the whole disk format, and Decode reads it back through
        // its plain-record path.
        if (!OperatingSystem.IsWindows())
        {
            return plain;
        }
        try
        {
            // True selects the protecting direction; Decode calls the same transform with false.
            var protectedBytes = PlatformReceiptProtection.Transform(plain, true, Entropy, "RenvaTor install identity");
            try
            {
                // The envelope has exactly the three fields, the version 1 and the protection
                // label that Decode insists on.
                return JsonSerializer.SerializeToUtf8Bytes(new
                {
                    storage_version = 1,
                    protection = "dpapi_current_user",
                    protected_payload = Convert.ToBase64String(protectedBytes),
                });
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        finally
        {
            // plain holds the seed and HMAC key in clear, so it is zeroed even when protection or
            // serialization throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    internal static InstallIdentityRecord Decode(ReadOnlyMemory<byte> disk, out bool needsMigration)
    {
        needsMigration = false;
        // The 65536-byte limit equals InstallIdentityRecordCodec.MaximumBytes, so both layers
        // share one size bound.
        if (disk.IsEmpty || disk.Length > 65536 || disk.Span.Contains((byte)0))
        {
            throw new InvalidDataException("Installation identity disk record is invalid.");
        }
        // A leading UTF-8 byte order mark is dropped so a file saved with one still parses.
        if (disk.Span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            disk = disk[3..];
        }
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var document = JsonDocument.Parse(disk,
                    new JsonDocumentOptions { MaxDepth = 8 });
                var root = document.RootElement;
                // Only a root carrying storage_version is an envelope; a plain record lacks that
                // field and falls through to the plain decode below. A non-object root makes
                // TryGetProperty throw InvalidOperationException, which is caught and rejected
                // rather than falling through.
                if (root.TryGetProperty("storage_version", out var storageVersion))
                {
                    var expected = new HashSet<string>(StringComparer.Ordinal)
                        { "storage_version", "protection", "protected_payload" };
                    foreach (var property in root.EnumerateObject())
                    {
                        // Remove returns false both for an unknown name and for a second copy of a
                        // known name, so either is rejected.
                        if (!expected.Remove(property.Name))
                        {
                            throw new InvalidDataException("Installation envelope has unknown or duplicate fields.");
                        }
                    }
                    // A leftover name means a field is missing; the version is compared as a
                    // double, so 1.0 passes, and a non-number throws InvalidOperationException,
                    // caught below.
                    if (expected.Count != 0 || storageVersion.GetDouble() != 1 ||
                        root.GetProperty("protection").GetString() != "dpapi_current_user")
                    {
                        throw new InvalidDataException("Installation envelope protection is unsupported.");
                    }
                    var payloadText = root.GetProperty("protected_payload").GetString();
                    var payload = Convert.FromBase64String(payloadText!);
                    byte[]? plain = null;
                    try
                    {
                        // Re-encoding must reproduce the stored text exactly, which rejects an
                        // empty payload and any non-canonical base64.
                        if (payload.Length == 0 || Convert.ToBase64String(payload) != payloadText)
                        {
                            throw new InvalidDataException("Installation envelope encoding is invalid.");
                        }
                        plain = PlatformReceiptProtection.Transform(payload, false, Entropy, "RenvaTorDesktop admission");
                        var record = InstallIdentityRecordCodec.Decode(plain, out var protectedVersion);
                        // Only the version 3 record written by Encode may sit inside an envelope;
                        // the record is disposed first so its keys are cleared before the throw.
                        if (protectedVersion != 3)
                        {
                            record.Dispose();
                            throw new InvalidDataException("Protected installation record must be current.");
                        }
                        return record;
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(payload);
                        if (plain is not null) CryptographicOperations.ZeroMemory(plain);
                    }
                }
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException
                or FormatException or ArgumentNullException or CryptographicException)
            {
                // Library and format failures become one InvalidDataException;
                // InvalidDataException raised inside the try is not in the filter and propagates
                // unchanged.
                throw new InvalidDataException("Installation identity protection could not be read.", exception);
            }
        }

        // Reached off Windows, or on Windows when the root has no storage_version.
        var legacy = InstallIdentityRecordCodec.Decode(disk, out var version);
        needsMigration = version is 1 or 2;
        // On Windows a plain version 3 record is refused, since that version is accepted there
        // only inside the envelope.
        if (OperatingSystem.IsWindows() && !needsMigration)
        {
            legacy.Dispose();
            throw new InvalidDataException("Current Windows installation identity must be DPAPI protected.");
        }
        return legacy;
    }
}

/// <summary>
/// Every accessor takes gate and calls EnsureUsable, so after Dispose each one throws
/// ObjectDisposedException instead of touching cleared keys.
/// </summary>
internal sealed class InstallIdentityRecord : IDisposable
{
    private readonly NSec.Cryptography.Key signingKey;
    /// <summary>
    /// This array is owned by the record and zeroed on Dispose; ExportHmac hands out copies only.
    /// </summary>
    private readonly byte[] hmacKey;
    private bool disposed;
    private readonly object gate = new();

    private InstallIdentityRecord(Guid installId, NSec.Cryptography.Key key, byte[] hmac,
        byte? suffix)
    {
        InstallId = installId;
        signingKey = key;
        hmacKey = hmac;
        LccNodeIdSuffix = suffix;
    }

    internal Guid InstallId { get; }
    internal byte? LccNodeIdSuffix { get; }
    /// <summary>
    /// Each read exports a fresh 32-byte array.
    /// </summary>
    internal byte[] PublicKeyBytes
    {
        get
        {
            lock (gate)
            {
                EnsureUsable();
                return signingKey.PublicKey.Export(NSec.Cryptography.KeyBlobFormat.RawPublicKey);
            }
        }
    }

    /// <summary>
    /// No expected public key is passed, so Import skips the derivation check; the local seed and
    /// HMAC arrays are zeroed once Import has taken its own copies.
    /// </summary>
    internal static InstallIdentityRecord Generate()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var hmac = RandomNumberGenerator.GetBytes(32);
        try { return Import(Guid.NewGuid(), seed, hmac, null, default); }
        finally
        {
            CryptographicOperations.ZeroMemory(seed);
            CryptographicOperations.ZeroMemory(hmac);
        }
    }

    internal static InstallIdentityRecord Import(Guid id, ReadOnlySpan<byte> seed,
        ReadOnlySpan<byte> hmac, byte[]? expectedPublic, byte? suffix)
    {
        // Every key input must be exactly 32 bytes, and an all-zero Guid is refused.
        if (id == Guid.Empty || seed.Length != 32 || hmac.Length != 32 ||
            expectedPublic is not null && expectedPublic.Length != 32)
        {
            throw new InvalidDataException("Installation identity fields are invalid.");
        }

        // Plaintext export is enabled because ExportSeed later re-exports the raw private key for
        // Encode.
        var key = NSec.Cryptography.Key.Import(
            NSec.Cryptography.SignatureAlgorithm.Ed25519, seed,
            NSec.Cryptography.KeyBlobFormat.RawPrivateKey,
            new NSec.Cryptography.KeyCreationParameters
            { ExportPolicy = NSec.Cryptography.KeyExportPolicies.AllowPlaintextExport });
        try
        {
            // The stored public key must equal the one derived from the seed; a constant-time
            // comparison is used.
            if (expectedPublic is not null &&
                !CryptographicOperations.FixedTimeEquals(expectedPublic,
                    key.PublicKey.Export(NSec.Cryptography.KeyBlobFormat.RawPublicKey)))
            {
                throw new InvalidDataException("Installation public key does not derive from its secret seed.");
            }
            return new InstallIdentityRecord(id, key, hmac.ToArray(), suffix);
        }
        catch { key.Dispose(); throw; }
    }

    internal byte[] SignDigest(ReadOnlySpan<byte> digest)
    {
        lock (gate)
        {
            EnsureUsable();
            // Only a 32-byte input is signed; the message asks for a SHA-256 digest, which has
            // that length.
            return digest.Length == 32
                ? NSec.Cryptography.SignatureAlgorithm.Ed25519.Sign(signingKey, digest)
                : throw new ArgumentException("An exact SHA-256 digest is required.", nameof(digest));
        }
    }

    internal byte[] SignTelemetryBatch(ReadOnlySpan<byte> hashes)
    {
        lock (gate)
        {
            EnsureUsable();
            // The input must be whole 32-byte hashes: 96 bytes (three hashes) passes, 100 bytes or
            // empty is rejected.
            if (hashes.IsEmpty || hashes.Length % 32 != 0)
            {
                throw new ArgumentException("Complete record hashes are required.", nameof(hashes));
            }
            return NSec.Cryptography.SignatureAlgorithm.Ed25519.Sign(signingKey, hashes);
        }
    }

    internal byte[] ComputeHmac(ReadOnlySpan<byte> message)
    {
        lock (gate) { EnsureUsable(); return HMACSHA256.HashData(hmacKey, message); }
    }

    internal byte[] ExportSeed()
    {
        lock (gate)
        {
            EnsureUsable();
            return signingKey.Export(NSec.Cryptography.KeyBlobFormat.RawPrivateKey);
        }
    }

    internal byte[] ExportHmac()
    {
        // A copy is returned so the caller may zero it without affecting the record.
        lock (gate) { EnsureUsable(); return [.. hmacKey]; }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Dispose is idempotent; a second call returns without touching the cleared keys.
            if (disposed) return;
            disposed = true;
            signingKey.Dispose();
            CryptographicOperations.ZeroMemory(hmacKey);
        }
    }

    private void EnsureUsable() => ObjectDisposedException.ThrowIf(disposed, this);
}

internal static class InstallIdentityRecordCodec
{
    internal const int MaximumBytes = 64 * 1024;

    internal static InstallIdentityRecord Decode(ReadOnlyMemory<byte> bytes, out int version)
    {
        version = 0;
        if (bytes.IsEmpty || bytes.Length > MaximumBytes ||
            bytes.Span.Contains((byte)0))
        {
            throw new InvalidDataException("Installation record size or encoding is invalid.");
        }
        if (bytes.Span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            bytes = bytes[3..];
        }
        byte[]? seed = null, hmac = null;
        try
        {
            using var document = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // Integer caps the version at 3, so 4, 2.5 or -1 throw, and 0 passes that check but is
            // rejected just below.
            version = (int)Integer(root.GetProperty("version"), 3);
            if (version < 1)
            {
                throw new InvalidDataException("Installation record version is unsupported.");
            }
            var expected = new HashSet<string>(StringComparer.Ordinal)
                { "version", "install_id", "public_key", "secret_seed", "hmac_key" };
            // The suffix field is optional, and version 1 records may not carry it.
            var hasSuffix = root.TryGetProperty("lcc_node_id_suffix", out var suffixElement);
            if (hasSuffix)
            {
                if (version == 1) throw new InvalidDataException("Original identity records cannot carry an LCC suffix.");
                expected.Add("lcc_node_id_suffix");
            }
            foreach (var property in root.EnumerateObject())
            {
                if (!expected.Remove(property.Name))
                {
                    throw new InvalidDataException("Installation record fields are unknown or duplicated.");
                }
            }
            if (expected.Count != 0)
            {
                throw new InvalidDataException("Installation record fields are missing.");
            }
            var idText = root.GetProperty("install_id").GetString();
            // Version 3 demands the lowercase hyphenated D form exactly, while versions 1 and 2
            // accept any form Guid.TryParse reads, such as braces.
            if (!Guid.TryParse(idText, out var id) || id == Guid.Empty ||
                version == 3 && idText != id.ToString("D"))
            {
                throw new InvalidDataException("Installation identity is malformed or noncanonical.");
            }
            var publicKey = Bytes(root.GetProperty("public_key"));
            seed = Bytes(root.GetProperty("secret_seed"));
            hmac = Bytes(root.GetProperty("hmac_key"));
            // The range 0 to 255 makes the byte cast exact.
            var suffix = hasSuffix ? (byte?)Integer(suffixElement, 255) : null;
            // Import checks that public_key derives from secret_seed, so a mismatched pair is
            // refused here.
            return InstallIdentityRecord.Import(id, seed, hmac, publicKey, suffix);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException or OverflowException)
        {
            throw new InvalidDataException("Installation record is malformed.", exception);
        }
        finally
        {
            // Import keeps its own copies, so these local arrays are cleared whether decoding
            // succeeded or not.
            if (seed is not null) CryptographicOperations.ZeroMemory(seed);
            if (hmac is not null) CryptographicOperations.ZeroMemory(hmac);
        }
    }

    internal static byte[] Encode(InstallIdentityRecord record)
    {
        var seed = record.ExportSeed();
        byte[]? hmac = null;
        using var stream = new MemoryStream();
        try
        {
            hmac = record.ExportHmac();
            // The writer is disposed, and so flushed, before ToArray reads the stream.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("version", 3);
                writer.WriteString("install_id", record.InstallId.ToString("D"));
                writer.WriteBase64String("public_key", record.PublicKeyBytes);
                writer.WriteBase64String("secret_seed", seed);
                writer.WriteBase64String("hmac_key", hmac);
                if (record.LccNodeIdSuffix is { } suffix) writer.WriteNumber("lcc_node_id_suffix", suffix);
                writer.WriteEndObject();
            }
            // ToArray returns a separate array that the caller owns and must clear; the finally
            // then zeroes the stream's internal buffer.
            return stream.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(seed);
            if (hmac is not null) CryptographicOperations.ZeroMemory(hmac);
            if (stream.TryGetBuffer(out var buffer))
                CryptographicOperations.ZeroMemory(buffer.AsSpan());
        }
    }

    private static long Integer(JsonElement element, long maximum)
    {
        // Numbers are read as doubles and must be finite, non-negative, at most the maximum and
        // whole: 2.0 yields 2, 2.5 is rejected.
        if (!element.TryGetDouble(out var value) || !double.IsFinite(value) ||
            value < 0 || value > maximum || Math.Truncate(value) != value)
        {
            throw new InvalidDataException("Installation record number must be an exact integer in range.");
        }
        return (long)value;
    }

    private static byte[] Bytes(JsonElement element)
    {
        var text = element.GetString();
        // 44 characters is the padded base64 length of 32 bytes (ceil(32/3)*4), so any other
        // length is refused before decoding.
        if (text?.Length != 44)
        {
            throw new InvalidDataException("Installation key encoding is invalid.");
        }
        var value = Convert.FromBase64String(text);
        // The round-trip check rejects alternative encodings of the same bytes, and the decoded
        // value is zeroed before throwing.
        if (value.Length != 32 || Convert.ToBase64String(value) != text)
        {
            CryptographicOperations.ZeroMemory(value);
            throw new InvalidDataException("Installation key encoding is noncanonical.");
        }
        return value;
    }
}
