/*
 * Decides whether a conductor row's baggage work agrees with its passenger work, its engineer job
 * and the session, and whether an acknowledged baggage command shows up in a snapshot.
 * MatchesAcknowledgement finds the conductor row and its engineer job, then hands them to IsValid.
 * IsValid checks structure first, then uses ValidCheck for checks, ValidTicketTenure for issue
 * events and ValidLocations for per-car positions. Every method is a predicate that returns false
 * at the first rule that fails and changes nothing.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationBaggageValidation
{
    static bool Same<T>(T left, T right) => SimulationMixedConductorValidation.Same(left, right);

    /// <summary>
    /// Passes the session's id and completed tick, so a null session leaves event ticks checked
    /// only for being non-negative. It also passes physicalWork as false, so tenure-style location
    /// rows are never accepted through this overload.
    /// </summary>
    public static bool IsValid(SimulationConductorJobObservation child, SimulationEngineerJobObservation parent, SimulationSessionSnapshot? session = null) =>
        IsValid(child, parent, session?.SessionId, session?.CompletedTick, false);

    /// <summary>
    /// The baggage work of a conductor row: its own job id, a valid capacity plan, unique checks
    /// that stand on the passenger work's tickets and ride only capacity cars, handling on capacity
    /// cars and legs of the engineer job, a consistent assignment, known actions, valid locations,
    /// and events numbered 1, 2, 3 whose ticks from the given session do not pass its completed
    /// tick. Create, claim and release events carry no check data; an issue event carries a valid
    /// check on a ticket book its operator held.
    /// </summary>
    public static bool IsValid(SimulationConductorJobObservation child, SimulationEngineerJobObservation parent,
        Guid? sessionId, long? completedTick, bool physicalWork)
    {
        // A row with no passenger work, or passenger work without baggage, counts as valid:
        // missing baggage is not an error.
        if (child.Passenger?.Baggage is not { } work) return true;
        var passenger = child.Passenger;
        // Default immutable arrays would throw on Length or enumeration, so they are rejected
        // before any of the LINQ checks below run.
        if (work.Capacity.IsDefault || work.Items.IsDefault || work.Handling.IsDefault || work.Locations.IsDefault ||
            work.AllowedActions.IsDefault || work.Events.IsDefault)
            return false;
        // Car ids of the capacity plan, skipping null rows; item cars and handling rows must name
        // one of these cars.
        var units = work.Capacity.Where(row => row is not null).Select(row => row.RollingStockId).ToHashSet();
        // The && order matters: the Items.All test proves each item and check is non-null before
        // the Distinct step reads CheckId. Three items with check ids A, B, A give two distinct
        // ids against a length of three, so the row fails. Leg indexes run from -1 to LegCount -
        // 1. An event tick is limited only when the session id and completed tick are both known
        // and the event belongs to that session.
        return work.BaggageJobId != Guid.Empty && work.BaggageJobId != child.ConductorJobId && work.BaggageJobId != parent.JobId &&
            SimulationBaggageProtocol.ValidPlan(new SimulationBaggagePlan(work.Capacity)) &&
            work.Items.Length <= SimulationBaggageProtocol.MaximumChecks &&
            work.Items.All(item => item is not null && item.Check is not null && ValidCheck(item.Check, passenger) &&
                !string.IsNullOrEmpty(item.Stage) && (item.RollingStockId is not { } car || units.Contains(car))) &&
            work.Items.Select(item => item.Check.CheckId).Distinct().Count() == work.Items.Length &&
            work.Handling.All(row => row is not null && units.Contains(row.RollingStockId) &&
                row.LegIndex >= -1 && row.LegIndex < parent.LegCount) &&
            work.AssignedOperatorId != Guid.Empty && work.AssignmentGeneration is >= 0 and < long.MaxValue &&
            (work.AssignedOperatorId is null || work.AssignmentGeneration > 0) &&
            work.AllowedActions.All(SimulationBaggageProtocol.IsAction) &&
            ValidLocations(child, parent, work, physicalWork) &&
            work.Events.Length <= SimulationBaggageProtocol.MaximumEvents &&
            work.Events.Select((entry, index) => (entry, index)).All(pair => pair.entry is { } entry &&
                entry.Sequence == pair.index + 1 && entry.SessionId != Guid.Empty && entry.OperatorId != Guid.Empty &&
                entry.Tick >= 0 && (sessionId is not { } session || entry.SessionId != session ||
                    completedTick is not { } tick || entry.Tick <= tick) &&
                entry.AssignmentGeneration >= 0 && entry.AssignmentGeneration <= work.AssignmentGeneration &&
                SimulationBaggageProtocol.IsAction(entry.Kind) &&
                (entry.Kind is not (SimulationBaggageProtocol.Create or SimulationBaggageProtocol.Claim or SimulationBaggageProtocol.Release) ||
                    EmptyEvent(entry)) &&
                (entry.Kind != SimulationBaggageProtocol.Issue ||
                    entry.Check is not null && ValidCheck(entry.Check, passenger) && ValidTicketTenure(entry, passenger)));
    }

    /// <summary>
    /// None of the five per-check fields may be set on such an event.
    /// </summary>
    static bool EmptyEvent(SimulationBaggageEvent entry) =>
        entry.CheckId is null && entry.RollingStockId is null && entry.LegIndex is null && entry.Evidence is null &&
        entry.PresentedCheckNumber is null;

    /// <summary>
    /// Looks up the check's ticket book and ticket by id, and returns false if either is missing.
    /// The check must also mirror the ticket: a ticket that boards at leg 0 and alights at leg 2
    /// needs a check with origin 0 and destination 2, plus the same group and passenger count.
    /// </summary>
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
        // TicketBookSequence is a 1-based count into the book's events, so a sequence of 3
        // examines only the first three events.
        if (book is null || entry.TicketBookSequence is not > 0 || entry.TicketBookSequence > book.Events.Length) return false;
        var history = book.Events.Take((int)entry.TicketBookSequence!.Value).ToArray();
        // The latest claim, release or reconcile in that prefix decides who held the book. It must
        // be a claim by the same operator, in the same session and generation, and the ticket must
        // have been issued within the same prefix.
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
        // Requires exactly one location row per capacity car by comparing sorted id lists.
        // Capacity {A, B} against locations {A, A} fails.
        if (!work.Locations.Select(row => row.Equipment.RollingStockId).Order().SequenceEqual(work.Capacity.Select(row => row.RollingStockId).Order()))
            return false;
        foreach (var row in work.Locations)
        {
            // A tenure row is physical work on a train with no cut, leg or footprint. It skips the
            // span check and only needs the car to be non-locomotive equipment of the child.
            var tenure = physicalWork && row.TrainId is { } tenureTrain && tenureTrain != Guid.Empty &&
                row.CutId is null && row.ServiceLegIndex is null && row.Footprint.IsDefaultOrEmpty;
            // A row must sit on exactly one of a train or a cut. Its reservation names the child
            // unless the child is completed or cancelled, in which case it must be null. Its
            // loaded pieces must equal the sum of pieces of loaded items on that car, and
            // HandlingOpen must match any open handling row for the car.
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
                // A cut row needs an existing parked cut that holds the car and has the same
                // footprint, and a matching leg when one is set. The car must not also be in the
                // child's equipment. A train row must instead be on the child's train.
                var cut = child.Passenger.ParkedCuts.FirstOrDefault(cut => cut.CutId == cutId);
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

    /// <summary>
    /// An acknowledged baggage command: the same operating session, live and saved revisions past
    /// the one the command expected, valid conductor work, and the command's conductor row (under
    /// its engineer job) still held by the operator, with baggage work that passes IsValid.
    /// </summary>
    public static bool MatchesAcknowledgement(SimulationSessionSnapshot state,
        SimulationOperationsCommand command, Guid? operatorId)
    {
        // Both revisions must pass the expected one: with an expected revision of 5, the live and
        // saved revisions must each be at least 6.
        if (operatorId is null || operatorId == Guid.Empty
            || state.SessionId != command.SessionId
            || state.Profile != "OperatingSession"
            || state.Operations is not { } operations
            || operations.Revision <= command.ExpectedRevision
            || operations.SavedRevision <= command.ExpectedRevision
            || !SimulationConductorValidation.IsValid(operations, state)
            || operations.ConductorJobs.FirstOrDefault(row =>
                row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId)
                is not { } child
            || operations.Jobs.FirstOrDefault(row => row.JobId == command.JobId) is not { } parent
            || child.AssignedOperatorId != operatorId
            || child.Passenger?.Baggage is null)
            return false;
        // Baggage is checked against the session's own id and completed tick, with physicalWork
        // off.
        return IsValid(child, parent, state);
    }
}
