/*
 * Keeps the conductor jobs of one physical session in memory, along with five maps that record
 * which station, ticket book, baggage, cargo and ground work has been claimed. The constructor
 * needs a non-empty session id. It passes the supplied history through UpgradeServiceEquipment and
 * ValidateHistory before loading it into `jobs`. The baggage helpers read a job's item stages and
 * handling windows to decide which actions to offer and when stops, trips and the whole baggage
 * job are done. BaggageEvent appends numbered events stamped with the completed tick. The capture
 * methods build the persisted rows and the read model, DepartureReason runs the departure refusals
 * in a fixed order, and Revoke and End clear every claim; End also sets `retired`, which empties
 * the action lists.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Physical base/freight conductor workflow.</summary>
internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Conductor jobs keyed by ConductorJobId. The constructor fills this from history, and
    /// capture, departure and occupancy checks read it.
    /// </summary>
    private readonly Dictionary<Guid, Work> jobs = [];
    private readonly Dictionary<Guid, Guid> stationAssignments = [];
    /// <summary>
    /// Keyed by TicketBookId. BaggageIssueEligible only allows a baggage check for a book that has
    /// an entry here.
    /// </summary>
    private readonly Dictionary<Guid, Guid> ticketAssignments = [];
    /// <summary>
    /// Keyed by BaggageJobId. Having an entry is what lets BaggageActions offer release and the
    /// stage actions; without one it offers only claim. Revoke empties this map and the other four.
    /// </summary>
    private readonly Dictionary<Guid, Guid> baggageAssignments = [];
    private readonly Dictionary<Guid, Guid> cargoAssignments = [];
    private readonly Dictionary<Guid, Guid> groundAssignments = [];

    internal Func<NativeGroundWorkFacts, string> GroundProcedure { get; set; }

    internal NativePhysicalOperatingConductor(
        Guid sessionId,
        Func<Guid, NativePhysicalConductorContext> lookup,
        Func<long> completedTick,
        ImmutableArray<OrganizationConductorJobState> history = default,
        ImmutableArray<SimulationFreightMove> freightMoves = default)
    {
        // Guid.Empty is rejected up front, so every event BaggageEvent stamps carries a real
        // session id.
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException(
                "A current physical session is required.",
                nameof(sessionId));
        }
        this.sessionId = sessionId;
        this.lookup = lookup;
        this.completedTick = completedTick;
        // A default ImmutableArray throws when enumerated, so a missing freight list becomes an
        // empty one.
        this.freightMoves = freightMoves.IsDefault ? [] : freightMoves;
        if (history.IsDefault) history = [];
        // Each row goes through UpgradeServiceEquipment first, so ValidateHistory sees the mapped
        // rows and not the raw input.
        history = [.. history.Select(
            OrganizationOperatingSessionStateReader.UpgradeServiceEquipment)];
        ValidateHistory(history);
        foreach (var state in history)
        {
            // Dictionary.Add throws if two rows share a ConductorJobId that ValidateHistory let
            // through.
            jobs.Add(state.ConductorJobId, new Work(state));
        }
    }

    /// <summary>
    /// Builds the list of offered action names in a fixed order. A retired conductor gets an empty
    /// list, and an unclaimed baggage job gets at most the issue and claim entries. A claimed one
    /// gets release plus one entry per stage or handling condition that holds, so several can
    /// appear at once.
    /// </summary>
    private ImmutableArray<string> BaggageActions(
        Work work,
        NativePhysicalConductorContext? context,
        OrganizationBaggageState baggage)
    {
        if (retired)
        {
            return [];
        }
        var actions = ImmutableArray.CreateBuilder<string>();
        var passenger = work.State.Passenger;
        // Issuing a check depends only on ticket eligibility, so it is offered whether or not the
        // baggage job is claimed.
        if (passenger is not null && passenger.TicketBooks.Any(book =>
            book.Tickets.Any(ticket =>
                BaggageIssueEligible(work, context, book, ticket))))
        {
            actions.Add("issue-baggage-check");
        }
        if (!baggageAssignments.ContainsKey(baggage.BaggageJobId))
        {
            // BaggageFinished is false when there are no items, so a fresh, empty baggage state
            // still offers a claim.
            if (!BaggageFinished(baggage))
            {
                actions.Add("claim-baggage-work");
            }
            return actions.ToImmutable();
        }
        actions.Add("release-baggage-work");
        if (baggage.Items.Any(item => item.Stage == "checked"))
        {
            actions.Add("receive-baggage");
        }
        if (baggage.Items.Any(item => item.Stage == "received"))
        {
            actions.Add("tag-baggage");
        }
        if (baggage.Items.Any(item => item.Stage == "unloaded"))
        {
            actions.Add("claim-checked-baggage");
        }
        // Keeps only locations on a service leg whose stop is not cleared. The `Passenger!` is
        // only dereferenced inside the filter, and BaggageLocations returns no elements when
        // Passenger is null.
        var locations = BaggageLocations(work.State, context)
            .Where(location => location.ServiceLegIndex is int leg
                && !work.State.Passenger!.ClearedStops.Contains(leg))
            .ToArray();
        // Begin and secure are checked separately, so with one closed and one open location both
        // are offered.
        if (locations.Any(location => !location.HandlingOpen))
        {
            actions.Add("begin-baggage-handling");
        }
        if (locations.Any(location => location.HandlingOpen))
        {
            actions.Add("secure-baggage-equipment");
        }
        // Loading needs an open location and a tagged item whose origin leg equals that location's
        // leg.
        if (locations.Any(location => location.HandlingOpen
            && baggage.Items.Any(item => item.Stage == "tagged"
                && item.Check.OriginLegIndex == location.ServiceLegIndex)))
        {
            actions.Add("load-baggage");
        }
        // Unloading also matches the rolling stock. An item loaded on car A with destination leg 3
        // needs an open leg-3 location on car A.
        if (locations.Any(location => location.HandlingOpen
            && baggage.Items.Any(item => item.Stage == "loaded"
                && item.RollingStockId == location.Equipment.RollingStockId
                && item.Check.DestinationLegIndex == location.ServiceLegIndex)))
        {
            actions.Add("unload-baggage");
        }
        return actions.ToImmutable();
    }

    /// <summary>
    /// Gives one candidate per capacity entry. BaggageLocation may return null, and those
    /// candidates are dropped, so the result can be shorter than Capacity or empty.
    /// </summary>
    private ImmutableArray<SimulationBaggageLocation> BaggageLocations(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext? context)
    {
        var baggage = state.Passenger?.Baggage;
        if (baggage is null || context is null)
        {
            return [];
        }
        var attachedStop = AttachedPassengerStop(state, context);
        // A terminal job passes no reservation id, so none of its locations are held for it.
        Guid? reserved = Terminal(state.Stage) ? null : state.ConductorJobId;
        var attachedBody = PassengerSpans(context.TrainFootprint);
        return [.. baggage.Capacity
            .Select(capacity => BaggageLocation(
                capacity, state, context, baggage,
                attachedStop, reserved, attachedBody))
            .Where(location => location is not null)];
    }

    /// <summary>
    /// Baggage can only be created once per passenger (Baggage must still be null). The train must
    /// be stopped at origin with an engineer assigned and not terminal, and no switching may have
    /// started or be active.
    /// </summary>
    private bool CanCreateBaggage(
        Work work, NativePhysicalConductorContext? context)
    {
        if (retired
            || !work.AssignedOperatorId.HasValue
            || work.State.Stage == "held"
            || work.State.HoldText is not null)
        {
            return false;
        }
        var passenger = work.State.Passenger;
        return passenger is not null
            && passenger.Baggage is null
            && !passenger.ClearedStops.Contains(-1)
            && context is not null
            && context.Stopped
            && context.AtOrigin
            && !context.EngineerTerminal
            && context.EngineerAssigned
            && Current(work.State, context)
            && work.State.Freight?.ActiveLegIndex is null
            && !work.State.Events.Any(entry => entry.Kind == "switching-begun");
    }

    /// <summary>
    /// Allows one check per ticket and at most 16 items. The ticket's group must still be waiting,
    /// and its boarding stop must not be cleared.
    /// </summary>
    private bool BaggageIssueEligible(
        Work work,
        NativePhysicalConductorContext? context,
        OrganizationTicketBookState book,
        SimulationPassengerTicket ticket)
    {
        if (retired
            || Terminal(work.State.Stage)
            || book.Stage != "open"
            || !ticketAssignments.ContainsKey(book.TicketBookId))
        {
            return false;
        }
        var passenger = work.State.Passenger;
        var baggage = passenger?.Baggage;
        if (passenger is null || baggage is null)
        {
            return false;
        }
        if (baggage.Items.Length >= 16
            || baggage.Items.Any(item => item.Check.TicketId == ticket.TicketId))
        {
            return false;
        }
        if (passenger.ClearedStops.Contains(ticket.BoardLegIndex)
            || !passenger.Groups.Any(group =>
                group.Group.GroupId == ticket.GroupId
                && group.Status == "waiting")
            || context is null
            || context.EngineerTerminal)
        {
            return false;
        }
        // With board leg -1 the train must be at origin. Otherwise leg 2 with board leg 3 passes,
        // and leg 4 passes only while AtOrigin.
        return ticket.BoardLegIndex == -1
            ? context.AtOrigin
            : context.AtOrigin || context.LegIndex <= ticket.BoardLegIndex;
    }

    /// <summary>
    /// Guid.Empty always counts as occupied, so it can never be taken as a new work id. Ids known
    /// to lookup or held by any job count as well.
    /// </summary>
    private bool OccupiedWorkId(Guid id) =>
        id == Guid.Empty
        || jobs.ContainsKey(id)
        || lookup(id) is not null
        || jobs.Values.Any(work => HoldsWorkId(work, id));

    private static bool HoldsWorkId(Work work, Guid id) => OccupiesOperatingWork(work.State, id);

    private static bool IsOtherConductor(
        KeyValuePair<Guid, Work> row, OrganizationConductorJobState conductor, Guid id) =>
        row.Key != conductor.ConductorJobId;

    /// <summary>
    /// Whether another conductor's job holds the id; the conductor being checked is left out, so
    /// its own baggage job does not count against it.
    /// </summary>
    private static bool HoldsWorkIdExcept(
        KeyValuePair<Guid, Work> row, OrganizationConductorJobState conductor, Guid id) =>
        row.Key != conductor.ConductorJobId && HoldsWorkId(row.Value, id);

    /// <summary>
    /// Returns a new state and does not change the one passed in, so the caller must keep the
    /// result. Sequence numbers are the event count plus one, so the first event is 1. Generation
    /// falls back to the state's AssignmentGeneration.
    /// </summary>
    private OrganizationBaggageState BaggageEvent(
        OrganizationBaggageState state,
        SimulationOperationsCommand command,
        Guid actor,
        SimulationBaggageCheck? check = null,
        Guid? checkId = null,
        Guid? unit = null,
        int? leg = null,
        long? generation = null,
        long? bookSequence = null)
    {
        var tick = completedTick();
        // A negative completed tick stops the event from being recorded at all.
        if (tick < 0)
        {
            throw new InvalidDataException("native_physical_operations_tick_invalid");
        }
        return state with
        {
            Events = state.Events.Add(new SimulationBaggageEvent(
                state.Events.Length + 1L, sessionId, tick, command.Action,
                actor, generation ?? state.AssignmentGeneration,
                check, checkId, unit, leg,
                command.BaggageEvidence, command.BaggagePresentedCheckNumber)
            {
                TicketBookSequence = bookSequence
            })
        };
    }

    /// <summary>
    /// Finished needs at least one item, every item claimed, and every handling window closed.
    /// </summary>
    private static bool BaggageFinished(OrganizationBaggageState baggage) =>
        !baggage.Items.IsEmpty
        && baggage.Items.All(item => item.Stage == "claimed")
        && baggage.Handling.All(window => !window.Open);

    /// <summary>
    /// No baggage means no pending trip. Otherwise any open window, or any item not yet unloaded or
    /// claimed, keeps it pending.
    /// </summary>
    private static bool BaggageTripPending(OrganizationConductorPassengerState passenger)
    {
        var baggage = passenger.Baggage;
        if (baggage is null)
        {
            return false;
        }
        return baggage.Handling.Any(window => window.Open)
            || baggage.Items.Any(item => item.Stage is not ("unloaded" or "claimed"));
    }

    /// <summary>
    /// A stop is done when it has no open window, items starting there are at least loaded, and
    /// items ending there are unloaded or claimed. For stop 2, an item with origin 2 still tagged
    /// keeps it pending.
    /// </summary>
    private static bool BaggageStopDone(
        OrganizationConductorPassengerState passenger, int stop)
    {
        var baggage = passenger.Baggage;
        return baggage is null
            || (!baggage.Handling.Any(window => window.Open && window.LegIndex == stop)
                && baggage.Items.All(item =>
                    (item.Check.OriginLegIndex != stop
                        || item.Stage is "loaded" or "unloaded" or "claimed")
                    && (item.Check.DestinationLegIndex != stop
                        || item.Stage is "unloaded" or "claimed")));
    }

    /// <summary>
    /// Sums per-item stage weights, adds one per open window, and adds 2. One checked item, one
    /// loaded item and one open window give 9 + 4 + 1 + 2 = 16. Claimed or unknown stages add 0.
    /// </summary>
    private static int RemainingBaggageEvents(OrganizationBaggageState state) =>
        state.Items.Sum(item => item.Stage switch
        {
            "checked" => 9,
            "received" => 8,
            "tagged" => 7,
            "loaded" => 4,
            "unloaded" => 1,
            _ => 0
        })
        + state.Handling.Count(window => window.Open)
        + 2;

    /// <summary>
    /// The conductor's own job id and its engineer's job id count as occupied. So does any id
    /// lookup resolves. Otherwise only other conductors' jobs are searched.
    /// </summary>
    private bool OccupiedWorkIdExcept(
        Guid baggageJobId, OrganizationConductorJobState conductor)
    {
        if (baggageJobId == conductor.ConductorJobId
            || baggageJobId == conductor.EngineerJobId)
        {
            return true;
        }
        if (lookup(baggageJobId) is not null
            && baggageJobId != conductor.EngineerJobId)
        {
            return true;
        }
        return jobs
            .Where(row => IsOtherConductor(row, conductor, baggageJobId))
            .Any(row => HoldsWorkIdExcept(row, conductor, baggageJobId));
    }

    /// <summary>
    /// Lists only conductor-level commands. None of the baggage action names built above match it.
    /// </summary>
    internal static bool IsAction(string action) => action is
        "create-conductor" or "cancel-conductor" or "claim-conductor" or
        "ready-conductor" or "review-conductor-briefing" or
        "confirm-conductor-consist" or "hold-conductor" or
        "release-conductor" or "complete-conductor";

    // Durable capture deliberately excludes separately snapshotted stop,
    // ticket, baggage, and cargo truth. Freight facts remain conductor-owned.
    internal ImmutableArray<OrganizationConductorJobState> CaptureState() =>
        [.. jobs.Values.Select(row => PersistService(row.State))
            .OrderBy(row => row.ConductorJobId)];

    // Observations include volatile service metadata such as accepted timestamps
    // and leases; therefore never persist this broader read model.
    internal ImmutableArray<SimulationConductorJobObservation> Capture() =>
        [.. jobs.Values.OrderBy(row => row.State.ConductorJobId).Select(work =>
        {
            // Rows come out ordered by ConductorJobId, as in CaptureState.
            var state = work.State;
            // The flag after AssignmentGeneration is true only for an unassigned, non-terminal
            // job. After End, every row reports the retired code instead of its DepartureReason.
            return new SimulationConductorJobObservation(
                state.ConductorJobId, state.EngineerJobId, state.TrainId,
                state.Stage, work.AssignedOperatorId,
                state.AssignmentGeneration,
                !work.AssignedOperatorId.HasValue && !Terminal(state.Stage),
                state.BriefingReviewed, state.ConsistConfirmed,
                state.ConsistSha256, state.Equipment, state.Events,
                Actions(work), state.HoldText,
                retired ? "simulation_operations_retired"
                        : DepartureReason(state.EngineerJobId))
            {
                Stops = Stops(work),
                Freight = FreightObservation(work),
                Passenger = PassengerObservation(work),
                StationCargo = CaptureCargo(work),
                ServiceEquipment = CaptureServiceEquipment(state),
                GroundWork = CaptureGround(work)
            };
        })];

    internal string? DepartureReason(Guid engineerJobId)
    {
        // SingleOrDefault throws if two jobs share the engineer job id.
        var work = jobs.Values.SingleOrDefault(row =>
            row.State.EngineerJobId == engineerJobId);
        // With no matching job, or one that is terminal, nothing blocks departure.
        if (work is null || Terminal(work.State.Stage))
        {
            return null;
        }
        if (work.State.HoldText is not null)
        {
            return "simulation_conductor_hold_active";
        }
        // Once Revoke has cleared the operator, the job reports readiness until it is claimed
        // again.
        if (retired || !work.AssignedOperatorId.HasValue)
        {
            return "simulation_conductor_readiness_required";
        }
        var context = lookup(engineerJobId);
        if (!Current(work.State, context))
        {
            return "simulation_conductor_source_changed";
        }
        var ground = GroundDepartureRefusal(work.State);
        if (ground is not null)
        {
            return ground;
        }
        if (work.State.Freight?.ActiveLegIndex is not null)
        {
            return "simulation_conductor_switching_required";
        }
        var cargo = CargoDepartureRefusal(work, context);
        if (cargo is not null)
        {
            return cargo;
        }
        var passenger = PassengerDepartureRefusal(work, context);
        if (passenger is not null)
        {
            return passenger;
        }
        if (OriginPending(work.State))
        {
            return "simulation_conductor_origin_work_required";
        }
        // Stop work is checked only after the engineer has arrived and the arrival is
        // acknowledged.
        if (context is not null
            && context.EngineerStage == "arrived"
            && context.ArrivalAcknowledged
            && StopPending(work.State, context.LegIndex))
        {
            return "simulation_conductor_stop_work_required";
        }
        // The last gate: stage ready, briefing reviewed and consist confirmed.
        return work.State.Stage == "ready"
            && work.State.BriefingReviewed
            && work.State.ConsistConfirmed
                ? (string?)null
                : "simulation_conductor_review_required";
    }

    /// <summary>
    /// True while any non-terminal conductor job is still tied to that engineer job.
    /// </summary>
    internal bool CloseoutPending(Guid engineerJobId) =>
        jobs.Values.Any(row => row.State.EngineerJobId == engineerJobId
            && !Terminal(row.State.Stage));

    // Bundle restore, clear, or controlled shutdown may replace the session
    // without changing the map ID; revoke every live operator assignment first.
    internal void Revoke()
    {
        // Job states stay as they are; only operator and work claims are dropped, so those jobs
        // report readiness required until they are claimed again.
        foreach (var row in jobs.Values) row.AssignedOperatorId = null;
        stationAssignments.Clear();
        ticketAssignments.Clear();
        baggageAssignments.Clear();
        cargoAssignments.Clear();
        groundAssignments.Clear();
    }

    internal void End()
    {
        // After this, BaggageActions returns nothing and CanCreateBaggage and BaggageIssueEligible
        // return false.
        Revoke();
        retired = true;
    }

}
