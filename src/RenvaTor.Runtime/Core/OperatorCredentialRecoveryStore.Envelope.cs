/*
 * Seals a credential store snapshot into an encrypted, authenticated byte payload and opens it
 * again. Encode validates the envelope, serializes it with strict snake_case JSON options and
 * encrypts it with AES-GCM under the given key. Decode checks the header, decrypts, rejects
 * duplicate keys, deserializes, re-validates and checks the scope, and turns any JSON, crypto or
 * argument failure into the one generic InvalidDataException. Fingerprint hashes a mutation with
 * the same options, giving the 64-character uppercase hex string that Validate requires of a
 * replay record. Plaintext buffers are zeroed once used.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal sealed record CredentialEnvelope(
    int Version,
    string Scope,
    CredentialStoreSnapshot Snapshot,
    Guid? LastOperationId,
    CredentialStoreReceipt? LastExpected,
    string? LastFingerprint);

internal static partial class CredentialEnvelopeCodec
{
    private static readonly byte[] Magic = "RCDCRD01"u8.ToArray();
    /// <summary>
    /// Emits no byte-order mark and throws on unencodable text such as a lone surrogate, which Text
    /// catches and treats as invalid.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Unknown members fail, required and non-nullable members are enforced, nesting stops at depth
    /// 8, and enums are read and written only as snake_case names, never as integers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        MaxDepth = 8,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, false) }
    };

    /// <summary>
    /// Every id must be non-empty, each string fits its limit, SavedAtUtc must be a non-default
    /// value at UTC offset, and ApiBaseUri must be an absolute https address with a host, no user
    /// info, query or fragment, a path of exactly "/" and no backslash.
    /// </summary>
    internal static bool ValidCredential(StoredOperatorCredential value) =>
        value is not null && value.CredentialId != Guid.Empty && value.DeviceId != Guid.Empty &&
        value.DeviceSessionId != Guid.Empty && value.UserId != Guid.Empty &&
        value.OrganizationId != Guid.Empty && Text(value.RefreshToken, 16_384) &&
        Text(value.DeviceSessionProof, 16_384) && Text(value.Email, 1024) &&
        Text(value.ApiBaseUri, 2048) &&
        (value.CachedLicenseToken is null || Text(value.CachedLicenseToken, 16_384)) &&
        value.SavedAtUtc.Offset == TimeSpan.Zero && value.SavedAtUtc != default &&
        Uri.TryCreate(value.ApiBaseUri, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length != 0 && uri.UserInfo.Length == 0 &&
        uri.Query.Length == 0 && uri.Fragment.Length == 0 && uri.AbsolutePath == "/" &&
        !value.ApiBaseUri.Contains('\\');

    /// <summary>
    /// Checks the limit twice, as characters and then as UTF-8 bytes: with a limit of 1024, 600
    /// three-byte characters pass the length test but, at 1800 bytes, fail the byte count.
    /// </summary>
    internal static bool Text(string? value, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.Any(char.IsControl)) return false;
        try { return Utf8.GetByteCount(value) <= maximum; }
        catch (System.Text.EncoderFallbackException) { return false; }
    }
    internal static byte[] Encode(CredentialEnvelope envelope, ReadOnlySpan<byte> key)
    {
        Validate(envelope);
        // The JSON is built before the size check because the check needs its length.
        var plain = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
        try
        {
            // The payload is the 8-byte header, 12-byte nonce, ciphertext and 16-byte tag, so
            // plaintext plus 36 bytes must fit in 64 KiB.
            if (plain.Length + Magic.Length + 12 + 16 > 64 * 1024) throw Invalid();
            var payload = new byte[plain.Length + 36];
            Magic.CopyTo(payload, 0);
            // A fresh random nonce for each encode keeps one key from ever encrypting twice under
            // the same nonce.
            RandomNumberGenerator.Fill(payload.AsSpan(8, 12));
            using var gcm = new AesGcm(key, 16);
            // The header is passed as associated data, so changing it makes decryption fail even
            // though it is stored unencrypted.
            gcm.Encrypt(payload.AsSpan(8, 12), plain, payload.AsSpan(20, plain.Length), payload.AsSpan(20 + plain.Length, 16), Magic);
            return payload;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal static CredentialEnvelope Decode(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> key, string expectedScope)
    {
        // Anything of 36 bytes or less cannot hold any ciphertext beyond the header, nonce and
        // tag, so it is refused before decryption.
        if (bytes.Length <= 36 || bytes.Length > 64 * 1024 || !bytes[..Magic.Length].SequenceEqual(Magic))
            throw Invalid();
        var plain = new byte[bytes.Length - 36];
        try
        {
            using var gcm = new AesGcm(key, 16);
            // The tag is the last 16 bytes; a wrong key or any altered byte throws
            // CryptographicException, which the catch below turns into Invalid.
            gcm.Decrypt(bytes.Slice(8, 12), bytes.Slice(20, plain.Length), bytes[^16..], plain, Magic);
            using var document = JsonDocument.Parse(plain, new JsonDocumentOptions { MaxDepth = 8 });
            // Duplicate keys are checked on the parsed document because deserialization alone
            // would not reject them.
            RejectDuplicates(document.RootElement);
            var value = document.Deserialize<CredentialEnvelope>(Json) ?? throw Invalid();
            Validate(value);
            // Scope is compared only after decryption and validation, so an intact envelope
            // written for another scope is still refused.
            if (!string.Equals(value.Scope, expectedScope, StringComparison.Ordinal)) throw Invalid();
            return value;
        }
        catch (Exception exception) when (exception is JsonException or CryptographicException or ArgumentException)
        { throw Invalid(); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal static string Fingerprint(CredentialStoreMutation mutation)
    {
        // Uses the same options as the envelope, so equal mutations serialize identically and give
        // equal fingerprints.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(mutation, Json);
        try { return Convert.ToHexString(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// An envelope is version 1, names a scope, and holds a stored snapshot whose fields agree with
    /// its disposition: a credential exactly while one is held, each pending state with its
    /// operation id, never the Unavailable disposition, and a replay record that is complete or
    /// absent.
    /// </summary>
    internal static void Validate(CredentialEnvelope envelope)
    {
        if (envelope is null || envelope.Version != 1 || !Text(envelope.Scope, 512)) throw Invalid();
        var snapshot = envelope.Snapshot ?? throw Invalid();
        // The receipt must name a store, and generations start at 1.
        if (snapshot.Receipt is not { } receipt || receipt.StoreId == Guid.Empty || receipt.Generation < 1) throw Invalid();
        if (!Enum.IsDefined(snapshot.Disposition) || snapshot.Disposition == CredentialStoreDisposition.Unavailable) throw Invalid();
        // These four dispositions are the ones that hold a credential.
        var holds = snapshot.Disposition is CredentialStoreDisposition.Active or CredentialStoreDisposition.RefreshPending
            or CredentialStoreDisposition.LogoutPending or CredentialStoreDisposition.OrganizationSwitchPending;
        if (holds ? snapshot.Credential is null || !ValidCredential(snapshot.Credential) : snapshot.Credential is not null) throw Invalid();
        // Optional ids may be null but never Guid.Empty.
        if (snapshot.RefreshOperationId == Guid.Empty || snapshot.LogoutOperationId == Guid.Empty
            || snapshot.OrganizationSwitchOperationId == Guid.Empty || snapshot.TargetOrganizationId == Guid.Empty) throw Invalid();
        // A refresh begun while a logout is pending keeps the LogoutPending disposition; any other
        // pending refresh is RefreshPending.
        if (snapshot.Disposition == CredentialStoreDisposition.RefreshPending && snapshot.RefreshOperationId is null) throw Invalid();
        // A refresh operation may only exist under RefreshPending or LogoutPending.
        if (snapshot.RefreshOperationId is not null && snapshot.Disposition is not (CredentialStoreDisposition.RefreshPending
            or CredentialStoreDisposition.LogoutPending)) throw Invalid();
        // A logout operation id is present exactly when the disposition is LogoutPending.
        if ((snapshot.Disposition == CredentialStoreDisposition.LogoutPending) != (snapshot.LogoutOperationId is not null)) throw Invalid();
        // An organization switch operation and its target organization are set together or not at
        // all.
        if ((snapshot.OrganizationSwitchOperationId is null) != (snapshot.TargetOrganizationId is null)) throw Invalid();
        if (snapshot.Disposition == CredentialStoreDisposition.OrganizationSwitchPending && snapshot.OrganizationSwitchOperationId is null) throw Invalid();
        // States without a credential cannot carry a pending refresh or organization switch.
        if (!holds && (snapshot.RefreshOperationId is not null || snapshot.OrganizationSwitchOperationId is not null)) throw Invalid();
        if (snapshot.FailureReason is not null && !Text(snapshot.FailureReason, 256)) throw Invalid();
        // The replay record's operation id, expected receipt and fingerprint are all present or
        // all absent.
        var replay = envelope.LastOperationId is not null;
        if (replay != (envelope.LastExpected is not null) || replay != (envelope.LastFingerprint is not null)) throw Invalid();
        // A replay must belong to this same store, and its fingerprint must be 64 uppercase hex
        // characters as Fingerprint produces.
        if (replay && (envelope.LastOperationId == Guid.Empty || envelope.LastExpected!.StoreId != receipt.StoreId
            || envelope.LastFingerprint!.Length != 64 || !envelope.LastFingerprint.All(char.IsAsciiHexDigitUpper))) throw Invalid();
    }

    /// <summary>
    /// Walks objects recursively, so a repeated name at any depth fails, as in {"a":1,"a":2}; an
    /// array anywhere, the root included, is rejected outright.
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array) throw Invalid();
        if (element.ValueKind != JsonValueKind.Object) return;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!names.Add(property.Name)) throw Invalid();
            RejectDuplicates(property.Value);
        }
    }

    /// <summary>
    /// One fixed message, carrying no detail of the failure.
    /// </summary>
    private static InvalidDataException Invalid() => new("credential_envelope_invalid");
}
