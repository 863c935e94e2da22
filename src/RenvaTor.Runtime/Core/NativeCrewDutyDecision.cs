/*
 * Declares an immutable positional record that bundles a match outcome with the facts, time,
 * invocation and evidence behind it.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Matched is a nullable bool, so it can hold null as well as true or false.
/// </summary>
internal sealed record NativeCrewDutyDecision(bool? Matched,string Reason,NativeCrewDutyFacts Facts,DateTimeOffset OperatingTimeUtc,NativeOperatingRuleInvocation Invocation,ImmutableArray<NativeOperatingRuleEvidence> Evidence,int Work);
