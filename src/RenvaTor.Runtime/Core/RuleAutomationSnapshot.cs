/*
 * Holds one immutable set of rule-automation observations for a tick. The set is made of an epoch,
 * a scope, a positive tick sequence, and three Guid-keyed maps that are checked and frozen on
 * construction. Optional physical input readings let a caller test whether a live feedback
 * snapshot still matches.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

/// <summary>Immutable simulator observations used by Automaton rule evaluation.</summary>
internal sealed class RuleAutomationSnapshot
{
    internal IReadOnlyDictionary<SensorAddress, SensorReading>? PhysicalInputs { get; init; }
    /// <summary>
    /// With no captured inputs this is true. Otherwise every captured address must appear in
    /// inputs.Readings with an equal reading, and extra live readings are ignored.
    /// </summary>
    internal bool InputsCurrent(SignalFeedbackSnapshot inputs) =>
        PhysicalInputs is null || PhysicalInputs.All(pair =>
            inputs.Readings.TryGetValue(pair.Key, out var observed) && observed == pair.Value);

    internal RuleAutomationSnapshot(Guid runtimeEpoch, SimulationExecutionScope scope, long tickSequence,
        IEnumerable<KeyValuePair<Guid, bool>> schedules, IEnumerable<KeyValuePair<Guid, bool>> flagmen,
        IEnumerable<KeyValuePair<Guid, RuleCounterObservation>> counters)
    {
        if (runtimeEpoch == Guid.Empty || !scope.IsValid || tickSequence <= 0)
            throw new InvalidDataException("Rule automation observation scope is invalid.");
        RuntimeEpoch = runtimeEpoch; Scope = scope; TickSequence = tickSequence;
        // Each map goes through Index, so one bad or duplicated entry makes the whole constructor
        // throw.
        Schedules = Index(schedules); Flagmen = Index(flagmen); Counters = Index(counters);
    }
    internal Guid RuntimeEpoch { get; }
    internal SimulationExecutionScope Scope { get; }
    internal long TickSequence { get; }
    internal IReadOnlyDictionary<Guid, bool> Schedules { get; }
    internal IReadOnlyDictionary<Guid, bool> Flagmen { get; }
    internal IReadOnlyDictionary<Guid, RuleCounterObservation> Counters { get; }

    private static IReadOnlyDictionary<Guid, T> Index<T>(IEnumerable<KeyValuePair<Guid, T>> values)
    {
        var indexed = new Dictionary<Guid, T>();
        foreach (var value in values)
            if (value.Key == Guid.Empty || value.Value is null || !indexed.TryAdd(value.Key, value.Value))
                throw new InvalidDataException("Rule automation observation is invalid or duplicated.");
        // The frozen copy is detached from the source sequence, so later changes to that sequence
        // are not seen.
        return indexed.ToFrozenDictionary();
    }
}
