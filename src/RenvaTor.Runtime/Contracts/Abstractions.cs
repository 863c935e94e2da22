/*
 * Immutable records carry episode timing context, per-commodity multipliers, a context snapshot
 * tied to an organization and layout, and station status counts. They hold data only, with no
 * methods, and being records they get value equality and copying through with-expressions.
 */
namespace RenvaTor.Runtime.Contracts;

using System;
using System.Text.Json;
using System.Threading.Channels;
using System.Collections.Immutable;


public sealed record EpisodeAuthorityContext
{
    /// <summary>
    /// SchemaVersion and Authority fall back to these defaults when an initializer omits them,
    /// while every required member must be set or construction does not compile.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string Authority { get; init; } = "norratia-shared-world";
    public required int ScheduleId { get; init; }
    public required int EpisodesPerCycle { get; init; }
    public required long Version { get; init; }
    public required DateTime BoundaryUtc { get; init; }
    public required DateTime ObservedUtc { get; init; }
    public required int OperationsClockRatio { get; init; }
    public required EpisodeDetail Episode { get; init; }
}

public sealed record EpisodeCommodityMultiplierDto
{
    public required string CommodityCode { get; init; }
    public required decimal VolumeMultiplier { get; init; }
    public required decimal PriceMultiplier { get; init; }
    /// <summary>
    /// Reason is the only optional member here and stays null unless set.
    /// </summary>
    public string? Reason { get; init; }
}

/// <summary>
/// Equality compares all four members, using each member's own Equals.
/// </summary>
public sealed record EpisodeContextSnapshot(
    Guid OrganizationId,
    Guid LayoutId,
    EpisodeAuthorityContext Context,
    string Provenance
);
/// <summary>
/// LastReportUtc is the only nullable member, so an instance can exist without any report time.
/// </summary>
public sealed record EcosStationFacts(
    string Product, string ApplicationVersion, string HardwareVersion, string ProtocolVersion,
    int FeedbackModules, int Sensors, int Accessories, int Locomotives, bool RosterKnown, int Controls,
    DateTimeOffset? LastReportUtc, long StationRefusals, string LastStationRefusal, long ControlRefusals,
    long Takeovers, long UnansweredCommands, int HeldWrites, int QueuedQuestions);
