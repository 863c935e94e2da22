using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Fail-closed result from the native train-movement rulebook surface.
/// The adapter can safely clone a corpus-only action, or feed the arrival-time
/// simulation facts into simulation-owned command mutation, without surfacing
/// name-only rule catalogues or unsupported action names.
/// </summary>
internal sealed record NativeTrainMovementDecision(
    bool? Rejected,
    string? Reason,
    NativeTrainMovementSourceProvenance Provenance,
    NativeTrainMovementFacts Facts,
    DateTimeOffset OperatingTimeUtc,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    ImmutableArray<NativeTrainMovementAction> Actions,
    NativeOperatingRuleInvocation Invocation,
    int Work,
    NativeSimulationTrainMovementFacts? SimulationFacts = null);
