using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The feedback sensors rules read: every element bound to a detector (a Sensor or Block target),
/// ordered by id. A sensor whose reading is missing is reported as not known rather than clear.
/// </summary>
internal static class FeedbackSensorProjection
{
    /// <summary>
    /// Physical sensors combine the current contact readings of their detector addresses: any
    /// known active reading makes the sensor active, otherwise every reading must be known.
    /// </summary>
    internal static ImmutableArray<FeedbackSensorObservation> Physical(
        BlockOccupancyEngine occupancy,
        IReadOnlyDictionary<SensorAddress, SensorReading> inputs)
    {
        ArgumentNullException.ThrowIfNull(occupancy);
        ArgumentNullException.ThrowIfNull(inputs);
        var readings = occupancy.ContactReadings(inputs);
        return [.. occupancy.Contacts.OrderBy(pair => pair.Key).Select(pair =>
        {
            if (pair.Value.IsDefaultOrEmpty || pair.Value.Any(address => !readings.ContainsKey(address)))
                return new FeedbackSensorObservation(pair.Key, false, false);
            var reading = BlockOccupancyEngine.Combine(pair.Value, readings);
            return new FeedbackSensorObservation(pair.Key, reading.Known, reading.Known && reading.Active);
        })];
    }

    /// <summary>
    /// Simulated sensors follow the simulated occupancy: a sensor bound to a block reads that
    /// block, and one on a track node reads the blocks covering the node (active when any is
    /// occupied, known when one is known occupied or all are known).
    /// </summary>
    internal static ImmutableArray<FeedbackSensorObservation> Simulation(
        LayoutRuntimeDefinition source,
        IReadOnlyDictionary<Guid, (bool Known, bool Occupied)> blocks)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(blocks);
        var designations = BlockDesignations.For(source);
        return [.. source.ContactAddresses().Keys.Order().Select(id =>
        {
            if (blocks.TryGetValue(id, out var own))
                return new FeedbackSensorObservation(id, own.Known, own.Known && own.Occupied);
            var covering = designations.BlocksCoveringNode(id)
                .Select(block => blocks.TryGetValue(block, out var state) ? state : (Known: false, Occupied: false))
                .ToArray();
            var active = covering.Any(state => state.Known && state.Occupied);
            return new FeedbackSensorObservation(id, covering.Length != 0 && (active || covering.All(state => state.Known)), active);
        })];
    }
}
