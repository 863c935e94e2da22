/*
 * Three init-only records carry one episode's data: regional weather with a traffic impact
 * multiplier, a role challenge with a bonus multiplier, and a technology's availability. Every
 * required member must be set in each object initializer; only Description and DisplayName may be
 * left null.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record EpisodeWeatherDto
{
    public required string Region { get; init; }
    /// <summary>
    /// Whole degrees Fahrenheit; no range is enforced here.
    /// </summary>
    public required int TemperatureFahrenheit { get; init; }
    public required string Precipitation { get; init; }
    public required string Severity { get; init; }
    public required decimal TrafficImpactMultiplier { get; init; }
    public string? Description { get; init; }
}

public sealed record EpisodeRoleChallengeDto
{
    public required string RoleType { get; init; }
    public required string ChallengeDescription { get; init; }
    public required decimal BonusMultiplier { get; init; }
    public required string Difficulty { get; init; }
}

public sealed record EpisodeTechnologyDto
{
    public required string Category { get; init; }
    public required string TechnologyKey { get; init; }
    public string? DisplayName { get; init; }
    public required bool IsAvailable { get; init; }
    /// <summary>
    /// Set independently of IsAvailable, since nothing here ties the two flags together.
    /// </summary>
    public required bool IsNewThisEpisode { get; init; }
}
