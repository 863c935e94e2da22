/*
 * Models schedule start gates and the facts they are judged against, and turns those facts into a
 * rule-expression context made of nested records. A gate pairs a refusal expression with the
 * reason, optional message number and retry flag that a verdict carries. ScheduleStartRandom
 * supplies unsigned random numbers, either from a shared generator or from a seeded, repeatable
 * one.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record ScheduleStartGate(
    string Name,
    NativeRuleExpression RefusesWhen,
    string Reason,
    int? TcMessage,
    bool Retries);

/// <summary>
/// Carries a gate's name, reason, message and retry flag, but not its expression.
/// </summary>
internal sealed record ScheduleStartGateVerdict(
    string Gate,
    string Reason,
    int? TcMessage,
    bool Retries);

internal sealed record ScheduleStartFacts(
    bool? EditMode,
    bool? AllLocked,
    bool? Decommissioned,
    string? StartCondition,
    bool? StartOldestTrain,
    int Pending,
    int? PendingLimit)
{
    internal NativeRuleExpressionContext ToContext()
    {
        // The context has three records: railroad, schedules and schedule. Unknown facts become
        // Null instead of a default value, while Pending is always a number.
        return NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
            [
                new KeyValuePair<string, NativeRuleExpressionValue>(
                    "railroad",
                    NativeRuleExpressionValue.Record([new("editMode", Boolean(EditMode))])),
                new KeyValuePair<string, NativeRuleExpressionValue>(
                    "schedules",
                    NativeRuleExpressionValue.Record(
                    [
                        new("allLocked", Boolean(AllLocked)),
                        new("pending", NativeRuleExpressionValue.Number(Pending)),
                        new("pendingLimit", PendingLimit is { } limit
                            ? NativeRuleExpressionValue.Number(limit)
                            : NativeRuleExpressionValue.Null),
                    ])),
                new KeyValuePair<string, NativeRuleExpressionValue>(
                    "schedule",
                    NativeRuleExpressionValue.Record(
                    [
                        new("decommissioned", Boolean(Decommissioned)),
                        new("startCondition", String(StartCondition)),
                        new("startOldestTrain", Boolean(StartOldestTrain)),
                    ])),
            ]));
    }

    /// <summary>
    /// A null fact stays Null rather than becoming false.
    /// </summary>
    internal static NativeRuleExpressionValue Boolean(bool? value)
        => value is { } known ? NativeRuleExpressionValue.Boolean(known) : NativeRuleExpressionValue.Null;

    internal static NativeRuleExpressionValue String(string? value)
        => value is null ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.String(value);
}

internal abstract class ScheduleStartRandom
{
    internal abstract uint Next();

    internal static ScheduleStartRandom Seeded(int seed) => new Repeatable(seed);

    internal static ScheduleStartRandom Shared { get; } = new Railroad();

    private sealed class Railroad : ScheduleStartRandom
    {
        internal override uint Next()
            => unchecked((uint)System.Random.Shared.NextInt64(0, (long)uint.MaxValue + 1));
    }

    private sealed class Repeatable(int seed) : ScheduleStartRandom
    {
        /// <summary>
        /// A System.Random instance is not thread-safe, so every call takes the lock. The same seed
        /// gives the same sequence.
        /// </summary>
        private readonly System.Random random = new(seed);
        private readonly object gate = new();

        internal override uint Next()
        {
            lock (gate)
            {
                return unchecked((uint)random.NextInt64(0, (long)uint.MaxValue + 1));
            }
        }
    }
}
