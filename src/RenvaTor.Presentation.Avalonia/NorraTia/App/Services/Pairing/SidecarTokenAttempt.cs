using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Outcome of reading a sidecar bearer, optionally with the operate authority and the
/// engine capability declaration that came with it. The bearer is bound to the exact
/// root address it was read from and must never be presented to another address.
/// </summary>
public sealed record SidecarTokenAttempt(string? Token, string? FailureReason,
    PairedOperateAuthority? Authority = null)
{
    public PairedOperateAuthority? Authority { get; init; } = Authority;

    /// <summary>
    /// Role-free authority of the connected device session this bearer belongs to.
    /// </summary>
    public PairedSessionAuthority? SessionAuthority { get; init; }

    /// <summary>
    /// Root authority origin this attempt was read for. When null, the attempt is not
    /// bound to any address.
    /// </summary>
    public Uri? TargetBaseAddress { get; init; }

    /// <summary>Capability declaration supplied by the peer, if any.</summary>
    public PairedCapabilityDeclaration? EngineCapabilities { get; init; }

    /// <summary>Train of the usable operate authority, otherwise the non-empty train of a
    /// usable session authority. Null when neither applies.</summary>
    public Guid? SignedStopTrainId => Authority is { IsUsable: true } authority
        ? authority.TrainId
        : SessionAuthority is { IsUsable: true } tolerant && tolerant.TrainId != Guid.Empty
            ? tolerant.TrainId
        : null;

    /// <summary>
    /// An unbound attempt matches any address, even null; a bound one never matches null. Uri.Port
    /// fills in the scheme default, so an HTTPS origin with and without an explicit 443 compares
    /// equal.
    /// </summary>
    public bool IsFor(Uri? actualBaseAddress) =>
        TargetBaseAddress is null || SameRootOrigin(TargetBaseAddress, actualBaseAddress);

    /// <summary>
    /// Returns a bound copy; the original attempt keeps its own target.
    /// </summary>
    public SidecarTokenAttempt BindTo(Uri targetBaseAddress)
    {
        ArgumentNullException.ThrowIfNull(targetBaseAddress);
        // Only absolute root HTTP(S) origins pass this check, so a bearer cannot be bound to a
        // path, query or userinfo.
        if (!IsRootHttpOrigin(targetBaseAddress))
            throw new ArgumentException(
                "A sidecar bearer may be bound only to an absolute root HTTP(S) origin.",
                nameof(targetBaseAddress));
        // The copy keeps the token, reason and both authorities; only the target changes.
        return this with { TargetBaseAddress = targetBaseAddress };
    }

    /// <summary>
    /// Carries no authority, so SignedStopTrainId is null.
    /// </summary>
    public static SidecarTokenAttempt Succeeded(string token) =>
        new(token, null, null);

    /// <summary>
    /// The session authority is copied from the operate authority's fields whether or not that
    /// authority is usable.
    /// </summary>
    public static SidecarTokenAttempt Succeeded(string token, PairedOperateAuthority? authority)
        => authority is null
            ? new(token, null, null)
            : new(token, null, authority)
            {
                SessionAuthority = new PairedSessionAuthority(
                    authority.DeviceId,
                    authority.OpsSessionId,
                    authority.LeaseGeneration,
                    authority.TrainId,
                    authority.Role)
            };

    /// <summary>
    /// A bearer bound to the given session authority; the operate authority is derived
    /// from that session authority when it is usable.
    /// </summary>
    public static SidecarTokenAttempt SessionBound(
        string token,
        PairedSessionAuthority sessionAuthority)
        => new(token, null, sessionAuthority.OperateAuthority)
        {
            SessionAuthority = sessionAuthority
        };

    /// <summary>
    /// Unlike Failed, the token is kept alongside the failure reason.
    /// </summary>
    public static SidecarTokenAttempt TransportOnly(string token, string reason) =>
        new(token, reason, null);

    /// <summary>
    /// No token and no authority, so there is nothing to present.
    /// </summary>
    public static SidecarTokenAttempt Failed(string? failureReason = null) =>
        new(null, failureReason);

    /// <summary>
    /// Scheme/host/port equality: the root authority is exactly one origin. Both sides
    /// must be root origins; hosts compare case-insensitively in their IDN form so a
    /// hand-typed and a scanned form of the same address compare equal.
    /// </summary>
    private static bool SameRootOrigin(Uri expected, Uri? actual)
        => actual is not null
            && IsRootHttpOrigin(expected)
            && IsRootHttpOrigin(actual)
            && string.Equals(expected.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(expected.IdnHost, actual.IdnHost, StringComparison.OrdinalIgnoreCase)
            && expected.Port == actual.Port;

    /// <summary>
    /// A bearer names one root authority, not an application entrypoint. URIs with a
    /// non-root path, query, fragment or userinfo are rejected.
    /// </summary>
    private static bool IsRootHttpOrigin(Uri target) =>
        target.IsAbsoluteUri
        && (string.Equals(target.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        && !string.IsNullOrWhiteSpace(target.Host)
        && string.IsNullOrWhiteSpace(target.UserInfo)
        && target.Port is >= 1 and <= 65535
        && string.Equals(target.AbsolutePath, "/", StringComparison.Ordinal)
        && string.IsNullOrEmpty(target.Query)
        && string.IsNullOrEmpty(target.Fragment);
}
