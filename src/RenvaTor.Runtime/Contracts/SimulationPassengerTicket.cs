/*
 * Immutable record of one ticket: group, passenger count, board and alight leg indices, fare and
 * validation state.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationPassengerTicket(
    Guid TicketId,
    Guid GroupId,
    int Count,
    int BoardLegIndex,
    int AlightLegIndex,
    decimal TotalFare,
    string? CollectionEvidence,
    bool Validated);
