namespace RenvaTor.Runtime.Core;

/// <summary>
/// What became of one token: held since its acquisition, or released or transferred at a terminal
/// revision (a transfer names the token that replaced it).
/// </summary>
internal sealed record SignalHoldTokenLifecycle(
    Guid TokenId,
    Guid OwnerId,
    SignalHoldTokenDisposition Disposition,
    long AcquiredRevision)
{
    internal long? TerminalRevision { get; init; }
    internal bool ReleasedAfterRetirement { get; init; }
    internal Guid? SuccessorTokenId { get; init; }
}
