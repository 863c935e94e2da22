/*
 * Pairs an admission receipt with the previous token and payload hashes and lease generation;
 * JsonRequired makes each property mandatory in JSON despite its default.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

public sealed record DurableAdmissionRecord(
    [property: JsonRequired] NorraTia.RenvaTor.Contracts.OperateSessionAdmissionReceipt Receipt,
    [property: JsonRequired] string PreviousReceiptTokenSha256 = "",
    [property: JsonRequired] string PreviousEncryptedPayloadSha256 = "",
    [property: JsonRequired] long PreviousLeaseGeneration = 0);
