/*
 * Defines the JSON shapes for phone pairing: a mint response with the code, endpoint, session,
 * lease and certificate details, and request/response pairs for invalidating a code and revoking a
 * device. Each property maps to a snake_case wire name.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// ExpiresAt travels next to TtlSeconds, so a client gets both an absolute and a relative expiry;
/// nothing here checks that they agree.
/// </summary>
public sealed record NativePhonePairingMintResponse(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("ttl_seconds")] int TtlSeconds,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("consist")] string Consist,
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("lease_generation")] long LeaseGeneration,
    [property: JsonPropertyName("train_id")] Guid TrainId,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("tls_port")] int TlsPort,
    [property: JsonPropertyName("cert")] string Cert,
    [property: JsonPropertyName("cert_sha256")] string CertSha256);

/// <summary>
/// Code defaults to null, so a body that omits "code" still deserializes; DeviceId in the revoke
/// request works the same way.
/// </summary>
public sealed record NativePhonePairingInvalidateRequest(
    [property: JsonPropertyName("code")] string? Code = null);

public sealed record NativePhonePairingInvalidateResponse(
    [property: JsonPropertyName("invalidated")] bool Invalidated,
    [property: JsonPropertyName("reason")] string? Reason = null);

public sealed record NativePhonePairingRevokeDeviceRequest(
    [property: JsonPropertyName("device_id")] Guid? DeviceId = null);

public sealed record NativePhonePairingRevokeDeviceResponse(
    [property: JsonPropertyName("revoked")] bool Revoked,
    [property: JsonPropertyName("reason")] string? Reason = null);
