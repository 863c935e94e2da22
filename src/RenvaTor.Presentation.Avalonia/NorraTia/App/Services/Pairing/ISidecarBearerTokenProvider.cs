namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Supplies the current on-device sidecar bearer token. When there is none, callers get a
/// typed reason instead of making a request the sidecar would immediately refuse.
///
/// Two pairing paths, one interface — a pairing code typed by hand from the picker
/// and a QR code scanned off another machine's desktop app. Routed through here
/// rather than asked directly at each call site so callers never learn (or gate
/// themselves on) which path paired this device.
/// </summary>
public interface ISidecarBearerTokenProvider
{
    /// <summary>
    /// Returns a typed attempt, so callers can report why no token exists instead of sending a
    /// request the sidecar would refuse. Call Invalidate so the next read comes from durable
    /// storage.
    /// </summary>
    Task<SidecarTokenAttempt> GetBearerTokenResultAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops any cached token so the next <see cref="GetBearerTokenResultAsync"/> call re-reads
    /// from durable storage. No-op when nothing is cached.
    /// </summary>
    void Invalidate();
}
