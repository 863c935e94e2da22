/*
 * Lists active gameplay sessions and starts, resumes, completes or ends them. Start, resume and
 * complete all return StartSessionResult, while ending returns SessionEndResult.
 */
namespace NorraTia.App.Services;

public interface ISessionCatalog
{
    Task<IReadOnlyList<SessionListItem>> GetActiveSessionsAsync(CancellationToken cancellationToken = default);

    Task<StartSessionResult> StartSessionAsync(Guid layoutId, string layoutName, SessionStartOptions? options = null, CancellationToken cancellationToken = default);

    Task<StartSessionResult> ResumeSessionAsync(Guid gameplaySessionId, CancellationToken cancellationToken = default);

    Task<StartSessionResult> CompleteSessionAsync(Guid gameplaySessionId, CancellationToken cancellationToken = default);

    Task<SessionEndResult> EndAsync(Guid gameplaySessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Begin and resume operating take an ops session id instead of a gameplay session id, and
    /// return OpsSessionActionResult.
    /// </summary>
    Task<OpsSessionActionResult> BeginOperatingAsync(Guid opsSessionId, CancellationToken cancellationToken = default);

    Task<OpsSessionActionResult> ResumeOperatingAsync(Guid opsSessionId, CancellationToken cancellationToken = default);
}
