/*
 * Holds a notice outcome as two independent target flags plus severity, rule number and unresolved
 * text.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeSafetyNoticeDecision(
    bool Throttle,
    bool Dispatcher,
    string Severity,
    string RuleNumber,
    string Unresolved
)
{
    internal const string Alert = "alert";
    internal const string Notice = "notice";

    /// <summary>
    /// False only when both flags are false.
    /// </summary>
    internal bool Anywhere => Throttle || Dispatcher;

    internal NativeSafetyRuleProvenance? Provenance { get; init; }

    internal ImmutableArray<NativeOperatingRuleEvidence> Evidence { get; init; } = [];
}
