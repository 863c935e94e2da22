/*
 * Turns an episode context snapshot into display text for the view models, and supplies the fixed
 * list of era choices for a picker. Summary gives a short status line; Briefing gives a longer,
 * multi-paragraph description. Both return a fixed prompt when no snapshot is given.
 */
using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;
namespace NorraTia.App.ViewModels;
public sealed record EpisodeEraChoice(string? Code, string Label)
{
    /// <summary>
    /// The first entry has a null code, so picking it selects no era and falls back to the saved
    /// episode or none.
    /// </summary>
    public static EpisodeEraChoice[] Choices { get; } =
    [
        new(null, "Use saved episode or no episode"),
        new("EarlySteam", "Early steam"), new("LateSteam", "Late steam"), new("Transition", "Transition"),
        new("Modern", "Modern"), new("Current", "Current")
    ];
    /// <summary>
    /// Returning Label lets a list control that shows items through ToString display the readable
    /// name.
    /// </summary>
    public override string ToString() => Label;
}
/// <summary>
/// Holds only static text formatters; they read the snapshot and never change it.
/// </summary>
internal static class EpisodePresentation
{
    internal static string Summary(EpisodeContextSnapshot? value)
    {
        if (value is null) return "No episode context selected.";
        var e    = value.Context.Episode;
        // Only the exact, case-sensitive provenance "connected" counts as shared-world; any other
        // value, including null, is reported as offline.
        var mode = value.Provenance == "connected"
            ? "Shared-world observation" : "Offline pinned context";
        // The "u" format writes the observed time in universal sortable form with a trailing Z.
        return $"{e.EraName}: {e.Title}. {e.HistoricalDate:MMMM d, yyyy}. " +
               $"Episode {e.EpisodeNumber}, cycle {e.CycleYear}. " +
               $"{mode}, observed {value.Context.ObservedUtc:u}.";
    }
    internal static string Briefing(EpisodeContextSnapshot? value)
    {
        if (value is null) return "Choose an era before starting to use the shared episode.";
        var e    = value.Context.Episode;
        var econ = e.Economics;
        // Blank sections are dropped. A list section is kept even when its list is empty, leaving
        // a bare label such as "Commodities: ". A technology with no DisplayName is shown by its
        // TechnologyKey.
        var sections = new[]
        {
            string.Join(Environment.NewLine, new[]
                { e.Subtitle, e.NewspaperHeadline, e.HistoricalBriefing }
                .Where(row => !string.IsNullOrWhiteSpace(row))),
            $"Narrative act {e.NarrativeAct}. Landmark: {(e.IsLandmark ? "yes" : "no")}. " +
            $"Shared clock ratio: {value.Context.OperationsClockRatio}:1.",
            $"Economy: traffic {econ.TrafficVolumeIndex}; GDP growth {econ.GdpGrowthRate}; " +
            $"unemployment {econ.UnemploymentRate}; confidence {econ.ConsumerConfidence}; " +
            $"interest {econ.InterestRate}; inflation {econ.InflationRate}.",
            $"Commodities: {string.Join("; ", e.CommodityMultipliers.Select(row =>
                $"{row.CommodityCode}: volume {row.VolumeMultiplier}, price {row.PriceMultiplier}. {row.Reason}"))}",
            $"Weather: {string.Join("; ", e.Weather.Select(row =>
                $"{row.Region}: {row.TemperatureFahrenheit} F, {row.Precipitation}, {row.Severity}, " +
                $"traffic {row.TrafficImpactMultiplier}. {row.Description}"))}",
            $"Events: {string.Join("; ", e.Events.Select(row =>
                $"{row.Title} ({row.EventType}): {row.Description}. Impact {row.ImpactSeverity}; " +
                $"{row.AffectedRegion}; {row.AffectedCommodity}; {row.ImpactMechanic}"))}",
            $"Technology: {string.Join("; ", e.Technologies.Select(row =>
                $"{row.DisplayName ?? row.TechnologyKey} ({row.Category}): " +
                $"{(row.IsAvailable ? "available" : "unavailable")}" +
                $"{(row.IsNewThisEpisode ? ", new this episode" : "")}"))}",
            $"Role challenges: {string.Join("; ", e.RoleChallenges.Select(row =>
                $"{row.RoleType}: {row.ChallengeDescription}. {row.Difficulty}, bonus {row.BonusMultiplier}."))}",
            string.IsNullOrWhiteSpace(e.HistoricalPhotoUrl) ? ""
                : "Historical photo: " + e.HistoricalPhotoUrl
        }.Where(row => !string.IsNullOrWhiteSpace(row));
        // Joining with two newlines puts a blank line between sections.
        return string.Join(Environment.NewLine + Environment.NewLine, sections);
    }
}
