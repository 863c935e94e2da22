/*
 * Reports the outcome of an accumulator commit as one of five statuses. Each factory fixes the
 * status, and only Committed attaches a snapshot, so Snapshot is null in every other case.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeAccumulatorCommitStatus
{
    Committed,
    Stale,
    ForeignOwner,
    Consumed,
    Retired,
}

/// <summary>
/// What a commit did; only a committed result carries the new snapshot.
/// </summary>
internal sealed record NativeAccumulatorCommitResult(
    NativeAccumulatorCommitStatus Status,
    NativeAccumulatorSnapshot? Snapshot)
{
    /// <summary>
    /// Only Committed counts as success; Stale, ForeignOwner, Consumed and Retired all read as
    /// false.
    /// </summary>
    internal bool Succeeded => Status == NativeAccumulatorCommitStatus.Committed;

    internal static NativeAccumulatorCommitResult Committed(NativeAccumulatorSnapshot snapshot) =>
        new(NativeAccumulatorCommitStatus.Committed, snapshot);

    internal static NativeAccumulatorCommitResult Stale() => new(NativeAccumulatorCommitStatus.Stale, null);

    internal static NativeAccumulatorCommitResult ForeignOwner() => new(NativeAccumulatorCommitStatus.ForeignOwner, null);

    internal static NativeAccumulatorCommitResult Consumed() => new(NativeAccumulatorCommitStatus.Consumed, null);

    internal static NativeAccumulatorCommitResult Retired() => new(NativeAccumulatorCommitStatus.Retired, null);
}
