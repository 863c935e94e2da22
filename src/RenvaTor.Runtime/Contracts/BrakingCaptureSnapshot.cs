/*
 * Immutable record describing one braking capture run at a given revision: its status, timing,
 * load evidence, outcome flags and optional observation.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record BrakingCaptureSnapshot(
    BrakingCaptureScope Scope,
    Guid RunId,
    long Revision,
    string Status,
    string Reason,
    Guid SourceVariantId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    bool TrainForward,
    BrakingLoadEvidence Load,
    string ReferenceLabel,
    bool Completed,
    bool Retained,
    bool Saved,
    Guid? ObservationId,
    LocomotiveBrakingObservationSummary? Observation)
{
    /// <summary>
    /// Sits outside the positional parameters, so it stays false unless set by an object
    /// initializer or with-expression, yet still counts in record equality.
    /// </summary>
    public bool RuntimeObservedStand { get; init; }
}
