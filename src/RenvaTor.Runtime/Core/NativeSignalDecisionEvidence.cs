/*
 * Three records pair calculation evidence with what it produced: a signal result, an optional
 * progression rule, or an optional speed class, the last two with an optional refusal reason.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeSignalCalculationObserved(
    SignalCalculationResult Result,
    NativeSignalCalculationEvidence Evidence);

internal sealed record NativeSignalProgressionSelection(
    SignalProgressionRule? Rule,
    NativeSignalCalculationEvidence Evidence,
    string? RefusalReason);

internal sealed record NativeSignalDivergingSpeedDecision(
    string? SpeedClass,
    NativeSignalCalculationEvidence Evidence,
    string? RefusalReason);
