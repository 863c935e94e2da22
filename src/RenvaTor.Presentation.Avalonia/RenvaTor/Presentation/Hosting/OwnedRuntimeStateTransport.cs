/*
 * Passes snapshots and event batches through from the wrapped transport only when their
 * EmitterEpoch parses as the Guid given at construction. Any other result, including a null one
 * from the wrapped transport, comes back as null.
 */
using NorraTia.App.Services.EngineState;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Presentation.Hosting;

internal sealed class OwnedRuntimeStateTransport(
    IEngineStateTransport transport,
    Guid instance) : IEngineStateTransport
{
    public async Task<EngineStateSnapshot?> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await transport.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return Matches(snapshot?.EmitterEpoch) ? snapshot : null;
    }

    public async Task<EngineStateEventBatch?> PollAsync(
        long since,
        int timeoutMs,
        CancellationToken cancellationToken = default)
    {
        var batch = await transport.PollAsync(since, timeoutMs, cancellationToken)
            .ConfigureAwait(false);
        return Matches(batch?.EmitterEpoch) ? batch : null;
    }

    /// <summary>
    /// Fails for a null epoch, for text that is not a Guid, and for any Guid other than the
    /// instance.
    /// </summary>
    private bool Matches(string? epoch) =>
        Guid.TryParse(epoch, out var current) && current == instance;
}
