/*
 * Holds the mesh transport's shared protocol settings: the version range, default port, frame size
 * cap, channel bytes, timing values, discovery service type, pairing artifact path and HTTP paths.
 * It also holds small pure predicates that check session PINs, endpoint hosts and ports, and trust
 * source names. These checks reject bad input rather than trim or normalize it.
 */
namespace RenvaTor.Runtime.Contracts.Mesh;

public static class MeshTransportProtocol
{
    public const int Version = 1;
    public const int MinimumSupportedVersion = 1;
    public const int DefaultPort = 19851;
    public const int MaximumFrameBytes = 262_145;
    public const byte LinkChannel = 0x01;
    public const byte MeshChannel = 0x02;
    public const string SpiffeTrustDomain = "renvator.mesh";
    public const string MinimumTlsProtocolNote = "tls12_on_macos";

    public static TimeSpan PingInterval { get; } = TimeSpan.FromSeconds(1);
    public static TimeSpan LinkTimeout { get; } = TimeSpan.FromSeconds(3);
    public static TimeSpan CertificateLifetime { get; } = TimeSpan.FromHours(1);
    public static TimeSpan CertificateBackdate { get; } = TimeSpan.FromMinutes(5);
    public static TimeSpan SessionPinOffer { get; } = TimeSpan.FromMinutes(10);

    public const string DiscoveryServiceType = "_rsp-rc._tcp.local";
    public const string PackagePairingArtifactPath = "mesh/pairing.json";
    public const int SessionPinDigits = 6;
    public const int SessionPinFailuresBeforeRotation = 3;

    public const string StatusPath = "/api/v1/mesh/transport";
    public const string SessionPinPath = "/api/v1/mesh/transport/session-pin";
    public const string EndpointsPath = "/api/v1/mesh/transport/endpoints";
    public const string RemoveEndpointPath = "/api/v1/mesh/transport/endpoints/remove";
    public const string RevokePath = "/api/v1/mesh/transport/revoke";

    public static string SpiffeId(Guid nodeId) =>
        $"spiffe://{SpiffeTrustDomain}/node/{nodeId:D}";

    /// <summary>
    /// Null fails the property pattern, and char.IsAsciiDigit refuses non-ASCII digits, so "012345"
    /// passes while "12345", "1234567" and "12 345" fail.
    /// </summary>
    public static bool IsSessionPin(string? value) =>
        value is { Length: SessionPinDigits } && value.All(char.IsAsciiDigit);

    public static bool IsEndpointHost(string? host)
    {
        // Null and empty hosts are refused, as is any host longer than 253 characters, before any
        // character is scanned.
        if (host is null || host.Length is < 1 or > 253)
        {
            return false;
        }

        // Refusing whitespace, control characters and the URI delimiters '/', '\\', '@', '#' and
        // '?' keeps the value a bare host; ':' is not in the list, so "example.local:80" still
        // passes.
        return !host.Any(static character => char.IsControl(character) || char.IsWhiteSpace(character) ||
            character is '/' or '\\' or '@' or '#' or '?');
    }

    /// <summary>
    /// Port 0 and anything above 65535 are refused.
    /// </summary>
    public static bool IsEndpointPort(int port) => port is >= 1 and <= 65_535;
}

public static class MeshTrustSources
{
    public const string Package = "package";
    public const string SessionPin = "session_pin";

    /// <summary>
    /// Constant patterns compare ordinally and case-sensitively, so "Package" or "SESSION_PIN" is
    /// not known.
    /// </summary>
    public static bool IsKnown(string value) =>
        value is Package or SessionPin;
}
