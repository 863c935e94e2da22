using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Paperwork;

/// <summary>
/// Names cars for the paperwork from the equipment the captured document carries: the actual
/// consist first, then the catalog. A car the document does not describe is named by its id.
/// </summary>
internal sealed class CrewPaperworkEquipmentNames
{
    private readonly Dictionary<Guid, SimulationConductorEquipment> known = [];

    internal CrewPaperworkEquipmentNames(CrewPaperworkDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        foreach (var item in document.ActualEquipment.IsDefault ? [] : document.ActualEquipment)
        {
            known.TryAdd(item.RollingStockId, item);
        }
        foreach (var item in document.CatalogEquipment.IsDefault ? [] : document.CatalogEquipment)
        {
            known.TryAdd(item.RollingStockId, item);
        }
    }

    /// <summary>The printed name of one car, or "Car" with its id when the document does not know it.</summary>
    internal string Label(Guid carId)
        => known.TryGetValue(carId, out var item) ? Format(item) : "Car " + carId.ToString("D");

    /// <summary>
    /// Road name and number, with the equipment name after it in parentheses when it adds
    /// something; the name alone when there is no road marking.
    /// </summary>
    internal static string Format(SimulationConductorEquipment item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var road = string.Join(" ", new[] { item.RoadName, item.RoadNumber }
            .Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));
        var name = item.Name?.Trim() ?? "";
        if (road.Length == 0)
        {
            return name.Length > 0 ? name : "Car " + item.RollingStockId.ToString("D");
        }
        return name.Length == 0 || string.Equals(name, road, StringComparison.Ordinal)
            ? road
            : road + " (" + name + ")";
    }
}
