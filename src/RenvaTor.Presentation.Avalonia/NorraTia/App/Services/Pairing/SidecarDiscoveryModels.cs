/*
 * Describes one discovered sidecar as an immutable record, plus the event payload that carries it;
 * defaults assume pairing is required, http, and protocol version 5 with an accepted range of 4 to
 * 5.
 */
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing;

public sealed record SidecarEndpoint(
    string InstanceName,
    string Host,
    int Port,
    bool PairingRequired = true,
    string Protocol = "http",
    string? CertSha256 = null,
    int ProtocolVersion = 5,
    int? MinimumProtocolVersion = 4,
    int? MaximumProtocolVersion = 5,
    string? DiscoveryIdentity = null,
    string? Workspace = null,
    string? Capabilities = null,
    string? ApiPath = null,
    string? Build = null)
{
    public string HostPort
    {
        get
        {
            try
            {
                // UriBuilder puts IPv6 hosts in brackets and drops the default http port, e.g.
                // "fe80::1" on 8080 gives "[fe80::1]:8080" and "desk" on 80 gives "desk"; a host
                // that cannot form a URI gives an empty string.
                return new UriBuilder(Uri.UriSchemeHttp, Host, Port).Uri.Authority;
            }
            catch (UriFormatException)
            {
                return string.Empty;
            }
        }
    }

    public string DisplayName => string.IsNullOrWhiteSpace(InstanceName) ? Host : InstanceName;

    /// <summary>
    /// Falls back to the instance name when no discovery identity is set; the deduplicator always
    /// sets one to its alias key.
    /// </summary>
    public string StableDiscoveryIdentity =>
        !string.IsNullOrWhiteSpace(DiscoveryIdentity) ? DiscoveryIdentity : InstanceName;

    public bool IsVersionCompatible =>
        PairingContract.IsPeerCompatible(ProtocolVersion, MinimumProtocolVersion, MaximumProtocolVersion);
}

public sealed record SidecarEndpointEventArgs(SidecarEndpoint Endpoint);
