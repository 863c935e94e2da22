/*
 * Describes one occupancy tick of a layout: ids for layout and runtime epoch, a sequence number,
 * block and consist changes, plus contact, flagman and sensor data that start empty unless set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

#pragma warning disable CA1711, CA1716, CA1715
internal sealed record BlockOccupancyTick(
    Guid LayoutId,
    Guid RuntimeEpoch,
    long TickSequence,
    IReadOnlyList<BlockOccupancyChange> Changes,
    IReadOnlyList<ConsistOccupancyChange> ConsistChanges)
{
    internal IReadOnlyList<ContactOccupancyChange> ContactChanges { get; init; } =
        Array.Empty<ContactOccupancyChange>();

    internal IReadOnlyList<FlagmanOccupancyChange> FlagmanChanges { get; init; } =
        Array.Empty<FlagmanOccupancyChange>();

    /// <summary>
    /// Each instance gets its own empty dictionary unless one is supplied.
    /// </summary>
    internal IReadOnlyDictionary<SensorAddress, SensorReading> Readings { get; init; } =
        new Dictionary<SensorAddress, SensorReading>();
}
#pragma warning restore CA1711, CA1716, CA1715
