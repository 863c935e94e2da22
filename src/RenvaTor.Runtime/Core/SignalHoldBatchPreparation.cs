namespace RenvaTor.Runtime.Core;

/// <summary>A prepared, not yet committed batch acquisition and the snapshot it would publish.</summary>
internal sealed record SignalHoldBatchPreparation(SignalHoldBatchReceipt Receipt, SignalHoldSnapshot Snapshot);
