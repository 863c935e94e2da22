using Microsoft.Extensions.Logging;
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The one backend's mirror endpoint (§1.3 — the control and the mirror are one
/// backend's two channels). It carries the engine URL the backend owns, so
/// <see cref="Attach"/> forwards rather than deriving; and the channel it returns is
/// the backend-owned one, so a connect forwards to that backend's own connect with
/// the token that backend already carries — no credential is handed to it.
/// </summary>
internal sealed class NativeOpsRealtimeMirrorEndpoint : IOpsRealtimeMirrorEndpoint
{
    private const string Operation = "realtime.ops";
    private readonly INativeOpsRealtimeClient backend;
    private readonly ILogger? logger;

    /// <summary>
    /// Binds to a backend whose contract carries the ops realtime mirror.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The backend does not implement <see cref="INativeOpsRealtimeClient"/> — an
    /// observe-only build whose contract omits the mirror.
    /// </exception>
    public NativeOpsRealtimeMirrorEndpoint(IUserAccountClient account, ILogger? logger = null)
    {
        // The cast runs once, here, so any account client without the mirror contract fails at
        // construction and every later member can use backend without a null check.
        backend = account as INativeOpsRealtimeClient
            ?? throw new InvalidOperationException("This backend does not carry the ops realtime mirror.");
        this.logger = logger;
    }

    public string AuthorityServer =>
        Uri.TryCreate(this.backend.MirrorUrl, UriKind.Absolute, out Uri? uri)
            ? uri.GetLeftPart(UriPartial.Authority)
            : this.backend.MirrorUrl;

    /// <summary>
    /// Always true, because the constructor rejects any backend without the mirror.
    /// </summary>
    public bool IsConfigured => true;

    public string UnavailableMessage => new EngineOperationUnavailableException(
        EngineOperationUnavailableReason.EngineUpdateRequired, Operation).UserMessage;

    /// <summary>
    /// Attaches, forwarding the engine URL the backend advertises. The token is not
    /// passed: the backend is already carrying one. <paramref name="opsSessionId"/>
    /// is accepted and not forwarded — presenting the backend's session claim to the
    /// engine is the deferred client feature the server-side scoping rule names.
    /// </summary>
    public OpsRealtimeMirrorAttachment? Attach(Guid opsSessionId, bool asLayoutHost)
    {
        string mirrorUrl = this.backend.MirrorUrl;
        // With no URL advertised there is nothing to attach to, so callers get null rather than an
        // attachment with an empty Url.
        if (mirrorUrl.Length == 0)
        {
            return null;
        }
        // Nothing connects during Attach; each call of the delegate builds a separate channel over
        // the same backend.
        return new OpsRealtimeMirrorAttachment(mirrorUrl, () => new SidecarOpsRealtimeChannel(this.backend, this.logger));
    }
}
