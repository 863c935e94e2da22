using System.Threading;

namespace NorraTia.App.Services;

/// <summary>
/// Builds the sidecar HttpClient for a paired request through the cert-pinning
/// <see cref="NetworkSidecarHttpClientFactory"/>, and CACHES it — rebuilding only when the pairing host or its
/// expected certificate fingerprint actually changes — so the sequential requests in ONE read REUSE a single
/// client and so a single TCP/TLS connection.
/// <para>
/// Lifetime contract: exactly ONE request may be in flight at a time against the returned instance. A rebuild
/// replaces the cached instance without disposing the previous one; a caller that needs the current pairing
/// should fetch the client per use.
/// </para>
/// </summary>
public sealed class PairedHostHttpClientProvider
{
    private readonly NetworkSidecarHttpClientFactory _factory;
    private readonly SidecarOptions _options;
    private readonly IPairedSidecarHostCertificate _cert;
    private readonly TimeSpan _timeout;
    private HttpClient? _client;
    private (string? Baseline, string? Cert) _signature;
    private readonly object _gate = new();

    public PairedHostHttpClientProvider(
        NetworkSidecarHttpClientFactory factory,
        SidecarOptions options,
        IPairedSidecarHostCertificate cert,
        TimeSpan timeout)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _cert = cert ?? throw new ArgumentNullException(nameof(cert));
        _timeout = timeout;
    }

    /// <summary>The cached sidecar client, rebuilt only when the paired origin or cert fingerprint changed. Lock-guarded.</summary>
    public HttpClient Get()
    {
        // The signature is read outside the lock, so a pairing change racing with this call is
        // seen on the next Get.
        var signature = (_options.BaseAddress, _cert.ExpectedSha256Fingerprint);
        lock (_gate)
        {
            // Tuple equality compares both strings by value, so changing only the fingerprint
            // still forces a rebuild.
            if (_client is null || signature != _signature)
            {
                // The replaced client is not disposed here, so a request still using it can
                // finish.
                _client = _factory.Create(_timeout);
                _signature = signature;
            }
            return _client;
        }
    }
}
