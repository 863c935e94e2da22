
namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Observed-only input to the deterministic physical schedule brake law.
/// </summary>
internal sealed record NativePhysicalScheduleBrakeInput(
    DateTimeOffset Now,
    NativePhysicalPositionEstimate Position,
    int CruiseSpeedStep,
    int CompletedAppliedStep,
    bool CompletedForward,
    BlockOccupancyState Target,
    Guid? AttributedTrainId,
    NativePhysicalScheduleDetectorTransition? Detector = null)
{
    internal Guid? AcceptedZeroDispatchId { get; init; }

    internal DateTimeOffset? AcceptedZeroAtUtc { get; init; }

    internal NativeTrainMotionContext? Motion { get; init; }

    internal SoftwareConsistDefinition? Consist { get; init; }

    internal bool DarkDestination { get; init; }

    internal bool DarkHeld { get; init; }

    internal double? DarkEntryMm { get; init; }

    internal long DarkTick { get; init; }

    internal bool ComposedDestination { get; init; }

    internal int? SafetyCeilingStep { get; init; }
}

/// <summary>
/// Non-ledger progress record derived from observed physical inputs.
/// </summary>
/// <remarks>
/// <see cref="Latched"/> is the sole position-estimate eligibility anchor.
/// This is the plant's estimate, not operational evidence.
/// </remarks>
internal sealed record NativePhysicalScheduleBrakeProgress(
    int DesiredSpeedStep,
    bool Latched,
    bool Braking,
    bool Settled,
    bool ArrivalEligible,
    double? EstimatedDistanceFromReferenceMm,
    double? RemainingToStopMm,
    double? BrakeArmFromReferenceMm,
    bool StoppingDistanceMeasured,
    NativePhysicalScheduleDetectorTransition? Entry,
    NativePhysicalScheduleAnchor? AnchorSuggestion,
    string? Reason)
{
    /// <summary>
    /// Reads Latched directly instead of keeping its own flag, so "position estimated" and
    /// "latched" can never disagree within one progress record.
    /// </summary>
    internal bool PositionEstimated => Latched;

    /// <summary>
    /// A null remaining distance gives false, and so does exactly zero. Only a strictly negative
    /// distance counts as past the stop point, so a train halted precisely on the point is not
    /// reported as past it.
    /// </summary>
    internal bool EstimatedPastStop =>
        RemainingToStopMm is { } remaining && remaining < 0;
}
