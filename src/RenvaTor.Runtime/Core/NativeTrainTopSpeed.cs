namespace RenvaTor.Runtime.Core;

// The slowest currently loaded inventory member by posted maximum, ties broken by name and ID. No loaded member with a posted
// maximum (a car often posts none) yields the default value.
internal readonly record struct NativeTrainTopSpeed(decimal? Mph, string? Vehicle)
{
    internal static NativeTrainTopSpeed Of(
        IEnumerable<Guid> memberIds,
        IEnumerable<RuntimeRollingStock> inventory)
    {
        // Duplicate member IDs collapse, and inventory items that are not members are never
        // considered.
        var members = memberIds.ToHashSet();
        var representative = inventory
            .Where(item => members.Contains(item.Id) && item.MaxSpeedMph is not null)
            .OrderBy(item => item.MaxSpeedMph)
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ThenBy(item => item.Id)
            .FirstOrDefault();
        return representative is null
            ? default
            : new NativeTrainTopSpeed(representative.MaxSpeedMph, representative.Name);
    }
}
