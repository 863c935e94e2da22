using System.Threading.Tasks;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.EngineState;

/// <summary>
/// Wire seam for the engine-state snapshot and event poll. The caller owns cancellation,
/// timeout/backoff and client lifetime.
/// </summary>
public interface IEngineStateTransport
{
    /// <summary>
    /// The snapshot supplies the starting state, and polls advance from a nonnegative since cursor.
    /// timeoutMs lets the server hold the request, so the caller's own timeout must be longer.
    /// </summary>
    Task<EngineStateSnapshot> GetSnapshotAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <param name="since">Nonnegative event cursor.</param>
    /// <param name="timeoutMs">Server-side wait cap, not a transport timeout.</param>
    Task<EngineStateEventBatch> PollAsync(
        long since,
        int timeoutMs,
        System.Threading.CancellationToken cancellationToken = default);
}
