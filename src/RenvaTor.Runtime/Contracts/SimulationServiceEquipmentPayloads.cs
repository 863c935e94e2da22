using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Immutable location, occupancy, and handling state for one service unit.</summary>
public sealed record SimulationServiceEquipmentLocation(
    SimulationConductorEquipment Equipment,
    Guid? TrainId,
    Guid? CutId,
    int? ServiceLegIndex,
    ImmutableArray<SimulationPassengerTrackSpan> Footprint,
    Guid? ReservedConductorJobId,
    bool SecuredForPickup,
    bool BaggageHandlingOpen,
    bool CargoHandlingOpen,
    int LoadedPieces,
    int? MaximumPieces);

/// <summary>Immutable passenger-service equipment work.</summary>
public sealed record SimulationServiceEquipmentWork(
    ImmutableArray<SimulationServiceParkedCut> ParkedCuts,
    ImmutableArray<Guid> UnsecuredUnitIds,
    ImmutableArray<SimulationServiceEquipmentLocation> Locations);
