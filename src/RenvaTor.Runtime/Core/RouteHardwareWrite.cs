namespace RenvaTor.Runtime.Core;

/// <summary>
/// One powered point output a route alignment dispatched: the point and its pulse dispatch.
/// </summary>
internal sealed record RouteHardwareWrite(
    TurnoutIdentity Turnout,
    Task<LocoNetPulseDispatch> Dispatch)
{
    /// <summary>
    /// Awaits every write in order, each to its settled OFF, so no pulse is left in flight. The first
    /// uncertain or unconfirmed output is reported as incomplete, and the first refusal as failure.
    /// </summary>
    internal static async Task<RouteOutputOutcome> SettleAsync(IReadOnlyList<RouteHardwareWrite> writes)
    {
        string? incomplete = null, failure = null;
        foreach (RouteHardwareWrite write in writes)
        {
            LocoNetPulseDispatch pulse = await write.Dispatch.ConfigureAwait(false);
            TurnoutOutputOutcome outcome = await pulse.SettleAsync().ConfigureAwait(false);
            if (outcome.Incomplete) incomplete ??= PoweredTurnoutRuntime.OutputIncomplete;
            failure ??= outcome.Failure;
        }
        return new RouteOutputOutcome(incomplete, failure);
    }
}
