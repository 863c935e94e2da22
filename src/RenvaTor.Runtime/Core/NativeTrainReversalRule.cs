using System;
using System.Collections.Generic;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Trigger and action names of the native rule that decides when a train may reverse.
/// </summary>
public static class TrainReversalActions
{
    /// <summary>
    /// Hook matches only this trigger paired with Permit; Family accepts any action beginning with
    /// Prefix, so "reversal.check" is in the family but is not a hook.
    /// </summary>
    public const string Trigger = "BeforeTrainReversal";
    public const string Prefix = "reversal.";
    public const string Permit = Prefix + "permit";

    /// <summary>True only <c>(BeforeTrainReversal, reversal.permit)</c> is a native action hook.</summary>
    public static bool Hook(string trigger, string action)
        => trigger == Trigger && action == Permit;

    /// <summary>True when an action belongs to the native train-reversal family.</summary>
    public static bool Family(string action) => action is not null && action.StartsWith(Prefix, StringComparison.Ordinal);
}

/// <summary>
/// Rule-owned parameters for native train reversal: the recorded reason.
/// </summary>
public sealed record NativeTrainReversalParameters(string Reason)
{
    /// <summary>
    /// Kept equal to the 512 limit the compiler enforces.
    /// </summary>
    public const int MaximumReasonLength = 512;
}

/// <summary>
/// Scalar facts supplied for one rule. Booleans and numbers are nullable where the subject's own
/// record does not state the answer.
/// </summary>
internal sealed record NativeTrainReversalFacts(
    string Kind,
    Guid TrainId,
    NativeTrainType TrainType,
    string MakeUpSource,
    bool? StatedMayReverse,
    bool? AllPowered,
    bool? PoweredAtBothEnds,
    int? CarCount,
    int LocomotiveCount,
    bool EnginesKnown,
    bool LightEngine,
    double? LengthMm)
{
    /// <summary>A copy for another kind of action over the same subject.</summary>
    internal NativeTrainReversalFacts As(string kind) => this with { Kind = kind };

    /// <summary>
    /// Builds the evaluation record; unknown booleans and an unknown car count become Null rather
    /// than false or zero, so a rule can tell "not stated" from "no". LocomotiveCount, EnginesKnown
    /// and LightEngine are always concrete values. LengthMm is not exposed to rules; it only
    /// reaches the allowance.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset at)
    {
        NativeRuleExpressionValue Flag(bool? value)
            => value is { } known ? NativeRuleExpressionValue.Boolean(known) : NativeRuleExpressionValue.Null;

        // The Guid uses the "D" format, for example 00000000-0000-0000-0000-000000000000:
        // hyphenated, without braces.
        return NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
            [
                KeyValuePair.Create("reversal", NativeRuleExpressionValue.Record(
                [
                    KeyValuePair.Create("kind", NativeRuleExpressionValue.String(Kind)),
                ])),
                KeyValuePair.Create("train", NativeRuleExpressionValue.Record(
                [
                    KeyValuePair.Create("id", NativeRuleExpressionValue.String(TrainId.ToString("D"))),
                    KeyValuePair.Create("type", NativeRuleExpressionValue.String(TrainType.ToString())),
                    KeyValuePair.Create("makeUpSource", NativeRuleExpressionValue.String(MakeUpSource)),
                    KeyValuePair.Create("statedMayReverse", Flag(StatedMayReverse)),
                    KeyValuePair.Create("allPowered", Flag(AllPowered)),
                    KeyValuePair.Create("poweredAtBothEnds", Flag(PoweredAtBothEnds)),
                    KeyValuePair.Create("carCount", CarCount is { } cars ? NativeRuleExpressionValue.Number(cars) : NativeRuleExpressionValue.Null),
                    KeyValuePair.Create("locomotiveCount", NativeRuleExpressionValue.Number(LocomotiveCount)),
                    KeyValuePair.Create("enginesKnown", NativeRuleExpressionValue.Boolean(EnginesKnown)),
                    KeyValuePair.Create("lightEngine", NativeRuleExpressionValue.Boolean(LightEngine)),
                ])),
            ]),
            at);
    }
}

/// <summary>Evidence, or refusal, for whether the rule lets a train reverse.</summary>
internal sealed record NativeTrainReversalDecision(bool Permitted, string RuleNumber, string Reason, string Refusal)
{
    /// <summary>The run-to-reversal allowance for this decision, carrying the train's length when permitted.</summary>
    internal RunToReversalAllowance Allowance(double? lengthMm)
        => Permitted
            ? new RunToReversalAllowance(true, lengthMm)
            : RunToReversalAllowance.None with { Refusal = Refusal };
}
