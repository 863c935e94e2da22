using System;
using NorraTia.App.Services.Pairing;


namespace NorraTia.App.Services;

/// <summary>
/// The phone throttle page's own location, as a URL and as the desktop QR whose payload the phone scans to reach it. Host, port, and protocol in, text out.
/// </summary>
public static class ServedPageUrl
{
    /// <summary>What the native QR is for once both are visible.</summary>
    public const string NativeQrLabel = "For the RenvaTor crew app: scan this code from the app's pairing screen.";

    /// <summary>What the beside-it URL and its second QR are for.</summary>
    public const string PhoneQrLabel = "For a phone browser: scan this code with the phone's camera to open the throttle page.";

    /// <summary>The advisory about the certificate warning the phone shows for a page the layout host serves itself on the local network.</summary>
    public const string CertificateNote = "The phone will warn about the certificate. Accepting it is expected for a page served from the layout host on this network.";

    /// <summary>Null when <paramref name="host"/> is blank, the port is out of range, or the protocol is neither http nor https: there is no page to point at, and the UI must say that instead of printing a dead URL.</summary>
    public static string? Build(string? host, int port, string protocol)
    {
        // Port 0 and anything above 65535 cannot appear in a URL, so they yield null just as a
        // blank host does.
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(protocol))
        {
            return null;
        }
        // The scheme is trimmed, so " HTTPS " is accepted. Matching ignores case.
        var scheme = protocol.Trim();
        if (!scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && !scheme.Equals("http", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return new UriBuilder
        {
            Scheme = scheme,
            Host = host.Trim(),
            Port = port,
            Path = "/",
        }.Uri.ToString();
    }

    /// <summary>Convenience for the launch path: the URL a native QR payload names, derived through the ONE native parser so a payload either yields its own page or returns
    /// null - there is no second, soft relationship between the QR text and the URL shown beside it.</summary>
    public static string? FromPairingPayload(string qrPayload)
    {
        // A payload the parser rejects yields null, never a URL pieced together some other way.
        if (!PairingQrParser.TryParse(qrPayload, out var parsed))
        {
            return null;
        }
        // A payload that carries a certificate fingerprint names an https page. Without one, the
        // page is plain http.
        var protocol = parsed!.CertSha256 is not null ? "https" : "http";
        return Build(parsed.Host, parsed.Port, protocol);
    }
}
