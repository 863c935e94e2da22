using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// Replays a conductor job's baggage events the way the operations runtime applies baggage
    /// commands and throws on the first disagreement: the replayed owner, generation, items and
    /// handling windows must equal the saved baggage record exactly.
    /// </summary>
    private static void ValidateBaggage(
        OrganizationOperatingSessionState state,
        OrganizationConductorJobState conductor)
    {
        var passenger = conductor.Passenger;
        var baggage = passenger?.Baggage;
        if (baggage is null) return;
        var books = passenger!.TicketBooks.IsDefault ? ImmutableArray<OrganizationTicketBookState>.Empty : passenger.TicketBooks;
        // The baggage job id must be new: no engineer, conductor, station or ticket book job may
        // share it.
        if (baggage.BaggageJobId == Guid.Empty
            || baggage.BaggageJobId == conductor.ConductorJobId
            || baggage.BaggageJobId == conductor.EngineerJobId
            || state.Jobs.Any(job => job.JobId == baggage.BaggageJobId)
            || state.ConductorJobs.Any(job => job.ConductorJobId == baggage.BaggageJobId)
            || (!passenger.Stations.IsDefault && passenger.Stations.Any(station => station.StationJobId == baggage.BaggageJobId))
            || books.Any(book => book.TicketBookId == baggage.BaggageJobId))
            throw Invalid();
        ValidateBaggageEvents(conductor);
    }

    /// <summary>
    /// The replay part of the baggage check, shared with the physical conductor, which checks the
    /// job ids against its own jobs.
    /// </summary>
    internal static void ValidateBaggageEvents(OrganizationConductorJobState conductor)
    {
        var passenger = conductor.Passenger;
        var baggage = passenger?.Baggage;
        if (baggage is null) return;
        var books = passenger!.TicketBooks.IsDefault ? ImmutableArray<OrganizationTicketBookState>.Empty : passenger.TicketBooks;
        if (!SimulationBaggageProtocol.ValidPlan(new SimulationBaggagePlan(baggage.Capacity))
            || baggage.Items.IsDefault || baggage.Items.Length > SimulationBaggageProtocol.MaximumChecks
            || baggage.Items.Any(item => item is null || item.Check is null)
            || baggage.Handling.IsDefault || baggage.Handling.Length > baggage.Capacity.Length
            || baggage.Handling.Any(window => window is null)
            || baggage.AssignmentGeneration is < 0 or long.MaxValue
            || baggage.Events.IsDefaultOrEmpty || baggage.Events.Length > SimulationBaggageProtocol.MaximumEvents)
            throw Invalid();
        var stops = PassengerStops(conductor);
        var items = new List<SimulationBaggageItem>();
        var handling = new Dictionary<Guid, SimulationBaggageHandling>();
        Guid? owner = null, claimSession = null;
        long generation = 0;
        var assigned = false;
        foreach (var (entry, index) in baggage.Events.Select((entry, index) => (entry, index)))
        {
            // Sequences run 1, 2, 3… with no gaps, and only the first event creates the work.
            if (entry is null || entry.Sequence != index + 1 || entry.SessionId == Guid.Empty
                || entry.OperatorId == Guid.Empty || entry.Tick < 0 || entry.AssignmentGeneration < 0
                || !SimulationBaggageProtocol.IsAction(entry.Kind)
                || (entry.Kind == SimulationBaggageProtocol.Create) != (index == 0)
                || (entry.Kind != SimulationBaggageProtocol.Issue && (entry.Check is not null || entry.TicketBookSequence is not null)))
                throw Invalid();
            switch (entry.Kind)
            {
                case SimulationBaggageProtocol.Create:
                case SimulationBaggageProtocol.Claim:
                case SimulationBaggageProtocol.Release:
                    // Assignment events name no check, unit or stop and carry no evidence.
                    if (entry.CheckId is not null || entry.RollingStockId is not null || entry.LegIndex is not null
                        || entry.Evidence is not null || entry.PresentedCheckNumber is not null)
                        throw Invalid();
                    if (entry.Kind == SimulationBaggageProtocol.Create)
                    {
                        if (entry.AssignmentGeneration != 0) throw Invalid();
                    }
                    else if (entry.Kind == SimulationBaggageProtocol.Claim)
                    {
                        // Each claim raises the generation by exactly one; the claimer becomes the
                        // owner.
                        if (entry.AssignmentGeneration != generation + 1) throw Invalid();
                        generation = entry.AssignmentGeneration;
                        owner = entry.OperatorId;
                        claimSession = entry.SessionId;
                        assigned = true;
                    }
                    else
                    {
                        RequireCurrent(entry);
                        assigned = false;
                    }
                    break;
                case SimulationBaggageProtocol.Issue:
                {
                    // Issuing is done under the ticket book's assignment, so its generation is the
                    // book's, not the baggage work's.
                    var check = entry.Check ?? throw Invalid();
                    if (entry.CheckId is not null || entry.RollingStockId is not null || entry.LegIndex is not null
                        || entry.Evidence is not null || entry.PresentedCheckNumber is not null
                        || entry.TicketBookSequence is not long bookSequence)
                        throw Invalid();
                    var book = books.SingleOrDefault(row => row.TicketBookId == check.TicketBookId) ?? throw Invalid();
                    var ticket = book.Tickets.IsDefault ? null : book.Tickets.SingleOrDefault(row => row.TicketId == check.TicketId);
                    if (ticket is null || check.CheckId == Guid.Empty
                        || entry.AssignmentGeneration > book.AssignmentGeneration
                        || bookSequence < 1 || book.Events.IsDefault || bookSequence > book.Events.Length
                        || !SimulationBaggageProtocol.ValidCheck(new SimulationBaggageCheckPlan(
                            check.TicketBookId, check.TicketId, check.CheckNumber, check.Pieces, check.Description))
                        || check.GroupId != ticket.GroupId || check.AcceptedPassengerCount != ticket.Count
                        || check.OriginLegIndex != ticket.BoardLegIndex || check.DestinationLegIndex != ticket.AlightLegIndex)
                        throw Invalid();
                    // A new check may not reuse the check id, the ticket or the check number of an
                    // earlier item.
                    if (items.Any(item => item.Check.CheckId == check.CheckId || item.Check.TicketId == check.TicketId
                        || item.Check.CheckNumber == check.CheckNumber))
                        throw Invalid();
                    // One check may not exceed the largest unit, and no leg the check rides may
                    // carry more pieces than all units together.
                    if (check.Pieces > baggage.Capacity.Max(unit => unit.MaximumPieces)
                        || Enumerable.Range(check.OriginLegIndex, check.DestinationLegIndex - check.OriginLegIndex).Any(leg =>
                            items.Where(item => item.Check.OriginLegIndex <= leg && item.Check.DestinationLegIndex > leg)
                                .Sum(item => item.Check.Pieces) + check.Pieces > baggage.Capacity.Sum(unit => unit.MaximumPieces)))
                        throw Invalid();
                    items.Add(new SimulationBaggageItem(check, "checked", null));
                    break;
                }
                case SimulationBaggageProtocol.BeginHandling:
                case SimulationBaggageProtocol.Secure:
                {
                    RequireCurrent(entry);
                    if (entry.RollingStockId is not Guid unit
                        || baggage.Capacity.All(capacity => capacity.RollingStockId != unit)
                        || entry.LegIndex is not int leg || !stops.Contains(leg)
                        || entry.CheckId is not null || entry.PresentedCheckNumber is not null
                        || !SimulationBaggageProtocol.Text(entry.Evidence))
                        throw Invalid();
                    var open = entry.Kind == SimulationBaggageProtocol.BeginHandling;
                    var actual = handling.GetValueOrDefault(unit);
                    // Opening needs no open window on the unit; securing needs the open window of
                    // that unit at the same stop, with nothing loaded on it still bound for it.
                    if (open ? actual?.Open == true : actual is null || !actual.Open || actual.LegIndex != leg)
                        throw Invalid();
                    if (!open && items.Any(item => item.Stage == "loaded" && item.RollingStockId == unit
                        && item.Check.DestinationLegIndex == leg))
                        throw Invalid();
                    handling[unit] = new SimulationBaggageHandling(unit, leg, open);
                    break;
                }
                default:
                {
                    RequireCurrent(entry);
                    if (entry.CheckId is not Guid id || !SimulationBaggageProtocol.Text(entry.Evidence))
                        throw Invalid();
                    var item = items.SingleOrDefault(row => row.Check.CheckId == id) ?? throw Invalid();
                    var expected = entry.Kind switch
                    {
                        SimulationBaggageProtocol.Receive => "checked",
                        SimulationBaggageProtocol.Tag => "received",
                        SimulationBaggageProtocol.Load => "tagged",
                        SimulationBaggageProtocol.Unload => "loaded",
                        _ => "unloaded",
                    };
                    var next = entry.Kind switch
                    {
                        SimulationBaggageProtocol.Receive => "received",
                        SimulationBaggageProtocol.Tag => "tagged",
                        SimulationBaggageProtocol.Load => "loaded",
                        SimulationBaggageProtocol.Unload => "unloaded",
                        _ => "claimed",
                    };
                    // Tagging and claiming present the check number; no other step does.
                    var presents = entry.Kind is SimulationBaggageProtocol.Tag or SimulationBaggageProtocol.Deliver;
                    Guid? unit = entry.Kind == SimulationBaggageProtocol.Load ? entry.RollingStockId : item.RollingStockId;
                    var leg = entry.Kind is SimulationBaggageProtocol.Unload or SimulationBaggageProtocol.Deliver
                        ? item.Check.DestinationLegIndex : item.Check.OriginLegIndex;
                    if (item.Stage != expected || entry.LegIndex != leg || entry.RollingStockId != unit
                        || (presents ? entry.PresentedCheckNumber != item.Check.CheckNumber : entry.PresentedCheckNumber is not null))
                        throw Invalid();
                    if (entry.Kind is SimulationBaggageProtocol.Load or SimulationBaggageProtocol.Unload)
                    {
                        // Loading and unloading need the unit's handling window open at that stop.
                        if (unit is not Guid handled || !handling.TryGetValue(handled, out var window)
                            || !window.Open || window.LegIndex != leg)
                            throw Invalid();
                        if (entry.Kind == SimulationBaggageProtocol.Load
                            && (baggage.Capacity.SingleOrDefault(row => row.RollingStockId == handled) is not { } capacity
                                || items.Where(row => row.Stage == "loaded" && row.RollingStockId == handled)
                                    .Sum(row => row.Check.Pieces) + item.Check.Pieces > capacity.MaximumPieces))
                            throw Invalid();
                    }
                    items[items.IndexOf(item)] = item with { Stage = next, RollingStockId = unit };
                    break;
                }
            }
        }
        // The replayed record must equal the saved one; windows are kept in unit id order.
        if (owner != baggage.LastAssignedOperatorId || generation != baggage.AssignmentGeneration
            || !items.SequenceEqual(baggage.Items)
            || !handling.Values.OrderBy(window => window.RollingStockId).SequenceEqual(baggage.Handling))
            throw Invalid();

        // Owner-gated events must come from the current claim's operator, session and generation.
        void RequireCurrent(SimulationBaggageEvent entry)
        {
            if (!assigned || owner != entry.OperatorId || claimSession != entry.SessionId
                || generation != entry.AssignmentGeneration)
                throw Invalid();
        }
    }
}
