using System;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing;

/// <summary>Outcome of a single pairing attempt.</summary>
public sealed record SidecarPairingResult
{
    /// <summary>
    /// Private, so only Success and Failure build instances. This keeps Succeeded, Error and
    /// TimedOut consistent. originId and origin are adjacent strings, so swapping them still
    /// compiles.
    /// </summary>
    private SidecarPairingResult(
        bool succeeded, string? token, DateTimeOffset expiresAt,
        string? originId, string? origin, string? hostPort,
        PairingErrorReason? error, string? detail, bool timedOut,
        int protocolVersion, int? minimumProtocolVersion, int? maximumProtocolVersion, string? serverBuild,
        Guid? deviceId = null, Guid? opsSessionId = null,
        long? leaseGeneration = null, Guid? trainId = null, string? role = null,
        Uri? baseAddress = null)
    {
        Succeeded = succeeded;
        Token = token;
        ExpiresAt = expiresAt;
        OriginatorId = originId;
        Origin = origin;
        HostPort = hostPort;
        Error = error;
        ErrorDetail = detail;
        TimedOut = timedOut;
        ProtocolVersion = protocolVersion;
        MinimumProtocolVersion = minimumProtocolVersion;
        MaximumProtocolVersion = maximumProtocolVersion;
        ServerBuild = serverBuild;
        DeviceId = deviceId;
        OpsSessionId = opsSessionId;
        LeaseGeneration = leaseGeneration;
        TrainId = trainId;
        Role = role;
        BaseAddress = baseAddress;
    }

    public bool Succeeded { get; }
    public string? Token { get; }
    /// <summary>
    /// Holds only a default value on failure, so check Succeeded before trusting it.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; }
    public string? OriginatorId { get; }
    public string? Origin { get; }
    public string? HostPort { get; }
    /// <summary>
    /// Only the Failure path can set this to true.
    /// </summary>
    public bool TimedOut { get; }

    /// <summary>
    /// The native-engine base address the pairing decision authorizes, as echoed in the
    /// signed pair/approve <c>data.baseAddress</c> field (e.g.
    /// <c>http://192.0.2.10:46311/pelvavan</c>). An app on a firewalled network (no
    /// Bonjour/mDNS multicast) cannot rediscover an approved engine on its own, so the
    /// caller that obtained consent may use this to endpoint-bind its client via
    /// <c>RenvaTorClient.ConnectViaPairingResultAsync</c>. Null when not available
    /// (a fake-fixture pairing, where there is no real engine URL).
    /// </summary>
    public Uri? BaseAddress { get; }

    /// <summary>
    /// Raw engine capability tokens declared in the pair/approve response. <see cref="CreateSessionRequest"/>
    /// remains on its v7 DTO/wire shape; v8/v9 keys are readiness context and normally return 400 there.
    /// </summary>
    public PairedCapabilityDeclaration EngineCapabilities { get; init; } = PairedCapabilityDeclaration.Undeclared;

    /// <summary>Reason on failure, null on success.</summary>
    public PairingErrorReason? Error { get; }
    /// <summary>Human-readable detail for diagnostics, null when not failed.</summary>
    public string? ErrorDetail { get; }

    /// <summary>Engine protocol integer confirmed via the v3 protocol handshake.</summary>
    public int ProtocolVersion { get; }
    /// <summary>Engine-advertised minimum acceptable protocol version, null if not advertised.</summary>
    public int? MinimumProtocolVersion { get; }
    /// <summary>Engine-advertised maximum acceptable protocol version, null if not advertised.</summary>
    public int? MaximumProtocolVersion { get; }
    /// <summary>Engine build identifier as reported by the protocol handshake (e.g. "3.2.0"), null if not provided.</summary>
    public string? ServerBuild { get; }
    /// <summary>Lease device identity from the signed pair grant, when returned (protocol v5).</summary>
    public Guid? DeviceId { get; }
    /// <summary>Lease operations-session identity from the signed pair grant, when returned (protocol v5).</summary>
    public Guid? OpsSessionId { get; }
    /// <summary>Lease generation/epoch from the signed pair grant, when returned (protocol v5).</summary>
    public long? LeaseGeneration { get; }
    /// <summary>Train association from the signed pair grant; only exact for a train-scoped grant.</summary>
    public Guid? TrainId { get; }
    /// <summary>Operations role from the signed pair grant.</summary>
    public string? Role { get; }
    /// <summary>
    /// Exact browse/CSV session authority decoded from the signed pair grant.
    /// Every component is required; absent or partial fields return null.
    /// </summary>
    public PairedSessionAuthority? SessionAuthority
    {
        get
        {
            // All five lease fields must be present, or there is no authority. A partial grant,
            // such as one with no TrainId, yields null rather than an authority with gaps.
            if (DeviceId is { } deviceId
                && OpsSessionId is { } opsSessionId
                && LeaseGeneration is { } generation
                && TrainId is { } trainId
                && Role is { } role)
            {
                // A new instance is built on every get, so OperateAuthority and the exactness
                // checks each decode from the current field values.
                return new PairedSessionAuthority(deviceId, opsSessionId, generation, trainId, role);
            }

            // Null makes the `{ IsUsable: true }` patterns in HasExactSessionAuthority and
            // HasExactOperateAuthority fail, so a missing grant never enables scanning.
            return null;
        }
    }

    /// <summary>
    /// Acknowledge/Write authority for a guest scan relationship. Approved lease train is authoritative.
    /// After v5 lease redemption, TargetId is also the selected lease operations session.
    /// </summary>
    public PairedOperateAuthority? OperateAuthority => SessionAuthority?.OperateAuthority;

    /// <summary>
    /// True only for a complete, exactly bound guest browse/export session. Every decoded
    /// component is required regardless of whether the legacy origin prefix is present.
    /// </summary>
    public bool HasExactSessionAuthority
        => string.Equals(Origin, "GuestUser", StringComparison.Ordinal)
           && DeviceId is { } device
           && device != Guid.Empty
           && Guid.TryParse(OriginatorId, out var originatorId)
           && originatorId == device
           && SessionAuthority is { IsUsable: true };

    /// <summary>
    /// True only for the same exact relationship with complete Write authority. A missing,
    /// partial, mismatched, or foreign-target grant fails closed and never enables scanning.
    /// </summary>
    public bool HasExactOperateAuthority
        => HasExactSessionAuthority
           && OperateAuthority is { IsUsable: true };

    /// <summary>
    /// The defaults assume protocol 5 within a 4..5 range. Lease fields default to null, so the
    /// result has no session authority unless the caller passes all five. EngineCapabilities is not
    /// a parameter; with a private constructor it can only be set by a with-expression, otherwise
    /// it stays Undeclared.
    /// </summary>
    public static SidecarPairingResult Success(
        string token, DateTimeOffset expiresAt,
        string originatorId, string origin, string hostPort,
        int protocolVersion = 5, int? minimumProtocolVersion = 4, int? maximumProtocolVersion = 5,
        string? serverBuild = null,
        Guid? deviceId = null, Guid? opsSessionId = null,
        long? leaseGeneration = null, Guid? trainId = null, string? role = null,
        Uri? baseAddress = null) =>
        new(true, token, expiresAt, originatorId, origin, hostPort,
            null, null, false,
            protocolVersion, minimumProtocolVersion, maximumProtocolVersion, serverBuild,
            deviceId, opsSessionId, leaseGeneration, trainId, role,
            baseAddress);

    /// <summary>
    /// A failure carries a default ExpiresAt, ProtocolVersion 0 and no lease fields, so
    /// SessionAuthority is null and both exact-authority checks are false.
    /// </summary>
    public static SidecarPairingResult Failure(PairingErrorReason reason, string? detail = null,
        bool timedOut = false) =>
        new(false, null, default, null, null, null,
            reason, detail, timedOut,
            protocolVersion: 0, minimumProtocolVersion: null, maximumProtocolVersion: null, serverBuild: null);
}
