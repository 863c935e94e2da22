/*
 * Works out where each passenger coach is, either in the attached train or in a parked cut, and
 * which service stop it is at. It also checks recorded parked cuts against the live train context.
 * PassengerLocations builds a per-coach view from the job state and the context, and
 * PassengerGroupStop, ParkedCutAtServiceStop and ParkedOnlyParty filter that view.
 * AttachedPassengerStop and ParkedServiceLeg grant a stop index only when a footprint lies inside
 * the freight's passenger stop footprint. UnsecurePassenger returns an updated state, and
 * ValidateParkedGeometry throws InvalidState on any mismatch between state, recorded cuts and
 * physical cuts.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    private ImmutableArray<SimulationPassengerCoachLocation>
        PassengerLocations(OrganizationConductorJobState state,
            NativePhysicalConductorContext context)
    {
        var passenger = state.Passenger;
        // With no passenger state or no context there is nothing to locate, so the result is an
        // empty array.
        if (passenger is null || context is null) return [];
        var attachedStop =
            AttachedPassengerStop(state, context);
        // True when any onboard group has no coach allocations; the flag is handed to the scope
        // along with the other inputs.
        var unknown =
            passenger.Groups.Any(group => group.Status ==
                "onboard" && group.Allocations.IsDefaultOrEmpty);
        var capacity = CapacityIds(passenger);
        // Once the stage is terminal no job id is passed on as reserved; otherwise the current
        // conductor job id is.
        var reserved = Terminal(state.Stage)
            ? null as Guid?
            : state.ConductorJobId;
        var unsecured =
            ServiceState(state).UnsecuredUnitIds.ToHashSet();
        var attachedBody =
            PassengerSpans(context.TrainFootprint);
        var projected = ParkedCuts(state);
        // Each capacity row is resolved to the coach in the attached train or in a parked cut;
        // rows whose coach is found in neither place are left out.
        var scope = new CoachLocationScope
        {
            state = state,
            context = context,
            projected = projected,
            attachedStop = attachedStop,
            attachedBody = attachedBody,
            unknown = unknown,
            passenger = passenger,
            reserved = reserved,
            unsecured = unsecured,
        };
        return [.. passenger.Capacity.Select(scope.LocateCoach).Where(location => location is not null)];
    }

    /// <summary>
    /// With allocations, the stop is known only if every allocated coach is located and all share
    /// one leg. For coaches A and B both at leg 2 the result is 2; if B is at leg 3 or not located
    /// at all, the result is null. Allocation rows are reduced to a set, so repeated rows for one
    /// coach count once.
    /// </summary>
    private int? PassengerGroupStop(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        SimulationPassengerProgress group)
    {
        if (group.Allocations.IsDefaultOrEmpty)
        {
            // An unallocated group can only be at the attached train's stop, and only while no cut
            // is parked.
            return ParkedCuts(state).IsDefaultOrEmpty
                ? AttachedPassengerStop(state, context)
                : null;
        }
        var ids = group.Allocations
            .Select(row => row.RollingStockId).ToHashSet();
        var rows = PassengerLocations(state, context)
            .Where(row => ids.Contains(row.Equipment.RollingStockId))
            .ToArray();
        return rows.Length == ids.Count &&
            rows.All(row => row.ServiceLegIndex is not null) &&
            rows.Select(row => row.ServiceLegIndex).Distinct().Count() == 1
            ? rows[0].ServiceLegIndex : null;
    }

    /// <summary>
    /// Needs live location data, a non-empty train footprint and a stopped train before any stop is
    /// reported.
    /// </summary>
    private static int? AttachedPassengerStop(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context)
    {
        if (!context.PassengerLocationLive ||
            context.TrainFootprint.IsDefaultOrEmpty ||
            !context.Stopped) return null;
        var body = PassengerSpans(context.TrainFootprint);
        var freight = state.Freight;
        // During an active freight leg, the whole train body must fit inside that leg's passenger
        // stop footprint for the leg to count.
        if (freight?.ActiveLegIndex is int leg)
        {
            return freight.PassengerStopFootprint.IsDefaultOrEmpty ||
                !PassengerBodyWithin(body,
                    freight.PassengerStopFootprint)
                    ? null
                    : leg;
        }
        // At origin the stop index is -1; otherwise the train must have arrived and had its
        // arrival acknowledged.
        if (context.AtOrigin) return -1;
        return context.EngineerStage == "arrived" &&
            context.ArrivalAcknowledged
            ? context.LegIndex : null;
    }

    /// <summary>
    /// A cut is at its service stop if any passenger or baggage location for that cut reports the
    /// cut's own leg.
    /// </summary>
    private bool ParkedCutAtServiceStop(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        SimulationPassengerParkedCut cut) =>
        PassengerLocations(state, context).Any(location =>
            location.CutId == cut.CutId &&
            location.ServiceLegIndex == cut.LegIndex) ||
        BaggageLocations(state, context).Any(location =>
            location.CutId == cut.CutId &&
            location.ServiceLegIndex == cut.LegIndex);

    private static int? ParkedServiceLeg(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        SimulationPassengerParkedCut parked,
        NativeEnginelessTrain actual) =>
        ParkedServiceLeg(state, context, parked.LegIndex,
            parked.CarIds, parked.Footprint, actual);

    private static int? ParkedServiceLeg(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        SimulationServiceParkedCut parked,
        NativeEnginelessTrain actual) =>
        ParkedServiceLeg(state, context, parked.LegIndex,
            parked.CarIds, parked.Footprint, actual);

    /// <summary>
    /// Returns the leg only when it is the active freight leg and the actual cut has exactly the
    /// recorded cars in the same order. The recorded footprint must also equal the actual footprint
    /// span for span and lie inside the stop footprint.
    /// </summary>
    private static int? ParkedServiceLeg(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        int legIndex,
        ImmutableArray<Guid> carIds,
        ImmutableArray<SimulationPassengerTrackSpan> footprint,
        NativeEnginelessTrain actual)
    {
        if (!context.PassengerLocationLive ||
            state.Freight?.ActiveLegIndex != legIndex ||
            state.Freight.PassengerStopFootprint.IsDefaultOrEmpty ||
            footprint.IsDefaultOrEmpty ||
            !carIds.SequenceEqual(actual.CarIds) ||
            !footprint.SequenceEqual(PassengerSpans(
                actual.Footprint)) ||
            !PassengerBodyWithin(footprint,
                state.Freight.PassengerStopFootprint)) return null;
        return legIndex;
    }

    /// <summary>
    /// Only ids that belong to passenger service equipment are marked unsecured. The
    /// switching-secure leg is cleared even when no id qualifies.
    /// </summary>
    private static OrganizationConductorJobState UnsecurePassenger(
            OrganizationConductorJobState state,
            IEnumerable<Guid> ids)
    {
        var passenger = state.Passenger;
        if (passenger is null) return state;
        var affected = ids.ToHashSet();
        affected.IntersectWith(ServiceCapacityIds(passenger));
        // Service state is read from the state as passed in; the update below then writes the
        // service state back onto the state with the cleared leg.
        var service = ServiceState(state);
        state = state with
        {
            Passenger = passenger with
            { SecuredForSwitchingLegIndex = null }
        };
        return WithService(state, service with
        {
            UnsecuredUnitIds = [.. service.UnsecuredUnitIds
                .Concat(affected).Distinct().Order()],
            ParkedCuts = [.. service.ParkedCuts.Select(cut =>
                !cut.CarIds.Any(affected.Contains) ? cut :
                    cut with
                    {
                        SecuredForPickup = false
                    })]
        });
    }

    /// <summary>
    /// Rejoin is needed while any cut is parked or any unit is unsecured. Otherwise it is needed
    /// when the service coaches in the consist are out of stop order, so consist B,A against stop
    /// order A,B gives true.
    /// </summary>
    private static bool CoachRejoinRequired(
        OrganizationConductorJobState state)
    {
        var ids = ServiceIds(state);
        if (ids.IsEmpty ||
            state.Freight is not { } freight) return false;
        if (!ServiceState(state).ParkedCuts.IsDefaultOrEmpty ||
            !ServiceState(state).UnsecuredUnitIds.IsDefaultOrEmpty) return true;
        if (freight.PassengerStopOrder.IsDefaultOrEmpty) return false;
        return !state.Equipment.Where(car =>
            ids.Contains(car.RollingStockId)).Select(car =>
                car.RollingStockId).SequenceEqual(
            freight.PassengerStopOrder);
    }

    /// <summary>
    /// Lists service coaches in the order they appear in the consist.
    /// </summary>
    private static ImmutableArray<Guid>
        DeclaredCoachOrder(OrganizationConductorJobState state) =>
        [.. state.Equipment.Where(car =>
            ServiceIds(state).Contains(car.RollingStockId))
            .Select(car => car.RollingStockId)];

    /// <summary>
    /// True only while switching or returning, and only when every allocated coach is found in a
    /// parked cut and none in a train.
    /// </summary>
    private bool ParkedOnlyParty(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        SimulationPassengerProgress group)
    {
        if (group.Allocations.IsDefaultOrEmpty ||
            !SwitchingOrReturning(state)) return false;
        var ids = group.Allocations
            .Select(row => row.RollingStockId).ToHashSet();
        var rows = PassengerLocations(state, context)
            .Where(row => ids.Contains(row.Equipment.RollingStockId))
            .ToArray();
        return rows.Length == ids.Count && rows.All(row =>
            row.CutId is not null && row.TrainId is null);
    }

    /// <summary>
    /// A null span list gives an empty array.
    /// </summary>
    private static ImmutableArray<SimulationPassengerTrackSpan>
        PassengerSpans(IEnumerable<NativeSimulationTrackSpan>? spans) =>
        spans?.Select(span => new SimulationPassengerTrackSpan(
            span.EdgeId, span.FromMm, span.ToMm))
            .ToImmutableArray() ?? [];

    /// <summary>
    /// An empty body never counts as within. Each body span must fit inside a single permitted span
    /// on the same edge, ignoring direction and allowing 1e-6 mm slack. A span from 100 to 50 on
    /// edge E fits an allowed span from 0 to 200 on E, but a span that straddles two adjoining
    /// allowed spans does not.
    /// </summary>
    private static bool PassengerBodyWithin(
        IEnumerable<SimulationPassengerTrackSpan> body,
        IEnumerable<NativeSimulationTrackSpan> permitted) =>
        body.Any() &&
        body.All(span => permitted.Any(allowed =>
            span.EdgeId == allowed.EdgeId &&
            Math.Min(span.FromMm, span.ToMm) >=
                Math.Min(allowed.FromMm, allowed.ToMm) - 1e-6 &&
            Math.Max(span.FromMm, span.ToMm) <=
                Math.Max(allowed.FromMm, allowed.ToMm) + 1e-6));

    /// <summary>
    /// A projection whose cut array is default is treated as having no parked cuts.
    /// </summary>
    private static ImmutableArray<SimulationPassengerParkedCut>
        ParkedCuts(OrganizationConductorJobState state) =>
        PassengerProjection(state) is { ParkedCuts.IsDefault: false }
            ? PassengerProjection(state).ParkedCuts
            : ImmutableArray<SimulationPassengerParkedCut>.Empty;

    private static HashSet<Guid> CapacityIds(
        OrganizationConductorPassengerState passenger) =>
        passenger.Capacity.Select(unit => unit.RollingStockId).ToHashSet();

    private static HashSet<Guid> ServiceCapacityIds(
        OrganizationConductorPassengerState passenger) =>
        OrganizationOperatingSessionStateReader
            .PassengerServiceEquipment(passenger).ToHashSet();

    /// <summary>
    /// Adds the counts of all onboard groups' rows for the coach; with no matching rows the sum is
    /// 0.
    /// </summary>
    private static int? OnboardCount(
        OrganizationConductorPassengerState passenger,
        Guid coachId) =>
        passenger.Groups.Where(group => group.Status == "onboard")
            .Sum(group => group.Allocations.Where(row =>
                row.RollingStockId == coachId)
                .Sum(row => row.Count));

    /// <summary>
    /// A hold on the train id applies only while the train is moving and at least one affected id
    /// is still in its consist.
    /// </summary>
    private static Guid? AttachedHold(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        IEnumerable<Guid> affected) => context.Stopped ||
        !affected.Any(id => state.Equipment.Any(
            car => car.RollingStockId == id))
        ? null
        : state.TrainId;

    /// <summary>
    /// Each entry in the parked dictionary is looked up by cut id and holds that cut's expected
    /// cars, leg, setout sequence and secured flag. The cut count and the unsecured service units
    /// must match the passed collections exactly.
    /// </summary>
    private void ValidateParkedGeometry(
        OrganizationConductorJobState row,
        OrganizationConductorPassengerState passenger,
        Dictionary<Guid, (ImmutableArray<Guid> CarIds, int LegIndex,
            long Sequence, bool Secured)> parked,
        HashSet<Guid> unsecured,
        NativePhysicalConductorContext context)
    {
        var cuts = ParkedCuts(row);
        var service = OrganizationOperatingSessionStateReader
            .PassengerServiceEquipment(passenger).ToHashSet();
        var rowUnsecured = ServiceState(row).UnsecuredUnitIds
            .Where(service.Contains).ToHashSet();
        if (cuts.Length != parked.Count ||
            !rowUnsecured.SetEquals(unsecured)) throw InvalidState();
        // With no parked cuts there is no need for an active leg or stop footprint.
        if (cuts.IsEmpty) return;
        var freight = row.Freight;
        if (freight?.ActiveLegIndex is not int activeLeg ||
            freight.PassengerStopFootprint.IsDefaultOrEmpty)
            throw InvalidState();
        foreach (var cut in cuts)
        {
            // Each cut must match its record, sit on the active leg and have no car still in the
            // consist. Its footprint must also lie inside the stop footprint.
            if (!parked.TryGetValue(cut.CutId, out var geometry) ||
                cut.LegIndex != geometry.LegIndex ||
                cut.SetoutMoveSequence != geometry.Sequence ||
                cut.SecuredForPickup != geometry.Secured ||
                !cut.CarIds.SequenceEqual(geometry.CarIds) ||
                cut.LegIndex != activeLeg ||
                cut.CarIds.Any(id =>
                    row.Equipment.Any(car => car.RollingStockId == id)) ||
                cut.Footprint.IsDefaultOrEmpty ||
                !PassengerBodyWithin(cut.Footprint,
                    freight.PassengerStopFootprint))
                throw InvalidState();
            // The physical cut is the freight cut whose train id equals the cut id; with a null
            // context none is found, so any parked cut throws.
            var actual = context is null ? null :
                context.FreightCuts.FirstOrDefault(candidate =>
                    candidate.TrainId == cut.CutId);
            if (actual is null ||
                !actual.CarIds.SequenceEqual(cut.CarIds) ||
                !cut.Footprint.SequenceEqual(
                    PassengerSpans(actual.Footprint))) throw InvalidState();
        }
    }
}
