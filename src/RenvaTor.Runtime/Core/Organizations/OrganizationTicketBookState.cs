/*
 * Immutable ticket book state whose every property is marked JsonRequired, so deserialization
 * fails when any property is absent from the JSON.
 */
#nullable enable

using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// LastAssignedOperatorId must still be present in the JSON, but its value may be null.
/// </summary>
internal sealed record OrganizationTicketBookState(
    [property: JsonRequired] Guid TicketBookId,
    [property: JsonRequired] Guid StationJobId,
    [property: JsonRequired] long AcceptedReportSequence,
    [property: JsonRequired] int LegIndex,
    [property: JsonRequired] SimulationTicketTariff Tariff,
    [property: JsonRequired] ImmutableArray<Guid> GroupIds,
    [property: JsonRequired] string Stage,
    [property: JsonRequired] Guid? LastAssignedOperatorId,
    [property: JsonRequired] long AssignmentGeneration,
    [property: JsonRequired] ImmutableArray<SimulationPassengerTicket> Tickets,
    [property: JsonRequired] SimulationTicketReconciliation Reconciliation,
    [property: JsonRequired] ImmutableArray<SimulationTicketBookEvent> Events);
