namespace NorraTia.App.Services;

/// <summary>
/// Null-object IPairedSidecarHostCertificate: no fingerprint is ever pinned, leaving plaintext-only or non-pinned
/// behavior in effect for every consumer that is not wired to a real pairing.
/// </summary>
public sealed class UnpinnedSidecarHostCertificate : IPairedSidecarHostCertificate
{
    /// <summary>
    /// Always null, so an https pairing built with this instance throws rather than trusting any
    /// certificate.
    /// </summary>
    public string? ExpectedSha256Fingerprint => null;
}

/// <summary>
/// Settable view of the pairing-scoped TLS cert fingerprint.
/// </summary>
public sealed class PairedSidecarHostCertificate : IPairedSidecarHostCertificate
{
    /// <summary>
    /// The setter takes effect on the next Create or Get, not on clients already built.
    /// </summary>
    public string? ExpectedSha256Fingerprint { get; set; }
}
