namespace RenvaTor.Runtime.Core;

/// <summary>
/// Whether a train may run a schedule whose train description names the units it must (or must
/// not) carry. The units of a train are the rolling stock of its roster consists.
/// </summary>
internal static class ScheduleTrainEligibility
{
    /// <summary>
    /// The distinct rolling stock ids of every roster consist bound to the train, members and
    /// composition alike. An unknown train has no units.
    /// </summary>
    internal static IReadOnlyCollection<Guid> Units(LayoutRuntimeDefinition layout, Guid trainId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (trainId == Guid.Empty) return [];
        return layout.Roster.Consists
            .Where(row => row.TrainId == trainId)
            .SelectMany(row => row.Members.Select(member => member.RollingStockId)
                .Concat(row.Composition.Select(member => member.RollingStockId)))
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// A schedule without a description admits any train; otherwise only a definite match
    /// admits, so an undecided description refuses.
    /// </summary>
    internal static bool Admits(
        LayoutRuntimeDefinition layout,
        AuthoredTrainDescription? description,
        Guid trainId,
        Func<Guid, double?> speedKmh)
    {
        ArgumentNullException.ThrowIfNull(speedKmh);
        return description is null || description.Admits(Units(layout, trainId), speedKmh(trainId));
    }
}
