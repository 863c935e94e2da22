using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The accumulator values a checkpoint carries in its operational data: every row of one
/// organization's snapshot with its reset generation and the store version it is saved under.
/// Rows are ordered by address so the same state always writes the same text.
/// </summary>
internal sealed class NativeAccumulatorCheckpointState
{
    private readonly NativeAccumulatorSnapshot snapshot;
    private readonly ImmutableArray<(NativeAccumulatorRow Row, long ResetGeneration, long StoreVersion)> rows;

    private NativeAccumulatorCheckpointState(
        NativeAccumulatorSnapshot snapshot,
        ImmutableArray<(NativeAccumulatorRow Row, long ResetGeneration, long StoreVersion)> rows)
    {
        this.snapshot = snapshot;
        this.rows = rows;
    }

    /// <summary>
    /// Rows of another organization are left out, as the save leaves them out. A key with no store
    /// version yet is written at version 0.
    /// </summary>
    internal static NativeAccumulatorCheckpointState From(
        NativeAccumulatorSnapshot snapshot,
        ImmutableDictionary<NativeAccumulatorKey, long> storeVersions)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(storeVersions);
        var rows = snapshot.Rows
            .Where(entry => entry.Value.OrganizationId == snapshot.OrganizationId)
            .OrderBy(entry => entry.Key.Scope, StringComparer.Ordinal)
            .ThenBy(entry => entry.Key.Key, StringComparer.Ordinal)
            .ThenBy(entry => entry.Key.EntityType, StringComparer.Ordinal)
            .ThenBy(entry => entry.Key.EntityId)
            .ThenBy(entry => entry.Key.LayoutId)
            .ThenBy(entry => entry.Key.CarrierId)
            .Select(entry => (
                entry.Value,
                snapshot.TryGetResetGeneration(entry.Key, out var generation) ? generation : 0L,
                storeVersions.GetValueOrDefault(entry.Key)))
            .ToImmutableArray();
        return new NativeAccumulatorCheckpointState(snapshot, rows);
    }

    internal JsonObject Write()
    {
        var written = new JsonArray();
        foreach (var (row, generation, version) in rows)
        {
            written.Add(new JsonObject
            {
                ["id"] = row.Id.ToString("D"),
                ["scope"] = row.Scope,
                ["key"] = row.Key,
                ["entityType"] = row.EntityType,
                ["entityId"] = row.EntityId?.ToString("D"),
                ["layoutId"] = row.LayoutId?.ToString("D"),
                ["carrierId"] = row.CarrierId?.ToString("D"),
                ["value"] = row.Value.ToString(CultureInfo.InvariantCulture),
                ["lastUpdatedSimTime"] = row.LastUpdatedSimTime.ToString("O", CultureInfo.InvariantCulture),
                ["historyJson"] = row.HistoryJson,
                ["resetGeneration"] = generation,
                ["storeVersion"] = version,
            });
        }
        return new JsonObject
        {
            ["version"] = 1,
            ["organizationId"] = snapshot.OrganizationId.ToString("D"),
            ["layoutId"] = snapshot.LayoutId.ToString("D"),
            ["revision"] = snapshot.Revision,
            ["seedSourceSha256"] = snapshot.SeedSourceSha256,
            ["rows"] = written,
        };
    }
}
