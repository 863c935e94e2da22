/*
 * Builds a map of layout edges by id in which each unmeasured edge gets a length from the blocks
 * at its ends. SimulatedExtentMm picks the longest valid locomotive or fully known consist.
 * Materialize gives that length to the blocks Unmeasured reports when BlockLengthMm has none, and
 * EffectiveLength hands each unmeasured edge half the length of each end block that has no
 * measured edges.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class NativeSimulationTrackGeometry
{
    internal static Dictionary<Guid, RuntimeGraphEdge> Materialize(
        LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var blocks = definition.Blocks.Select(row => row.BlockId).ToHashSet();
        // Blocks from Unmeasured receive the roster extent only when the roster yields one.
        var unmeasured = SimulatedExtentMm(definition) is { } extent
            ? NativePhysicalBlockGeometry.Unmeasured(definition, blocks)
                .ToDictionary(id => id, _ => extent)
            : new Dictionary<Guid, double>();
        // BlockLengthMm takes precedence; a block with neither value stays null and later counts
        // as zero.
        var lengths = blocks.ToDictionary(
            id => id,
            id => NativePhysicalBlockGeometry.BlockLengthMm(definition, id)
                ?? (unmeasured.TryGetValue(id, out var length) ? length : (double?)null));
        var hasMeasuredTrack = blocks.ToDictionary(
            id => id,
            id => definition.Edges.Any(edge => edge.IsMeasured
                && (edge.SourceNodeId == id || edge.TargetNodeId == id)));
        // Edges are copied via with; a repeated edge id makes ToDictionary throw.
        return definition.Edges.ToDictionary(
            edge => edge.Id,
            edge => edge with
            {
                LengthMm = EffectiveLength(edge, blocks, lengths, hasMeasuredTrack)
            });
    }

    internal static double? SimulatedExtentMm(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Duplicate inventory ids keep their first row only.
        var inventory = definition.Roster.Inventory.GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => group.First());
        double? carrier = null;
        foreach (var item in inventory.Values.Where(item => item.IsLocomotive))
        {
            // NaN, infinite, non-positive and over-1,000,000 mm lengths are ignored.
            if (!double.IsFinite(item.LengthMm) || item.LengthMm is <= 0 or > 1000000)
            {
                continue;
            }
            if (carrier is not null && item.LengthMm <= carrier)
            {
                continue;
            }
            carrier = item.LengthMm;
        }
        // A consist counts as its summed unit lengths, e.g. 200 and 150 mm give 350, which beats a
        // 250 mm locomotive.
        foreach (var trainComposition in definition.Roster.Consists.Where(
            row => !row.Composition.IsDefaultOrEmpty))
        {
            double sum = 0;
            bool complete = true;
            foreach (var member in trainComposition.Composition)
            {
                if (RuntimeTrainComposition.UnitLengthMm(
                        member.RollingStockId, member.LengthMm, inventory)
                    is not { } unitLength)
                {
                    // One unit of unknown length drops the whole consist.
                    complete = false;
                    break;
                }
                sum += unitLength;
            }
            if (!complete || !(sum is > 0 and <= 1000000))
            {
                continue;
            }
            if (carrier is not null && sum <= carrier)
            {
                continue;
            }
            carrier = sum;
        }
        return carrier;
    }

    /// <summary>
    /// Empty when the roster yields no valid length, matching Materialize.
    /// </summary>
    internal static IReadOnlySet<Guid> SimulatedBlocks(
        LayoutRuntimeDefinition definition,
        IEnumerable<Guid> blocks) =>
        SimulatedExtentMm(definition) is null
            ? new HashSet<Guid>()
            : NativePhysicalBlockGeometry.Unmeasured(definition, blocks);

    private static double EffectiveLength(
        RuntimeGraphEdge edge,
        IReadOnlySet<Guid> blocks,
        IReadOnlyDictionary<Guid, double?> lengths,
        IReadOnlyDictionary<Guid, bool> hasMeasuredTrack)
    {
        if (edge.IsMeasured)
        {
            return edge.LengthMm;
        }
        // An end counts only if it is a block without measured edges; the lookups run only for
        // block ids, which are exactly the dictionaries' keys.
        double? source = blocks.Contains(edge.SourceNodeId)
            && !hasMeasuredTrack[edge.SourceNodeId]
            ? lengths[edge.SourceNodeId]
            : null;
        double? target = blocks.Contains(edge.TargetNodeId)
            && !hasMeasuredTrack[edge.TargetNodeId]
            ? lengths[edge.TargetNodeId]
            : null;
        // A 400 mm block beside a non-block node gives 200; blocks of 400 and 600 mm give 500.
        return (source ?? 0) / 2 + (target ?? 0) / 2;
    }
}

// NativeSimulationTrackSpan stands in NativeSimulationTrackSpan.cs, so it builds without this geometry.
