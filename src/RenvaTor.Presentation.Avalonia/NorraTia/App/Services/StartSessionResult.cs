namespace NorraTia.App.Services;

/// <summary>
/// The outcome of starting, resuming or completing an operating session: the session, its ops
/// session and layout, and whether it waits for the ops resume; or the failure text.
/// </summary>
public sealed record StartSessionResult(
    bool Success,
    Guid SessionId,
    Guid? OpsSessionId,
    Guid LayoutId,
    bool AwaitsOpsResume,
    string? Error)
{
    public string? Refusal => Error;

    public static StartSessionResult Ok(Guid sessionId, Guid? opsSessionId, Guid layoutId, bool awaitsOpsResume) =>
        new(true, sessionId, opsSessionId, layoutId, awaitsOpsResume, null);

    public static StartSessionResult Fail(string error) => new(false, Guid.Empty, null, Guid.Empty, false, error);
}
