using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationBaggageValidation
{
    static bool Same<T>(T left, T right) => SimulationMixedConductorValidation.Same(left, right);

    public static bool IsValid(SimulationConductorJobObservation child, SimulationEngineerJobObservation parent, SimulationSessionSnapshot? session = null) =>
        IsValid(child, parent, session?.SessionId, session?.CompletedTick, false);

    static bool EmptyEvent(SimulationBaggageEvent entry) =>
        entry.CheckId is null && entry.RollingStockId is null && entry.LegIndex is null && entry.Evidence is null &&
        entry.PresentedCheckNumber is null;

    static bool ValidCheck(SimulationBaggageCheck check, SimulationPassengerWork passenger)
    {
        var book = passenger.TicketBooks.FirstOrDefault(row => row.TicketBookId == check.TicketBookId);
        var ticket = book?.Tickets.FirstOrDefault(row => row.TicketId == check.TicketId);
        return check.CheckId != Guid.Empty && SimulationBaggageProtocol.ValidCheck(new(
                check.TicketBookId,
                check.TicketId,
                check.CheckNumber,
                check.Pieces,
                check.Description)) &&
            ticket is not null && ticket.GroupId == check.GroupId && ticket.Count == check.AcceptedPassengerCount &&
            ticket.BoardLegIndex == check.OriginLegIndex && ticket.AlightLegIndex == check.DestinationLegIndex;
    }

    static bool ValidTicketTenure(SimulationBaggageEvent entry, SimulationPassengerWork passenger)
    {
        var book = passenger.TicketBooks.FirstOrDefault(row => row.TicketBookId == entry.Check.TicketBookId);
        // TicketBookSequence is a 1-based count of book events: 3 means the first three events are
        // examined, so 0, negative, missing or past the end fails.
        if (book is null || entry.TicketBookSequence is not > 0 || entry.TicketBookSequence > book.Events.Length) return false;
        var history = book.Events.Take((int)entry.TicketBookSequence!.Value).ToArray();
        // Only the latest claim, release or reconcile event up to that point decides tenure; other
        // event kinds are skipped, so a later release before the sequence voids an earlier claim.
        var current = history.LastOrDefault(row => row.Kind is "claimed" or "released" or "reconciled");
        return current is { Kind: "claimed" } && current.OperatorId == entry.OperatorId &&
               current.SessionId == entry.SessionId && current.AssignmentGeneration == entry.AssignmentGeneration &&
               history.Any(row => row.Kind == "issued" && row.Ticket?.TicketId == entry.Check.TicketId);
    }

    static bool ValidLocations(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        SimulationBaggageWork work,
        bool physicalWork)
    {
        // Each location's car must have exactly one capacity row and vice versa; ordering both
        // lists makes the comparison independent of list order and still counts duplicates.
        if (!work.Locations.Select(row => row.Equipment.RollingStockId).Order().SequenceEqual(work.Capacity.Select(row => row.RollingStockId).Order()))
            return false;
        foreach (var row in work.Locations)
        {
            // A tenure row is physical work on a real train with no cut, leg or footprint; only
            // such rows skip the footprint span check and match the child's equipment by id alone.
            var tenure = physicalWork && row.TrainId is { } tenureTrain && tenureTrain != Guid.Empty &&
                row.CutId is null && row.ServiceLegIndex is null && row.Footprint.IsDefaultOrEmpty;
            if (!SimulationFormationValidation.ValidEquipment(row.Equipment) || row.Equipment.IsLocomotive ||
                !tenure && !SimulationPassengerCoachValidation.ValidSpans(row.Footprint) ||
                row.TrainId is null == row.CutId is null || row.TrainId == Guid.Empty ||
                row.CutId == Guid.Empty || row.ServiceLegIndex < -1 || row.ServiceLegIndex >= parent.LegCount ||
                row.ReservedConductorJobId != (child.Stage is "completed" or "cancelled" ? null : child.ConductorJobId) ||
                row.LoadedPieces != work.Items.Where(item => item.Stage == "loaded" && item.RollingStockId == row.Equipment.RollingStockId)
                    .Sum(item => item.Check.Pieces) ||
                row.HandlingOpen != work.Handling.Any(handling => handling.RollingStockId == row.Equipment.RollingStockId && handling.Open))
                return false;
            if (row.CutId is { } cutId)
            {
                var cut = child.Passenger.ParkedCuts.FirstOrDefault(cut => cut.CutId == cutId);
                // A car parked in a cut must belong to that cut, share its footprint and must not
                // also appear in the train's equipment.
                if (cut is null || !cut.CarIds.Contains(row.Equipment.RollingStockId) ||
                    !row.Footprint.SequenceEqual(cut.Footprint) || row.ServiceLegIndex is not null && row.ServiceLegIndex != cut.LegIndex ||
                    child.Equipment.Any(unit => unit.RollingStockId == row.Equipment.RollingStockId))
                    return false;
            }
            else if (row.TrainId != child.TrainId || (tenure ? !child.Equipment.Any(unit => unit.RollingStockId == row.Equipment.RollingStockId && !unit.IsLocomotive) :
                     !child.Equipment.Contains(row.Equipment)))
                return false;
        }
        return true;
    }
}
