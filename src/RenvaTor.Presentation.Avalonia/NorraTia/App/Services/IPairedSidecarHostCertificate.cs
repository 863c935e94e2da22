/*
 * Exposes the expected SHA-256 fingerprint of the paired sidecar host as a string.
 */
namespace NorraTia.App.Services;

public interface IPairedSidecarHostCertificate
{
    string ExpectedSha256Fingerprint { get; }
}
