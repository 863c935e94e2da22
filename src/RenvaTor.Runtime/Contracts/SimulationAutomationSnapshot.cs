/*
 * Immutable record of a simulation's automation state: whether the rule source exists and its
 * hash, rule counts, observations of counters, flagmen, recent decisions and panel controls, and
 * pending and cancelled counts for several event kinds. The positional values must be given when
 * it is built. The init properties can be set with an initializer and otherwise keep their
 * defaults.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationAutomationSnapshot(
    bool SourcePresent,
    string SourceSha256,
    int RuleCount,
    int SkippedRuleCount,
    ImmutableArray<SimulationCounterObservation> Counters,
    ImmutableArray<SimulationFlagmanObservation> Flagmen,
    ImmutableArray<SimulationRuleDecisionObservation> RecentDecisions,
    string? Reason = null)
{
    /// <summary>
    /// Starts as Empty rather than a default ImmutableArray, so an instance built without this
    /// initializer still holds an enumerable array.
    /// </summary>
    public ImmutableArray<string> AuthoringWarnings { get; init; }
        = ImmutableArray<string>.Empty;

    public bool TablesSourcePresent { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null when no tables source hash is set.
    /// </summary>
    public string TablesSourceSha256 { get; init; } = "";

    /// <summary>
    /// WhenWritingDefault leaves this out of the JSON output while it is false, and each count
    /// below with the same attribute is left out while it is zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OperationEventsAvailable { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PendingEventCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CancelledEventCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PendingScheduledCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CancelledScheduledCount { get; init; }

    public long RulesRevision { get; init; }

    public ImmutableArray<Guid> DisabledRuleIds { get; init; }
        = ImmutableArray<Guid>.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PendingCrossRuleCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CancelledCrossRuleCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PendingAccumulatorThresholdCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CancelledAccumulatorThresholdCount { get; init; }

    public ImmutableArray<PanelControlObservation> Controls { get; init; }
        = ImmutableArray<PanelControlObservation>.Empty;
}
