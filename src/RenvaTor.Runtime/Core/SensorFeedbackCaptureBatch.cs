using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The transitions drained from a capture since the last drain, whether both watched inputs are still
/// held by the tenures the capture began under, and why the capture ended if it has.
/// </summary>
internal sealed record SensorFeedbackCaptureBatch(
    SensorFeedbackCaptureScope Scope,
    ImmutableArray<SensorFeedbackTransition> Events,
    long LastSequence,
    bool InputsCurrent,
    string? TerminalReason);
