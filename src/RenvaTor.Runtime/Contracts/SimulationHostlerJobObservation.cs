/*
 * Holds an immutable snapshot of one hostler job, pairing its plan with stage, track position,
 * service records, operator assignment, events and the actions currently allowed.
 */
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the ImmutableArray members by underlying array reference, not by
/// element contents.
/// </summary>
public sealed record SimulationHostlerJobObservation(
    System.Guid HostlerJobId,
    System.Guid TrainId,
    SimulationHostlerPlan Plan,
    string Stage,
    System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> Equipment,
    bool AtServiceTrack,
    bool AtReadyTrack,
    System.Collections.Immutable.ImmutableArray<SimulationHostlerServiceObservation> Services,
    System.Guid? AssignedOperatorId,
    long AssignmentGeneration,
    bool AssignmentRequired,
    System.Collections.Immutable.ImmutableArray<SimulationHostlerEvent> Events,
    System.Collections.Immutable.ImmutableArray<string> AllowedActions,
    string Reason);
