/*
 * Requests a dispatcher radio turn for a train symbol, either plain or carrying typed transmission
 * text, each returning a DispatcherRadioTurn.
 */
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

public interface IDispatcherRadioClient
{
    Task<DispatcherRadioTurn> RunRadioTurnAsync(string trainSymbol, CancellationToken cancellationToken = default);
    Task<DispatcherRadioTurn> SendTypedTransmissionAsync(
        string trainSymbol,
        string transmission,
        CancellationToken cancellationToken = default);
}
