namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>A short-lived readable Wi-Fi provisioning AP (OUI-00, never WPA), period; and the key-free
/// broker credential exchange - the enrollment nonce journaled before toggling off, the enrollment key
/// erased only after a real broker connect + independent publish (reasons: CONFIG-CC-MN-ENROLL-OWNER,
/// CONFIG-CC-MN-FAILSAFE-SEQUENCE, CONFIG-CC-MN-BROKER-DNS-PROVE).</summary>
internal interface IMicroNodeEnrollmentEndpoint : IAsyncDisposable
{
    /// <summary>
    /// The port that is announced through mDNS, so it must stay in step with the advertisement.
    /// </summary>
    int Port { get; }
}
