/*
 * Holds the captured state and the predicate or projection methods that are passed as delegates to
 * LINQ queries over conductor, baggage, passenger and freight state. CachedLambdas has no fields,
 * so its methods depend only on their arguments. Each Scope class instead exposes public fields
 * that the caller must fill in before handing a method on as a delegate, because the methods read
 * those fields each time they are called. Some scopes reach into others: BaggageCheckPlanScope
 * reads the old baggage state through its BaggageCommandScope, and StopGroupScope reads audit
 * results through AcceptedEventScope.audit. Those linked scopes must be populated too.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    private sealed partial class CachedLambdas
    {
        /// <summary>
        /// A default ImmutableArray would throw on Length, so an order whose CarIds was never set
        /// counts as zero cars. An order listing three car ids gives 3.
        /// </summary>
        internal int FreightCarCount(RenvaTor.Runtime.Contracts.SimulationConductorFreightProgress progress) => !progress.Order.CarIds.IsDefault ? progress.Order.CarIds.Length : 0;

        /// <summary>
        /// Math.Abs makes direction irrelevant, so a span from 200 to 100 passes. Endpoints closer
        /// than 1e-6 mm count as zero length, so 100 and 100.0000005 is rejected, as are NaN or
        /// infinite endpoints and an empty edge id.
        /// </summary>
        internal bool IsInvalidSpan(RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan span) => span is null || span.EdgeId == Guid.Empty || !double.IsFinite(span.FromMm) || !double.IsFinite(span.ToMm) || Math.Abs(span.FromMm - span.ToMm) <= 1e-6;

        /// <summary>
        /// An order stays pending until a completed move sequence is recorded, whatever that number
        /// is.
        /// </summary>
        internal bool IsFreightPending(RenvaTor.Runtime.Contracts.SimulationConductorFreightProgress progress) => !progress.CompletedMoveSequence.HasValue;

        internal RenvaTor.Runtime.Contracts.SimulationStationCargoProgress PlannedCargo(RenvaTor.Runtime.Contracts.SimulationStationCargoConsignment item) => new SimulationStationCargoProgress(item, "planned", null);

        internal RenvaTor.Runtime.Contracts.SimulationConductorFreightOrder FreightOrder(RenvaTor.Runtime.Contracts.SimulationConductorFreightProgress row) => row.Order;

        internal Guid HandlingUnitId(RenvaTor.Runtime.Contracts.SimulationBaggageHandling window) => window.RollingStockId;

        /// <summary>
        /// String == is ordinal and case-sensitive, so only the exact lowercase "departed" matches.
        /// </summary>
        internal bool IsDeparted(RenvaTor.Runtime.Contracts.SimulationEngineerJobEvent fact) => fact.Kind == "departed";

        internal Guid GroupIdOf(RenvaTor.Runtime.Contracts.SimulationStationPassengerGroup group) => group.GroupId;

        internal bool IsMissingStation(RenvaTor.Runtime.Core.Organizations.OrganizationStationPassengerState station) => station is null;

        internal Guid StationJobIdOf(RenvaTor.Runtime.Core.Organizations.OrganizationStationPassengerState station) => station.StationJobId;

        internal int StationLegIndexOf(RenvaTor.Runtime.Core.Organizations.OrganizationStationPassengerState station) => station.LegIndex;

        /// <summary>
        /// Has the (item, index) shape that the indexed Select overload supplies, so each event
        /// keeps its original position.
        /// </summary>
        internal (RenvaTor.Runtime.Contracts.SimulationStationPassengerEvent, int) WithIndex(RenvaTor.Runtime.Contracts.SimulationStationPassengerEvent entry, int index) => (entry, index);
    }

    private sealed class BaggageCommandScope
    {
        public Work work;

        public OrganizationBaggageState old;

        public SimulationOperationsCommand command;

        /// <summary>
        /// Only non-locomotive cars in work.State.Equipment count as attached. A capacity unit with
        /// no matching car is treated as detached. The work field must be set first.
        /// </summary>
        internal bool IsDetachedUnit(RenvaTor.Runtime.Contracts.SimulationBaggageCapacity unit) => !work.State.Equipment.Any(car => !car.IsLocomotive && car.RollingStockId == unit.RollingStockId);

        internal bool MatchesCommandCheck(RenvaTor.Runtime.Contracts.SimulationBaggageItem row) => row.Check.CheckId == command.BaggageCheckId;
    }

    private sealed class BaggageCheckPlanScope
    {
        public RenvaTor.Runtime.Contracts.SimulationBaggageCheckPlan plan;

        public BaggageCommandScope scope;

        internal bool MatchesTicketBook(RenvaTor.Runtime.Core.Organizations.OrganizationTicketBookState row) => row.TicketBookId == plan.TicketBookId;

        internal bool MatchesTicket(RenvaTor.Runtime.Contracts.SimulationPassengerTicket row) => row.TicketId == plan.TicketId;

        internal bool MatchesCheckNumber(RenvaTor.Runtime.Contracts.SimulationBaggageItem item) => item.Check.CheckNumber == plan.CheckNumber;

        /// <summary>
        /// Adds the pieces of every old item whose check spans this leg (origin &lt;= leg &lt;
        /// destination) to the planned pieces, then compares the total with the summed
        /// MaximumPieces of all units. Example at leg 2: an item from 1 to 3 with 4 pieces counts,
        /// while one from 0 to 2 does not. With 3 planned pieces the load is 7, which exceeds a
        /// capacity of 6, but 6 would fit exactly. Capacity is pooled across units, not checked per
        /// unit.
        /// </summary>
        internal bool ExceedsCapacity(int leg) => scope.old.Items.Where(item => item.Check.OriginLegIndex <= leg && item.Check.DestinationLegIndex > leg).Sum(item => item.Check.Pieces) + plan.Pieces > scope.old.Capacity.Sum(unit => unit.MaximumPieces);
    }

    private sealed class BaggageUnitLegScope
    {
        public Guid unit;

        public int leg;

        internal bool MatchesLocation(RenvaTor.Runtime.Contracts.SimulationBaggageLocation row) => row.Equipment.RollingStockId == unit;

        /// <summary>
        /// Selects baggage that sits loaded in this unit and ends at this leg, that is, items due
        /// to come off here.
        /// </summary>
        internal bool IsLoadedForLeg(RenvaTor.Runtime.Contracts.SimulationBaggageItem item) => item.Stage == "loaded" && item.RollingStockId == unit && item.Check.DestinationLegIndex == leg;

        /// <summary>
        /// Keeps handling windows that belong to units other than this one.
        /// </summary>
        internal bool IsOtherUnit(RenvaTor.Runtime.Contracts.SimulationBaggageHandling row) => row.RollingStockId != unit;
    }

    private sealed class BaggageStageScope
    {
        public Guid? unit;

        public SimulationBaggageItem item;

        public string stage;

        internal bool MatchesLocation(RenvaTor.Runtime.Contracts.SimulationBaggageLocation row) => row.Equipment.RollingStockId == unit;

        internal bool MatchesCapacity(RenvaTor.Runtime.Contracts.SimulationBaggageCapacity row) => row.RollingStockId == unit;

        /// <summary>
        /// Records compare by value, so any row equal to item is rewritten with the new stage and
        /// unit, not only the same instance. All other rows pass through unchanged, which suits a
        /// Select over the whole item list.
        /// </summary>
        internal RenvaTor.Runtime.Contracts.SimulationBaggageItem WithStage(RenvaTor.Runtime.Contracts.SimulationBaggageItem row) => row != item ? row : row with {Stage = stage, RollingStockId = unit};
    }

    private sealed class CoachLocationScope
    {
        public RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState state;

        public RenvaTor.Runtime.Core.Organizations.NativePhysicalConductorContext context;

        public ImmutableArray<SimulationPassengerParkedCut> projected;

        public int? attachedStop;

        public ImmutableArray<SimulationPassengerTrackSpan> attachedBody;

        public bool unknown;

        public RenvaTor.Runtime.Core.Organizations.OrganizationConductorPassengerState passenger;

        public Guid? reserved;

        public HashSet<Guid> unsecured;

        internal SimulationPassengerCoachLocation LocateCoach(RenvaTor.Runtime.Contracts.SimulationPassengerCapacity capacity)
        {
            // A car found in the conductor's own train is treated as attached, and that takes
            // priority over any freight cut that also lists it.
            var physical = state.Equipment.FirstOrDefault(car => car.RollingStockId == capacity.RollingStockId);
            // Finds the first freight cut that contains the car. Its TrainId is then used to find
            // the matching projected parked cut.
            var actualCut = context.FreightCuts.FirstOrDefault(cut => cut.CarIds.Contains(capacity.RollingStockId));
            var cut = actualCut is null ? null : projected.FirstOrDefault(row => row.CutId == actualCut.TrainId);
            // Falls back to the cut equipment list when the car is not in the train. If neither
            // list has it, the coach cannot be located and null is returned.
            var equipment = physical ?? context.FreightCutEquipment.FirstOrDefault(car => car.RollingStockId == capacity.RollingStockId);
            if (equipment is null) return null;
            // For an attached coach: the train id is taken from state, the cut id is null, and the
            // stop and body come from the attached fields. When unknown is set, the onboard count
            // is left null. A car counts as secured unless its id is in unsecured.
            if (physical is not null) return new(equipment, state.TrainId, null, attachedStop, attachedBody, unknown ? null : NativePhysicalOperatingConductor.OnboardCount(passenger, capacity.RollingStockId), reserved, !unsecured.Contains(capacity.RollingStockId));
            // Prefers the projected cut's footprint. Otherwise it converts the actual cut's
            // footprint, or an empty one when no cut holds the car.
            var body = cut is null ? NativePhysicalOperatingConductor.PassengerSpans(actualCut?.Footprint ?? ImmutableArray<NativeSimulationTrackSpan>.Empty) : cut.Footprint;
            // A stop is derived only when the projected cut agrees with the actual cut on both the
            // ordered car list and the converted footprint. Any difference, including a different
            // car order, leaves the stop null.
            var stop = cut is not null && actualCut is not null && cut.CarIds.SequenceEqual(actualCut.CarIds) && cut.Footprint.SequenceEqual(NativePhysicalOperatingConductor.PassengerSpans(actualCut.Footprint)) ? NativePhysicalOperatingConductor.ParkedServiceLeg(state, context, cut, actualCut) : null;
            // When no freight cut holds the car, cut is null as well, so the cut id and stop both
            // come out null.
            return new(equipment, null, actualCut?.TrainId ?? cut?.CutId, stop, body, unknown ? null : NativePhysicalOperatingConductor.OnboardCount(passenger, capacity.RollingStockId), reserved, !unsecured.Contains(capacity.RollingStockId));
        }
    }

    private sealed class CoachCapacityScope
    {
        public RenvaTor.Runtime.Contracts.SimulationPassengerCapacity capacity;

        public RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain actualCut;

        internal bool MatchesTrainCar(RenvaTor.Runtime.Contracts.SimulationConductorEquipment car) => car.RollingStockId == capacity.RollingStockId;

        internal bool ContainsCapacity(RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain cut) => cut.CarIds.Contains(capacity.RollingStockId);

        /// <summary>
        /// Reads actualCut.TrainId, so actualCut must be assigned before this is used.
        /// </summary>
        internal bool MatchesParkedCut(RenvaTor.Runtime.Contracts.SimulationPassengerParkedCut row) => row.CutId == actualCut.TrainId;

        internal bool MatchesCutCar(RenvaTor.Runtime.Contracts.SimulationConductorEquipment car) => car.RollingStockId == capacity.RollingStockId;
    }

    private sealed class BoardingGroupScope
    {
        public SimulationPassengerProgress group;

        /// <summary>
        /// Matches coach locations whose service leg equals the leg where the group boards.
        /// </summary>
        internal bool IsAtBoardingLeg(RenvaTor.Runtime.Contracts.SimulationPassengerCoachLocation location) => location.ServiceLegIndex == group.Group.BoardLegIndex;
    }

    private sealed class BaggageAssignmentScope
    {
        public RenvaTor.Runtime.Core.Organizations.OrganizationBaggageState baggage;

        public RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState conductor;

        public bool assigned;

        public Guid? owner;

        public long generation;

        public Guid? claimSession;

        /// <summary>
        /// Station jobs and ticket books are both looked up with the same BaggageJobId.
        /// </summary>
        internal bool MatchesStationJob(RenvaTor.Runtime.Core.Organizations.OrganizationStationPassengerState job) => job.StationJobId == baggage.BaggageJobId;

        internal bool MatchesTicketBook(RenvaTor.Runtime.Core.Organizations.OrganizationTicketBookState book) => book.TicketBookId == baggage.BaggageJobId;

        /// <summary>
        /// A unit counts as attached if a non-locomotive car in the conductor's equipment has its
        /// id, or if any parked cut from ServiceState lists it. Only when both checks fail is it
        /// detached.
        /// </summary>
        internal bool IsDetachedUnit(RenvaTor.Runtime.Contracts.SimulationBaggageCapacity unit) => !conductor.Equipment.Any(car => !car.IsLocomotive && car.RollingStockId == unit.RollingStockId) && !NativePhysicalOperatingConductor.ServiceState(conductor).ParkedCuts.Any(cut => cut.CarIds.Contains(unit.RollingStockId));

        internal void EnsureClaim(RenvaTor.Runtime.Contracts.SimulationBaggageEvent entry)
        {
            // Throws if the job is unassigned, or if the event's operator, assignment generation
            // or session differs from the recorded claim. Any one mismatch is enough.
            if (!assigned || owner != entry.OperatorId || generation != entry.AssignmentGeneration || claimSession != entry.SessionId) throw NativePhysicalOperatingConductor.InvalidState();
        }
    }

    private sealed class BaggageCheckScope
    {
        public SimulationBaggageCheck check;

        public SimulationPassengerTicket ticket;

        public Guid unit;

        public int leg;

        public Guid id;

        /// <summary>
        /// A new check conflicts with an item that has the same check id, the same ticket, or the
        /// same check number. This means a ticket cannot carry two checks and a number cannot
        /// repeat.
        /// </summary>
        internal bool ConflictsWithCheck(RenvaTor.Runtime.Contracts.SimulationBaggageItem item) => item.Check.CheckId == check.CheckId || item.Check.TicketId == check.TicketId || item.Check.CheckNumber == check.CheckNumber;

        internal bool MatchesTicketBook(RenvaTor.Runtime.Core.Organizations.OrganizationTicketBookState row) => row.TicketBookId == check.TicketBookId;

        internal bool MatchesTicket(RenvaTor.Runtime.Contracts.SimulationPassengerTicket row) => row.TicketId == check.TicketId;

        /// <summary>
        /// An event with no ticket gives a null id, which never equals ticket.TicketId, so it does
        /// not match.
        /// </summary>
        internal bool IsTicketIssued(RenvaTor.Runtime.Contracts.SimulationTicketBookEvent fact) => fact.Kind == "issued" && fact.Ticket?.TicketId == ticket.TicketId;

        internal bool MatchesCapacity(RenvaTor.Runtime.Contracts.SimulationBaggageCapacity capacity) => capacity.RollingStockId == unit;

        internal bool IsLoadedForLeg(RenvaTor.Runtime.Contracts.SimulationBaggageItem item) => item.Stage == "loaded" && item.RollingStockId == unit && item.Check.DestinationLegIndex == leg;

        /// <summary>
        /// Compares against the separate id field, not check.CheckId. The two may be set
        /// independently.
        /// </summary>
        internal bool MatchesCheckId(RenvaTor.Runtime.Contracts.SimulationBaggageItem row) => row.Check.CheckId == id;
    }

    private sealed class LoadedUnitScope
    {
        public Guid loadedUnit;

        internal bool MatchesLoadedUnit(RenvaTor.Runtime.Contracts.SimulationBaggageCapacity capacity) => capacity.RollingStockId == loadedUnit;
    }

    private sealed class BaggageCapacityScope
    {
        public SimulationBaggageCapacity unit;

        /// <summary>
        /// Counts only items currently in the "loaded" stage in this unit.
        /// </summary>
        internal bool IsLoadedInUnit(RenvaTor.Runtime.Contracts.SimulationBaggageItem item) => item.Stage == "loaded" && item.RollingStockId == unit.RollingStockId;
    }

    private sealed class StopScope
    {
        public int stop;

        /// <summary>
        /// A window matches only when it is open and belongs to this stop's leg.
        /// </summary>
        internal bool IsOpenAtStop(RenvaTor.Runtime.Contracts.SimulationBaggageHandling window) => window.Open && window.LegIndex == stop;

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, there are two cases. First, items originating
        /// here that are still "checked", "received" or "tagged". Second, items destined here that
        /// are not yet "unloaded" or "claimed". An item originating here that is already "loaded"
        /// is not pending at this stop.
        /// </summary>
        internal bool IsPendingAtStop(RenvaTor.Runtime.Contracts.SimulationBaggageItem item) => item.Check.OriginLegIndex == stop && item.Stage is "checked" or "received" or "tagged" || item.Check.DestinationLegIndex == stop && item.Stage is not ("unloaded" or "claimed");
    }

    private sealed class PassengerAuditScope
    {
        public OrganizationConductorJobState row;

        public OrganizationConductorPassengerState passenger;

        public NativePhysicalSchedulePlan itinerary;

        public SimulationConductorEvent lastSaved;

        public HashSet<Guid> capacityIds;

        public HashSet<Guid> unsecured;

        /// <summary>
        /// This dictionary, allocations and acceptedCounts are keyed by group id. Their indexers
        /// throw if a group is missing.
        /// </summary>
        public Dictionary<Guid, string> statuses;

        public Dictionary<Guid, ImmutableArray<SimulationPassengerAllocation>> allocations;

        public HashSet<Guid> acceptedStations;

        public Dictionary<Guid, int?> acceptedCounts;

        /// <summary>
        /// Filled lazily by IsInvalidProgress, so the method-group delegate is created once and
        /// reused.
        /// </summary>
        public Func<SimulationPassengerAllocation, bool> outsideCapacityFilter;

        public Func<SimulationConductorEvent, bool> earlierEventFilter;

        public Func<Guid, bool> unsecuredFilter;

        public Func<SimulationPassengerProgress, bool> progressFilter;

        public Func<Guid, bool> unsecuredCheckFilter;

        public Func<SimulationPassengerAllocation, bool> outsideCapacityCheckFilter;

        internal bool IsDetachedCapacity(RenvaTor.Runtime.Contracts.SimulationPassengerCapacity capacity) => !row.Equipment.Any(car => !car.IsLocomotive && car.RollingStockId == capacity.RollingStockId) && !NativePhysicalOperatingConductor.ParkedCuts(row).Any(cut => cut.CarIds.Contains(capacity.RollingStockId));

        /// <summary>
        /// Progress is invalid if any of these holds: an unknown status; an accepted count outside
        /// 0..10000; "not-traveling" without an accepted count of exactly 0, or 0 with any other
        /// status (a null count with "not-traveling" also fails); or non-empty allocations that
        /// fail protocol validation, do not sum to PassengerCount, or name a unit outside the
        /// passenger capacity.
        /// </summary>
        internal bool IsInvalidProgress(RenvaTor.Runtime.Contracts.SimulationPassengerProgress progress) => progress.Status is not ("waiting" or "onboard" or "alighted" or "not-traveling") || (progress.AcceptedCount is int count && count is < 0 or > 10000) || (progress.Status == "not-traveling") != (progress.AcceptedCount == 0) || (!progress.Allocations.IsDefaultOrEmpty && (!SimulationPassengerProtocol.ValidAllocations(progress.Allocations) || progress.Allocations.Sum(row => row.Count) != NativePhysicalOperatingConductor.PassengerCount(progress) || progress.Allocations.Any(outsideCapacityFilter ??= IsOutsideCapacity)));

        internal bool IsOutsideCapacity(RenvaTor.Runtime.Contracts.SimulationPassengerAllocation row) => !passenger.Capacity.Any(unit => unit.RollingStockId == row.RollingStockId);

        /// <summary>
        /// The alight leg must exist and stop at its destination. A negative board leg skips the
        /// board check. Otherwise the board leg must also exist and stop. With four legs, an alight
        /// index of 4 is off itinerary.
        /// </summary>
        internal bool IsOffItinerary(RenvaTor.Runtime.Contracts.SimulationPassengerProgress progress) => !(progress.Group.AlightLegIndex < itinerary.Legs.Length && itinerary.Legs[progress.Group.AlightLegIndex].StopAtDestination) || (progress.Group.BoardLegIndex >= 0 && (progress.Group.BoardLegIndex >= itinerary.Legs.Length || !itinerary.Legs[progress.Group.BoardLegIndex].StopAtDestination));

        /// <summary>
        /// Matches only events strictly before the last saved sequence, and only the listed
        /// passenger and platform kinds.
        /// </summary>
        internal bool IsEarlierPassengerEvent(RenvaTor.Runtime.Contracts.SimulationConductorEvent entry) => entry.Sequence < lastSaved.Sequence && entry.Kind is "passengers-boarded" or "passengers-alighted" or "platform-cleared" or "platform-secured-for-switching" or "switching-begun" or "passengers-allocated" or "parked-coaches-secured" or "station-passengers-accepted";

        /// <summary>
        /// The bound is inclusive, so the last saved event itself counts as later.
        /// </summary>
        internal bool IsLaterServiceEvent(RenvaTor.Runtime.Contracts.SimulationConductorEvent entry) => entry.Sequence >= lastSaved.Sequence && (NativePhysicalOperatingConductor.PassengerKind(entry.Kind) || NativePhysicalOperatingConductor.FreightKind(entry.Kind));

        /// <summary>
        /// An id qualifies only if it is both a known capacity id and in the unsecured set.
        /// </summary>
        internal bool IsUnsecuredCapacity(Guid id) => capacityIds.Contains(id) && unsecured.Contains(id);

        /// <summary>
        /// Flags groups recorded as onboard that have no allocations, whether default or empty.
        /// </summary>
        internal bool IsUnallocatedOnboard(RenvaTor.Runtime.Contracts.SimulationPassengerProgress progress) => statuses[progress.Group.GroupId] == "onboard" && allocations[progress.Group.GroupId].IsDefaultOrEmpty;

        internal bool IsUnsecuredCapacityId(Guid id) => capacityIds.Contains(id) && unsecured.Contains(id);

        internal bool IsAllocationOutsideCapacity(RenvaTor.Runtime.Contracts.SimulationPassengerAllocation row) => !passenger.Capacity.Any(unit => unit.RollingStockId == row.RollingStockId);

        /// <summary>
        /// A group has changed if its status, accepted count or allocations differ from the
        /// recorded values. Allocation equality is left to SameAllocations.
        /// </summary>
        internal bool HasChangedProgress(RenvaTor.Runtime.Contracts.SimulationPassengerProgress progress) => progress.Status != statuses[progress.Group.GroupId] || progress.AcceptedCount != acceptedCounts[progress.Group.GroupId] || !NativePhysicalOperatingConductor.SameAllocations(progress.Allocations, allocations[progress.Group.GroupId]);
    }

    private sealed class AcceptedEventScope
    {
        public RenvaTor.Runtime.Contracts.SimulationConductorEvent entry;

        public NativePhysicalOperatingConductor.PassengerAuditScope audit;

        /// <summary>
        /// An acceptance must agree with the conductor event on session, tick and operator, so one
        /// from another tick or operator is not paired with it.
        /// </summary>
        internal bool MatchesAcceptance(RenvaTor.Runtime.Contracts.SimulationStationPassengerEvent fact) => fact.Kind == "accepted" && fact.SessionId == entry.SessionId && fact.Tick == entry.Tick && fact.OperatorId == entry.OperatorId;
    }

    private sealed class StopGroupScope
    {
        public int stop;

        public Guid groupId;

        public NativePhysicalOperatingConductor.AcceptedEventScope acceptance;

        internal bool IsFreightAtStop(SimulationConductorFreightProgress progress) => progress.Order.LegIndex == stop;

        internal bool IsFreightToCheckAtStop(RenvaTor.Runtime.Contracts.SimulationConductorFreightProgress progress) => progress.Order.LegIndex == stop;

        internal bool IsFreightToReportAtStop(SimulationConductorFreightProgress progress) => progress.Order.LegIndex == stop;

        /// <summary>
        /// Reads through acceptance.audit, so both the acceptance and audit scopes must be
        /// populated. Lists stations at this leg whose job has not yet been accepted.
        /// </summary>
        internal bool IsUnacceptedStation(RenvaTor.Runtime.Core.Organizations.OrganizationStationPassengerState station) => station.LegIndex == stop && !acceptance.audit.acceptedStations.Contains(station.StationJobId);

        /// <summary>
        /// Uses the recorded audit statuses, not progress.Status. A group is pending if it is still
        /// waiting to board here, or if it alights here but is not yet "alighted" or
        /// "not-traveling".
        /// </summary>
        internal bool IsPendingAtStop(RenvaTor.Runtime.Contracts.SimulationPassengerProgress progress) => (progress.Group.BoardLegIndex == stop && acceptance.audit.statuses[progress.Group.GroupId] == "waiting") || (progress.Group.AlightLegIndex == stop && acceptance.audit.statuses[progress.Group.GroupId] is not ("alighted" or "not-traveling"));

        /// <summary>
        /// Freight at this leg stays open until a completed move sequence is recorded.
        /// </summary>
        internal bool IsOpenFreightAtStop(SimulationConductorFreightProgress progress) => progress.Order.LegIndex == stop && !progress.CompletedMoveSequence.HasValue;

        internal bool IsGroup(SimulationPassengerProgress progress) => progress.Group.GroupId == groupId;

        internal bool IsSelectedGroup(RenvaTor.Runtime.Contracts.SimulationPassengerProgress progress) => progress.Group.GroupId == groupId;

        /// <summary>
        /// Selects groups that alight here and are recorded as still onboard.
        /// </summary>
        internal bool IsAlightingAtStop(RenvaTor.Runtime.Contracts.SimulationPassengerProgress progress) => progress.Group.AlightLegIndex == stop && acceptance.audit.statuses[progress.Group.GroupId] == "onboard";
    }

    private sealed partial class AllocatedGroupScope
    {
        public Guid allocatedGroup;
    }
}
