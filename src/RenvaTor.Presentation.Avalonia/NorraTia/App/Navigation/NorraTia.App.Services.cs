using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Navigation;

/// <summary>
/// Reads and ends a layout's session lock, through the account backend and the ops session catalog.
/// </summary>
public sealed class NativeLayoutSessionLock : ILayoutSessionLock
{
    private readonly INativeLayoutSessionLockClient backend;
    private readonly IOpsSessionCatalog sessions;

    /// <summary>
    /// The session bound into this process. It holds the layout even when the backend does not
    /// report a lock, so the operator can always end it.
    /// </summary>
    private readonly ISessionContextCoordinator? sessionContext;

    public NativeLayoutSessionLock(
        IUserAccountClient account,
        IOpsSessionCatalog sessions,
        ISessionContextCoordinator? sessionContext = null)
    {
        backend = account as INativeLayoutSessionLockClient
            ?? throw new InvalidOperationException("This backend does not carry the track diagram lock.");
        this.sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        this.sessionContext = sessionContext;
    }

    public async Task<LayoutSessionLockState> ReadAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // An empty id means no layout is open, so it is reported unlocked without asking the
        // backend.
        if (layoutId == Guid.Empty) return LayoutSessionLockState.Unlocked(layoutId);

        var local = LocalSession(layoutId);
        var result = await backend.GetLayoutSessionLockAsync(layoutId, cancellationToken).ConfigureAwait(false);

        // A session can be open on this computer without the backend's lock; it still locks the
        // layout, so the operator has a way to end it.
        if (result?.Success == true && result.SessionLock is { IsActive: true } held)
            return new(layoutId, true,
                held.Sentence ?? "A session is running on this layout on this computer. End the session to edit the track diagram.",
                CanEnd: held.CanEnd || local is not null,
                IsThisComputer: local is not null,
                SessionId: held.SessionId ?? local?.OpsSessionId,
                SessionName: held.SessionName);

        // Reached when the backend reports no active lock or the call failed; a local session on
        // this layout still locks it.
        if (local is not null)
            return new(layoutId, true,
                "A session is running on this layout on this computer. End the session to edit the track diagram.",
                CanEnd: true, IsThisComputer: true, SessionId: local.OpsSessionId, SessionName: null);

        return LayoutSessionLockState.Unlocked(layoutId);
    }

    public async Task<LayoutSessionEndOutcome> EndAsync(LayoutSessionLockState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Without a real session id there is nothing to end, so the call returns failure without
        // touching either service.
        if (!state.IsLocked || state.SessionId is not { } sessionId || sessionId == Guid.Empty)
            return new(false, "This layout has no session to end. Check again to refresh.");

        var local = LocalSession(state.LayoutId);
        // The local binding is released first; if that fails the backend session is left running,
        // so the two never disagree about an ended session being bound here.
        if (local is not null && sessionContext is not null)
        {
            var released  = await sessionContext.DeactivateAsync(local.OpsSessionId, cancellationToken).ConfigureAwait(false);
            if (!released.Success)
                return new(false, released.Error ?? "This computer could not release its session, so nothing was ended.");
        }

        var outcome = await sessions.EndAsync(sessionId, cancellationToken).ConfigureAwait(false);
        return outcome.Success
            ? new(true, null, SessionEndConfirmation.Notice(state.SessionName, outcome))
            : new(false, outcome.Error ?? "The session could not be ended.");
    }

    /// <summary>
    /// Only the session bound to this same layout counts; one on another layout is ignored.
    /// </summary>
    private ActiveSessionContext? LocalSession(Guid layoutId)
    {
        var current = sessionContext?.Current;
        return current is not null && current.LayoutId == layoutId ? current : null;
    }
}
