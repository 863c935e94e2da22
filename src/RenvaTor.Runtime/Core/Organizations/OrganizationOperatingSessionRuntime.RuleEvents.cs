/*
 * Checks and reports on an organization session's operating work. It verifies that conductor
 * passenger state still matches the live trains, applies dispatcher-request commands, decides who
 * may file restricted reports for a train, and exports per-job rule events. Event export takes two
 * calls: CaptureRuleEventHeads records each stream's event count under a "kind:id" key, and a
 * later CaptureRuleEventsAfter call with that map returns only the newer events from the current
 * session. Both methods walk the engineer, conductor (with its ground, station-cargo,
 * station-passenger, ticket-book and baggage streams), yardmaster and hostler jobs in the same
 * order. Both throw once more than 4096 streams are visited.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Throws InvalidDataException for the first conductor passenger job whose saved state no
    /// longer agrees with the live trains or its engineer job. It returns normally only when every
    /// passenger job passes all three checks below.
    /// </summary>
    private void ValidatePassengerSources()
    {
        foreach (var pair in conductorJobs.Values.Where(v => v.State.Passenger is not null))
        {
            var state = pair.State;
            var baggage = state.Passenger!.Baggage;
            // Each baggage capacity unit must hold at least one piece and must be one of the
            // conductor's service units, so a unit with MaximumPieces 0 fails.
            if (baggage is not null && baggage.Capacity.Any(unit => unit.MaximumPieces <= 0 || !ServiceIds(state).Contains(unit.RollingStockId)))
                throw new InvalidDataException("simulation_baggage_equipment_required");
            // Each parked cut saved in the passenger projection must still exist as a live
            // engineless cut that this train left. It must have the same car order and the same
            // passenger footprint spans; any difference counts as a changed source.
            foreach (var parked in PassengerProjection(state).ParkedCuts)
            {
                var captured = trains.CaptureEngineless().FirstOrDefault(v => v.TrainId == parked.CutId);
                if (captured is not null && captured.LeftBy == state.TrainId
                    && captured.CarIds.SequenceEqual(parked.CarIds)
                    && PassengerSpans(captured.Footprint).SequenceEqual(parked.Footprint)) continue;
                throw new InvalidDataException("simulation_passenger_parked_source_changed");
            }
            // Passes only when the engineer job exists and the plan rebuilt from saved capacity
            // and groups validates with no error code. The conductor stage must also be terminal,
            // or the saved equipment must still equal the train's live equipment in order.
            if (jobs.TryGetValue(state.EngineerJobId, out var job)
                && ValidatePassengerPlan(job, state.Equipment, new SimulationPassengerPlan(
                    state.Passenger.Capacity,
                    [.. state.Passenger.Groups.Select(v => v.Group)])) is null
                && (ConductorTerminal(state.Stage) || state.Equipment.SequenceEqual(trains.CaptureEquipment(state.TrainId)))) continue;
            throw new InvalidDataException("simulation_passenger_source_changed");
        }
    }

    /// <summary>
    /// Returns an error code, or null on success, and changes state only on success.
    /// "request-dispatcher" opens a new request and "close-dispatcher-request" closes one; any
    /// other action that reaches here appends a reply.
    /// </summary>
    private string DispatcherRequestCommand(SimulationOperationsCommand command)
    {
        var clear = command.Action == "close-dispatcher-request";
        // The request id must be set and non-empty, and no schedule, train or NPC fields may be
        // present. A close must carry no text, while opening or replying needs text that the state
        // reader accepts.
        if (command.DispatcherRequestId is not { } requestId || requestId == Guid.Empty
            || command.ScheduleId is not null || command.TrainId is not null
            || command.NpcPersonaId is not null || command.NpcEra is not null
            || (clear ? command.Text is not null : !OrganizationOperatingSessionStateReader.Text(command.Text))) return "simulation_operations_command_invalid";
        if (!jobs.TryGetValue(command.JobId, out var job)) return "simulation_operations_job_unknown";
        var existing = dispatcherRequests.FirstOrDefault(row => row.RequestId == requestId);
        SimulationDispatcherRequest next;
        if (command.Action == "request-dispatcher")
        {
            if (!job.Assigned || Terminal(job.State.Stage)) return "simulation_operations_assignment_required";
            if (existing is not null) return "simulation_dispatcher_request_exists";
            // A session holds at most 32 dispatcher requests; closed requests still count because
            // they stay in the list.
            if (dispatcherRequests.Length >= 32) return "simulation_operations_capacity";
            // The opening message reuses the request id as its message id; later replies and the
            // close message get fresh Guids.
            next = new SimulationDispatcherRequest(requestId, job.State.JobId, job.State.TrainId, "open",
                [new SimulationDispatcherMessage(requestId, scope.SessionId, tick, operatorId, "request", command.Text)]);
        }
        else
        {
            if (existing is null || existing.JobId != command.JobId) return "simulation_dispatcher_request_unknown";
            if (existing.Status == "closed") return "simulation_dispatcher_request_closed";
            // While a human dispatcher is assigned, an operator can still close a request but can
            // no longer reply to it.
            if (!clear && dispatcherAssigned) return "simulation_dispatcher_human_takeover_required";
            // Replies stop at 31 messages so there is always room for the closing message. With 31
            // messages a reply is rejected, but a close still succeeds and brings the count to 32.
            var capacity = clear ? 32 : 31;
            if (existing.Messages.Length >= capacity) return "simulation_operations_capacity";
            next = existing with
            {
                Status = clear ? "closed" : "open",
                Messages = existing.Messages.Add(new SimulationDispatcherMessage(Guid.NewGuid(), scope.SessionId,
                    tick, operatorId, clear ? "closed" : "reply", clear ? "Request closed by operator." : command.Text))
            };
        }
        // A new request is appended; an existing one is swapped for its updated copy, keeping its
        // position in the list.
        var updated = existing is null ? dispatcherRequests.Add(next) : dispatcherRequests.Replace(existing, next);
        // The whole captured state, with the new list and the next revision, must pass Capacity
        // before anything is committed. On failure neither the request list nor the revision
        // changes.
        if (!Capacity(CaptureState() with { Revision = revision + 1, DispatcherRequests = updated })) return "simulation_operations_capacity";
        dispatcherRequests = updated;
        revision++;
        return null;
    }

    /// <summary>
    /// Returns null when the caller, identified by job id and assignment generation, may report on
    /// the train; otherwise it returns an error code. Active hostler work, meaning any stage other
    /// than handed-off, takes precedence over an active engineer job.
    /// </summary>
    internal string RestrictedReportOwnership(Guid trainId, Guid? jobId, long? generation)
    {
        if (hostlerJobs.Values.FirstOrDefault(work => work.State.TrainId == trainId
            && work.State.Stage != "handed-off") is { } hostlerWork)
        {
            // Hostler ownership also requires the session to be neither paused nor retired. Both
            // the job id and the generation must match exactly, so a null jobId fails.
            return !paused && !retired && hostlerWork.Assigned
                && hostlerWork.State.HostlerJobId == jobId
                && hostlerWork.State.AssignmentGeneration == generation
                    ? null
                    : "simulation_hostler_assignment_required";
        }
        // With no active hostler work, the first non-terminal engineer job on the train decides
        // through LiveAssignment.
        if (jobs.Values.FirstOrDefault(row => row.State.TrainId == trainId
            && !Terminal(row.State.Stage)) is { } automaticWork)
        {
            return LiveAssignment(automaticWork, jobId, generation)
                ? null : "simulation_operations_assignment_required";
        }
        // When no job owns the train, a caller without a job id may report unless Automatic marks
        // the train as owned. A caller that names a job is told its assignment has changed.
        return jobId is null ? Automatic(trainId) ? "simulation_operations_train_owned" : null
            : "simulation_operations_assignment_changed";
    }

    /// <summary>
    /// Each key is the source kind, a colon and the id in hyphenated "D" format, mapped to that
    /// stream's event count; a stream with no events maps to 0. Two streams with the same kind and
    /// id overwrite each other.
    /// </summary>
    internal ImmutableDictionary<string, long> CaptureRuleEventHeads()
    {
        var heads = ImmutableDictionary.CreateBuilder<string, long>(StringComparer.Ordinal);
        var streams = 0;
        foreach (var job in jobs.Values)
        {
            AddHead(heads, ref streams, "engineer", job.State.JobId, Head(job.State.Events));
        }
        foreach (var work in conductorJobs.Values)
        {
            var state = work.State;
            AddHead(heads, ref streams, "conductor", state.ConductorJobId, Head(state.Events));
            if (state.GroundWork is { } ground) AddHead(heads, ref streams, "ground", ground.GroundJobId, Head(ground.Events));
            if (state.StationCargo is { } stationCargo) AddHead(
                heads, ref streams, "station-cargo", stationCargo.CargoJobId, Head(stationCargo.Events));
            if (state.Passenger is { } passenger)
            {
                foreach (var station in Stations(passenger)) AddHead(
                    heads, ref streams, "station-passenger", station.StationJobId, Head(station.Events));
                foreach (var book in TicketBooks(passenger)) AddHead(
                    heads, ref streams, "ticket-book", book.TicketBookId, Head(book.Events));
                if (passenger.Baggage is { } baggage) AddHead(
                    heads, ref streams, "baggage", baggage.BaggageJobId, Head(baggage.Events));
            }
        }
        foreach (var work in yardmasterJobs.Values)
            AddHead(heads, ref streams, "yardmaster", work.State.YardmasterJobId, Head(work.State.Events));
        foreach (var work in hostlerJobs.Values)
            AddHead(heads, ref streams, "hostler", work.State.HostlerJobId, Head(work.State.Events));
        return heads.ToImmutable();
    }

    /// <summary>
    /// Returns each event whose sequence is above its stream's recorded head and whose session is
    /// the current one. A stream missing from heads contributes all of its current-session events.
    /// </summary>
    internal ImmutableArray<NativeAutomationOperationEvent> CaptureRuleEventsAfter(
        IReadOnlyDictionary<string, long> heads)
    {
        ArgumentNullException.ThrowIfNull(heads);
        var rows = ImmutableArray.CreateBuilder<NativeAutomationOperationEvent>();
        var streams = 0;
        foreach (var job in jobs.Values)
        {
            var state = job.State;
            AppendAfter(rows, ref streams, heads, "engineer", state.JobId, state.TrainId, state.Events,
                v => v.Sequence, v => v.SessionId, v => v.Tick, v => v.Kind);
        }
        foreach (var work in conductorJobs.Values)
        {
            var state = work.State;
            AppendAfter(rows, ref streams, heads, "conductor", state.ConductorJobId, state.TrainId,
                state.Events, v => v.Sequence, v => v.SessionId, v => v.Tick, v => v.Kind);
            if (state.GroundWork is { } ground)
                AppendAfter(rows, ref streams, heads, "ground", ground.GroundJobId, state.TrainId,
                    ground.Events, v => v.Sequence, v => v.SessionId, v => v.Tick, v => v.Kind);
            if (state.StationCargo is { } stationCargo)
                AppendAfter(rows, ref streams, heads, "station-cargo", stationCargo.CargoJobId,
                    state.TrainId, stationCargo.Events, v => v.Sequence, v => v.SessionId,
                    v => v.Tick, v => v.Kind);
            if (state.Passenger is { } passenger)
            {
                foreach (var station in Stations(passenger))
                    AppendAfter(rows, ref streams, heads, "station-passenger", station.StationJobId,
                        state.TrainId, station.Events, v => v.Sequence, v => v.SessionId,
                        v => v.Tick, v => v.Kind);
                foreach (var book in TicketBooks(passenger))
                    AppendAfter(rows, ref streams, heads, "ticket-book", book.TicketBookId,
                        state.TrainId, book.Events, v => v.Sequence, v => v.SessionId,
                        v => v.Tick, v => v.Kind);
                if (passenger.Baggage is { } baggage)
                    AppendAfter(rows, ref streams, heads, "baggage", baggage.BaggageJobId,
                        state.TrainId, baggage.Events, v => v.Sequence, v => v.SessionId,
                        v => v.Tick, v => v.Kind);
            }
        }
        foreach (var work in yardmasterJobs.Values)
        {
            var state = work.State;
            AppendAfter(rows, ref streams, heads, "yardmaster", state.YardmasterJobId, state.TrainId,
                state.Events, v => v.Sequence, v => v.SessionId, v => v.Tick, v => v.Kind);
        }
        foreach (var work in hostlerJobs.Values)
        {
            var state = work.State;
            AppendAfter(rows, ref streams, heads, "hostler", state.HostlerJobId, state.TrainId, state.Events,
                v => v.Sequence, v => v.SessionId, v => v.Tick, v => v.Kind);
        }
        // Sorting by tick, then by ordinal stream id, then by sequence makes the result order
        // independent of dictionary enumeration order.
        return rows.ToImmutable().Sort((left, right) =>
        {
            var byTick = left.Tick.CompareTo(right.Tick);
            if (byTick != 0) return byTick;
            var byStream = string.CompareOrdinal(left.StreamId, right.StreamId);
            return byStream == 0 ? left.Sequence.CompareTo(right.Sequence) : byStream;
        });
    }

    /// <summary>
    /// Shared by head capture so that the stream limit applies to it just as it does to event
    /// capture.
    /// </summary>
    private static void AddHead(ImmutableDictionary<string, long>.Builder heads, ref int streams,
        string sourceKind, Guid sourceId, long lastSequence)
    {
        CountStream(ref streams);
        heads[sourceKind + ":" + sourceId.ToString("D")] = lastSequence;
    }

    private void AppendAfter<T>(ImmutableArray<NativeAutomationOperationEvent>.Builder rows, ref int streams,
        IReadOnlyDictionary<string, long> heads, string sourceKind, Guid sourceId, Guid trainId,
        ImmutableArray<T> events, Func<T, long> sequence, Func<T, Guid> sessionId, Func<T, long> tick,
        Func<T, string> kind)
    {
        // The stream is counted before the empty check, so empty streams also count toward the
        // 4096 limit, matching AddHead.
        CountStream(ref streams);
        if (events.IsDefaultOrEmpty) return;
        // A stream with no recorded head uses 0, which returns every event that passes the session
        // check.
        var after = heads.TryGetValue(sourceKind + ":" + sourceId.ToString("D"), out var value) ? value : 0;
        // The head is an event count, so a head between 1 and the array length starts the scan at
        // that index. For example, head 3 with 5 events checks only indexes 3 and 4. Any other
        // head scans the whole array, and the sequence test below still filters.
        var start = after > 0 && after <= events.Length ? checked((int)after) : 0;
        for (var index = start; index < events.Length; index++)
        {
            var item = events[index];
            // Skips events already reported, whose sequence is at or below the head, and events
            // recorded under a different session.
            if (sequence(item) <= after || sessionId(item) != scope.SessionId) continue;
            // A capture returns at most 4096 rows; the 4097th throws instead of silently
            // truncating the batch.
            if (rows.Count >= 4096) throw new InvalidOperationException("automation_operation_event_batch_overflow");
            rows.Add(new NativeAutomationOperationEvent(sourceKind, sourceId, trainId, sequence(item),
                sessionId(item), tick(item), kind(item)));
        }
    }

    private static void CountStream(ref int streams)
    {
        // The counter is local to each capture call, so the limit is 4096 streams per call, not
        // per session.
        if (++streams > 4096) throw new InvalidOperationException("automation_operation_event_stream_overflow");
    }

    /// <summary>
    /// The head is the number of events rather than the Sequence value of the last item, and
    /// AppendAfter relies on that when it picks its start index.
    /// </summary>
    private static long Head<T>(ImmutableArray<T> events) => events.IsDefaultOrEmpty ? 0 : events.Length;
    /// <summary>
    /// Default arrays are turned into Empty so that foreach in the capture methods never runs over
    /// a default ImmutableArray.
    /// </summary>
    private static ImmutableArray<OrganizationStationPassengerState> Stations(
        OrganizationConductorPassengerState passenger) => passenger.Stations.IsDefaultOrEmpty
            ? ImmutableArray<OrganizationStationPassengerState>.Empty : passenger.Stations;
    private static ImmutableArray<OrganizationTicketBookState> TicketBooks(
        OrganizationConductorPassengerState passenger) => passenger.TicketBooks.IsDefaultOrEmpty
            ? ImmutableArray<OrganizationTicketBookState>.Empty : passenger.TicketBooks;

    /// <summary>
    /// These helpers forward to the state reader so that conductor service-equipment state is read
    /// and rebuilt in one place.
    /// </summary>
    private static OrganizationConductorServiceEquipmentState ServiceState(OrganizationConductorJobState state)
        => OrganizationOperatingSessionStateReader.ServiceEquipment(state);
    private static OrganizationConductorJobState WithService(OrganizationConductorJobState state,
        OrganizationConductorServiceEquipmentState service) => OrganizationOperatingSessionStateReader
            .WithServiceEquipment(state, service);
    private static ImmutableArray<Guid> ServiceIds(OrganizationConductorJobState state)
        => OrganizationOperatingSessionStateReader.ServiceEquipmentIds(state);
    private static OrganizationConductorPassengerState? PassengerProjection(OrganizationConductorJobState state)
        => OrganizationOperatingSessionStateReader.PassengerServiceProjection(state).Passenger;

    private static ImmutableArray<int> ServiceStops(OrganizationConductorJobState state)
        => OrganizationOperatingSessionStateReader.ServiceStops(state);

    /// <summary>
    /// Returns one location for each service unit that can be found attached to the train or parked
    /// in an engineless cut; units found in neither place are left out. Returns empty when the
    /// engineer job is missing.
    /// </summary>
    private ImmutableArray<SimulationServiceEquipmentLocation> ServiceLocations(OrganizationConductorJobState state)
    {
        if (!jobs.TryGetValue(state.EngineerJobId, out var job)) return ImmutableArray<SimulationServiceEquipmentLocation>.Empty;
        var cuts = trains.CaptureEngineless();
        var service = ServiceState(state)!;
        var body = PassengerSpans(trains.CapturePassengerBody(state.TrainId));
        var attachedStop = AttachedPassengerStop(job, state);
        var attachedCars = trains.CaptureEquipment(state.TrainId);
        // Each unit is reserved for this conductor job until the conductor stage is terminal.
        Guid? reserved = ConductorTerminal(state.Stage) ? null : state.ConductorJobId;
        return [.. ServiceIds(state).Select(unitId =>
        {
            var secured = !service.UnsecuredUnitIds.Contains(unitId);
            var baggageOpen = state.Passenger?.Baggage?.Handling.Any(window => window.RollingStockId == unitId && window.Open) == true;
            var cargoOpen = state.StationCargo?.Handling.Any(window => window.RollingStockId == unitId && window.Open) == true;
            var loaded = OrganizationOperatingSessionStateReader.ServiceLoadedPieces(state, unitId);
            var maximum = OrganizationOperatingSessionStateReader.ServicePieceCapacity(state, unitId);
            // A unit in the conductor's train stands with the train at its attached stop.
            if (attachedCars.FirstOrDefault(car => car.RollingStockId == unitId) is { } attached)
                return new SimulationServiceEquipmentLocation(attached, state.TrainId, null, attachedStop, body, reserved,
                    secured, baggageOpen, cargoOpen, loaded, maximum);
            // A parked unit stands in its engineless cut; the saved cut's leg counts only while the
            // live cut is still the one this train left, with the same cars and footprint.
            var cut = service.ParkedCuts.FirstOrDefault(row => row.CarIds.Contains(unitId));
            // Prefers the live cut with the saved cut's id. A unit with no saved cut is looked up
            // in any engineless cut that contains it.
            var native = cut is not null
                ? cuts.FirstOrDefault(row => row.TrainId == cut.CutId)
                : cuts.FirstOrDefault(row => row.CarIds.Contains(unitId));
            // A unit whose cut is gone, or whose cut's equipment no longer includes it, yields
            // null and is filtered out below.
            if (native is null || trains.CaptureEquipment(native.TrainId).FirstOrDefault(car => car.RollingStockId == unitId) is not { } parked)
                return null;
            var footprint = PassengerSpans(native.Footprint);
            var current = cut is not null && native.LeftBy == state.TrainId && native.CarIds.SequenceEqual(cut.CarIds)
                && footprint.SequenceEqual(cut.Footprint);
            // The leg index is reported only while the cut is current. The footprint comes from
            // the saved cut when one exists, even if stale, and otherwise from the live cut.
            return new SimulationServiceEquipmentLocation(parked, null, native.TrainId, current ? cut!.LegIndex : null,
                cut?.Footprint ?? footprint, reserved, secured, baggageOpen, cargoOpen, loaded, maximum);
        }).Where(location => location is not null).Select(location => location!)];
    }

    /// <summary>
    /// Returns null for a conductor without service units. Otherwise it bundles the saved parked
    /// cuts, the unsecured unit ids and the resolved locations.
    /// </summary>
    private SimulationServiceEquipmentWork? CaptureServiceEquipment(OrganizationConductorJobState state)
    {
        return ServiceIds(state).IsEmpty ? null : new SimulationServiceEquipmentWork(ServiceState(state)!.ParkedCuts,
            ServiceState(state)!.UnsecuredUnitIds, ServiceLocations(state));
    }

    /// <summary>
    /// Checks whether the planned freight orders return this conductor's service units, using the
    /// same id list as the location and validation code.
    /// </summary>
    private static bool ServicePlanReturns(OrganizationConductorJobState state,
        IEnumerable<SimulationConductorFreightOrder> orders,
        ImmutableArray<SimulationConductorEquipment> equipment)
        => ServiceEquipmentReturns(ServiceIds(state), orders, equipment);
}
