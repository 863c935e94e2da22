namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Browses the host's advertised <c>_norratia._tcp.local.</c> service and
/// hands off what it finds as a resolved host/port for a sidecar pairing attempt.
/// Authentication deliberately does NOT live here — the returned
/// host/port still has to pair successfully (correct six-character code) before
/// anything will trust it: a LAN client is never trusted by network
/// proximity alone.
/// </summary>
public interface IMdnsSidecarDiscovery
{
    /// <summary>
    /// Whether this platform's implementation can actually browse today —
    /// <c>false</c> where multicast is not natively bridged yet. Callers must
    /// treat <c>false</c> as "QR-only on this platform," never as "no host
    /// found."
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// Raised for every host the browse currently sees, and again whenever an
    /// already-seen host's resolved endpoint changes (so a pairing attempt after
    /// a DHCP renewal still targets the right address). May be raised more than
    /// once for the same <c>(Host, Port)</c> — de-duplicate in the UI.
    /// </summary>
    event EventHandler<SidecarEndpointEventArgs>? SidecarDiscovered;

    /// <summary>
    /// Raised when a previously discovered host is no longer advertised.
    /// </summary>
    event EventHandler<SidecarEndpointEventArgs>? SidecarLost;

    /// <summary>
    /// Starts the browse that raises the events above. Check IsSupported first, because false means
    /// QR-only, not that no host exists. A discovered endpoint is only a pairing target; it is not
    /// trusted until pairing with the code succeeds.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
}
