using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// An immutable view of one owner's accumulators at one revision, with the reset generation of
/// each key.
/// </summary>
internal sealed record NativeAccumulatorSnapshot(
    Guid OwnerEpoch,
    long Revision,
    Guid OrganizationId,
    Guid LayoutId,
    bool SourcePresent,
    string SeedSourceSha256,
    ImmutableDictionary<NativeAccumulatorKey, NativeAccumulatorRow> Rows,
    ImmutableDictionary<NativeAccumulatorKey, long> ResetGenerations)
{
    internal bool TryGet(NativeAccumulatorKey key, [NotNullWhen(true)] out NativeAccumulatorRow? row) =>
        Rows.TryGetValue(key, out row);

    internal bool TryGetResetGeneration(NativeAccumulatorKey key, out long generation) =>
        ResetGenerations.TryGetValue(key, out generation);
}
