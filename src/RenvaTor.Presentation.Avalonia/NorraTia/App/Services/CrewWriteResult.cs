namespace NorraTia.App.Services;

/// <summary>
/// The outcome of one crew catalog write: success, and whether the registered host's acknowledgement
/// is still pending; or the failure text.
/// </summary>
public sealed record CrewWriteResult(bool Success, string? Error, bool AuthorityFencePending = false)
{
    public static CrewWriteResult Ok(bool authorityFencePending = false) => new(true, null, authorityFencePending);

    public static CrewWriteResult Fail(string error) => new(false, error);
}
