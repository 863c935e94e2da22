/*
 * Accepts an episode context snapshot only when it belongs to the given organization and layout
 * and its shared-world context is internally consistent; a null snapshot is accepted.
 */
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class EpisodeSnapshotValidation
{
    /// <summary>
    /// The version must count episodes from the first cycle year, so year 2, episode 5 gives (2 -
    /// 1) * 365 + 5 = 370. Both timestamps must be UTC, with the boundary not after the
    /// observation. Each list must be present, within its cap and free of null rows.
    /// </summary>
    public static bool Valid(EpisodeContextSnapshot? value, System.Guid organization, System.Guid layout) =>
        value is null ||
        (value.OrganizationId == organization && value.LayoutId == layout &&
         value.Provenance is "connected"
             or "offline-package"
             or "offline-checkpoint" &&
         value.Context?.Episode is { } episode &&
         value.Context.SchemaVersion == 1 &&
         value.Context.Authority == "norratia-shared-world" &&
         value.Context.ScheduleId > 0 &&
         value.Context.EpisodesPerCycle == 365 &&
         value.Context.OperationsClockRatio > 0 &&
         value.Context.BoundaryUtc.Kind == System.DateTimeKind.Utc &&
         value.Context.ObservedUtc.Kind == System.DateTimeKind.Utc &&
         value.Context.BoundaryUtc <= value.Context.ObservedUtc &&
         episode.EpisodeId > 0 && episode.EraId > 0 && episode.CycleYear > 0 &&
         episode.EpisodeNumber is >= 1 and <= 365 &&
         value.Context.Version == (episode.CycleYear - 1L) * 365L + episode.EpisodeNumber &&
         episode.EraCode is "EarlySteam" or "LateSteam" or "Transition" or "Modern" or "Current" &&
         !string.IsNullOrWhiteSpace(episode.Title) &&
         !string.IsNullOrWhiteSpace(episode.EraName) &&
         episode.Economics is not null &&
         episode.CommodityMultipliers is { Count: <= 512 } &&
         episode.Weather is { Count: <= 256 } &&
         episode.Events is { Count: <= 256 } &&
         episode.Technologies is
             { Count: <= 512 } &&
         episode.RoleChallenges is
             { Count: <= 256 } &&
         episode.CommodityMultipliers.All(static row => row is not null) &&
         episode.Weather.All(static row => row is not null) &&
         episode.Events.All(static row => row is not null) &&
         episode.Technologies.All(static row => row is not null) &&
         episode.RoleChallenges.All(static row => row is not null));
}
