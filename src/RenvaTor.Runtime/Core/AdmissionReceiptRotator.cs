using System.Security.Cryptography;
using System.Text;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Replaces the durable bearer after a reload: the presented receipt must match the stored record
/// (its current or its previous lease), and the new receipt is stored with the replaced one kept as
/// its predecessor (by hash only).
/// </summary>
internal sealed class AdmissionReceiptRotator(AtomicAdmissionStore store)
{
    internal OperateSessionAdmissionReceipt RotateForRecovery(
        OperateSessionAdmissionReceipt presented, string nonce, string payloadHash, long nextGeneration)
    {
        ArgumentNullException.ThrowIfNull(presented);
        var durable = store.Load();
        if (durable is null || !AdmissionReceiptPolicy.MatchesDurableRecovery(durable, presented)
            || !string.Equals(durable.Receipt.PackageNonce, nonce, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(durable.Receipt.EncryptedPayloadSha256, payloadHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("session_admission_receipt_mismatch");
        var current = durable.Receipt;
        var generation = Math.Max(nextGeneration, current.LeaseGeneration + 1);
        if (generation >= long.MaxValue) throw new InvalidOperationException("lease_generation_exhausted");
        var rotated = new OperateSessionAdmissionReceipt(
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
            nonce.ToUpperInvariant(), payloadHash.ToLowerInvariant(),
            current.LayoutId, current.SessionId, generation);
        store.Save(new DurableAdmissionRecord(rotated,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(current.ReceiptToken))),
            current.EncryptedPayloadSha256.ToLowerInvariant(),
            current.LeaseGeneration));
        return rotated;
    }
}
