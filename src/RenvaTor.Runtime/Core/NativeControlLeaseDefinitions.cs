/*
 * Defines lease parameters with their allowed bounds and the resolved terms record that carries
 * them. The terms record is in one of three states: parameters with a rule number, a legacy result
 * meaning no lease hook applies, or a refusal with a reason code.
 */
namespace RenvaTor.Runtime.Core;

public sealed record NativeControlLeaseParameters(
    int LapseMs,
    int HandoverMs,
    string OnLapse,
    string Reason)
{
    /// <summary>
    /// The parameter compiler checks these same ranges with its own literal values, so changing a
    /// bound here does not change what it accepts.
    /// </summary>
    public const int MinimumLapseMs = 1000;
    public const int MaximumLapseMs = 120000;
    public const int MinimumHandoverMs = 0;
    public const int MaximumHandoverMs = 120000;
    public const int MaximumReasonLength = 200;
}

internal sealed record NativeControlLeaseTerms(
    bool Resolved,
    bool Legacy,
    int LapseMs,
    int HandoverMs,
    string OnLapse,
    string Reason,
    string? RuleNumber,
    string? Unresolved)
{
    internal const string RuleUnresolved = "safety_lease_rule_unresolved";
    internal const string StopNeedsATrain = "safety_lease_stop_needs_a_train";

    internal NativeSafetyRuleProvenance? Provenance { get; init; }
    internal System.Collections.Immutable.ImmutableArray<NativeOperatingRuleEvidence> Evidence { get; init; } =
        System.Collections.Immutable.ImmutableArray<NativeOperatingRuleEvidence>.Empty;

    internal static NativeControlLeaseTerms Terms(NativeControlLeaseParameters terms, string ruleNumber) =>
        new(true, false, terms.LapseMs, terms.HandoverMs, terms.OnLapse, terms.Reason, ruleNumber, null);
    /// <summary>
    /// Legacy is true and Unresolved is null here, whereas Refused leaves Legacy false and stores
    /// the reason in Unresolved.
    /// </summary>
    internal static NativeControlLeaseTerms NoLeaseHook() => new(false, true, 0, 0, "", "", null, null);
    internal static NativeControlLeaseTerms Refused(string reason, string? ruleNumber = null) =>
        new(false, false, 0, 0, "", "", ruleNumber, reason);
}
