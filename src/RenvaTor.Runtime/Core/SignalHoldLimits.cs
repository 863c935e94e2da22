namespace RenvaTor.Runtime.Core;

/// <summary>Capacity of a signal hold runtime: owners, retained receipts, active holds and revisions.</summary>
internal sealed record SignalHoldLimits(
    int MaximumOwners,
    int MaximumReceipts,
    int MaximumActiveHolds,
    long MaximumRevision);
