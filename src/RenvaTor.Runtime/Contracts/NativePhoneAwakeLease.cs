using System;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A lease held for the rail phone's app on the native side: its id, when it expires, how long it
/// may lapse and hand over, what happens on a lapse, and why it was granted.
/// </summary>
public sealed record NativePhoneLease(
    [property: JsonPropertyName("lease_id")] Guid LeaseId,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("lapse_ms")] int LapseMs,
    [property: JsonPropertyName("handover_ms")] int HandoverMs,
    [property: JsonPropertyName("on_lapse")] string OnLapse,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// A renewing poke of a live <see cref="NativePhoneLease"/> from the rail phone's app. It sends
/// nothing but the intent <c>handover</c>.
/// </summary>
public sealed record NativePhoneLeaseRenewal(
    [property: JsonPropertyName("handover")] bool Handover);
