using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The accumulator rows a save writes: each row carries its new store version and the version it
/// replaces (PreviousStoreVersion 0 means the row was never stored, so it is inserted).
/// </summary>
internal sealed record NativeAccumulatorStateCommit(
    ImmutableArray<NativeAccumulatorPersistedRow> Upserts)
{
    /// <summary>A commit that writes no accumulator rows.</summary>
    internal static NativeAccumulatorStateCommit Empty { get; } = new(ImmutableArray<NativeAccumulatorPersistedRow>.Empty);
}
