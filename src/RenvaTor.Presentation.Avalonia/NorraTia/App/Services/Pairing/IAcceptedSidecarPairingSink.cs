/*
 * Accepts a paired credential, answering true or false, and clears the pairing asynchronously.
 */
namespace NorraTia.App.Services.Pairing;

public interface IAcceptedSidecarPairingSink
{
    Task<bool> AcceptAsync(PairedCredential credential, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
