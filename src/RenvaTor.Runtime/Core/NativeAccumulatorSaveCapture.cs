using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One accumulator save: the snapshot it was taken from, the rows the store must write, the
/// checkpoint copy written into the operational data, and the store version of every key once the
/// save is acknowledged.
/// </summary>
internal sealed record NativeAccumulatorSaveCapture(
    NativeAccumulatorSnapshot Snapshot,
    NativeAccumulatorStateCommit Commit,
    NativeAccumulatorCheckpointState Checkpoint,
    ImmutableDictionary<NativeAccumulatorKey, long> NextStoreVersions);
