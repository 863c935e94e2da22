namespace RenvaTor.Runtime.Core;

/// <summary>One hold on one signal, issued to one owner at the revision it was acquired.</summary>
internal sealed class SignalHoldToken(
    SignalHoldRuntime source,
    SignalHoldOwnerLease owner,
    Guid tokenId,
    Guid signalNodeId,
    string reason,
    long acquiredRevision)
{
    internal SignalHoldRuntime Source { get; } = source;
    internal SignalHoldOwnerLease Owner { get; } = owner;
    internal Guid OwnerId => Owner.OwnerId;
    internal Guid TokenId { get; } = tokenId;
    internal Guid SignalNodeId { get; } = signalNodeId;
    internal string Reason { get; } = reason;
    internal long AcquiredRevision { get; } = acquiredRevision;

    public override string ToString() => $"SignalHoldToken {{ TokenId = {TokenId:D}, SignalNodeId = {SignalNodeId:D} }}";
}
