/*
 * Holds one train's mechanic state at a revision: equipment, work, conditions and protections,
 * plus create permission with its reason, a movement refusal and an optional speed cap.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationMechanicSnapshot(
    Guid SessionId,
    Guid TrainId,
    long Revision,
    long SavedRevision,
    ImmutableArray<SimulationConductorEquipment> Equipment,
    ImmutableArray<SimulationMechanicWork> Work,
    ImmutableArray<SimulationMechanicCondition> Conditions,
    ImmutableArray<SimulationMechanicProtection> Protections,
    bool CanCreate,
    string CreateReason,
    string MovementRefusal,
    double? MaximumSpeedMph);
