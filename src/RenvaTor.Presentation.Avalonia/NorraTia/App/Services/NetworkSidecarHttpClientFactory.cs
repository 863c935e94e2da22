using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace NorraTia.App.Services;

/// <summary>
/// Builds HttpClients targeted SOLELY at the paired LAN sidecar: a BaseAddress that must be a bare HTTP(S) root
/// origin, with no retry or resilience wrapping. Construct fresh clients at each call site rather than holding one
/// across a re-pair, so BaseAddress and the pinned cert are always the current pairing.
/// <para>
/// For an https target, pairing binds TRUST rather than hostname: the pairing carries the cert's SHA-256
/// fingerprint, and the TLS callback accepts exactly the leaf certificate with that hash (normalization in
/// <see cref="CreateCertPinningHandler"/>), ignoring chain and name errors. A browser target that the platform
/// validates itself uses the default handler instead.
/// </para>
/// </summary>
public sealed partial class NetworkSidecarHttpClientFactory
{
    private readonly SidecarOptions _options;
    private readonly IPairedSidecarHostCertificate _cert;
    private readonly bool _requirePinnedHttps;
    private readonly Uri? _platformValidatedHttpsTarget;
    private static readonly ConditionalWeakTable<HttpClient, FactoryCreatedMarker> FactoryCreatedClients = new();
    private readonly Action<SocketsHttpHandler>? _configureHandler;

    private sealed class FactoryCreatedMarker
    {
        internal static readonly FactoryCreatedMarker Instance = new();
    }

    public NetworkSidecarHttpClientFactory(
        SidecarOptions options,
        IPairedSidecarHostCertificate cert,
        bool requirePinnedHttps = false,
        Uri? platformValidatedHttpsTarget = null,
        Action<SocketsHttpHandler>? configureHandler = null)
    {
        _configureHandler = configureHandler;
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _cert = cert ?? throw new ArgumentNullException(nameof(cert));
        _requirePinnedHttps = requirePinnedHttps;
        if (platformValidatedHttpsTarget is not null && !IsAbsoluteRootHttpsOrigin(platformValidatedHttpsTarget))
            throw new ArgumentException(
                "The platform-validated browser target must be an absolute HTTPS origin, or an http " +
                "loopback origin (which the browser itself treats as a secure context).",
                nameof(platformValidatedHttpsTarget));
        _platformValidatedHttpsTarget = platformValidatedHttpsTarget;
    }

    /// <summary>
    /// Fresh <see cref="HttpClient"/> pointed at the paired sidecar. <paramref name="timeout"/> overrides the
    /// factory default ONLY when supplied (e.g. <c>Timeout.InfiniteTimeSpan</c> for a channel that already bounds
    /// its own work with a CancellationToken); leave <see langword="null"/> to use
    /// <see cref="SidecarOptions.TimeoutSeconds"/>.
    /// </summary>
    public HttpClient Create(TimeSpan? timeout = null)
    {
        var hasValidShape =
            Uri.TryCreate(_options.BaseAddress, UriKind.Absolute, out var uri) &&
            !string.IsNullOrWhiteSpace(uri.Host) &&
            string.IsNullOrWhiteSpace(uri.UserInfo) &&
            uri.Port is >= 1 and <= 65535 &&
            string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal) &&
            string.IsNullOrEmpty(uri.Query) &&
            string.IsNullOrEmpty(uri.Fragment) &&
            (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        if (!hasValidShape)
            throw new InvalidOperationException("The paired sidecar target is not a valid HTTP(S) authority.");
        // TryCreate succeeded once hasValidShape is true, so uri is not null here.
        var usesHttps = string.Equals(uri!.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        // Read on every call so a fingerprint stored after construction reaches the next client.
        var fingerprint = _cert.ExpectedSha256Fingerprint;

        HttpMessageHandler handler;
        // A configured browser target takes precedence over both pinning and the plaintext path,
        // and configureHandler is never applied to it.
        if (_platformValidatedHttpsTarget is not null)
        {
            // Scheme, IDN host and port must all match the browser target, so an https pairing on
            // a different port is refused.
            if (!SameAuthority(uri, _platformValidatedHttpsTarget))
                throw new InvalidOperationException(
                    "Browser sidecar traffic is restricted to the exact platform-validated HTTPS page origin.");
            handler = new HttpClientHandler();
        }
        else if (usesHttps)
        {
            if (string.IsNullOrWhiteSpace(fingerprint))
                throw new InvalidOperationException(
                    "Refusing to build an https sidecar client without a pinned certificate fingerprint " +
                    "(the pairing payload's `cert` is required for a TLS host — never trust any cert).");
            // CreateCertPinningHandler normalizes the supplied hash again before comparing it with the certificate's hash.
            var pinningHandler = CreateCertPinningHandler(NormalizeFingerprint(fingerprint));
            _configureHandler?.Invoke(pinningHandler);
            handler = pinningHandler;
        }
        else if (_requirePinnedHttps)
        {
            // With pinning required, plain http throws here rather than falling through to the
            // plaintext handler.
            throw new InvalidOperationException(
                "Native mobile sidecar traffic requires a certificate-pinned https target.");
        }
        else
        {
            var plaintextHandler = new SocketsHttpHandler();
            _configureHandler?.Invoke(plaintextHandler);
            handler = plaintextHandler;
        }

        // The client owns the handler, so disposing the client also releases the pinning callback
        // and its sockets.
        var client = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = uri,
            Timeout = timeout ?? TimeSpan.FromSeconds(_options.TimeoutSeconds),
        };
        // The weak table lets WasFactoryCreated recognize this client without keeping it alive
        // once callers drop it.
        FactoryCreatedClients.Add(client, FactoryCreatedMarker.Instance);
        return client;
    }

    internal static bool WasFactoryCreated(HttpClient? client) =>
        client is not null && FactoryCreatedClients.TryGetValue(client, out _);

    /// <summary>A platform-validatable HTTPS, or direct HTTP loopback, root origin for browser WebView traffic.</summary>
    public static bool IsPotentiallyTrustworthyRootOrigin(Uri? target)
    {
        if (target is null || !target.IsAbsoluteUri)
            return false;
        var httpsOrigin = string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        var loopbackHttpOrigin = string.Equals(target.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            target.IsLoopback;
        return (httpsOrigin || loopbackHttpOrigin) &&
            !string.IsNullOrWhiteSpace(target.Host) &&
            string.IsNullOrWhiteSpace(target.UserInfo) &&
            target.Port is >= 1 and <= 65535 &&
            string.Equals(target.AbsolutePath, "/", StringComparison.Ordinal) &&
            string.IsNullOrEmpty(target.Query) &&
            string.IsNullOrEmpty(target.Fragment);
    }

    private static bool IsAbsoluteRootHttpsOrigin(Uri target) => IsPotentiallyTrustworthyRootOrigin(target);

    private static bool SameAuthority(Uri candidate, Uri expected) =>
        string.Equals(candidate.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(candidate.IdnHost, expected.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        candidate.Port == expected.Port;

    /// <summary>
    /// A certificate fingerprint as bare lowercase hex: an optional "sha256:" prefix, colons,
    /// dashes and whitespace are dropped. A SHA-256 value then has 64 characters.
    /// </summary>
    public static string NormalizeFingerprint(string? fingerprint)
    {
        var span = (fingerprint ?? string.Empty).AsSpan().Trim();
        if (span.StartsWith("sha256:".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            span = span["sha256:".Length..];
        }

        var builder = new System.Text.StringBuilder(span.Length);
        foreach (var character in span)
        {
            if (character is ':' or '-' || char.IsWhiteSpace(character))
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }

    /// <summary>
    /// A <see cref="SocketsHttpHandler"/> whose TLS validation callback replaces chain/name checks with an exact
    /// SHA-256 match of the presented leaf certificate. Caller owns handler disposal (the
    /// <see cref="NetworkSidecarHttpClientFactory"/> passes <c>disposeHandler: true</c>).
    /// </summary>
    public static SocketsHttpHandler CreateCertPinningHandler(string expectedFingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedFingerprint);
        var normalizedExpected = NormalizeFingerprint(expectedFingerprint);
        // SHA-256 gives 32 bytes, which is 64 hex characters after normalization; any other length
        // throws before a handler exists.
        if (normalizedExpected.Length != 64)
            throw new ArgumentException(
                "The expected sidecar certificate fingerprint must be a SHA-256 value.",
                nameof(expectedFingerprint));
        return new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null
                    && string.Equals(
                        Convert.ToHexString(cert.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)),
                        normalizedExpected,
                        StringComparison.OrdinalIgnoreCase)
            }
        };
    }
}
