using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>The tokens one batch acquisition issued to one owner under one operation and revision.</summary>
internal sealed record SignalHoldBatchReceipt(
    SignalHoldRuntime Source,
    SignalHoldOwnerLease Owner,
    Guid OperationId,
    long Revision,
    ImmutableArray<SignalHoldToken> Tokens)
{
    internal Guid OwnerId => Owner.OwnerId;
}
