/*
 * Carries the facts a speed warning rule is judged on, checks them, and turns them into the record
 * a rule expression is evaluated against. Refusal returns null for acceptable facts and a single
 * reason code otherwise. ToContext does no checking of its own. The decision record bundles the
 * match result, reason, facts, outcomes, evidence, invocations and a work count.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeSpeedWarningDecision(
    bool? Matched, string? Reason, NativeTrainMovementSourceProvenance Provenance,
    NativeSpeedWarningFacts Facts, ImmutableArray<NativeSpeedWarningOutcome> Outcomes,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    ImmutableArray<NativeOperatingRuleInvocation> Invocations, int Work);

internal sealed record NativeSpeedWarningFacts(
    Guid TrainId, Guid BlockId, decimal? CurrentSpeedMph, string? SpeedProvenance,
    decimal? BlockSpeedLimitMph, DateTimeOffset ObservedAtUtc, long ObservationVersion)
{
    // A stated speed and its provenance must come together.
    internal string? Refusal()
    {
        // A null speed or limit makes the less-than-zero test false, so absent values pass, while
        // an empty train or block id fails.
        if (TrainId == Guid.Empty || BlockId == Guid.Empty || CurrentSpeedMph < 0 || BlockSpeedLimitMph < 0 ||
            (CurrentSpeedMph is null) != (SpeedProvenance is null)) return "speed_warning_rule_facts_invalid";
        // Only the two model provenances are accepted, and every failure shares one reason code.
        if (SpeedProvenance is not null and not ("physical-model" or "simulation-model")) return "speed_warning_rule_facts_invalid";
        // The observation time must be a real UTC value, so MinValue or any non-zero offset is
        // refused, as is a negative version.
        return ObservedAtUtc != DateTimeOffset.MinValue && ObservedAtUtc.Offset == TimeSpan.Zero && ObservationVersion >= 0
            ? null : "speed_warning_rule_facts_invalid";
    }

    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingAt)
    {
        // Ids are written in the hyphenated D format, 36 characters with dashes.
        var train = new Dictionary<string, NativeRuleExpressionValue> { ["id"] = NativeRuleExpressionValue.String(TrainId.ToString("D")) };
        var block = new Dictionary<string, NativeRuleExpressionValue> { ["id"] = NativeRuleExpressionValue.String(BlockId.ToString("D")) };
        var observation = new Dictionary<string, NativeRuleExpressionValue> { ["version"] = NativeRuleExpressionValue.Number(ObservationVersion) };
        // A branch is present only when stated, never a default.
        if (CurrentSpeedMph is { } speed) train["speed"] = NativeRuleExpressionValue.Number(speed);
        if (BlockSpeedLimitMph is { } limit) block["speedLimit"] = NativeRuleExpressionValue.Number(limit);
        if (SpeedProvenance is not null) observation["speedProvenance"] = NativeRuleExpressionValue.String(SpeedProvenance);
        // The root record always has train, block and observation branches, and operatingAt is
        // passed to Create alongside it.
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record([
            new("train", NativeRuleExpressionValue.Record(train)),
            new("block", NativeRuleExpressionValue.Record(block)),
            new("observation", NativeRuleExpressionValue.Record(observation))
        ]), operatingAt);
    }
}
