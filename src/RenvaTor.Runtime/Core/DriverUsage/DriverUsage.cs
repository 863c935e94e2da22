/*
 * Turns driver-usage records into a signed batch document and seals it for offline transfer to a
 * single recipient key. DriverUsageAirgapRecipient.From validates the configured recipient key and
 * identifier. DriverUsageBatch puts the records in configuration-first order, joins their 32-byte
 * hashes into the message the store signs, and writes the batch JSON in that same order.
 * DriverUsageAirgapPackage.Build encrypts that JSON with an ephemeral X25519 agreement,
 * HKDF-SHA256 and ChaCha20-Poly1305, then stores a plain manifest and the ciphertext in an
 * uncompressed ZIP. Open reverses the sealing step when given the same additional data.
 * DriverUsageDrivers maps hardware driver codes to driver identifiers.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.DriverUsage;

/// <summary>The X25519 public key and key identifier of the air-gap recipient.</summary>
internal sealed record DriverUsageAirgapRecipient(string KeyId, byte[] PublicKey)
{
    /// <summary>
    /// Used when no key identifier is configured. It becomes part of the additional data, so the
    /// key identifier used to seal a package must also be supplied to open it.
    /// </summary>
    internal const string DefaultKeyId = "telemetry-airgap-x25519-v1";

    /// <summary>
    /// Returns either a recipient with a null reason, or a null recipient with a reason code. The
    /// checks run in order: blank key, invalid base64, decoded length other than 32 bytes, and
    /// finally an invalid identifier.
    /// </summary>
    internal static (DriverUsageAirgapRecipient? Recipient, string? Reason) From(string? publicKeyBase64, string? keyId)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return (null, "airgap_recipient_key_not_configured");
        }

        byte[] publicKey;
        try
        {
            // Whitespace around the configured value is trimmed first, so a trailing newline does
            // not cause a FormatException.
            publicKey = Convert.FromBase64String(publicKeyBase64.Trim());
        }
        catch (FormatException)
        {
            return (null, "airgap_recipient_key_not_base64");
        }

        if (publicKey.Length != 32)
        {
            return (null, "airgap_recipient_key_wrong_length");
        }

        var identifier = string.IsNullOrWhiteSpace(keyId) ? DefaultKeyId : keyId.Trim();
        // The identifier must be 1 to 128 characters long and must contain no control characters
        // and no '|'. Aad joins fields with '|', so a '|' inside the identifier could make two
        // different identifier and install combinations produce the same additional-data bytes.
        return identifier.Length is >= 1 and <= 128 && !identifier.Any(char.IsControl) && !identifier.Contains('|')
            ? (new DriverUsageAirgapRecipient(identifier, publicKey), null)
            : (null, "airgap_recipient_key_id_invalid");
    }

    /// <summary>
    /// Prints only KeyId, so the public key bytes do not appear in logs or messages.
    /// </summary>
    public override string ToString() => "DriverUsageAirgapRecipient(" + KeyId + ")";
}

/// <summary>The exact single-file air-gap ZIP binding, sender manifest, HKDF info and sealed entry names.</summary>
internal static class DriverUsageAirgapPackage
{
    /// <summary>
    /// Version appears in both the manifest "v" field and the additional data. KeyBytes is the size
    /// of the X25519 keys and of the derived symmetric key. NonceBytes is the ChaCha20-Poly1305
    /// nonce size.
    /// </summary>
    internal const int Version = 1, KeyBytes = 32, NonceBytes = 12;
    internal const string SealedAlgo = "x25519-chacha20poly1305-hkdfsha256-v1";
    /// <summary>
    /// These strings feed the additional data, the HKDF info parameter and the entry names. Seal
    /// and Open must agree on them, or decryption fails.
    /// </summary>
    internal const string HkdfInfo = "rspu-airgap-v1", ManifestEntry = "manifest.json", SealedEntry = "sealed.bin";
    private static readonly KeyAgreementAlgorithm X25519 = KeyAgreementAlgorithm.X25519;
    private static readonly KeyDerivationAlgorithm Hkdf = KeyDerivationAlgorithm.HkdfSha256;
    private static readonly AeadAlgorithm Aead = AeadAlgorithm.ChaCha20Poly1305;
    /// <summary>
    /// A fixed timestamp for every ZIP entry. With a supplied ephemeral key and nonce, identical
    /// inputs then produce byte-identical packages.
    /// </summary>
    private static readonly DateTimeOffset EntryTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The additional data is formatted as "1|&lt;install id&gt;|&lt;recipient key
    /// id&gt;|x25519-chacha20poly1305-hkdfsha256-v1" in UTF-8. Changing any of its fields makes
    /// authentication fail in Open.
    /// </summary>
    internal static byte[] Aad(string installId, string recipientKeyId) => Encoding.UTF8.GetBytes($"{Version}|{installId}|{recipientKeyId}|{SealedAlgo}");

    /// <summary>
    /// The install id is written with hyphens ("D" format) and the organization id without them
    /// ("N" format). The creation time is a compact UTC stamp with seconds and a trailing 'Z'.
    /// </summary>
    internal static string FileName(Guid installId, Guid organizationId, DateTimeOffset createdUtc) => $"renvator-driver-usage-{installId:D}-{organizationId:N}-{createdUtc.UtcDateTime:yyyyMMdd'T'HHmmss'Z'}.rspu.zip";

    /// <summary>
    /// Callers can pass ephemeralPrivateKey and nonce to make the output repeatable. When these are
    /// null, Seal creates a fresh key pair and a random nonce for each package.
    /// </summary>
    internal static byte[] Build(DriverUsageAirgapRecipient recipient, Guid installId, byte[] installPublicKey, Guid organizationId, byte[] batchJson, DateTimeOffset createdUtc, byte[]? ephemeralPrivateKey = null, byte[]? nonce = null)
    {
        // Rejects an empty batch, an install public key that is not 32 bytes long, and an empty
        // organization id before doing any cryptographic work.
        if (batchJson.Length == 0 || installPublicKey.Length != KeyBytes || organizationId == Guid.Empty)
        {
            throw new InvalidDataException("driver_usage_export_invalid");
        }

        // The same "D"-format text goes into both the additional data and the manifest, so a
        // reader can rebuild the additional data from the manifest fields.
        var installIdText = installId.ToString("D");
        (var ephemeralPublicKey, var packageNonce, var ciphertext) = Seal(recipient.PublicKey, batchJson, Aad(installIdText, recipient.KeyId), ephemeralPrivateKey, nonce);
        byte[] manifest;
        using (var buffer = new MemoryStream())
        {
            // Besides the recipient's private key, the manifest carries everything Open needs: the
            // ephemeral public key, the nonce, and the install id and key id for rebuilding the
            // additional data.
            using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                json.WriteStartObject();
                json.WriteNumber("v", Version);
                json.WriteString("installId", installIdText);
                json.WriteString("recipientKeyId", recipient.KeyId);
                json.WriteString("ephemeralPublicKey", Convert.ToBase64String(ephemeralPublicKey));
                json.WriteString("nonce", Convert.ToBase64String(packageNonce));
                // The manifest stores the creation time with milliseconds using Stamp, whereas the
                // file name keeps only seconds.
                json.WriteString("createdUtc", DriverUsageBatch.Stamp(createdUtc));
                json.WriteString("sealedAlgo", SealedAlgo);
                json.WriteString("installPublicKey", Convert.ToBase64String(installPublicKey));
                json.WriteString("tenantId", organizationId.ToString("D"));
                json.WriteEndObject();
            }

            manifest = buffer.ToArray();
        }

        using var package = new MemoryStream();
        // leaveOpen is true so that the memory stream is still readable after the archive is
        // disposed. Disposing the archive first is what writes the central directory that ToArray
        // then captures.
        using (var zip = new System.IO.Compression.ZipArchive(package, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            Add(zip, ManifestEntry, manifest);
            Add(zip, SealedEntry, ciphertext);
        }

        return package.ToArray();
    }

    /// <summary>
    /// Returns null instead of throwing for wrong input lengths, a failed key agreement, a
    /// CryptographicException or a failed tag check. It derives the symmetric key exactly as Seal
    /// does.
    /// </summary>
    internal static byte[]? Open(byte[] recipientPrivateKey, byte[] ephemeralPublicKey, byte[] nonce, byte[] ciphertext, byte[] aad)
    {
        // The ciphertext must be at least one tag long. For example, a 1,000-byte batch seals to
        // 1,016 bytes (including the 16-byte Poly1305 tag), and this method allocates a 1,000-byte
        // plaintext buffer.
        if (recipientPrivateKey.Length != KeyBytes || ephemeralPublicKey.Length != KeyBytes || nonce.Length != NonceBytes || ciphertext.Length < Aead.TagSize)
        {
            return null;
        }

        try
        {
            using var privateKey = Key.Import(X25519, recipientPrivateKey, KeyBlobFormat.RawPrivateKey);
            var ephemeral = PublicKey.Import(X25519, ephemeralPublicKey, KeyBlobFormat.RawPublicKey);
            using var shared = X25519.Agree(privateKey, ephemeral);
            // Agree may return null instead of a shared secret. Open treats that as failure, while
            // Seal throws in the same case.
            if (shared is null)
            {
                return null;
            }

            using var key = Key.Import(Aead, Hkdf.DeriveBytes(shared, new byte[KeyBytes], Encoding.UTF8.GetBytes(HkdfInfo), KeyBytes), KeyBlobFormat.RawSymmetricKey);
            var plaintext = new byte[ciphertext.Length - Aead.TagSize];
            return Aead.Decrypt(key, nonce, aad, ciphertext, plaintext) ? plaintext : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike Open, this throws: on a recipient key that is not 32 bytes, on a failed key
    /// agreement, and on a supplied nonce that is not 12 bytes long.
    /// </summary>
    private static (byte[] EphemeralPublicKey, byte[] Nonce, byte[] Ciphertext) Seal(byte[] recipientPublicKey, byte[] plaintext, byte[] aad, byte[]? ephemeralPrivateKey, byte[]? nonce)
    {
        if (recipientPublicKey.Length != KeyBytes)
        {
            throw new InvalidDataException("airgap_recipient_key_wrong_length");
        }

        var recipient = PublicKey.Import(X25519, recipientPublicKey, KeyBlobFormat.RawPublicKey);
        using var ephemeral = ephemeralPrivateKey is null
            ? Key.Create(X25519, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport })
            : Key.Import(X25519, ephemeralPrivateKey, KeyBlobFormat.RawPrivateKey, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        using var shared = X25519.Agree(ephemeral, recipient) ?? throw new CryptographicException("airgap_key_agreement_failed");
        using var key = Key.Import(Aead, Hkdf.DeriveBytes(shared, new byte[KeyBytes], Encoding.UTF8.GetBytes(HkdfInfo), KeyBytes), KeyBlobFormat.RawSymmetricKey);
        // The nonce is checked only after the key has been derived. A random 12-byte nonce is
        // drawn only when the caller passes none.
        var packageNonce = nonce ?? RandomNumberGenerator.GetBytes(NonceBytes);
        if (packageNonce.Length != NonceBytes)
        {
            throw new InvalidDataException("airgap_nonce_invalid");
        }

        // The raw ephemeral public key is returned so Build can write it into the manifest. The
        // ephemeral private key is disposed when this method returns.
        return (ephemeral.PublicKey.Export(KeyBlobFormat.RawPublicKey), packageNonce, Aead.Encrypt(key, packageNonce, aad, plaintext));
    }

    private static void Add(System.IO.Compression.ZipArchive zip, string name, byte[] bytes)
    {
        // Entries are stored without compression, so the ZIP contains the manifest and ciphertext
        // bytes exactly as given.
        var entry = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.NoCompression);
        entry.LastWriteTime = EntryTime;
        using var stream = entry.Open();
        stream.Write(bytes);
    }
}

/// <summary>The ordered batch, its signing message, and the batch document.</summary>
internal static class DriverUsageBatch
{
    internal const int MaximumRecords = 1_500;

    /// <summary>
    /// Concatenates each record's hash in Ordered order. For example, three records give a 96-byte
    /// message and an empty list gives an empty array. Any hash that is not 32 bytes long throws
    /// InvalidDataException.
    /// </summary>
    internal static byte[] SignedMessage(IReadOnlyList<DriverUsageRecord> records)
    {
        var ordered = Ordered(records);
        var bytes = new byte[ordered.Count * 32];
        for (var index = 0; index < ordered.Count; index++)
        {
            if (ordered[index].RecordHash.Length != 32)
            {
                throw new InvalidDataException("driver_usage_integrity_failed");
            }

            ordered[index].RecordHash.CopyTo(bytes.AsSpan(index * 32));
        }

        return bytes;
    }

    /// <summary>
    /// Configuration records come first, sorted by Sequence, followed by all other records sorted
    /// by Sequence. OrderBy is stable, so records with equal sequence numbers keep their input
    /// order. For example, usage 1, configuration 5, usage 3 becomes configuration 5, usage 1,
    /// usage 3.
    /// </summary>
    internal static IReadOnlyList<DriverUsageRecord> Ordered(IReadOnlyList<DriverUsageRecord> records)
    {
        var ordered = new List<DriverUsageRecord>();
        ordered.AddRange(records.Where(record => record.IsConfiguration).OrderBy(record => record.Sequence));
        ordered.AddRange(records.Where(record => !record.IsConfiguration).OrderBy(record => record.Sequence));
        return new ReadOnlyCollection<DriverUsageRecord>(ordered);
    }

    /// <summary>
    /// Requires at least one record and a 64-byte signature. It reorders the records with Ordered,
    /// so the JSON arrays follow the same order as the signed hash message.
    /// </summary>
    internal static byte[] Json(Guid installId, IReadOnlyList<DriverUsageRecord> records, byte[] signature, bool indented = false)
    {
        if (records.Count == 0)
        {
            throw new InvalidDataException("driver_usage_batch_empty");
        }
        if (signature.Length != 64)
        {
            throw new InvalidDataException("driver_usage_signature_invalid");
        }

        var ordered = Ordered(records);
        using var buffer = new MemoryStream();
        // Setting NewLine explicitly keeps indented output identical on every platform.
        using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = indented, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            json.WriteStartObject();
            json.WriteString("installId", installId.ToString("D"));
            json.WriteString("batchSignature", Convert.ToBase64String(signature));
            json.WriteStartArray("configEvents");
            foreach (var record in ordered.Where(record => record.IsConfiguration))
            {
                json.WriteStartObject();
                json.WriteString("eventId", record.EventId.ToString("D"));
                json.WriteString("tenantId", record.OrganizationId.ToString("D"));
                json.WriteString("driverId", record.DriverId);
                json.WriteString("eventKind", record.EventKind);
                // Configuration records are expected to carry EffectiveAtUtc. The value is written
                // as Unix milliseconds.
                json.WriteNumber("effectiveAtUnixMs", DriverUsageCanonical.UnixMs(record.EffectiveAtUtc!.Value));
                json.WriteString("recordHash", Convert.ToBase64String(record.RecordHash));
                json.WriteString("prevHash", Convert.ToBase64String(record.PrevHash));
                // The hardware fields are omitted when null rather than written as JSON null.
                if (record.HardwareModel is { } model)
                {
                    json.WriteString("hardwareModel", model);
                }
                if (record.HardwareInterface is { } hardware)
                {
                    json.WriteString("hardwareInterface", hardware);
                }

                json.WriteEndObject();
            }

            json.WriteEndArray();
            json.WriteStartArray("usageEvents");
            foreach (var record in ordered.Where(record => !record.IsConfiguration))
            {
                json.WriteStartObject();
                json.WriteString("eventId", record.EventId.ToString("D"));
                json.WriteString("tenantId", record.OrganizationId.ToString("D"));
                json.WriteString("driverId", record.DriverId);
                // Usage records are expected to carry both period bounds and a Counters list. The
                // counters are written in their stored order.
                json.WriteNumber("periodStartUnixMs", DriverUsageCanonical.UnixMs(record.PeriodStartUtc!.Value));
                json.WriteNumber("periodEndUnixMs", DriverUsageCanonical.UnixMs(record.PeriodEndUtc!.Value));
                json.WriteNumber("minutesConnected", record.MinutesConnected);
                json.WriteNumber("connectCount", record.ConnectCount);
                json.WriteNumber("errorCount", record.ErrorCount);
                json.WriteString("recordHash", Convert.ToBase64String(record.RecordHash));
                json.WriteString("prevHash", Convert.ToBase64String(record.PrevHash));
                json.WriteStartArray("counters");
                foreach (var counter in record.Counters!)
                {
                    json.WriteStartObject();
                    json.WriteString("messageCode", counter.MessageCode);
                    json.WriteString("direction", counter.Direction);
                    json.WriteNumber("count", counter.Count);
                    json.WriteEndObject();
                }

                json.WriteEndArray();
                json.WriteEndObject();
            }

            json.WriteEndArray();
            json.WriteEndObject();
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Signs the hash message built from the same records that Json then writes. Both steps apply
    /// Ordered, so the order of the list passed in does not affect the output.
    /// </summary>
    internal static byte[] Build(DriverUsageStore store, IReadOnlyList<DriverUsageRecord> records, bool indented = false) => Json(store.InstallId, records, store.SignBatch(SignedMessage(records)), indented);

    /// <summary>
    /// Formats as UTC with millisecond precision and a 'Z' suffix, using the invariant culture so
    /// local settings cannot change the digits.
    /// </summary>
    internal static string Stamp(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

/// <summary>Maps the desktop's hardware driver codes to the open driver identifiers.</summary>
internal static class DriverUsageDrivers
{
    /// <summary>
    /// Keys are matched ordinally and case-sensitively after normalization. Some pairs of codes map
    /// to the same identifier, so KnownIds is de-duplicated.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Ids = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["LOCONET"] = "loconet", ["LOCONET_BDL"] = "loconet", ["NCE"] = "nce", ["DCC_EX"] = "dccex",
        ["ESU"] = "esu", ["JMRI"] = "jmri", ["MAERKLIN"] = "maerklin", ["LCC"] = "lcc",
        ["EASYDCC"] = "easydcc", ["CBUS"] = "cbus", ["SELECTRIX"] = "selectrix", ["BIDIB"] = "bidib",
        ["BIDIB_FEEDBACK"] = "bidib", ["SIMULATOR"] = "simulator", ["Z21"] = "z21",
        ["XPRESSNET"] = "xpressnet", ["HSI88"] = "hsi88", ["WITHROTTLE"] = "withrottle",
        ["SPROG"] = "sprog", ["MQTT"] = "mqtt"
    };

    /// <summary>The distinct driver identifiers, in ordinal order.</summary>
    internal static IReadOnlyCollection<string> KnownIds { get; } = Ids.Values.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Returns null for blank input, for a code that HardwareDriverCodes.Normalize rejects with
    /// InvalidDataException, and for a normalized code that is not in the table.
    /// </summary>
    internal static string? IdFor(string driverType)
    {
        if (string.IsNullOrWhiteSpace(driverType))
        {
            return null;
        }

        try
        {
            return Ids.GetValueOrDefault(HardwareDriverCodes.Normalize(driverType));
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}
