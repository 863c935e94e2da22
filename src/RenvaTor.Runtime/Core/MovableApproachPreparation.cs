namespace RenvaTor.Runtime.Core;

/// <summary>A prepared, not yet committed approach change, its receipt and the snapshot it would publish.</summary>
internal sealed record MovableApproachPreparation<TReceipt>(TReceipt Receipt, MovableApproachSnapshot Snapshot);
