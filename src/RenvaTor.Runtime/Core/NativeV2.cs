/*
 * Declares immutable records that carry the outcome of checking operating rules against a turnout
 * move: one record per rule action and one overall decision with its facts, evidence and
 * invocation.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Identifies the rule or override behind one action and keeps its parameters as raw JSON text with
/// the evidence that matched.
/// </summary>
internal sealed record NativeTurnoutMovementAction(
    Guid RuleId,
    Guid? RulebookId,
    Guid? OverrideId,
    string RuleNumber,
    string Name,
    string Citation,
    string Edition,
    string Era,
    string Jurisdiction,
    string ActionParamsJson,
    string AuthoredReason,
    string Remediation,
    NativeOperatingRuleEvidence Evidence);

/// <summary>
/// Rejected is nullable, so a decision can hold a reason, facts and actions without a yes-or-no
/// verdict.
/// </summary>
internal sealed record NativeTurnoutMovementDecision(
    bool? Rejected,
    string Reason,
    NativeTurnoutMovementSourceProvenance Provenance,
    NativeTurnoutMovementFacts Facts,
    DateTimeOffset OperatingTimeUtc,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    ImmutableArray<NativeTurnoutMovementAction> Actions,
    NativeOperatingRuleInvocation Invocation,
    int Work);
