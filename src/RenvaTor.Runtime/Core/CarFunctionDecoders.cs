using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The cars of a roster that carry a function decoder (a car, not a locomotive, with a DCC
/// address of its own), by rolling-stock id, each with the label a trace or a panel shows.
/// </summary>
internal sealed class CarFunctionDecoders
{
    private readonly ImmutableDictionary<Guid, string> labels;

    private CarFunctionDecoders(ImmutableDictionary<Guid, string> labels) => this.labels = labels;

    internal bool IsEmpty => labels.IsEmpty;

    internal string this[Guid carId] => labels[carId];

    internal bool ContainsKey(Guid carId) => labels.ContainsKey(carId);

    /// <summary>True for a car (never a locomotive) whose DCC address is a valid one, 1 to 10239.</summary>
    internal static bool Has(RuntimeRollingStock item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return !item.IsLocomotive && item.DccAddress is >= 1 and <= 10239;
    }

    /// <summary>
    /// The function-decoder cars of the roster's inventory. A car is labelled by its name, else by
    /// road name and number, else by its id; an empty or default inventory gives an empty table.
    /// </summary>
    internal static CarFunctionDecoders In(RuntimeRosterDefinition roster)
    {
        ArgumentNullException.ThrowIfNull(roster);
        var builder = ImmutableDictionary.CreateBuilder<Guid, string>();
        if (!roster.Inventory.IsDefault)
        {
            foreach (var item in roster.Inventory)
            {
                if (item is null || item.Id == Guid.Empty || !Has(item)) continue;
                builder[item.Id] = Label(item);
            }
        }
        return new CarFunctionDecoders(builder.ToImmutable());
    }

    private static string Label(RuntimeRollingStock item)
    {
        if (!string.IsNullOrWhiteSpace(item.Name)) return item.Name.Trim();
        var road = string.Join(" ", new[] { item.RoadName, item.RoadNumber }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim()));
        return road.Length > 0 ? road : item.Id.ToString("D");
    }
}
