/*
 * Immutable record reporting whether an invocation was allowed, the reason, supporting evidence
 * and a work count.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Record equality compares Evidence by its backing array reference, not element by element.
/// </summary>
internal sealed record NativeOperatingRuleDecision(
    bool Allowed,
    string Reason,
    NativeOperatingRuleInvocation Invocation,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    int Work);
