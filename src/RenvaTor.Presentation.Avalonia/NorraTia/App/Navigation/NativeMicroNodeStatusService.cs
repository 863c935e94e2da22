/*
 * Reads micro node status through the account client when it implements IMicroNodeStatusClient,
 * copying success, status and error across; otherwise it reports failure with a fixed reason and
 * calls nothing.
 */
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

public sealed class NativeMicroNodeStatusService(IUserAccountClient account) : IMicroNodeStatusService
{
    public async Task<MicroNodeStatusRead> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (account is not IMicroNodeStatusClient status)
        {
            return new MicroNodeStatusRead(false, null, "micro_node_status_unavailable");
        }

        var result = await status.ReadMicroNodeStatusAsync(cancellationToken).ConfigureAwait(false);
        return new MicroNodeStatusRead(result.Success, result.Status, result.ErrorMessage);
    }
}
