/*
 * Picks the schedule policy value that applies to one action from ranked rule candidates. Decide
 * keeps only the candidates whose value targets the action. It passes their tier, priority and
 * holds triples to NativeRulePolicyTiers.Decide along with a value-equality callback, then maps
 * the outcome to a SchedulePolicyDecision. A decided outcome carries the winning candidate; an
 * unresolved or conflicting outcome carries a refusal code and the blocking rule numbers.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>Closed policy condition keys for executable-schedule admission.</summary>
public static class SchedulePolicyFactVocabulary
{
    public const string RunKind = "run.kind";
    public const string ScheduleId = "schedule.id";
    public const string ScheduleType = "schedule.type";
    public const string TrainId = "train.id";
    public const string TrainType = "train.type";
    public const string StartBlockId = "start.blockId";
    public const string StartTrackClass = "start.trackClass";
    public const string ScheduleRun = "schedule";
    public const string RunTo = "runTo";

    public static IReadOnlyList<string> RunKinds { get; } =
        [ScheduleRun, RunTo];
    public static IReadOnlyList<string> TrainTypes { get; } =
        ["Freight", "Passenger", "Unknown"];
    /// <summary>
    /// Seven keys are matched ordinally. ScheduleRun and RunTo are values of run.kind rather than
    /// keys, so they are absent.
    /// </summary>
    public static FrozenDictionary<string, bool> Facts { get; } =
        new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            [RunKind] = false,
            [ScheduleId] = true,
            [ScheduleType] = true,
            [TrainId] = false,
            [TrainType] = false,
            [StartBlockId] = false,
            [StartTrackClass] = true,
        }.ToFrozenDictionary(StringComparer.Ordinal);
}

public sealed record SchedulePolicyCandidate(
    SchedulePolicyTier Tier,
    Guid RuleId,
    string RuleNumber,
    string RuleName,
    int Priority,
    NativeSchedulePolicyParameters Value,
    bool? Holds,
    string? Unresolved = null);

public sealed record SchedulePolicyDecision(
    string Action,
    NativeSchedulePolicyParameters? Value,
    SchedulePolicyCandidate? DecidedBy,
    string? Refusal,
    string? Detail)
{
    /// <summary>
    /// This is false for every refusal, including Missing, because each refusal is built with a
    /// null value.
    /// </summary>
    public bool Decided => Refusal is null && Value is not null;
}

public static class SchedulePolicyResolver
{
    /// <summary>
    /// These codes are what a refused decision carries in Refusal.
    /// </summary>
    public const string Conflict = "schedule_policy_conflict";
    public const string Unresolved = "schedule_policy_unresolved";
    public const string Missing = "schedule_policy_missing";

    public static SchedulePolicyDecision Decide(
        string action,
        IEnumerable<SchedulePolicyCandidate> candidates)
    {
        ArgumentException.ThrowIfNullOrEmpty(action);
        ArgumentNullException.ThrowIfNull(candidates);
        // The tier decider returns winner and blocker indices into this filtered array, not into
        // the caller's sequence.
        ImmutableArray<SchedulePolicyCandidate> rows = candidates
            .Where(row => row.Value.Action == action)
            .ToImmutableArray();
        (NativeRulePolicyTierOutcome outcome, int winner, ImmutableArray<int> blockers) =
            NativeRulePolicyTiers.Decide(
                rows.Select(row => (row.Tier, row.Priority, row.Holds)).ToArray(),
                (first, second) => rows[second].Value.SameValue(rows[first].Value));
        return outcome switch
        {
            NativeRulePolicyTierOutcome.Decided => new(
                action, rows[winner].Value, rows[winner], null, null),
            NativeRulePolicyTierOutcome.Unresolved => Refused(action, Unresolved,
                blockers.Select(index => rows[index]).ToArray()),
            NativeRulePolicyTierOutcome.Conflict => Refused(action, Conflict,
                blockers.Select(index => rows[index]).ToArray()),
            _ => new(action, null, null, Missing, action),
        };
    }

    /// <summary>
    /// The detail lists rule numbers after the action. For example, action "a" with rules R1 and
    /// R2, where R2 is unresolved as "x", gives "a: R1, R2 (x)".
    /// </summary>
    private static SchedulePolicyDecision Refused(
        string action,
        string reason,
        params SchedulePolicyCandidate[] rows)
        => new(action, null, null, reason,
            action + ": " + string.Join(", ", rows.Select(row =>
                row.Unresolved is null
                    ? row.RuleNumber
                    : row.RuleNumber + " (" + row.Unresolved + ")")));
}
