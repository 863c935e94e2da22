/*
 * Defines the mesh transport's configuration records. MeshStaticEndpoint parses "host:port" or
 * "[ipv6]:port" text and returns null rather than throwing on malformed input. MeshPackagePairing
 * holds an organization, a layout and a secret. MeshTransportOptions builds its defaults through
 * For. Validated throws on the first failing group of checks and otherwise returns the same
 * instance, so it can be chained after For.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Makaretu.Dns;
using RenvaTor.Runtime.Contracts.Mesh;
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

internal sealed record MeshStaticEndpoint(string Host, int Port)
{
    /// <summary>
    /// Both the host and the port must pass the MeshTransportProtocol checks.
    /// </summary>
    internal bool IsWellFormed
    {
        get
        {
            if (MeshTransportProtocol.IsEndpointHost(Host))
            {
                return MeshTransportProtocol.IsEndpointPort(Port);
            }
            return false;
        }
    }

    /// <summary>
    /// The host is lowercased and the port is formatted invariantly, so "Node.Local" and
    /// "node.local" on port 443 both give "node.local:443".
    /// </summary>
    internal string Key => $"{Host.ToLowerInvariant()}:{Port.ToString(CultureInfo.InvariantCulture)}";

    internal static MeshStaticEndpoint Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        string host;
        string portText;
        // Bracketed form: for "[::1]:80" the "]:" is found at 3, giving host "::1" and port text
        // "80". A result below 2 rejects a missing "]:" (-1) and an empty "[]:80" (1). The host
        // must parse as IPv6.
        if (text.StartsWith('['))
        {
            int bracketEnd = text.IndexOf("]:", StringComparison.Ordinal);
            if (bracketEnd < 2)
            {
                return null;
            }
            host = text.Substring(1, bracketEnd - 1);
            portText = text.Substring(bracketEnd + 2);
            if (!IPAddress.TryParse(host, out var address) || address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return null;
            }
        }
        else
        {
            // Unbracketed text must hold exactly one colon, and not at index 0. This rejects ":80"
            // and a bare IPv6 address such as "::1:80".
            int colon = text.LastIndexOf(':');
            if (colon < 1 || text.IndexOf(':') != colon)
            {
                return null;
            }
            host = text.Substring(0, colon);
            portText = text.Substring(colon + 1);
        }
        // NumberStyles.None accepts digits only, with no sign or whitespace. Text too large for an
        // int fails here.
        if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port))
        {
            return null;
        }
        MeshStaticEndpoint meshStaticEndpoint = new MeshStaticEndpoint(host, port);
        if (!meshStaticEndpoint.IsWellFormed)
        {
            return null;
        }
        return meshStaticEndpoint;
    }
}

internal sealed record MeshPackagePairing(Guid OrganizationId, Guid LayoutId, byte[] Secret);

internal sealed record MeshTransportOptions(int ListenPort, IPAddress ListenAddress, ImmutableArray<MeshStaticEndpoint> Endpoints, TimeSpan PingInterval, TimeSpan LinkTimeout, TimeSpan HandshakeTimeout, TimeSpan ReconnectInitial, TimeSpan ReconnectMaximum, TimeSpan CertificateLifetime, TimeSpan CertificateBackdate, int PairingAttemptsPerSource, int PairingAttemptsTotal, TimeSpan PairingWindow, int MaximumPendingHandshakes)
{
    /// <summary>
    /// A null address becomes IPv6Any and null endpoints become empty. The ToArray result is
    /// wrapped without a further copy. Other defaults: a 10s handshake, reconnect backoff from
    /// 250ms to 30s, 5 pairing attempts per source and 30 in total per one-minute window, and 16
    /// pending handshakes.
    /// </summary>
    internal static MeshTransportOptions For(int port, IPAddress address, IEnumerable<MeshStaticEndpoint> endpoints)
    {
        return new MeshTransportOptions(port, address ?? IPAddress.IPv6Any, ImmutableCollectionsMarshal.AsImmutableArray((endpoints ?? Array.Empty<MeshStaticEndpoint>()).ToArray()), MeshTransportProtocol.PingInterval, MeshTransportProtocol.LinkTimeout, TimeSpan.FromSeconds(10.0), TimeSpan.FromMilliseconds(250.0), TimeSpan.FromSeconds(30.0), MeshTransportProtocol.CertificateLifetime, MeshTransportProtocol.CertificateBackdate, 5, 30, TimeSpan.FromMinutes(1.0), 16);
    }

    internal MeshTransportOptions Validated()
    {
        int listenPort = ListenPort;
        // The IsDefault check comes before Any, because enumerating a default ImmutableArray
        // throws.
        if (listenPort < 0 || listenPort > 65535 || ListenAddress is null || Endpoints.IsDefault || Endpoints.Any((MeshStaticEndpoint endpoint) => !endpoint.IsWellFormed))
        {
            throw new ArgumentException("mesh_transport_request_invalid");
        }
        // Timings must stay in proportion to the ping interval. With a 15s ping, the link timeout
        // must be at least 30s and the certificate lifetime at least 60s. Total pairing attempts
        // may not be fewer than the per-source limit.
        if (PingInterval <= TimeSpan.Zero || LinkTimeout < PingInterval * 2.0 || HandshakeTimeout <= TimeSpan.Zero || ReconnectInitial <= TimeSpan.Zero || ReconnectMaximum < ReconnectInitial || CertificateLifetime < PingInterval * 4.0 || CertificateBackdate < TimeSpan.Zero || PairingAttemptsPerSource < 1 || PairingAttemptsTotal < PairingAttemptsPerSource || PairingWindow <= TimeSpan.Zero || MaximumPendingHandshakes < 1)
        {
            throw new ArgumentOutOfRangeException("PingInterval", "Mesh transport settings are out of range.");
        }
        return this;
    }
}
