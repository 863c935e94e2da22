/*
 * Contract for holding the current session context, raising change and authority-loss events, and
 * switching sessions through async activate, reclaim, commit and deactivate calls.
 */
namespace NorraTia.App.Services;

public interface ISessionContextCoordinator
{
    ActiveSessionContext Current { get; }
    /// <summary>
    /// The empty default accessors let implementers skip this event; on an implementer that does,
    /// subscribing does nothing and the event never fires.
    /// </summary>
    event EventHandler? ContextChanged { add { } remove { } }
    event EventHandler? AuthorityLost;
    Task<SessionContextActivation> ActivateAsync(Guid opsSessionId, Guid layoutId, CancellationToken cancellationToken = default);
    Task<SessionContextActivation> ReclaimAsync(NorraTia.RenvaTor.Contracts.OperateSessionAdmissionReceipt admissionReceipt, CancellationToken cancellationToken = default);
    Task<SessionContextActivation> CommitCurrentAsync(Guid opsSessionId, Guid layoutId, Func<ActiveSessionContext, CancellationToken, Task<bool>> commit, CancellationToken cancellationToken = default);
    Task<SessionContextRelease> DeactivateAsync(Guid opsSessionId, CancellationToken cancellationToken = default);
}
