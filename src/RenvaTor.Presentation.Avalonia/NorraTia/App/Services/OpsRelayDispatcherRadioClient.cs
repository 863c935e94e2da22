using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>Relays typed dispatcher radio transmissions through the operations
/// session's realtime connection. Spoken radio turns are unavailable, and a failed
/// relay answers as unavailable.</summary>
public sealed class OpsRelayDispatcherRadioClient : IDispatcherRadioClient
{
    private readonly IOpsSessionRealtime _realtime;

    public OpsRelayDispatcherRadioClient(IOpsSessionRealtime realtime) =>
        _realtime = realtime ?? throw new ArgumentNullException(nameof(realtime));

    /// <summary>
    /// No call is made; every spoken turn answers as unavailable, whatever the train.
    /// </summary>
    public Task<DispatcherRadioTurn> RunRadioTurnAsync(
        string trainSymbol,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(DispatcherRadioTurn.Unavailable());

    public async Task<DispatcherRadioTurn> SendTypedTransmissionAsync(
        string trainSymbol,
        string transmission,
        CancellationToken cancellationToken = default)
    {
        // Every exception, cancellation included, becomes an unavailable turn. Callers never see
        // the relay throw.
        try
        {
            return await _realtime.SendTypedRadioTransmissionAsync(trainSymbol, transmission, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            return DispatcherRadioTurn.Unavailable();
        }
    }
}
