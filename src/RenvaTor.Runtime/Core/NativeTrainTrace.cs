/*
 * Classifies a train as freight, passenger or unknown from the rolling-stock type strings of its
 * equipment. When a train of unknown type is on an FRA-classed civil speed element, a runtime
 * trace is written once for that pairing. NativeTrainTypeClassification carries the type, plus a
 * reason when the type is Unknown. NativeTrainTypeTrace holds a bounded concurrent set of train
 * and element pairs that have already been traced.
 */
using System.Collections.Concurrent;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// UnknownReason is null for Freight and Passenger and holds a short phrase for Unknown, and the
/// trace text quotes that phrase.
/// </summary>
internal sealed record NativeTrainTypeClassification(NativeTrainType Type, string? UnknownReason)
{
    /// <summary>
    /// Shared result for null or empty equipment.
    /// </summary>
    internal static NativeTrainTypeClassification NoComposition { get; } =
        new(NativeTrainType.Unknown, "no composition");
}

// Locomotives are ignored. A composition with both or neither car type remains unknown.
internal static class NativeTrainTypeClassifier
{
    internal const string FreightCar = "FreightCar";
    internal const string PassengerCar = "PassengerCar";

    internal static NativeTrainTypeClassification Classify(
        IReadOnlyCollection<RenvaTor.Runtime.Contracts.SimulationConductorEquipment>? equipment)
    {
        if (equipment is null || equipment.Count == 0) { return NativeTrainTypeClassification.NoComposition; }
        var cars = equipment.Where(item => !item.IsLocomotive).ToArray();
        if (cars.Length == 0) { return new(NativeTrainType.Unknown, "locomotives only"); }
        // Matching trims the type and ignores case, so " freightcar " counts as FreightCar. Any
        // other type counts as neither kind. For example, two freight cars plus one car of another
        // type still classify as Freight.
        var hasFreight = cars.Any(item => Is(item, FreightCar));
        var hasPassenger = cars.Any(item => Is(item, PassengerCar));
        return hasFreight switch
        {
            true when !hasPassenger => new(NativeTrainType.Freight, null),
            false when hasPassenger => new(NativeTrainType.Passenger, null),
            true => new(NativeTrainType.Unknown, "freight and passenger cars together"),
            false => new(NativeTrainType.Unknown, "no freight or passenger cars")
        };
    }

    private static bool Is(RenvaTor.Runtime.Contracts.SimulationConductorEquipment item, string type) =>
        string.Equals(item.RollingStockType?.Trim(), type, StringComparison.OrdinalIgnoreCase);
}

// Deduplicates unknown-type traces per train and element so repeated ticks do not repeat them.
internal sealed class NativeTrainTypeTrace
{
    private const int MaximumRemembered = 4096;
    private readonly ConcurrentDictionary<(Guid TrainId, Guid ElementId), byte> written = new();

    internal void UnknownOnFraScope(
        Guid trainId, Guid elementId, NativeCivilSpeedElementKind kind,
        int fraClass, NativeTrainTypeClassification type)
    {
        if (type.Type != NativeTrainType.Unknown) { return; }
        // Once 4096 pairs are remembered, the whole set is cleared to bound memory, so pairs
        // traced earlier can be traced again.
        if (written.Count >= MaximumRemembered) { written.Clear(); }
        // TryAdd fails for a pair that is already present, so only the first call for each pair
        // writes a trace.
        if (!written.TryAdd((trainId, elementId), 0)) { return; }
        RuntimeTrace.Write(
            $"civil speed train {trainId:D} {kind} {elementId:D} FRA class {fraClass}: " +
            $"train type unknown: {RuntimeTrace.Bounded(type.UnknownReason ?? "no composition")}; " +
            "the lower of the freight and passenger FRA limits applies");
    }
}
