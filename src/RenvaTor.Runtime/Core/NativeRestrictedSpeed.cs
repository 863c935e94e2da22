using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Compiler-owned requirement after invocation idempotency, source identity, and ordering are known.</summary>
internal sealed record NativeRestrictedRequirement(
 Guid RuleId, Guid? RulebookId, Guid? OverrideId, string TriggerType, NativeRestrictedSpeedParameters Parameters, string ActionParamsJson,
 NativeOperatingRuleEvidence Evidence, NativeOperatingRuleInvocation Invocation, string RuleNumber, string Name, string Citation, string Edition, string Era, string Jurisdiction);

/// <summary>Fact envelope for restricted-speed trigger evaluation.</summary>
internal sealed record NativeRestrictedRuleFacts(
 string TriggerType,
 Guid TargetId,
 NativeRuleExpressionContext Context)
{
 /// <summary>
 /// Signal facts always carry the fixed trigger type "SignalAspectChanged" and target the signal's
 /// own id. The expression context is built at the caller's given time, so evaluating the same
 /// signal at another instant can yield different facts.
 /// </summary>
 internal static NativeRestrictedRuleFacts FromSignal(NativeSignalRuleFacts signal, DateTimeOffset at)
  => new("SignalAspectChanged", signal.SignalId, signal.ToContext(at));
}

/// <summary>Per-train restricted-speed output in exact movement authority order.</summary>
internal sealed record NativeRestrictedSpeedDecision(bool? Matched, string Reason,
 NativeTrainMovementSourceProvenance Provenance,
 ImmutableArray<NativeRestrictedRequirement> Requirements,
 ImmutableArray<NativeOperatingRuleEvidence> Evidence,
 ImmutableArray<NativeOperatingRuleInvocation> Invocations,
 int Work);
