namespace NorraTia.App.Services;

/// <summary>
/// Reads a Workspace's project session lock, and ends the session it names.
/// </summary>
public interface ILayoutSessionLock
{
    /// <summary>
    /// The returned state is the token EndAsync takes, so a session can only be ended from a state
    /// that was read first.
    /// </summary>
    Task<LayoutSessionLockState> ReadAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends the session named by the given state; a stale state names whatever session held the
    /// lock when it was read.
    /// </summary>
    Task<LayoutSessionEndOutcome> EndAsync(
        LayoutSessionLockState state,
        CancellationToken cancellationToken = default);
}
