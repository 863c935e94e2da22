/*
 * Holds the strings shared by mDNS discovery: the current and legacy service types, both with the
 * local domain and as bare labels, and the TXT keys for version range, protocol, certificate hash
 * and the pairing flag.
 */
namespace NorraTia.App.Services.Pairing;

public static class MobileDiscoveryContract
{
    public const string ServiceType = "_rsp-web._tcp.local.";
    public const string ServiceTypeNoDomain = "_rsp-web._tcp";
    public const string ServiceLabel = "_rsp-web._tcp";
    public const string LegacyServiceType = "_norratia._tcp.local.";
    public const string LegacyServiceLabel = "_norratia._tcp";

    public const string TxtKeyVersion = "version";
    public const string TxtKeyMinimumProtocolVersion = "min_version";
    public const string TxtKeyMaximumProtocolVersion = "max_version";
    public const string TxtKeyProtocol = "protocol";
    public const string TxtKeyCertSha256 = "cert_sha256";
    public const string TxtKeyPairingRequired = "pair";
    public const string DefaultProtocol = "http";

    /// <summary>
    /// Both lists put the current type before the legacy one.
    /// </summary>
    public static IReadOnlyList<string> ServiceTypesNoDomain { get; } =
        Array.AsReadOnly(new[] { ServiceTypeNoDomain, LegacyServiceLabel });

    public static IReadOnlyList<string> ServiceLabels { get; } =
        Array.AsReadOnly(new[] { ServiceLabel, LegacyServiceLabel });

}
