using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Typed, facility-free location facts for one attachable passenger coach.</summary>
public sealed record SimulationPassengerCoachLocation(
    SimulationConductorEquipment Equipment,
    Guid? TrainId,
    Guid? CutId,
    int? ServiceLegIndex,
    ImmutableArray<SimulationPassengerTrackSpan> Footprint,
    int? Onboard,
    Guid? ReservedConductorJobId,
    bool SecuredForPickup);
