/*
 * Derives baggage state for passenger conductor work: when baggage may be created, where each
 * baggage car sits relative to a passenger stop, which baggage actions are open, and the snapshot
 * reported for a conductor job. BaggageLocations joins the job's capacity list with captured
 * engineless cuts and the attached passenger body. BaggageActions builds its list from that data,
 * from the baggage assignment set and from item stages, and CaptureBaggage packages all of it
 * together. A paused or retired session offers no baggage actions and cannot create baggage.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    internal const string ItineraryPathGraphUnsupported =
        "simulation_operations_itinerary_path_graph_unsupported";
    readonly LayoutRuntimeDefinition definition;
    readonly OrganizationSimulationTrainEngine trains;
    readonly OrganizationSimulationDispatchRuntime dispatch;
    readonly OrganizationSimulationScheduleRuntime schedules;
    readonly SimulationExecutionScope scope;
    readonly Guid operatorId;
    readonly string geometrySha256;
    readonly NativeYardmasterBuildRules yardRules;
    readonly NativeGroundWorkRules groundRules;
    long revision;
    long tick;
    bool paused;
    bool retired;
    DispatcherAssignmentIssuer? dispatcherIssuer;
    DispatcherAssignmentLease? dispatcherLease;
    OrganizationRulebookCapture? dispatcherRules;
    Guid dispatcherEpoch;
    NativeCrewDutyRules? dutyRules;
    Func<DateTimeOffset>? operatingClock;
    string? dutyEra;
    ClaimCandidate? pendingClaim;
    OrganizationNpcCrewCapture? crew;
    OrganizationDispatcherAssignmentState? dispatcherAssignment;
    string? dispatcherSourceReason;
    bool dispatcherAssigned;

    /// <summary>
    /// An empty item list counts as unfinished, so new baggage work with no checks still offers
    /// claim-baggage-work. Finished means every item is claimed and no handling window is open.
    /// </summary>
    static bool BaggageFinished(OrganizationBaggageState baggage)
    {
        return baggage.Items.Length > 0
            && baggage.Items.All(item => item.Stage == "claimed")
            && baggage.Handling.All(window => !window.Open);
    }
    /// <summary>
    /// Null baggage is never pending. Otherwise the trip is pending while any window is open or any
    /// item has not reached "unloaded" or "claimed".
    /// </summary>
    static bool BaggageTripPending(OrganizationConductorPassengerState passenger)
    {
        var baggage = passenger.Baggage;
        return baggage is not null
            && (baggage.Handling.Any(window => window.Open)
                || baggage.Items.Any(item => item.Stage is not ("unloaded" or "claimed")));
    }
    /// <summary>
    /// Null baggage counts as done. For example, an item from leg 2 to leg 5 still at "tagged"
    /// blocks both stop 2 (not yet loaded) and stop 5 (not yet unloaded), but not stop 3.
    /// </summary>
    static bool BaggageStopDone(
        OrganizationConductorPassengerState passenger,
        int stop)
    {
        var baggage = passenger.Baggage;
        return baggage is null || (!baggage.Handling.Any(window =>
                window.Open && window.LegIndex == stop)
            && baggage.Items.All(item =>
                (item.Check.OriginLegIndex != stop
                    || item.Stage is "loaded" or "unloaded" or "claimed")
                && (item.Check.DestinationLegIndex != stop
                    || item.Stage is "unloaded" or "claimed")));
    }
    /// <summary>
    /// Baggage is created only once per passenger job (Baggage must still be null) and only before
    /// the origin stop, marked -1, is cleared. It also needs no active freight leg and no
    /// "switching-begun" event.
    /// </summary>
    bool CanCreateBaggage(ConductorWork work) => !paused && !retired
        && work.Assigned
        && work.State.Stage != "held"
        && work.State.Passenger is { Baggage: null } passenger
        && !passenger.ClearedStops.Contains(-1)
        && jobs.TryGetValue(work.State.EngineerJobId, out var linkedJob)
        && linkedJob.Assigned
        && ConductorOriginAvailable(linkedJob)
        && work.State.Freight?.ActiveLegIndex is null
        && !work.State.Events.Any(entry => entry.Kind == "switching-begun");

    /// <summary>
    /// Returns one location per capacity unit, or none when there is no baggage or the linked
    /// engineer job is missing.
    /// </summary>
    ImmutableArray<SimulationBaggageLocation> BaggageLocations(OrganizationConductorJobState state)
    {
        var baggage = state.Passenger?.Baggage;
        if (baggage is null || !jobs.TryGetValue(state.EngineerJobId, out var linkedJob))
            return [];
        var cuts = trains.CaptureEngineless();
        var body = PassengerSpans(trains.CapturePassengerBody(state.TrainId));
        var attachedStop = AttachedPassengerStop(linkedJob, state);
        return [..baggage.Capacity.Select(unit =>
        {
            // Uses the job's own equipment record first and falls back to the train engine's
            // capture.
            var equipment = state.Equipment.FirstOrDefault(car =>
                    car.RollingStockId == unit.RollingStockId)
                ?? trains.CapturePassengerEquipment(unit.RollingStockId);
            // A car found in a detached engineless cut takes the cut's footprint. Otherwise it
            // shares the attached train's passenger body.
            var cut = cuts.FirstOrDefault(train =>
                train.CarIds.Contains(unit.RollingStockId));
            var row = cut is null ? null : ServiceState(state).ParkedCuts
                .FirstOrDefault(value => value.CutId == cut.TrainId);
            var footprint = cut is null ? body : PassengerSpans(cut.Footprint);
            // A detached cut gets a stop only when its parked row still matches exactly: same car
            // ids and footprint, the freight's active leg equals the row's leg, and the footprint
            // lies inside the stop footprint. Any mismatch yields null.
            var stop = cut is null
                ? attachedStop
                : row is not null
                    && row.CarIds.SequenceEqual(cut.CarIds)
                    && row.Footprint.SequenceEqual(footprint)
                    && state.Freight?.ActiveLegIndex == row.LegIndex
                    && PassengerBodyWithin(footprint,
                        state.Freight!.PassengerStopFootprint)
                        ? row.LegIndex
                        : null;
            // A stop that is not one of the job's passenger stops is dropped, so no baggage action
            // can target it.
            if (stop is int headcountStop
                && !PassengerStops(state).Contains(headcountStop))
                stop = null;
            // Exactly one of train id and cut id is set. The piece count covers only this car's
            // loaded items. The conductor job id is withheld once the conductor stage is terminal.
            return new SimulationBaggageLocation(
                equipment,
                cut is null ? state.TrainId : null,
                cut?.TrainId,
                stop,
                footprint,
                baggage.Items
                    .Where(item => item.Stage == "loaded"
                        && item.RollingStockId == unit.RollingStockId)
                    .Sum(item => item.Check.Pieces),
                ConductorTerminal(state.Stage)
                    ? null
                    : state.ConductorJobId,
                baggage.Handling.Any(window =>
                    window.RollingStockId == unit.RollingStockId && window.Open));
        })];
    }
    /// <summary>
    /// Caps a baggage job at 16 items and allows one check per ticket. An origin ticket (leg -1)
    /// needs the engineer at the conductor origin. Any other ticket needs the engineer's objective
    /// occurrence not yet past the boarding leg.
    /// </summary>
    bool BaggageIssueEligible(
        ConductorWork work,
        OrganizationTicketBookState book,
        SimulationPassengerTicket ticket)
    {
        return !ConductorTerminal(work.State.Stage) && book.Stage == "open"
            && ticketAssignments.Contains(book.TicketBookId)
            && work.State.Passenger is { } passenger
            && passenger.Baggage is { } baggage && baggage.Items.Length < 16
            && baggage.Items.Any(item => item.Check.TicketId == ticket.TicketId)
            is false
            && !passenger.ClearedStops.Contains(ticket.BoardLegIndex)
            && passenger.Groups.Any(group =>
                group.Group.GroupId == ticket.GroupId && group.Status == "waiting")
            && jobs.TryGetValue(work.State.EngineerJobId, out var linkedJob)
            && !Terminal(linkedJob.State.Stage)
            && (ticket.BoardLegIndex == -1
                ? OrganizationOperatingSessionStateReader.ConductorOrigin(
                    linkedJob.State)
                : linkedJob.State.Movement.ObjectiveOccurrence
                    <= ticket.BoardLegIndex);
    }
    ImmutableArray<string> BaggageActions(ConductorWork work)
    {
        if (paused || retired ||
            work.State.Passenger?.Baggage is not { } baggage)
            return [];
        var actions = ImmutableArray.CreateBuilder<string>();
        // Issuing checks is offered whether or not baggage work is claimed.
        if (work.State.Passenger.TicketBooks.Any(book =>
            book.Tickets.Any(ticket => BaggageIssueEligible(work, book, ticket))))
            actions.Add("issue-baggage-check");
        // Without the claim, only the claim offer is added, and not once the baggage is finished.
        // The handling actions below are skipped.
        if (!baggageAssignments.Contains(baggage.BaggageJobId))
        {
            if (!BaggageFinished(baggage)) actions.Add("claim-baggage-work");
            return actions.ToImmutable();
        }
        actions.Add("release-baggage-work");
        if (baggage.Items.Any(item => item.Stage == "checked"))
            actions.Add("receive-baggage");
        if (baggage.Items.Any(item => item.Stage == "received"))
            actions.Add("tag-baggage");
        if (baggage.Items.Any(item => item.Stage == "unloaded"))
            actions.Add("claim-checked-baggage");
        // Keeps only locations at an uncleared stop. The `?? true` excludes everything when
        // passenger state is null.
        var locations = BaggageLocations(work.State)
            .Where(location => location.ServiceLegIndex is int stop
                && !(work.State.Passenger?.ClearedStops.Contains(stop) ?? true))
            .ToArray();
        if (locations.Any(location => !location.HandlingOpen))
            actions.Add("begin-baggage-handling");
        if (locations.Any(location => location.HandlingOpen))
            actions.Add("secure-baggage-equipment");
        // Loading needs an open window at a location whose stop is some tagged item's origin leg.
        // Unloading further requires the item to be on that location's car.
        if (locations.Any(location => location.HandlingOpen && baggage.Items.Any(item =>
            item.Stage == "tagged" && item.Check.OriginLegIndex == location.ServiceLegIndex)))
            actions.Add("load-baggage");
        if (locations.Any(location => location.HandlingOpen && baggage.Items.Any(item =>
            item.Stage == "loaded"
            && item.RollingStockId == location.Equipment.RollingStockId
            && item.Check.DestinationLegIndex == location.ServiceLegIndex)))
            actions.Add("unload-baggage");
        return actions.ToImmutable();
    }
    /// <summary>
    /// Returns null when there is no baggage or the conductor job is not tracked.
    /// </summary>
    SimulationBaggageWork? CaptureBaggage(OrganizationConductorJobState state)
    {
        if (state.Passenger?.Baggage is not { } baggage
            || !conductorJobs.TryGetValue(state.ConductorJobId, out var work))
            return null;
        var claimed = baggageAssignments.Contains(baggage.BaggageJobId);
        // The operator id appears only while claimed. The claimable flag is set for unclaimed,
        // unfinished baggage. A reason code is reported while any handling window is open.
        return new SimulationBaggageWork(
            baggage.BaggageJobId,
            baggage.Capacity,
            baggage.Items,
            baggage.Handling,
            claimed ? operatorId : null,
            baggage.AssignmentGeneration,
            !claimed && !BaggageFinished(baggage),
            BaggageLocations(state),
            baggage.Events,
            BaggageActions(work),
            baggage.Handling.Any(window => window.Open)
                ? "simulation_baggage_handling_open"
                : null);
    }
}
