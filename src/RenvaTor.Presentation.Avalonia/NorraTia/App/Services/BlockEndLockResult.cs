namespace NorraTia.App.Services;

/// <summary>What one block-end lock request achieved: accepted, or refused with
/// the reason token the board gave.</summary>
public sealed record BlockEndLockResult(bool Accepted, string? Reason)
{
    /// <summary>
    /// An accepted result never carries a reason.
    /// </summary>
    public static BlockEndLockResult Ok() => new(true, null);

    /// <summary>
    /// A refusal passes its token through unchanged; Refusal turns it into words.
    /// </summary>
    public static BlockEndLockResult Refused(string reason) => new(false, reason);
}
