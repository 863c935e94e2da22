namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>The aspect a signal head shows, from most to least restrictive.</summary>
public enum SignalAspect
{
    Stop,
    Restricting,
    Approach,
    ApproachMedium,
    ApproachLimited,
    AdvanceApproach,
    LimitedClear,
    Clear,
}
