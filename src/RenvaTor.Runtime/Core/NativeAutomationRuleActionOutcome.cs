/*
 * Immutable result of an automation rule action: a status string, which the constants below name
 * values for, an optional reason and correlation id, plus requested function macros.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationRuleActionOutcome(string Status, string? Reason = null, Guid? CorrelationId = null)
{
    internal const string Refused = "refused";
    internal const string NoChange = "no-change";
    internal const string Committed = "committed";
    internal const string Pending = "pending";
    internal const string Running = "running";
    /// <summary>
    /// Starts as an empty array rather than a default ImmutableArray, so readers can enumerate it
    /// unless an initializer sets default.
    /// </summary>
    internal ImmutableArray<NativeFunctionMacroRequest> FunctionMacros { get; init; } = ImmutableArray<NativeFunctionMacroRequest>.Empty;
}
