using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>Hosting-machine extension of the ops event stream for layout-host OS surfaces.</summary>
public interface ILayoutHostOpsSessionRealtime : IOpsSessionRealtime, IAsyncDisposable
{
    /// <summary>
    /// Joins the given session and layout as the layout host at the requested authority. The
    /// outcome comes back as a result, and disposal is the caller's job.
    /// </summary>
    Task<OpsSessionActionResult> ConnectAsLayoutHostAsync(
        Guid sessionId,
        Guid layoutId,
        AuthorityLevel authority,
        CancellationToken cancellationToken = default);
}
