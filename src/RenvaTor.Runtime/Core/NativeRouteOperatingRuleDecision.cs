/*
 * Holds one route operating-rule outcome: whether it is allowed and why, with its provenance,
 * evidence and work count.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;
internal sealed record NativeRouteOperatingRuleDecision(
    bool Allowed,
    string Reason,
    NativeRouteOperatingRuleProvenance Provenance,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    int Work);
