/*
 * Checks the format of operate-session admission receipts and durable admission records, and
 * decides whether a presented receipt matches the stored record. Validation only inspects shape:
 * 64-character hex digests, a 26-character nonce from a fixed 32-symbol alphabet, non-empty layout
 * and session ids, and a positive lease generation. Matching first requires both sides to be
 * valid. It then accepts either the current stored receipt or the one it replaced.
 */
using RenvaTor.Runtime.Core.MicroNodes;
using NorraTia.RenvaTor.Contracts;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

public static class AdmissionReceiptPolicy
{
    /// <summary>
    /// The receipt token must be lowercase hex, while the payload hash may be either case.
    /// LeaseGeneration must lie between 1 and long.MaxValue minus 1.
    /// </summary>
    public static bool IsValid(OperateSessionAdmissionReceipt receipt) =>
        receipt is not null && IsHex(receipt.ReceiptToken, lowercase: true) && IsPackageNonce(receipt.PackageNonce)
        && IsHex(receipt.EncryptedPayloadSha256, lowercase: false) && receipt.LayoutId != Guid.Empty
        && receipt.SessionId != Guid.Empty && receipt.LeaseGeneration > 0 && receipt.LeaseGeneration < long.MaxValue;

    /// <summary>
    /// A record either has no predecessor (both previous hashes blank and generation 0) or a
    /// complete one with lowercase hashes and a positive generation. A mix of the two is rejected.
    /// </summary>
    public static bool IsValid(DurableAdmissionRecord record) =>
        record is not null && IsValid(record.Receipt) && (record.PreviousReceiptTokenSha256 == ""
            && record.PreviousEncryptedPayloadSha256 == "" && record.PreviousLeaseGeneration == 0
            || IsHex(record.PreviousReceiptTokenSha256, lowercase: true)
            && IsHex(record.PreviousEncryptedPayloadSha256, lowercase: true) && record.PreviousLeaseGeneration > 0);

    public static bool MatchesDurableRecovery(
        DurableAdmissionRecord durable, OperateSessionAdmissionReceipt presented)
    {
        if (!IsValid(durable) || !IsValid(presented))
        {
            return false;
        }
        var record = durable.Receipt;
        if (record.LayoutId != presented.LayoutId || record.SessionId != presented.SessionId)
        {
            return false;
        }
        // In the first branch, the presented receipt equals the current one: nonce and hash are
        // compared case-insensitively and the token in fixed time. In the second branch, it equals
        // the previous lease: nonce and hash are compared exactly, and the presented token is
        // SHA-256 hashed to lowercase hex to match the stored digest. Both branches use the
        // current nonce.
        return record.LeaseGeneration == presented.LeaseGeneration
            && string.Equals(record.PackageNonce, presented.PackageNonce, StringComparison.OrdinalIgnoreCase)
            && string.Equals(record.EncryptedPayloadSha256, presented.EncryptedPayloadSha256, StringComparison.OrdinalIgnoreCase)
            && FixedEquals(record.ReceiptToken, presented.ReceiptToken)
            || durable.PreviousLeaseGeneration == presented.LeaseGeneration
            && string.Equals(record.PackageNonce, presented.PackageNonce, StringComparison.Ordinal)
            && string.Equals(durable.PreviousEncryptedPayloadSha256, presented.EncryptedPayloadSha256, StringComparison.Ordinal)
            && FixedEquals(durable.PreviousReceiptTokenSha256,
                Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(presented.ReceiptToken))).ToLowerInvariant());
    }

    internal static bool IsValidMountedIdentity(string nonce, string hash) =>
        IsPackageNonce(nonce) && IsHex(hash, lowercase: false);

    /// <summary>
    /// FixedTimeEquals does not stop early at the first differing byte, and inputs of unequal
    /// length return false.
    /// </summary>
    private static bool FixedEquals(string left, string right) =>
        CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(left), System.Text.Encoding.UTF8.GetBytes(right));

    /// <summary>
    /// Null or any length other than 64 fails. With lowercase true an 'A' fails, and with false
    /// both cases pass.
    /// </summary>
    private static bool IsHex(string? value, bool lowercase = false) =>
        value is { Length: 64 }
        && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f'
            || !lowercase && character is >= 'A' and <= 'F');

    /// <summary>
    /// Each character is uppercased before the alphabet check, so lowercase input is accepted.
    /// </summary>
    private static bool IsPackageNonce(string? value) =>
        value is { Length: 26 } && value.All(character => "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(char.ToUpperInvariant(character)));
}
