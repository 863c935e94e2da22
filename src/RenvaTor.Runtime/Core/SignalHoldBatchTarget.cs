namespace RenvaTor.Runtime.Core;

/// <summary>One signal to hold in a batch acquisition, with the reason for the hold.</summary>
internal sealed record SignalHoldBatchTarget(Guid SignalNodeId, string Reason);
