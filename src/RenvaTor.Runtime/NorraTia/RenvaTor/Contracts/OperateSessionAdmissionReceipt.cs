/*
 * Defines the admission receipt that travels as snake_case JSON, checks its own shape and keeps
 * the receipt token out of its string form.
 */
using System;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Proof that an Operate session was admitted. The receipt token is secret and
/// is redacted from <see cref="ToString"/>; the other values are non-secret.
/// Capability:
/// <c>operate_session_lease_v1</c>.
/// </summary>
public sealed record OperateSessionAdmissionReceipt(
    [property: JsonPropertyName("receipt_token")] string ReceiptToken,
    [property: JsonPropertyName("package_nonce")] string PackageNonce,
    [property: JsonPropertyName("encrypted_payload_sha256")] string EncryptedPayloadSha256,
    [property: JsonPropertyName("layout_id")] Guid LayoutId,
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("lease_generation")] long LeaseGeneration)
{
    /// <summary>
    /// Excluded from JSON so this computed check is never serialized; true only when both strings
    /// hold non-whitespace text, the hash passes IsSha256, both ids are non-empty and the
    /// generation is at least 1.
    /// </summary>
    [JsonIgnore]
    public bool IsStructurallyValid =>
        !string.IsNullOrWhiteSpace(ReceiptToken) &&
        !string.IsNullOrWhiteSpace(PackageNonce) &&
        IsSha256(EncryptedPayloadSha256) &&
        LayoutId != Guid.Empty &&
        SessionId != Guid.Empty &&
        LeaseGeneration > 0;

    /// <summary>
    /// Replaces the record's generated ToString so the token is never printed; every other value
    /// appears as is.
    /// </summary>
    public override string ToString() =>
        $"OperateSessionAdmissionReceipt {{ ReceiptToken = [REDACTED], PackageNonce = {PackageNonce}, " +
        $"EncryptedPayloadSha256 = {EncryptedPayloadSha256}, LayoutId = {LayoutId}, " +
        $"SessionId = {SessionId}, LeaseGeneration = {LeaseGeneration} }}";

    private static bool IsSha256(string? value)
    {
        // A SHA-256 digest in hex is 32 bytes, so exactly 64 characters; null and any other length
        // fail before the scan.
        if (value is null || value.Length != 64)
        {
            return false;
        }

        foreach (var character in value)
        {
            var isDigit = character >= '0' && character <= '9';
            var isLowerHex = character >= 'a' && character <= 'f';
            var isUpperHex = character >= 'A' && character <= 'F';
            // Both cases are accepted, so a mixed-case digest passes, while a single character
            // such as 'g' fails the whole value.
            if (!isDigit && !isLowerHex && !isUpperHex)
            {
                return false;
            }
        }

        return true;
    }
}
