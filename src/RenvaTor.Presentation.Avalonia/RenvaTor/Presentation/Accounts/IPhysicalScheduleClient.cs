namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0223 native physical railroad pulse and user-owned throttle profiles. Every
/// observation carries no machine locator, credential, raw device payload, MAC,
/// channel, pin, expected sequence, nonce, code or helper authority. Form/change/pulse
/// bodies are true one-shot commands, and a replay re-reads authority instead of
/// starting the railroad twice.
/// </summary>
public interface IPhysicalScheduleClient
{
    /// <summary>
    /// Observations carry no device addressing, sequence, nonce or helper authority.
    /// </summary>
    PhysicalScheduleSnapshot CurrentPhysicalSchedule { get; }

    Task<PhysicalScheduleResult> ReadPhysicalScheduleAsync(
        PhysicalScheduleRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalScheduleResult> ObservePhysicalScheduleAsync(
        PhysicalScheduleRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Form, change and pulse are one-shot; a replay re-reads authority rather than starting the
    /// railroad twice.
    /// </summary>
    Task<PhysicalScheduleResult> SendPhysicalScheduleAsync(
        string path,
        PhysicalScheduleRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalScheduleAsync();
}
