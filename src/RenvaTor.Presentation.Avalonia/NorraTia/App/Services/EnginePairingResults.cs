using System;
using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// The result of invalidating a headset pairing.
/// </summary>
public sealed record PairingInvalidationResult
{
    /// <summary>Whether invalidation completed without Engine HTTP or headset send failure.</summary>
    public bool Succeeded { get; }

    /// <summary>The failure reason when <see cref="Succeeded" /> is false; never an access token.</summary>
    public string? FailureReason { get; }

    /// <summary>
    /// Only the two factories reach this constructor. Success always pairs true with a null reason,
    /// and Failure always pairs false with the given reason.
    /// </summary>
    private PairingInvalidationResult(bool succeeded, string? failureReason)
    {
        // The properties are get-only, so a with expression copies them but cannot change them.
        // Value equality compares both of them.
        Succeeded = succeeded;
        FailureReason = failureReason;
    }

    /// <summary>Factory for successful Engine invalidation and headset terminal send.</summary>
    public static PairingInvalidationResult Success() => new(true, null);

    /// <summary>Factory for a failure.</summary>
    /// <param name="reason">Status detail.</param>
    public static PairingInvalidationResult Failure(string reason) => new(false, reason);
}

/// <summary>The result of asking the Engine to mint a fresh headset Pairing Code.</summary>
public sealed record PairingMintResult
{
    /// <summary>True when the Engine minted a fresh headset Pairing Code.</summary>
    public bool Succeeded { get; }

    /// <summary>The fresh 6-digit Pairing Code. Present only on success.</summary>
    public string? Code { get; }

    /// <summary>The Engine host the headset should dial. Present only on success.</summary>
    public string? Host { get; }

    /// <summary>The Engine's TCP port. Present only on success.</summary>
    public int Port { get; }

    /// <summary>The negotiated transport the headset should dial: "plaintext" or "tls".</summary>
    public string? Protocol { get; }

    /// <summary>The TLS listener port when <see cref="Protocol"/> is "tls"; null when the Engine offers no TLS.</summary>
    public int? TlsPort { get; }

    /// <summary>The engine's PEM X.509 certificate when <see cref="Protocol"/> is "tls"; null otherwise.</summary>
    public string? Cert { get; }

    /// <summary>The sha256-lower-hex pin the headset throttle MUST verify against the received cert; null otherwise.</summary>
    public string? CertSha256 { get; }

    /// <summary>Seconds the headset should treat the Pairing Code as valid. Present only on success.</summary>
    public int TtlSeconds { get; }

    /// <summary>Absolute instant the current Pairing Code ceases to be redeemable.</summary>
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>Local-LAN role minted in the Pairing Code claim when supported.</summary>
    public string? Role { get; }

    /// <summary>Local-LAN consist identifier minted in the Pairing Code claim when supported.</summary>
    public string? Consist { get; }

    /// <summary>Durable local-LAN device identity minted in the opaque leased secret when supported.</summary>
    public Guid? DeviceId { get; }

    /// <summary>Durable local-LAN operations session minted in the opaque leased secret when supported.</summary>
    public Guid? OpsSessionId { get; }

    /// <summary>Monotonic local-LAN session-lease generation minted in the opaque leased secret when supported.</summary>
    public long? LeaseGeneration { get; }

    /// <summary>Optional train identifier minted in the opaque leased secret when supported.</summary>
    public Guid? TrainId { get; }

    /// <summary>Underlying failure reason; present only on failure.</summary>
    public string? FailureReason { get; }

    /// <summary>
    /// Parameter order differs from property order: protocol, tlsPort, cert and certSha256 come
    /// after trainId. Both factories call this positionally. Several neighbours share a type
    /// (string?, Guid?, int), so a reordered argument still compiles and lands in the wrong
    /// property.
    /// </summary>
    private PairingMintResult(
        bool succeeded,
        string? code,
        string? host,
        int port,
        int ttlSeconds,
        DateTimeOffset expiresAt,
        string? role,
        string? consist,
        Guid? deviceId,
        Guid? opsSessionId,
        long? leaseGeneration,
        Guid? trainId,
        string? protocol,
        int? tlsPort,
        string? cert,
        string? certSha256,
        string? failureReason)
    {
        // Each assignment maps a parameter to its same-named property. Check the factory argument
        // lists against this list when adding a field.
        Succeeded = succeeded;
        Code = code;
        Host = host;
        // Failure passes 0 here and for TtlSeconds, so check Succeeded before treating either as a
        // real port or lifetime.
        Port = port;
        TtlSeconds = ttlSeconds;
        // Failure passes default, which is DateTimeOffset.MinValue. An expiry comparison made
        // without checking Succeeded would treat a failed mint as long expired rather than
        // missing.
        ExpiresAt = expiresAt;
        Role = role;
        Consist = consist;
        DeviceId = deviceId;
        OpsSessionId = opsSessionId;
        // Null when the Engine did not supply a generation. The Success factory defaults every
        // local-LAN field to null.
        LeaseGeneration = leaseGeneration;
        TrainId = trainId;
        // The transport fields are last so they line up with the trailing optional parameters of
        // Success. They stay null when the create response lacks the negotiated fields, even on
        // success.
        Protocol = protocol;
        TlsPort = tlsPort;
        Cert = cert;
        CertSha256 = certSha256;
        FailureReason = failureReason;
    }

    /// <summary>Factory for a successful Engine-minted Pairing Code.</summary>
    /// <param name="code">The 6-digit Pairing Code.</param>
    /// <param name="host">The dialable Engine host.</param>
    /// <param name="port">The Engine's TCP port.</param>
    /// <param name="ttlSeconds">Seconds until expiry.</param>
    /// <param name="expiresAt">Absolute expiry instant.</param>
    /// <param name="protocol">The negotiated transport the headset should dial ("plaintext" or "tls"); null when the create response lacks the negotiated fields.</param>
    /// <param name="tlsPort">The Engine's TLS listener port; null otherwise.</param>
    /// <param name="cert">The Engine's PEM X.509 certificate; null otherwise.</param>
    /// <param name="certSha256">The sha256-lower-hex pin the throttle verifies the received cert against; null otherwise.</param>
    public static PairingMintResult Success(
        string code,
        string host,
        int port,
        int ttlSeconds,
        DateTimeOffset expiresAt,
        string? role = null,
        string? consist = null,
        Guid? deviceId = null,
        Guid? opsSessionId = null,
        long? leaseGeneration = null,
        Guid? trainId = null,
        string? protocol = null,
        int? tlsPort = null,
        string? cert = null,
        string? certSha256 = null) =>
        new(true, code, host, port, ttlSeconds, expiresAt, role, consist, deviceId, opsSessionId, leaseGeneration, trainId, protocol, tlsPort, cert, certSha256, null);

    /// <summary>Factory for a failure.</summary>
    /// <param name="reason">Descriptive reason for the failed request.</param>
    public static PairingMintResult Failure(string reason) =>
        new(false, null, null, 0, 0, default, null, null, null, null, null, null, null, null, null, null, reason);
}

/// <summary>
/// An organization available to the signed-in Workstation operator.
/// </summary>
public sealed record EngineSessionOrganization(
    Guid Id,
    string Name,
    string RoleLabel,
    string PlanLabel,
    bool IsHome);

/// <summary>Safe organization/session projection for authenticated Workstation routes.</summary>
public sealed record EngineSessionProjection(
    bool IsSignedIn,
    Guid? UserId,
    string? Account,
    string? DisplayName,
    Guid? OrganizationId,
    string? OrganizationName,
    IReadOnlyList<EngineSessionOrganization> Organizations,
    string? Connectivity)
{
    /// <summary>Signed-out placeholder.</summary>
    public static EngineSessionProjection SignedOut { get; } =
        new(false, null, null, null, null, null, Array.Empty<EngineSessionOrganization>(), null);
}
