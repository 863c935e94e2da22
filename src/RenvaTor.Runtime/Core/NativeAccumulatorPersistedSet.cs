/*
 * Holds the rows read back from the store and indexes them by address, which is built from scope,
 * key, entity type, entity id, layout and carrier. NativeAccumulatorRestore.From then copies each
 * stored row into a restored value. That copy drops the store version, previous store version and
 * seed digest, so a restore carries only identity, address, value, time, history and reset
 * generation.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One stored accumulator row, with its reset generation, its per-key store version, the seed
/// digest it was saved under and the version it replaced.
/// </summary>
internal sealed record NativeAccumulatorPersistedRow(
    Guid Id,
    Guid? OrganizationId,
    string Key,
    string Scope,
    Guid? EntityId,
    string? EntityType,
    Guid? LayoutId,
    Guid? CarrierId,
    decimal Value,
    DateTimeOffset LastUpdatedSimTime,
    string? HistoryJson,
    long ResetGeneration,
    long StoreVersion,
    string SeedSourceSha256,
    long PreviousStoreVersion)
{
    internal NativeAccumulatorKey Address { get; } =
        new(Scope, Key, EntityType, EntityId, LayoutId, CarrierId);
}

/// <summary>
/// The rows read back from the store, keyed by address.
/// </summary>
internal sealed class NativeAccumulatorPersistedSet
{
    private readonly ImmutableDictionary<NativeAccumulatorKey, NativeAccumulatorPersistedRow> byKey;

    internal NativeAccumulatorPersistedSet(ImmutableArray<NativeAccumulatorPersistedRow> rows)
    {
        // A default array is stored as empty, so Rows can always be enumerated.
        Rows = rows.IsDefault ? ImmutableArray<NativeAccumulatorPersistedRow>.Empty : rows;
        var builder = ImmutableDictionary.CreateBuilder<NativeAccumulatorKey, NativeAccumulatorPersistedRow>();
        // When two rows share an address, the later row replaces the earlier one in the index,
        // while Rows still keeps both.
        foreach (var row in Rows)
            builder[row.Address] = row;
        byKey = builder.ToImmutable();
    }

    internal static NativeAccumulatorPersistedSet Empty { get; } = new(ImmutableArray<NativeAccumulatorPersistedRow>.Empty);

    internal ImmutableArray<NativeAccumulatorPersistedRow> Rows { get; }

    internal bool TryGet(NativeAccumulatorKey key, [NotNullWhen(true)] out NativeAccumulatorPersistedRow? row) =>
        byKey.TryGetValue(key, out row);
}

/// <summary>
/// A stored value to lay over the catalog when an owner starts.
/// </summary>
internal sealed record NativeAccumulatorRestoredValue(
    Guid Id,
    Guid? OrganizationId,
    string Key,
    string Scope,
    Guid? EntityId,
    string? EntityType,
    Guid? LayoutId,
    Guid? CarrierId,
    decimal Value,
    DateTimeOffset LastUpdatedSimTime,
    string? HistoryJson,
    long ResetGeneration)
{
    /// <summary>
    /// Built from the same six fields, in the same order, as NativeAccumulatorPersistedRow.Address.
    /// </summary>
    internal NativeAccumulatorKey Address { get; } =
        new(Scope, Key, EntityType, EntityId, LayoutId, CarrierId);
}

internal sealed record NativeAccumulatorRestore(ImmutableArray<NativeAccumulatorRestoredValue> Values)
{
    /// <summary>
    /// Values keep the stored row order, and a set built from a default array yields no values.
    /// </summary>
    internal static NativeAccumulatorRestore From(NativeAccumulatorPersistedSet persisted) =>
        new([.. persisted.Rows.Select(row => new NativeAccumulatorRestoredValue(
            row.Id, row.OrganizationId, row.Key, row.Scope, row.EntityId, row.EntityType,
            row.LayoutId, row.CarrierId, row.Value, row.LastUpdatedSimTime, row.HistoryJson,
            row.ResetGeneration))]);
}
