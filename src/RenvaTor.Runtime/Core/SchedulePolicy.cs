/*
 * Declares the facts a schedule rule may ask about, each with a value kind and an optional flag,
 * and the records that carry a marker practice ruling. FactsFor chooses the vocabulary from the
 * trigger name, so rules under the unmeasured-block trigger see only block, run, schedule and
 * train facts. A candidate keeps one rule's parameter and its evaluation result, and a decision
 * either points at the candidate that settled it or carries a refusal.
 */
using System.Collections.Frozen;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The single declaration of which facts a schedule rule asks and of what kind.
/// </summary>
public static class MarkerPracticeFactVocabulary
{
    /// <summary>
    /// Both fact sets compare names ordinally, so the exact case of each name matters.
    /// </summary>
    public const string MarkerType = "marker.type";
    public const string MarkerDistanceMm = "marker.distanceMm";
    public const string MarkerRampMm = "marker.rampMm";
    public const string MarkerAheadMm = "marker.aheadMm";
    public const string MarkerOverrunMm = "marker.overrunMm";
    public const string MarkerAlignmentOffsetMm = "marker.alignmentOffsetMm";
    public const string MarkerAlignedAheadMm = "marker.alignedAheadMm";
    public const string MarkerStopMarkerThisWay = "marker.stopMarkerThisWay";
    public const string BlockId = "block.id";
    public const string RunKind = "run.kind";
    public const string RunStopsHere = "run.stopsHere";
    public const string ScheduleId = "schedule.id";
    public const string TrainId = "train.id";
    public const string TrainSlowestRunningSpeedKmh = "train.slowestRunningSpeedKmh";
    public const string TrainBrakeCompensation = "train.brakeCompensation";
    public const string BlockMaximumTrainLengthMm = "block.maximumTrainLengthMm";
    public const string ScheduleRun = "schedule";
    public const string RunTo = "runTo";

    /// <summary>
    /// The type of value a fact carries.
    /// </summary>
    public enum Kind
    {
        Text,
        Number,
        Boolean
    }

    /// <summary>
    /// Only the exact, case-sensitive string "TrainEnteredUnmeasuredBlock" gets SearchFacts; any
    /// other trigger, including a differently cased one, gets Facts.
    /// </summary>
    public static FrozenDictionary<string, (Kind Kind, bool Optional)> FactsFor(string trigger)
        => trigger == "TrainEnteredUnmeasuredBlock" ? SearchFacts : Facts;

    /// <summary>
    /// Fifteen facts; only schedule.id and train.slowestRunningSpeedKmh may be missing, and every
    /// marker fact is required.
    /// </summary>
    public static FrozenDictionary<string, (Kind Kind, bool Optional)> Facts { get; } = new Dictionary<string, (Kind, bool)>(StringComparer.Ordinal)
    {
        [MarkerType] = (Kind.Text, false),
        [MarkerDistanceMm] = (Kind.Number, false),
        [MarkerRampMm] = (Kind.Number, false),
        [MarkerAheadMm] = (Kind.Number, false),
        [MarkerOverrunMm] = (Kind.Number, false),
        [MarkerAlignmentOffsetMm] = (Kind.Number, false),
        [MarkerAlignedAheadMm] = (Kind.Number, false),
        [MarkerStopMarkerThisWay] = (Kind.Boolean, false),
        [BlockId] = (Kind.Text, false),
        [RunKind] = (Kind.Text, false),
        [RunStopsHere] = (Kind.Boolean, false),
        [ScheduleId] = (Kind.Text, true),
        [TrainId] = (Kind.Text, false),
        [TrainSlowestRunningSpeedKmh] = (Kind.Number, true),
        [TrainBrakeCompensation] = (Kind.Number, false)
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Holds no marker facts; block.maximumTrainLengthMm is required here and appears only in this
    /// set, and schedule.id is the one optional fact.
    /// </summary>
    public static FrozenDictionary<string, (Kind Kind, bool Optional)> SearchFacts { get; } = new Dictionary<string, (Kind, bool)>(StringComparer.Ordinal)
    {
        [BlockId] = (Kind.Text, false),
        [BlockMaximumTrainLengthMm] = (Kind.Number, false),
        [RunStopsHere] = (Kind.Boolean, false),
        [ScheduleId] = (Kind.Text, true),
        [TrainId] = (Kind.Text, false)
    }.ToFrozenDictionary(StringComparer.Ordinal);
}

/// <summary>
/// One declared rule for the marker's break, with its resolved parameter. Holds is what
/// the rule's expression evaluated to against the situation: true or false when it could be
/// checked, null when it could not.
/// </summary>
public sealed record MarkerPracticeCandidate(
    SchedulePolicyTier Tier,
    Guid RuleId,
    string RuleNumber,
    string RuleName,
    int Priority,
    NativeMarkerPracticeParameters Value,
    bool? Holds,
    string? Unresolved = null);

/// <summary>
/// Carries either a value with the candidate that produced it, or a refusal; Detail is
/// non-nullable.
/// </summary>
public sealed record MarkerPracticeDecision(
    string Action,
    NativeMarkerPracticeParameters? Value,
    MarkerPracticeCandidate? DecidedBy,
    string? Refusal,
    string Detail)
{
    /// <summary>
    /// True only when there is no refusal and a value exists, so a refusal that also carries a
    /// value still counts as undecided.
    /// </summary>
    public bool Decided => Refusal is null && Value is not null;
}
