/*
 * Pairs turnout speed facts with the rule scope used to evaluate them.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

internal sealed record NativePhysicalTurnoutSpeedScope(NativeTurnoutSpeedFacts Facts, NativeRuleScope Scope);
