/*
 * Immutable outcome record in which Allowed holds exactly when Reason is null.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeSafetyBrakingDecision(string? Reason, string? RuleNumber, string? Unresolved)
{
    /// <summary>
    /// Any non-null Reason, even an empty string, makes the outcome disallowed.
    /// </summary>
    internal bool Allowed => Reason is null;

    internal NativeSafetyRuleProvenance? Provenance { get; init; }

    internal System.Collections.Immutable.ImmutableArray<NativeOperatingRuleEvidence> Evidence { get; init; } =
        [];
}
