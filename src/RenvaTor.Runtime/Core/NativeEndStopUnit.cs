namespace RenvaTor.Runtime.Core;

internal enum NativeEndStopOutcome
{
    Standing,
    Stopped,
    AlreadyStopped,
    HeldElsewhere,
    Unconfirmed,
    Failed,
}

/// <summary>
/// What an end stop did to one unit of a train: the unit's command target, the outcome, the
/// reason when it was not a clean stop, and whether the stop came from the emergency fallback.
/// </summary>
internal sealed record NativeEndStopUnit(
    NativeManualUnitCommand Target,
    NativeEndStopOutcome Outcome,
    string? Reason,
    bool StoppedByFallback);
