namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// A specific JMRI serial port opened read/write by HardwareDetection for the narrow purpose of
/// reversibly detecting SPROG (its <c>&gt;</c> prompt) or LocoNet (its own LT-1 byte-sum frames).
/// Detection only ever reuses a port that already exists in the registry as this exact port's own live
/// transport (smart setup, or the response monitor watching a configured serial command station); it
/// never locks some other bare device path a command station transport might later open instead, so
/// detection can never block real setup from connecting later. Opened only after smart setup's main
/// connection has failed, and closed as soon as detection finishes, so the server's own monitoring of that
/// same port is only ever briefly handed over rather than shared outright. Implementations live in the
/// startup composition (the JMRI idea).
/// </summary>
public interface IHardwareDetectionSerialPort : IAsyncDisposable
{
    /// <summary>
    /// Discards anything a live owner left buffered between its own frames, so a probe always starts from
    /// a clean slate instead of matching a reply that was already sitting in the buffer before it asked;
    /// safe to call against a dedicated port (or happens while the monitor is briefly detached) since it
    /// only ever drops bytes nothing else is waiting on. Reasons: CONFIG-CC-DETECT-ALL.
    /// </summary>
    void FlushRead();

    /// <summary>
    /// Returns false when the bytes could not be written; a probe treats that as no answer from
    /// this port rather than as a detection failure.
    /// </summary>
    Task<bool> WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the count of bytes read into the buffer, and a probe must only examine that many
    /// bytes of it.
    /// </summary>
    Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    /// <summary>
    /// Reads bytes up to and including the next <c>\r</c> or <c>\n</c>, or nothing once
    /// <paramref name="timeout"/> elapses without one arriving; used for SPROG's own <c>**</c>
    /// hello/version line, which only its <c>=</c> explicit-hello examines and which a healthy SPROG may
    /// well take longer than the small default response window to emit even though an already-prompting
    /// one retuning a port's own speed (FULFILLMENT-COMMAND-STATION-RESPONSE-MONITOR-DESIGN.md's sanctioned
    /// interrupt) may not emit it promptly enough for the default bounded wait to ever catch it before the
    /// speed scan moves on. Reasons: CONFIG-CC-DETECT-ALL.
    /// </summary>
    Task<string> ReadLineAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
