/*
 * Defines the value types and settings a micro-node host is built from: an HTTP status and JSON
 * pair, a server identity, a broker placement record and the host options record. The options
 * constructor fills defaults: system clock, any address, ports 8883 and 8765, a 100 ms tick, the
 * machine name and a hard-stop check that returns false. Members marked required must still be set
 * in an object initializer.
 */
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal sealed record MicroNodeHttpResult(int Status, string Json);

internal sealed class MicroNodeServerIdentity
{
    private readonly Func<X509Certificate2> certificate;

    /// <summary>
    /// Wraps the given instance in a closure that returns that same object on every read. A null
    /// certificate gets past the chained constructor, because that only checks the delegate, and is
    /// rejected here afterwards.
    /// </summary>
    internal MicroNodeServerIdentity(X509Certificate2 certificate, string fingerprint, string certificatePem)
        : this(() => certificate, fingerprint, certificatePem)
    {
        ArgumentNullException.ThrowIfNull(certificate);
    }

    internal MicroNodeServerIdentity(
        Func<X509Certificate2> certificate,
        string fingerprint,
        string certificatePem)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatePem);
        this.certificate = certificate;
        Fingerprint = fingerprint;
        CertificatePem = certificatePem;
    }

    /// <summary>
    /// Calls the delegate on every access, so callers get whatever it returns at that moment rather
    /// than a value captured at construction.
    /// </summary>
    internal X509Certificate2 Certificate => certificate();

    internal string Fingerprint { get; }

    internal string CertificatePem { get; }
}

internal sealed record MicroNodeBrokerPlacement(
    MicroNodeBrokerPlacementKind Kind,
    Guid? NodeId,
    string? Reason)
{
    /// <summary>
    /// A local placement carries the node id and no reason.
    /// </summary>
    internal static MicroNodeBrokerPlacement Local(Guid nodeId) =>
        new(MicroNodeBrokerPlacementKind.Local, nodeId, null);
}

internal sealed record MicroNodeHostOptions
{
    public MicroNodeHostOptions()
    {
        Clock = TimeProvider.System;
        BindAddress = IPAddress.Any;
        MqttPort = 8883;
        WebSocketPort = 8765;
        // By default the hard stop is reported as not latched.
        FailoverHardStopLatched = static () => false;
        TickInterval = TimeSpan.FromMilliseconds(100);
        InstanceName = Environment.MachineName;
    }

    internal required string LocalNodeId { get; init; }
    internal required Guid LocalMeshNodeId { get; init; }
    internal required MicroNodeServerIdentity Identity { get; init; }
    internal required MicroNodeTrustStore Trust { get; init; }
    internal required Func<string> PairingPin { get; init; }
    internal TimeProvider Clock { get; init; }
    internal IPAddress BindAddress { get; init; }
    internal int MqttPort { get; init; }
    internal int WebSocketPort { get; init; }
    internal Func<MicroNodeHost, Task<IMicroNodeEnrollmentEndpoint>>? OpenEnrollment { get; init; }
    internal Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>>? OpenSerial { get; init; }
    internal Func<MicroNodeBrokerPlacement>? Placement { get; init; }
    internal Func<bool> FailoverHardStopLatched { get; init; }
    internal IMicroNodeAdvertiser? Advertiser { get; init; }
    internal TimeSpan TickInterval { get; init; }
    internal string InstanceName { get; init; }
}
