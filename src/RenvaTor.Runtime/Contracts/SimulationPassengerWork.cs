/*
 * Immutable snapshot of passenger work: capacity, group progress, cleared stops, onboard and seat
 * counts and the current stop's leg index, with optional init-only extras set through object
 * initializers.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationPassengerWork(
    ImmutableArray<SimulationPassengerCapacity> Capacity,
    ImmutableArray<SimulationPassengerProgress> Groups,
    ImmutableArray<int> ClearedStops,
    int Onboard,
    int Seats,
    int? CurrentStopLegIndex)
{
    /// <summary>
    /// Initialized to Empty so an omitted value enumerates as zero items, since a default
    /// ImmutableArray throws on enumeration.
    /// </summary>
    public ImmutableArray<SimulationPassengerParkedCut> ParkedCuts { get; init; } =
        ImmutableArray<SimulationPassengerParkedCut>.Empty;

    public ImmutableArray<SimulationPassengerCoachLocation> CoachLocations { get; init; } =
        ImmutableArray<SimulationPassengerCoachLocation>.Empty;

    /// <summary>
    /// No initializer, so an omitted Baggage holds its type's default value.
    /// </summary>
    public SimulationBaggageWork Baggage { get; init; }

    public int? SecuredForSwitchingLegIndex { get; init; }

    public ImmutableArray<SimulationStationPassengerWork> Stations { get; init; } =
        ImmutableArray<SimulationStationPassengerWork>.Empty;

    public ImmutableArray<SimulationTicketBookWork> TicketBooks { get; init; } =
        ImmutableArray<SimulationTicketBookWork>.Empty;
}
