/*
 * Groups small holder classes whose public fields a caller fills in before using their methods as
 * match predicates or as validators over organization and simulation records. Many predicates
 * compare one identifier from a captured job, check or station against a candidate row, so a
 * caller can find related jobs, tickets, capacities or events in a query. The void methods throw
 * the result of Invalid() when a recorded event does not agree with the captured assignment, flag
 * or movement state. Some classes reach shared state through link fields such as arxj, arxh and
 * asaa, so those links must be set before their predicates run.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// Carries one baggage event as a value so arvc can read it through a ref parameter.
    /// </summary>
    private struct dvn
    {
        public SimulationBaggageEvent entry;
    }

    /// <summary>
    /// Carries one station cargo event as a value so arzh can read it through a ref parameter.
    /// </summary>
    private struct dww
    {
        public SimulationStationCargoEvent entry;
    }

    private sealed partial class dvi
    {
        /// <summary>
        /// Passes only when the slot is assigned and its owner, claim session and generation all
        /// equal the event's operator, session and assignment generation; any single mismatch
        /// throws, and a null owner or session never equals a non-null event value.
        /// </summary>
        internal void arup()
        {
            if (!(
                    arun.assigned
                    && arun.owner == entry.OperatorId
                    && arun.claimSession == entry.SessionId
                    && arun.generation == entry.AssignmentGeneration
                ))
                throw Invalid();
        }

        /// <summary>
        /// Throws when no flag is set, or when the flag's owning operator or order differs from the
        /// event's.
        /// </summary>
        internal void aruq()
        {
            if (arun.flag is null
                || arun.flag.OwnerOperatorId != entry.OperatorId
                || arun.flag.OrderId != entry.OrderId)
                throw Invalid();
        }
    }

    /// <summary>
    /// Holds one baggage job with its conductor job, passenger state, engineer job and the
    /// assignment triple that arvc checks events against.
    /// </summary>
    private sealed class dvl
    {
        public OrganizationBaggageState baggage;

        public OrganizationConductorJobState conductor;

        public OrganizationConductorPassengerState passenger;

        public bool assigned;

        public Guid? owner;

        public long generation;

        public Guid? claimSession;

        public OrganizationEngineerJobState job;

        /// <summary>
        /// arut through aruz look across each job kind, and ticket books, for a row whose
        /// identifier equals the captured baggage job id.
        /// </summary>
        internal bool arut(OrganizationConductorJobState other)
        {
            return other.ConductorJobId == baggage.BaggageJobId;
        }

        internal bool aruu(OrganizationEngineerJobState job)
        {
            return job.JobId == baggage.BaggageJobId;
        }

        internal bool aruv(OrganizationYardmasterJobState job)
        {
            return job.YardmasterJobId == baggage.BaggageJobId;
        }

        internal bool aruw(OrganizationHostlerJobState job)
        {
            return job.HostlerJobId == baggage.BaggageJobId;
        }

        /// <summary>
        /// Skips the captured conductor job itself, then matches any other conductor whose
        /// passenger baggage has this baggage job id; a row without passenger or baggage compares
        /// as null and cannot match a non-null id.
        /// </summary>
        internal bool arux(OrganizationConductorJobState job)
        {
            return job.ConductorJobId != conductor.ConductorJobId
                   && job.Passenger?.Baggage?.BaggageJobId == baggage.BaggageJobId;
        }

        internal bool aruy(OrganizationStationPassengerState job)
        {
            return job.StationJobId == baggage.BaggageJobId;
        }

        internal bool aruz(OrganizationTicketBookState book)
        {
            return book.TicketBookId == baggage.BaggageJobId;
        }

        /// <summary>
        /// A capacity unit passes only if its rolling stock is neither a non-locomotive car in the
        /// conductor's equipment nor a car in any parked cut; a car listed only in a parked cut is
        /// still rejected, while a locomotive with the same id does not block it.
        /// </summary>
        internal bool arva(SimulationBaggageCapacity unit)
        {
            return !conductor.Equipment.Any(car =>
                       !car.IsLocomotive && car.RollingStockId == unit.RollingStockId)
                   && !passenger.ParkedCuts.Any(cut => cut.CarIds.Contains(unit.RollingStockId));
        }

        /// <summary>
        /// Finds the engineer job that the captured conductor job points to.
        /// </summary>
        internal bool arvb(OrganizationEngineerJobState job)
        {
            return job.JobId == conductor.EngineerJobId;
        }

        /// <summary>
        /// Same four-way agreement as arup, but against this holder's assignment fields and the
        /// event passed by ref; all four must hold or it throws.
        /// </summary>
        internal void arvc(ref dvn a)
        {
            if (!(
                    assigned
                    && owner == a.entry.OperatorId
                    && generation == a.entry.AssignmentGeneration
                    && claimSession == a.entry.SessionId
                ))
                throw Invalid();
        }

        /// <summary>
        /// A negative leg skips the check; for leg 2 the engineer job must already hold an
        /// arrival-acknowledged event with LegIndex 2, otherwise it throws.
        /// </summary>
        internal void arvd(int leg)
        {
            if (leg >= 0 && !job.Events.Any(fact =>
                    fact.Kind == "arrival-acknowledged" && fact.LegIndex == leg))
                throw Invalid();
        }
    }

    /// <summary>
    /// Holds one baggage check with its ticket, a rolling-stock unit, a leg and a check id for item
    /// and ticket lookups.
    /// </summary>
    private sealed class dvo
    {
        public SimulationBaggageCheck check;

        public SimulationPassengerTicket ticket;

        public Guid unit;

        public int leg;

        public Guid id;

        /// <summary>
        /// Treats an item as the same check when any one of check id, ticket id or check number
        /// matches, so two items sharing only a ticket still match.
        /// </summary>
        internal bool arvg(SimulationBaggageItem item)
        {
            return item.Check.CheckId == check.CheckId
                   || item.Check.TicketId == check.TicketId
                   || item.Check.CheckNumber == check.CheckNumber;
        }

        internal bool arvh(OrganizationTicketBookState book)
        {
            return book.TicketBookId == check.TicketBookId;
        }

        internal bool arvi(SimulationPassengerTicket ticket)
        {
            return ticket.TicketId == check.TicketId;
        }

        /// <summary>
        /// Finds the issued event for the captured ticket; events carrying no ticket yield null and
        /// never match.
        /// </summary>
        internal bool arvj(SimulationTicketBookEvent fact)
        {
            return fact.Kind == "issued" && fact.Ticket?.TicketId == ticket.TicketId;
        }

        internal bool arvk(SimulationBaggageCapacity capacity)
        {
            return capacity.RollingStockId == unit;
        }

        /// <summary>
        /// Selects items already loaded on the captured unit whose destination is the captured leg.
        /// </summary>
        internal bool arvl(SimulationBaggageItem item)
        {
            return item.Stage == "loaded"
                   && item.RollingStockId == unit
                   && item.Check.DestinationLegIndex == leg;
        }

        internal bool arvm(SimulationBaggageItem item)
        {
            return item.Check.CheckId == id;
        }
    }

    private sealed class dvp
    {
        public Guid loadedUnit;

        internal bool arvn(SimulationBaggageCapacity capacity)
        {
            return capacity.RollingStockId == loadedUnit;
        }
    }

    /// <summary>
    /// Used with the loaded stage to find baggage items currently aboard one capacity unit.
    /// </summary>
    private sealed class dvq
    {
        public SimulationBaggageCapacity unit;

        internal bool arvo(SimulationBaggageItem item)
        {
            return item.Stage == "loaded" && item.RollingStockId == unit.RollingStockId;
        }
    }

    private sealed class dvs
    {
        public int stop;

        /// <summary>
        /// Matches only handling windows that are open at the captured stop.
        /// </summary>
        internal bool arvq(SimulationBaggageHandling window)
        {
            return window.Open && window.LegIndex == stop;
        }

        /// <summary>
        /// An item still needs work at the stop when it originates there and is checked, received
        /// or tagged, or is destined there and not yet unloaded or claimed; each stage pattern
        /// binds to its own leg test because is binds tighter than &amp;&amp;.
        /// </summary>
        internal bool arvr(SimulationBaggageItem item)
        {
            return (item.Check.OriginLegIndex == stop
                    && item.Stage is "checked" or "received" or "tagged")
                   || (item.Check.DestinationLegIndex == stop
                       && item.Stage is not "unloaded" and not "claimed");
        }
    }

    /// <summary>
    /// Both predicates depend on the caller supplying the two id sets before filtering hostler
    /// rows.
    /// </summary>
    private sealed class dvw
    {
        public IReadOnlySet<Guid> occupiedJobIds;

        public IReadOnlySet<Guid> activeEngineerTrainIds;

        internal bool arvx(OrganizationHostlerJobState row)
        {
            return occupiedJobIds.Contains(row.HostlerJobId);
        }

        /// <summary>
        /// Keeps hostler rows not yet handed off whose train is in the active engineer set.
        /// </summary>
        internal bool arvy(OrganizationHostlerJobState row)
        {
            return row.Stage != "handed-off" && activeEngineerTrainIds.Contains(row.TrainId);
        }
    }

    private sealed class dvx
    {
        public Guid unit;

        internal bool arvz(SimulationConductorEquipment car)
        {
            return car.RollingStockId == unit;
        }
    }

    /// <summary>
    /// Holds a conductor job with snapshots keyed by passenger group or parked cut id; several
    /// predicates index these dictionaries directly, so a group missing from allocations, statuses
    /// or acceptedCounts throws KeyNotFoundException.
    /// </summary>
    private sealed class dwf
    {
        public OrganizationConductorJobState row;

        public OrganizationConductorPassengerState passenger;

        public OrganizationEngineerJobState job;

        public OrganizationOperatingSessionState state;

        public SimulationConductorEvent lastSaved;

        public Dictionary<Guid, ImmutableArray<SimulationPassengerAllocation>> allocations;

        public HashSet<Guid> capacityIds;

        public HashSet<Guid> acceptedStations;

        public Dictionary<Guid, string> statuses;

        public Dictionary<Guid, (ImmutableArray<Guid> CarIds, int LegIndex, long MoveSequence, bool Secured)>
            parked;

        public Dictionary<Guid, int?> acceptedCounts;

        public List<int> cleared;

        public Func<SimulationConductorEvent, bool> arwr;

        public Func<KeyValuePair<Guid, string>, bool> arws;

        public Func<SimulationPassengerAllocation, bool> arwt;

        internal bool arwu(OrganizationEngineerJobState job)
        {
            return job.JobId == row.EngineerJobId;
        }

        /// <summary>
        /// Accepts a passenger capacity only if its car is neither a non-locomotive in the consist
        /// nor inside a parked cut.
        /// </summary>
        internal bool arwv(SimulationPassengerCapacity capacity)
        {
            return !row.Equipment.Any(car => !car.IsLocomotive && car.RollingStockId == capacity.RollingStockId)
                   && !passenger.ParkedCuts.Any(cut => cut.CarIds.Contains(capacity.RollingStockId));
        }

        /// <summary>
        /// Selects events earlier than the last saved event whose kind is one of the eight listed
        /// passenger-handling kinds; the sequence test runs first, so a later event returns false
        /// whatever its kind.
        /// </summary>
        internal bool arwx(SimulationConductorEvent entry)
        {
            if (!(entry.Sequence < lastSaved.Sequence))
                return false;

            switch (entry.Kind)
            {
                case "passengers-boarded":
                case "passengers-alighted":
                case "platform-cleared":
                case "platform-secured-for-switching":
                case "station-passengers-accepted":
                case "switching-begun":
                case "passengers-allocated":
                case "parked-coaches-secured":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Complements arwx by taking events at or after the last saved sequence, the saved event
        /// included, when they are passenger or passenger-freight kinds.
        /// </summary>
        internal bool arwy(SimulationConductorEvent entry)
        {
            return entry.Sequence >= lastSaved.Sequence
                   && (PassengerEvent(entry.Kind) || PassengerFreightEvent(entry.Kind));
        }

        /// <summary>
        /// Flags a group recorded as onboard that has no saved allocations.
        /// </summary>
        internal bool arwz(KeyValuePair<Guid, string> group)
        {
            return group.Value == "onboard" && allocations[group.Key].IsEmpty;
        }

        /// <summary>
        /// Flags allocations to rolling stock absent from the captured capacity set.
        /// </summary>
        internal bool arxa(SimulationPassengerAllocation unit)
        {
            return !capacityIds.Contains(unit.RollingStockId);
        }

        internal bool arxb(SimulationPassengerProgress group)
        {
            // SequenceEqual is order-sensitive, so the same allocations in a different order count
            // as changed.
            return !group.Allocations.SequenceEqual(allocations[group.Group.GroupId]);
        }

        /// <summary>
        /// A cut counts as changed when it was not saved or any of its cars, leg, setout move
        /// sequence or secured flag differs; for example a cut saved at leg 1 now at leg 2 returns
        /// true.
        /// </summary>
        internal bool arxc(SimulationPassengerParkedCut cut)
        {
            return !parked.TryGetValue(cut.CutId, out var saved)
                   || !cut.CarIds.SequenceEqual(saved.CarIds)
                   || cut.LegIndex != saved.LegIndex
                   || cut.SetoutMoveSequence != saved.MoveSequence
                   || cut.SecuredForPickup != saved.Secured;
        }

        /// <summary>
        /// The static Equals treats two null accepted counts as equal but null and 0 as different.
        /// </summary>
        internal bool arxd(SimulationPassengerProgress progress)
        {
            return progress.Status != statuses[progress.Group.GroupId]
                   || !Equals(
                       progress.AcceptedCount,
                       acceptedCounts[progress.Group.GroupId]
                   );
        }

        /// <summary>
        /// Keeps stops in the range 0 up to, not including, ObjectiveOccurrence that are not
        /// cleared; with ObjectiveOccurrence 3 and cleared {1}, stops 0 and 2 pass.
        /// </summary>
        internal bool arxe(int stop)
        {
            return stop >= 0 && stop < job.Movement.ObjectiveOccurrence && !cleared.Contains(stop);
        }
    }

    /// <summary>
    /// Ties one conductor event to the dwf holder so stop predicates in dwi can reach its shared
    /// snapshots.
    /// </summary>
    private sealed class dwh
    {
        public SimulationConductorEvent entry;

        public dwf arxh;

        /// <summary>
        /// Matches the station's accepted event recorded in the same session, tick and operator as
        /// the conductor event.
        /// </summary>
        internal bool arxi(SimulationStationPassengerEvent fact)
        {
            return fact.Kind == "accepted"
                   && fact.SessionId == entry.SessionId
                   && fact.Tick == entry.Tick
                   && fact.OperatorId == entry.OperatorId;
        }
    }

    /// <summary>
    /// Stop-level predicates; the status lookups go through arxj.arxh, so both links must be set.
    /// </summary>
    private sealed class dwi
    {
        public int stop;

        public Guid id;

        public dwh arxj;

        internal bool arxk(SimulationEngineerJobEvent fact)
        {
            return fact.Kind == "arrival-acknowledged" && fact.LegIndex == stop;
        }

        /// <summary>
        /// arxl, arxm, arxn and arxp apply the same filter: freight progress whose order belongs to
        /// the captured stop.
        /// </summary>
        internal bool arxl(SimulationConductorFreightProgress progress)
        {
            return progress.Order.LegIndex == stop;
        }

        internal bool arxm(SimulationConductorFreightProgress progress)
        {
            return progress.Order.LegIndex == stop;
        }

        internal bool arxn(SimulationConductorFreightProgress progress)
        {
            return progress.Order.LegIndex == stop;
        }

        /// <summary>
        /// Finds stations at this stop whose passengers have not yet been accepted.
        /// </summary>
        internal bool arxo(OrganizationStationPassengerState station)
        {
            return station.LegIndex == stop && !arxj.arxh.acceptedStations.Contains(station.StationJobId);
        }

        internal bool arxp(SimulationConductorFreightProgress progress)
        {
            return progress.Order.LegIndex == stop;
        }

        /// <summary>
        /// A group still needs handling here if it boards at this stop and is waiting, or alights
        /// here and has neither alighted nor been marked not traveling.
        /// </summary>
        internal bool arxq(SimulationPassengerProgress progress)
        {
            return (
                       progress.Group.BoardLegIndex == stop
                       && arxj.arxh.statuses[progress.Group.GroupId] == "waiting"
                   )
                   || (
                       progress.Group.AlightLegIndex == stop
                       && arxj.arxh.statuses[progress.Group.GroupId]
                       is not "alighted"
                       and not "not-traveling"
                   );
        }

        internal bool arxr(SimulationPassengerProgress progress)
        {
            return progress.Group.GroupId == id;
        }

        /// <summary>
        /// Selects groups due to alight here that are still onboard.
        /// </summary>
        internal bool arxs(SimulationPassengerProgress progress)
        {
            return progress.Group.AlightLegIndex == stop
                   && arxj.arxh.statuses[progress.Group.GroupId] == "onboard";
        }
    }

    private sealed class dwj
    {
        public Guid stationId;

        public OrganizationStationPassengerState station;

        internal bool arxt(OrganizationStationPassengerState candidate)
        {
            return candidate.StationJobId == stationId;
        }

        /// <summary>
        /// Finds the station event whose sequence equals the station's recorded accepted report
        /// sequence.
        /// </summary>
        internal bool arxu(SimulationStationPassengerEvent fact)
        {
            return fact.Sequence == station.AcceptedReportSequence;
        }
    }

    private sealed class dws
    {
        public OrganizationConductorJobState state;

        /// <summary>
        /// Compares working pallets with the largest capacity unit; with no station cargo the limit
        /// is 0, and an empty capacity list makes Max throw InvalidOperationException.
        /// </summary>
        internal bool aryr((int WorkingPallets, int PendingPieces, int SortedPieces) item)
        {
            return item.WorkingPallets <= (state.StationCargo?.Capacity.Max(
                                               unit => unit.MaximumPieces
                                           )
                                           ?? 0);
        }
    }

    /// <summary>
    /// Holds one station cargo job with its conductor, service equipment, engineer job and
    /// assignment triple for validating cargo events.
    /// </summary>
    private sealed class dwu
    {
        public OrganizationStationCargoState cargo;

        public OrganizationConductorJobState conductor;

        public OrganizationConductorServiceEquipmentState service;

        public OrganizationEngineerJobState job;

        public bool assigned;

        public Guid? owner;

        public Guid? claimSession;

        public long generation;

        public Func<OrganizationStationPassengerState, bool> aryv;

        public Func<OrganizationTicketBookState, bool> aryw;

        internal bool aryx(OrganizationEngineerJobState row)
        {
            return row.JobId == cargo.CargoJobId;
        }

        /// <summary>
        /// Matches the conductor row with the cargo job id, or any other conductor whose station
        /// cargo has that id.
        /// </summary>
        internal bool aryy(OrganizationConductorJobState row)
        {
            return row.ConductorJobId == cargo.CargoJobId
                   || (
                       row.ConductorJobId != conductor.ConductorJobId
                       && row.StationCargo?.CargoJobId == cargo.CargoJobId
                   );
        }

        internal bool aryz(OrganizationYardmasterJobState row)
        {
            return row.YardmasterJobId == cargo.CargoJobId;
        }

        internal bool arza(OrganizationHostlerJobState row)
        {
            return row.HostlerJobId == cargo.CargoJobId;
        }

        /// <summary>
        /// Matches rows whose passenger baggage, any station or any ticket book has the cargo job
        /// id; rows without passenger state never match.
        /// </summary>
        internal bool arzb(OrganizationConductorJobState row)
        {
            return row.Passenger is { } passenger
                   && (
                       passenger.Baggage?.BaggageJobId == cargo.CargoJobId
                       || passenger.Stations.Any(s => s.StationJobId == cargo.CargoJobId)
                       || passenger.TicketBooks.Any(b => b.TicketBookId == cargo.CargoJobId)
                   );
        }

        internal bool arzc(OrganizationStationPassengerState s)
        {
            return s.StationJobId == cargo.CargoJobId;
        }

        internal bool arzd(OrganizationTicketBookState b)
        {
            return b.TicketBookId == cargo.CargoJobId;
        }

        /// <summary>
        /// Accepts a cargo capacity only if its car is neither a non-locomotive in the consist nor
        /// inside a parked service cut.
        /// </summary>
        internal bool arze(SimulationStationCargoCapacity unit)
        {
            return !conductor.Equipment.Any(car => !car.IsLocomotive && car.RollingStockId == unit.RollingStockId)
                   && !service.ParkedCuts.Any(cut => cut.CarIds.Contains(unit.RollingStockId));
        }

        internal bool arzf(OrganizationEngineerJobState row)
        {
            return row.JobId == conductor.EngineerJobId;
        }

        /// <summary>
        /// Picks consignments whose destination lies past the last leg; with LegCount 4, index 4 or
        /// higher matches.
        /// </summary>
        internal bool arzg(SimulationStationCargoProgress item)
        {
            return item.Consignment.DestinationLegIndex >= job.LegCount;
        }

        /// <summary>
        /// Validates a cargo event against the captured assignment; all four fields must agree or
        /// it throws.
        /// </summary>
        internal void arzh(ref dww a)
        {
            if (!(
                    assigned
                    && owner == a.entry.OperatorId
                    && claimSession == a.entry.SessionId
                    && generation == a.entry.AssignmentGeneration
                ))
                throw Invalid();
        }

        /// <summary>
        /// A negative leg skips the check; otherwise the engineer job must have acknowledged
        /// arrival at that leg, or it throws.
        /// </summary>
        internal void arzi(int leg)
        {
            if (leg >= 0 && !job.Events.Any(fact =>
                    fact.Kind == "arrival-acknowledged" && fact.LegIndex == leg))
                throw Invalid();
        }

        /// <summary>
        /// Leg -1 counts as reached once a departed event exists; other legs are reached when
        /// ObjectiveOccurrence exceeds them or the conductor stage is terminal, so with
        /// ObjectiveOccurrence 2 legs 0 and 1 are reached and leg 2 is not.
        /// </summary>
        internal bool arzj(int leg)
        {
            return leg == -1
                ? job.Events.Any(fact => fact.Kind == "departed")
                : job.Movement.ObjectiveOccurrence > leg || ConductorTerminal(conductor.Stage);
        }

        /// <summary>
        /// A consignment is pending when its origin leg is reached while still planned, received or
        /// tagged, or its destination leg is reached before it is unloaded or handed off.
        /// </summary>
        internal bool arzk(SimulationStationCargoProgress item)
        {
            return (arzj(item.Consignment.OriginLegIndex)
                    && item.Stage is "planned" or "received" or "tagged")
                   || (arzj(item.Consignment.DestinationLegIndex)
                       && item.Stage is not "unloaded" and not "handed-off");
        }

        /// <summary>
        /// Keeps open handling windows whose leg arzj reports as reached.
        /// </summary>
        internal bool arzl(SimulationBaggageHandling window)
        {
            return window.Open && arzj(window.LegIndex);
        }
    }

    private sealed class dxb
    {
        public OrganizationConductorJobState conductor;

        internal bool arzu(OrganizationEngineerJobState row)
        {
            return row.JobId == conductor.EngineerJobId;
        }
    }

    /// <summary>
    /// Holds one station passenger job for lookups by its id and its leg.
    /// </summary>
    private sealed class dxc
    {
        public OrganizationStationPassengerState station;

        internal bool arzv(OrganizationEngineerJobState row)
        {
            return row.JobId == station.StationJobId;
        }

        internal bool arzw(OrganizationConductorJobState row)
        {
            return row.ConductorJobId == station.StationJobId;
        }

        internal bool arzx(SimulationPassengerProgress group)
        {
            return group.Group.BoardLegIndex == station.LegIndex;
        }

        /// <summary>
        /// The event text holds the station job id in the hyphenated D format, so the id is
        /// formatted the same way before comparing.
        /// </summary>
        internal bool arzy(SimulationConductorEvent entry)
        {
            return entry.Kind == "station-passengers-accepted"
                   && entry.Text == station.StationJobId.ToString("D");
        }

        internal bool arzz(SimulationPassengerProgress group)
        {
            return group.Group.BoardLegIndex == station.LegIndex;
        }
    }

    private sealed class dxd
    {
        public SimulationStationPassengerEvent entry;

        public dxc asaa;

        /// <summary>
        /// Matches the conductor's acceptance event for the linked station recorded with the same
        /// operator, session and tick as the station event.
        /// </summary>
        internal bool asab(SimulationConductorEvent fact)
        {
            return fact.Kind == "station-passengers-accepted"
                   && fact.Text == asaa.station.StationJobId.ToString("D")
                   && fact.OperatorId == entry.OperatorId
                   && fact.SessionId == entry.SessionId
                   && fact.Tick == entry.Tick;
        }
    }
}
