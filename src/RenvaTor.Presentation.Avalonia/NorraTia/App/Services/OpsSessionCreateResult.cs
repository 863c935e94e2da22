namespace NorraTia.App.Services;

/// <summary>Outcome of creating a hosted operations session.</summary>
public sealed record OpsSessionCreateResult(bool Success, Guid SessionId, string? Error)
{
    public static OpsSessionCreateResult Ok(Guid sessionId) => new(true, sessionId, null);
    /// <summary>
    /// SessionId is Guid.Empty on failure; check Success rather than the id.
    /// </summary>
    public static OpsSessionCreateResult Fail(string? error) => new(false, Guid.Empty, error);
}
