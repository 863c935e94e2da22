/*
 * Folds several detector readings into one block reading and derives one epoch identity for the
 * combination, with no dependence on detector order.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Security.Cryptography;

internal sealed partial class BlockOccupancyEngine
{
    /// <summary>Combine for detector maps with extra <b>frozen</b> axle keys (device savepoint restore).</summary>
    internal static SensorReading Combine(
        BlockOccupancyDefinition definition,
        IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        return Combine(definition.Detectors, samples);
    }

    internal static SensorReading Combine(
        ImmutableArray<SensorAddress> detectors,
        IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        // A single detector is returned as is, keeping its own epoch rather than being hashed.
        if (detectors.Length == 1)
        {
            return samples[detectors[0]];
        }
        var readings = new SensorReading[detectors.Length];
        for (var index = 0; index < detectors.Length; index++)
        {
            readings[index] = samples[detectors[index]];
        }
        // Known when any known detector is active or when all are known. For example, unknown plus
        // known-active gives known active, while unknown plus known-clear gives unknown.
        var active = readings.Any(reading => reading is { Known: true, Active: true });
        return new SensorReading(active || readings.All(reading => reading.Known),
            active, CombinedEpoch(readings.Select(reading => reading.InputEpoch)));
    }

    /// <summary>
    /// Any null epoch makes the result null, and so does an empty input. Duplicates collapse, and
    /// one distinct epoch is returned unchanged.
    /// </summary>
    internal static Guid? CombinedEpoch(IEnumerable<Guid?> epochs)
    {
        var all = new SortedSet<Guid>();
        foreach (var epoch in epochs)
        {
            if (epoch is Guid value)
            {
                all.Add(value);
            }
            else
            {
                return null;
            }
        }
        if (all.Count == 0)
        {
            return null;
        }
        if (all.Count == 1)
        {
            return all.Min;
        }
        // Two or more distinct epochs are hashed from their sorted bytes with SHA-256 and the
        // first 16 bytes become the Guid, so the same set gives the same id in any order.
        return new Guid(SHA256.HashData(all.SelectMany(epoch => epoch.ToByteArray()).ToArray())
            .AsSpan(0, 16));
    }
}
