/*
 * Holds the captured state behind the delegates that the session runtime passes to LINQ queries.
 * Each scope class keeps in its fields the values a lambda needs, such as an id, plan, job, work
 * item or command. It exposes instance methods that either test a row against those values or swap
 * a matching row for a replacement. Fields must be assigned before any method runs. Scopes chain:
 * a leg scope reaches the route hold, the dispatch view and finally the owning runtime's trains
 * through its plan scope. Some delegate fields are created lazily with ??= and reused afterwards.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    private sealed partial class dss
    {
        /// <summary>
        /// Returns false when the work has no passenger state. Otherwise it returns true if any
        /// ticket book or station carries the same id. Stations are only scanned when no ticket
        /// book matched, because || short-circuits.
        /// </summary>
        internal bool HoldsPassengerWork(OrganizationOperatingSessionRuntime.ConductorWork row)
        {
            OrganizationConductorPassengerState? passenger = row.State.Passenger;
            if (passenger is null)
            {
                return false;
            }

            // ??= builds each predicate delegate on first use and keeps it in the field, so later
            // calls reuse the same instance.
            return passenger.TicketBooks.Any(arcj ??= new System.Func<OrganizationTicketBookState, bool>(IsTicketBook))
                || passenger.Stations.Any(arck ??= new System.Func<OrganizationStationPassengerState, bool>(IsStation));
        }

        internal bool IsTicketBook(OrganizationTicketBookState candidate) { return candidate.TicketBookId == id; }

        internal bool IsStation(OrganizationStationPassengerState station) { return station.StationJobId == id; }

        internal bool IsBookStation(OrganizationStationPassengerState row) { return row.StationJobId == book.StationJobId; }

        internal bool IsTicketGroup(RenvaTor.Runtime.Contracts.SimulationPassengerTicket ticket) { return ticket.GroupId == command.TicketGroupId; }

        internal bool IsProgressGroup(RenvaTor.Runtime.Contracts.SimulationPassengerProgress row) { return row.Group.GroupId == command.TicketGroupId; }

        internal bool IsTicket(RenvaTor.Runtime.Contracts.SimulationPassengerTicket ticket) { return ticket.TicketId == command.TicketId; }

        /// <summary>
        /// Meant for a Select that rewrites the collection: every row whose TicketBookId equals id
        /// becomes next, and all other rows pass through unchanged.
        /// </summary>
        internal OrganizationTicketBookState ReplaceBook(OrganizationTicketBookState row) { return row.TicketBookId == id ? next : row; }

        /// <summary>
        /// Matches on the replacement's own ConductorJobId, so nextConductor must keep the id of
        /// the job it replaces.
        /// </summary>
        internal OrganizationConductorJobState ReplaceConductor(OrganizationConductorJobState row) { return row.ConductorJobId == nextConductor.ConductorJobId ? nextConductor : row; }
    }

    private sealed class TicketBookPlanScope
    {
        public RenvaTor.Runtime.Contracts.SimulationTicketBookPlan plan;

        internal bool IsPlanStation(OrganizationStationPassengerState row) { return row.StationJobId == plan.StationJobId; }

        internal bool IsPlanBook(OrganizationTicketBookState row) { return row.StationJobId == plan.StationJobId; }
    }

    private sealed class TicketUpdateScope
    {
        public RenvaTor.Runtime.Contracts.SimulationPassengerTicket updated;

        internal RenvaTor.Runtime.Contracts.SimulationPassengerTicket ReplaceTicket(RenvaTor.Runtime.Contracts.SimulationPassengerTicket ticket) { return ticket.TicketId == updated.TicketId ? updated : ticket; }
    }

    private sealed class YardmasterUpdateScope
    {
        public OrganizationYardmasterJobState next;

        internal OrganizationYardmasterJobState ReplaceYardmaster(OrganizationYardmasterJobState row) { return row.YardmasterJobId == next.YardmasterJobId ? next : row; }
    }

    private sealed class ConductorTrainScope
    {
        public OrganizationOperatingSessionRuntime.Job job;

        public OrganizationOperatingSessionRuntime.ConductorWork work;

        internal bool IsJobTrain(NativeSimulationTrain row) { return row.TrainId == job.State.TrainId; }

        internal bool IsJobMovement(NativeSimulationTrainMovement row) { return row.TrainId == job.State.TrainId; }

        /// <summary>
        /// Recomputes ServiceIds from the work state on every call. MatchesServiceCar applies the
        /// identical test.
        /// </summary>
        internal bool IsServiceCar(RenvaTor.Runtime.Contracts.SimulationConductorEquipment car) { return OrganizationOperatingSessionRuntime.ServiceIds(work.State).Contains(car.RollingStockId); }

        internal bool MatchesServiceCar(RenvaTor.Runtime.Contracts.SimulationConductorEquipment car) { return OrganizationOperatingSessionRuntime.ServiceIds(work.State).Contains(car.RollingStockId); }
    }

    private sealed class DispatchViewScope
    {
        public RenvaTor.Runtime.Contracts.SimulationDispatchSnapshot view;

        public OrganizationOperatingSessionRuntime owner;
    }

    private sealed class RouteHoldScope
    {
        public OrganizationOperatingSessionRuntime.Job job;

        public OrganizationOperatingSessionRuntime.DispatchViewScope viewScope;

        /// <summary>
        /// True only when the snapshot itself has no Reason and some route has this id, belongs to
        /// the job's train, is in phase "Active" and has no Reason. One non-null snapshot Reason
        /// makes every route count as not held.
        /// </summary>
        internal bool HoldsActiveRoute(System.Guid routeId)
        {
            return viewScope.view.Reason == null
                && viewScope.view.Routes.Any(route =>
                    route.RouteId == routeId
                    && route.TrainId == job.State.TrainId
                    && route.Phase == "Active"
                    && route.Reason == null);
        }
    }

    private sealed class SchedulePlanScope
    {
        public NativeSimulationSchedulePathPlan plan;

        public OrganizationOperatingSessionRuntime.RouteHoldScope routeScope;

        /// <summary>
        /// Left null until the first ScheduleLegScope.NeedsRoute call fills it. All leg scopes
        /// sharing this plan scope then reuse that delegate.
        /// </summary>
        public System.Func<int, bool> canReleasePrior;
    }

    private sealed class ScheduleLegScope
    {
        public long index;

        public OrganizationOperatingSessionRuntime.SchedulePlanScope planScope;

        /// <summary>
        /// Returns false if the route is already held active, and true if the current leg uses it.
        /// Otherwise it returns true unless an earlier leg with that route can be released.
        /// Example: at index 3, if legs 0 and 2 use the route and the proof for leg 0 allows
        /// release, the result is false. If no earlier leg uses the route at all, the result is
        /// true.
        /// </summary>
        internal bool NeedsRoute(System.Guid id)
        {
            if (planScope.routeScope.HoldsActiveRoute(id))
            {
                return false;
            }

            if (planScope.plan.At(index).Leg.RouteId == id)
            {
                return true;
            }

            // The range covers legs 0 to index-1 and is evaluated lazily, so At runs only as Any
            // walks it.
            System.Collections.Generic.IEnumerable<int> priors = Enumerable.Range(0, (int)index)
                .Where(prior => planScope.plan.At(prior).Leg.RouteId == id);
            planScope.canReleasePrior ??= prior =>
            {
                NativeSimulationScheduleClearanceProof proof = planScope.routeScope.viewScope.owner.trains.CaptureScheduleClearance(
                    planScope.routeScope.job.State.JobId,
                    planScope.routeScope.job.State.TrainId,
                    planScope.plan,
                    prior);
                // A null proof counts as not releasable.
                return proof != null && proof.CanReleaseRoute;
            };
            return !priors.Any(planScope.canReleasePrior);
        }
    }

    private sealed class RouteObservationScope
    {
        public System.Guid routeId;

        public OrganizationOperatingSessionRuntime.SchedulePlanScope planScope;

        /// <summary>
        /// Applies the same per-route test as HoldsActiveRoute, but to a single observation and
        /// without checking the snapshot-level Reason.
        /// </summary>
        internal bool IsActiveJobRoute(RenvaTor.Runtime.Contracts.SimulationRouteObservation route)
        {
            return route.RouteId == routeId
                && route.TrainId == planScope.routeScope.job.State.TrainId
                && route.Phase == "Active"
                && route.Reason == null;
        }
    }

    private sealed class EngineerStateScope
    {
        public OrganizationOperatingSessionRuntime.Job job;

        public OrganizationEngineerJobState state;

        /// <summary>
        /// Uses reference identity, so only the exact captured Job instance gets the substituted
        /// state. Any other Job, even an equal one, yields its own State.
        /// </summary>
        internal OrganizationEngineerJobState StateFor(OrganizationOperatingSessionRuntime.Job row) { return ReferenceEquals(row, job) ? state : row.State; }
    }

    private sealed class TerritoryScope
    {
        public OperatingTerritoryCatalog territory;

        public OrganizationOperatingSessionRuntime owner;

        /// <summary>
        /// Passes the node id together with the default signaling system code from the owner's
        /// definition.
        /// </summary>
        internal OperatingTerritorySelection ResolveSelection(RuntimeGraphNode node) { return territory.Resolve(node.Id, owner.definition.DefaultSignalingSystemCode); }
    }

    private sealed class BaggageJobScope
    {
        public System.Guid id;

        public OrganizationOperatingSessionRuntime.ConductorWork work;

        public OrganizationBaggageState old;

        public RenvaTor.Runtime.Contracts.SimulationOperationsCommand command;

        public System.Func<OrganizationStationPassengerState, bool> stationMatch;

        public System.Func<OrganizationTicketBookState, bool> bookMatch;

        /// <summary>
        /// Compares the baggage job id, the station job ids and the ticket book ids all against the
        /// single captured id. It returns false when the work has no passenger state.
        /// </summary>
        internal bool HoldsBaggageWork(OrganizationOperatingSessionRuntime.ConductorWork row)
        {
            OrganizationConductorPassengerState? passenger = row.State.Passenger;
            if (passenger is null)
            {
                return false;
            }

            return passenger.Baggage?.BaggageJobId == id
                || passenger.Stations.Any(stationMatch ??= new System.Func<OrganizationStationPassengerState, bool>(IsStation))
                || passenger.TicketBooks.Any(bookMatch ??= new System.Func<OrganizationTicketBookState, bool>(IsTicketBook));
        }

        internal bool IsStation(OrganizationStationPassengerState s) { return s.StationJobId == id; }

        internal bool IsTicketBook(OrganizationTicketBookState b) { return b.TicketBookId == id; }

        /// <summary>
        /// True when no non-locomotive car in the work's equipment has this unit's rolling stock
        /// id. A locomotive with that id does not count as attached.
        /// </summary>
        internal bool IsDetachedUnit(RenvaTor.Runtime.Contracts.SimulationBaggageCapacity unit)
        {
            return !work.State.Equipment.Any(car => !car.IsLocomotive && car.RollingStockId == unit.RollingStockId);
        }

        internal bool IsCommandCheck(RenvaTor.Runtime.Contracts.SimulationBaggageItem row) { return row.Check.CheckId == command.BaggageCheckId; }
    }

    private sealed class BaggageCheckScope
    {
        public RenvaTor.Runtime.Contracts.SimulationBaggageCheckPlan plan;

        public OrganizationTicketBookState book;

        public OrganizationOperatingSessionRuntime.BaggageJobScope jobScope;

        internal bool IsPlanBook(OrganizationTicketBookState row) { return row.TicketBookId == plan.TicketBookId; }

        internal bool IsPlanTicket(RenvaTor.Runtime.Contracts.SimulationPassengerTicket row) { return row.TicketId == plan.TicketId; }

        internal bool IsBookStation(OrganizationStationPassengerState row) { return row.StationJobId == book.StationJobId; }

        internal bool IsPlanCheckNumber(RenvaTor.Runtime.Contracts.SimulationBaggageItem item) { return item.Check.CheckNumber == plan.CheckNumber; }

        /// <summary>
        /// Items aboard during a leg are those with origin &lt;= leg &lt; destination. Example:
        /// with units of 40 and 20 pieces (60 total), an item of 30 on legs 0→2, an item of 25 on
        /// legs 1→3 and a plan of 6, leg 1 gives 55+6=61, which exceeds 60. Leg 2 gives only
        /// 25+6=31, which does not.
        /// </summary>
        internal bool ExceedsCapacity(int leg)
        {
            return jobScope.old.Items
                    .Where(item => item.Check.OriginLegIndex <= leg && item.Check.DestinationLegIndex > leg)
                    .Sum(item => item.Check.Pieces) + plan.Pieces
                > jobScope.old.Capacity.Sum(unit => unit.MaximumPieces);
        }
    }

    private sealed class BaggageUnitScope
    {
        public System.Guid unit;

        public int leg;

        internal bool IsUnitLocation(RenvaTor.Runtime.Contracts.SimulationBaggageLocation row) { return row.Equipment.RollingStockId == unit; }

        /// <summary>
        /// Picks items in stage "loaded" on this unit whose destination leg is the current one.
        /// </summary>
        internal bool IsUnloadingHere(RenvaTor.Runtime.Contracts.SimulationBaggageItem item)
        {
            return item.Stage == "loaded"
                && item.RollingStockId == unit
                && item.Check.DestinationLegIndex == leg;
        }

        internal bool IsOtherUnit(RenvaTor.Runtime.Contracts.SimulationBaggageHandling row) { return row.RollingStockId != unit; }
    }

    private sealed class BaggageMoveScope
    {
        public System.Nullable<System.Guid> unit;

        public RenvaTor.Runtime.Contracts.SimulationBaggageItem item;

        public string stage;

        internal bool IsUnitLocation(RenvaTor.Runtime.Contracts.SimulationBaggageLocation row) { return row.Equipment.RollingStockId == unit; }

        internal bool IsUnitCapacity(RenvaTor.Runtime.Contracts.SimulationBaggageCapacity row) { return row.RollingStockId == unit; }

        internal RenvaTor.Runtime.Contracts.SimulationBaggageItem MoveItem(RenvaTor.Runtime.Contracts.SimulationBaggageItem row)
        {
            // Rows equal to the captured item are returned as copies with Stage and RollingStockId
            // replaced. All other rows are returned as they are.
            return row == item ? row with { Stage = stage, RollingStockId = unit } : row;
        }
    }
}
