/*
 * Holds one episode's detail as immutable records: EpisodeDetail carries the episode's identity,
 * era, date and text, and nests an EpisodeEconomicsDto and lists of multipliers, weather, events,
 * technologies and role challenges. Members marked required must be set when a record is created,
 * while the others stay null, zero or false when left out.
 */
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One episode of the shared world as its context carries it. Required members must be present in
/// the payload; the text fields that a briefing may leave out are optional.
/// </summary>
public sealed record EpisodeDetail
{
    public required int EpisodeId { get; init; }
    public required int EraId { get; init; }
    public required string EraCode { get; init; }
    public required string EraName { get; init; }
    public required int CycleYear { get; init; }
    public required int EpisodeNumber { get; init; }
    /// <summary>
    /// A plain DateTime with no offset, so its Kind is whatever the creator supplied.
    /// </summary>
    public required DateTime HistoricalDate { get; init; }
    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    public string? NewspaperHeadline { get; init; }
    public string? HistoricalBriefing { get; init; }
    /// <summary>
    /// Not required, so an episode without it reads as act 0, and nothing here tells an unset act
    /// from act 0.
    /// </summary>
    public int NarrativeAct { get; init; }
    public bool IsLandmark { get; init; }
    public string? HistoricalPhotoUrl { get; init; }
    public required EpisodeEconomicsDto Economics { get; init; }
    /// <summary>
    /// Each required list must be given, though it may be empty.
    /// </summary>
    public required IReadOnlyList<EpisodeCommodityMultiplierDto> CommodityMultipliers { get; init; }
    public required IReadOnlyList<EpisodeWeatherDto> Weather { get; init; }
    public required IReadOnlyList<EpisodeEventDto> Events { get; init; }
    public required IReadOnlyList<EpisodeTechnologyDto> Technologies { get; init; }
    public required IReadOnlyList<EpisodeRoleChallengeDto> RoleChallenges { get; init; }
}

public sealed record EpisodeEconomicsDto
{
    public required decimal TrafficVolumeIndex { get; init; }
    public required decimal GdpGrowthRate { get; init; }
    public required decimal UnemploymentRate { get; init; }
    public required decimal ConsumerConfidence { get; init; }
    public required decimal InterestRate { get; init; }
    public required decimal InflationRate { get; init; }
}

public sealed record EpisodeEventDto
{
    public required string EventType { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Only EventType and Title are required, and the other event fields stay null when not given.
    /// </summary>
    public string? Description { get; init; }
    public string? ImpactSeverity { get; init; }
    public string? AffectedRegion { get; init; }
    public string? AffectedCommodity { get; init; }
    public string? ImpactMechanic { get; init; }
}
