namespace NorraTia.App.Services;

/// <summary>
/// The outcome of asking a host to clear a dark block. Either it happened, or it
/// did not. A refusal is kept with its reason where the operator can find it. It
/// is not thrown.
/// </summary>
public sealed record DarkBlockClearResult(bool Accepted, string? Reason)
{
    /// <summary>
    /// An accepted result never carries a reason; only Refused sets one.
    /// </summary>
    public static DarkBlockClearResult Ok() => new(true, null);

    public static DarkBlockClearResult Refused(string reason) => new(false, reason);
}
