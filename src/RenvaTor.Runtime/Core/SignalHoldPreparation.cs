namespace RenvaTor.Runtime.Core;

/// <summary>A prepared, not yet committed lifecycle operation, its receipt and the snapshot it would publish.</summary>
internal sealed record SignalHoldPreparation<TReceipt>(TReceipt Receipt, SignalHoldSnapshot Snapshot);
