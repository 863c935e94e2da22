/*
 * Validates recovered operating-session history for hostler, yardmaster and crew-duty rows. It
 * rebuilds the table of passenger-equipment reservations and uses it to answer whether a train may
 * move or pick up a cut. ApplyPassengerReservations checks every conductor job first and swaps the
 * new table into passengerReservations only at the end; the refusal queries then read that table
 * under the same gate lock. The capture methods take stationary occupancy snapshots for a
 * block-occupancy pass. CapturePassengerBodyContext combines a fresh snapshot, formation
 * validation and track geometry into the spans, engineless groups and equipment around a train.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Hostler jobs may be owned by any ordinary, conductor or yardmaster job id, and active holds
    /// the train ids of jobs whose stage is neither completed nor cancelled. A default
    /// YardmasterJobs array is read as empty because enumerating a default ImmutableArray throws.
    /// </summary>
    private void ValidatePhysicalHostlerJobs(NativePhysicalOperatingState state)
    {
        var collection = state.HostlerJobs;
        var owners = state.Jobs.Select(row => row.JobId).Concat(state.Conductors.Select(row => row.ConductorJobId))
            .Concat((state.YardmasterJobs.IsDefault ? ImmutableArray<OrganizationYardmasterJobState>.Empty : state.YardmasterJobs).Select(row => row.YardmasterJobId))
            .ToHashSet();
        var active = state.Jobs.Where(row => row.Stage is not ("completed" or "cancelled")).Select(row => row.Plan.TrainId)
            .ToHashSet();
        // The reader's InvalidDataException is rethrown as the shared history-invalid code, so
        // callers see one code for any bad row.
        try { OrganizationOperatingSessionStateReader.ValidateHostlerJobs(collection.IsDefault ? default : collection,
            state.SchemaVersion, 10, owners, active, state.SchemaVersion >= 10); }
        catch (InvalidDataException) { throw Invalid("native_physical_operations_history_invalid"); }
    }

    /// <summary>
    /// Yardmaster rows may be owned by ordinary, conductor or hostler job ids. Each parent carries
    /// its job's train, assignment generation, leg count and trip stops, which the reader checks
    /// the yardmaster rows against.
    /// </summary>
    private void ValidatePhysicalYardmasterJobs(NativePhysicalOperatingState state)
    {
        var owners = state.Jobs.Select(row => row.JobId).Concat(state.Conductors.Select(row => row.ConductorJobId))
            .Concat((state.HostlerJobs.IsDefault ? ImmutableArray<OrganizationHostlerJobState>.Empty : state.HostlerJobs)
                .Select(row => row.HostlerJobId)).ToHashSet();
        var parents = state.Jobs.ToDictionary(row => row.JobId, row => new OrganizationYardmasterParent(row.JobId,
            row.Plan.TrainId, row.AssignmentGeneration, row.Plan.Legs.Length, OrganizationYardmasterBuild.TripStops(row.Plan.Legs)));
        try { OrganizationOperatingSessionStateReader.ValidateYardmasterJobs(state.YardmasterJobs.IsDefault ? default : state.YardmasterJobs,
            state.SchemaVersion, 11, 12,
            parents, owners, state.SchemaVersion >= 11); }
        catch (InvalidDataException) { throw Invalid("native_physical_operations_history_invalid"); }
    }

    /// <summary>
    /// Crew-duty rows only exist from schema 13 onward. Older states must carry none, and both a
    /// default and an empty array pass. Newer states go to the reader with 18 as given.
    /// </summary>
    private static void ValidatePhysicalCrewDuty(NativePhysicalOperatingState state)
    {
        if (state.SchemaVersion < 13)
        {
            if (!state.CrewDuty.IsDefaultOrEmpty) throw Invalid("native_physical_operations_history_invalid");
            return;
        }
        try { OrganizationOperatingSessionStateReader.ValidateCrewDutyRows(state.CrewDuty,
            18); }
        catch (InvalidDataException) { throw Invalid("native_physical_operations_history_invalid"); }
    }

    /// <summary>Folds recovered passenger-job reservations into the world.
    /// `live` names the conductor jobs that are still active.</summary>
    internal void ApplyPassengerReservations(
        IEnumerable<OrganizationConductorJobState> states, ISet<Guid>? live = null)
    {
        // Every check runs before passengerReservations is touched. Results collect in next and
        // replace the table only at the end, so a throw from any state leaves the previous
        // reservations in place.
        lock (gate)
        {
            ArgumentNullException.ThrowIfNull(states);
            var next = new Dictionary<Guid, PassengerReservation>();
            var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
            foreach (var state in states)
            {
                // A terminal conductor stage, or a job with no service equipment, reserves
                // nothing.
                if (OrganizationOperatingSessionStateReader.ConductorTerminal(state.Stage)) continue;
                var declared = OrganizationOperatingSessionStateReader.ServiceEquipmentIds(state).ToArray();
                if (declared.Length == 0) continue;
                if (state.ConductorJobId == Guid.Empty || state.EngineerJobId == Guid.Empty ||
                    state.TrainId == Guid.Empty || state.ConductorJobId == state.EngineerJobId ||
                    declared.Any(id => id == Guid.Empty)) throw Invalid("native_physical_operations_history_invalid");
                // Reserved equipment must be roster cars rather than locomotives. A single unknown
                // id rejects the whole history.
                foreach (var id in declared)
                {
                    if (!inventory.TryGetValue(id, out var unit) || unit.IsLocomotive)
                        throw Invalid("native_physical_operations_history_invalid");
                }
                var service = OrganizationOperatingSessionStateReader.ServiceEquipment(state);
                // The variable secured holds the unsecured unit ids, and a default array counts as
                // none. They must be non-empty, distinct and among the declared ids.
                var secured = service.UnsecuredUnitIds.IsDefault ? ImmutableArray<Guid>.Empty : service.UnsecuredUnitIds;
                if (secured.Any(id => id == Guid.Empty) || secured.Distinct().Count() != secured.Length ||
                    secured.Any(id => !declared.Contains(id)))
                    throw Invalid("native_physical_operations_history_invalid");
                // The `!= false` test treats a null passenger, null baggage or a default handling
                // array all as no windows. For example, a null Passenger yields null, null !=
                // false is true, and Empty is used.
                var handling = state.Passenger?.Baggage?.Handling.IsDefault != false ? ImmutableArray<SimulationBaggageHandling>.Empty
                    : state.Passenger.Baggage.Handling;
                var cargoHandling = state.StationCargo?.Handling.IsDefault != false ? ImmutableArray<SimulationBaggageHandling>.Empty
                    : state.StationCargo.Handling;
                // Every baggage or cargo window must name one of this job's declared cars.
                if (handling.Any(window => window is null || window.RollingStockId == Guid.Empty || !declared.Contains(window.RollingStockId)) ||
                    cargoHandling.Any(window => window is null || window.RollingStockId == Guid.Empty || !declared.Contains(window.RollingStockId)))
                    throw Invalid("native_physical_operations_history_invalid");
                var declaredIds = declared.ToHashSet();
                var parkedCuts = service.ParkedCuts.IsDefault ? ImmutableArray<SimulationServiceParkedCut>.Empty
                    : service.ParkedCuts;
                var parkedIds = new HashSet<Guid>();
                // Cut ids must be distinct within this job. A null cut maps to Guid.Empty here and
                // is then rejected on its own in the loop below.
                if (parkedCuts.Select(cut => cut?.CutId ?? Guid.Empty).Distinct().Count() != parkedCuts.Length)
                    throw Invalid("native_physical_operations_history_invalid");
                foreach (var cut in parkedCuts)
                {
                    // Each cut holds 1 to 512 distinct non-empty roster cars that are not
                    // locomotives, and at least one of them must be declared by this job.
                    if (cut is null || cut.CutId == Guid.Empty || cut.CarIds.IsDefaultOrEmpty ||
                        cut.CarIds.Length > 512 || cut.CarIds.Any(id => id == Guid.Empty) ||
                        cut.CarIds.Distinct().Count() != cut.CarIds.Length ||
                        !cut.CarIds.Any(declaredIds.Contains) ||
                        cut.CarIds.Any(id => !inventory.TryGetValue(id, out var unit) || unit.IsLocomotive))
                        throw Invalid("native_physical_operations_history_invalid");
                    // parkedIds is rebuilt for each conductor job, so a car may sit in only one of
                    // that job's cuts.
                    foreach (var id in cut.CarIds)
                        if (!parkedIds.Add(id)) throw Invalid("native_physical_operations_history_invalid");
                }
                // A job is live only when live is supplied and contains its conductor job id. With
                // live null, every reservation is stored as not live, and the refusal checks treat
                // that as reserved.
                var isLive = live?.Contains(state.ConductorJobId) == true;
                foreach (var id in declared)
                {
                    // A car is secured when it is not listed as unsecured and either sits in no
                    // parked cut or its cut is SecuredForPickup. For example, a car in a cut with
                    // SecuredForPickup false is unsecured even if the unsecured list omits it.
                    var parked = parkedCuts.FirstOrDefault(cut => cut.CarIds.Contains(id));
                    var reservation = new PassengerReservation(state.EngineerJobId, state.ConductorJobId, state.TrainId,
                        isLive, !secured.Contains(id) && (parked?.SecuredForPickup ?? true),
                        handling.Any(window => window.RollingStockId == id && window.Open),
                        cargoHandling.Any(window => window.RollingStockId == id && window.Open));
                    // A car declared twice, within one job or across jobs, fails with the reserved
                    // code rather than the history code.
                    if (!next.TryAdd(id, reservation)) throw Invalid("simulation_passenger_equipment_reserved");
                }
            }
            passengerReservations.Clear();
            foreach (var item in next) passengerReservations.Add(item.Key, item.Value);
        }
    }

    /// <summary>
    /// Returns the first refusal found among the train's non-locomotive cars. It returns null for
    /// an empty or unknown train, or when every reserved car is live, on this train and secured.
    /// </summary>
    internal string? PassengerMovementRefusal(Guid trainId, NativePhysicalWorldSnapshot? state = null)
    {
        lock (gate)
        {
            if (trainId == Guid.Empty || !knownTrains.ContainsKey(trainId)) return null;
            // Car membership comes from the caller's snapshot when one is given, otherwise from a
            // fresh capture.
            var equipment = NativePhysicalOperatingEquipment.Capture(
                    input.Definition, state ?? Capture(), trainId).Equipment
                .Where(row => !row.IsLocomotive);
            foreach (var row in equipment)
            {
                if (!passengerReservations.TryGetValue(row.RollingStockId, out var held)) continue;
                // Open cargo handling is reported before open baggage handling, and both block
                // movement even for the train's own reservation. Ownership and securing are
                // checked only after them.
                if (held.CargoHandlingOpen) return "simulation_station_cargo_handling_open";
                if (held.HandlingOpen) return "simulation_baggage_handling_open";
                if (!held.Live || held.TrainId != trainId || !held.Secured)
                    return "simulation_passenger_equipment_reserved";
            }
            return null;
        }
    }

    internal string? PassengerPickupRefusal(Guid trainId, Guid cutId, Guid? conductorJobId)
    {
        lock (gate)
        {
            try
            {
                // Formation and freight data must read cleanly before any cut is looked up. An
                // InvalidDataException passes its own message through as the refusal, while JSON
                // or argument errors read as an unknown cut.
                var (formationState, freightState, _) = ReadFormationData(operationalData);
                var definitions = consists.Values.Select(row => row.Binding.Definition);
                ValidatePhysicalFreight(freightState);
                FormationOwners(formationState, definitions);
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException or ArgumentException)
            {
                return exception is InvalidDataException ? exception.Message
                    : "simulation_freight_cut_unknown";
            }
            // The cut is the engineless group whose id equals cutId. A cutId equal to trainId
            // never matches, so a train cannot pick itself up.
            var cut = EnginelessUnlocked().SingleOrDefault(row => row.TrainId == cutId && row.TrainId != trainId);
            return cut is null ? "simulation_freight_cut_unknown"
                : PassengerEquipmentRefusal(cut.CarIds, trainId, conductorJobId, pickup: true);
        }
    }

    /// <summary>
    /// PassengerPickupRefusal calls this under gate. Unlike PassengerMovementRefusal, ownership is
    /// checked before the handling windows and the conductor job must also match. A null
    /// conductorJobId never equals a stored Guid, so every reserved car is refused.
    /// </summary>
    private string? PassengerEquipmentRefusal(IEnumerable<Guid> ids, Guid trainId, Guid? conductorJobId, bool pickup)
    {
        foreach (var id in ids)
        {
            if (!passengerReservations.TryGetValue(id, out var held)) continue;
            if (!held.Live || held.TrainId != trainId || held.ConductorJobId != conductorJobId)
                return "simulation_passenger_equipment_reserved";
            if (held.CargoHandlingOpen) return "simulation_station_cargo_handling_open";
            if (held.HandlingOpen) return "simulation_baggage_handling_open";
            // Only pickups require securing. For example, a live car of this train and job with no
            // open windows but Secured false yields the parked-clearance code.
            if (pickup && !held.Secured) return "simulation_passenger_parked_clearance_required";
        }
        return null;
    }

    /// <summary>
    /// Delegates to NativePhysicalPassScope; Stationary reads the open tick for this world back
    /// through NativePhysicalPassScope.OpenTick.
    /// </summary>
    internal IDisposable EnterPass(BlockOccupancyTick pass) => NativePhysicalPassScope.Enter(this, pass);

    /// <summary>
    /// Builds the world snapshot from stationary occupancy as of the given pass rather than the
    /// current state.
    /// </summary>
    internal NativePhysicalWorldSnapshot Capture(BlockOccupancyTick pass)
    {
        lock (gate) return CaptureUnlocked(occupancy.CaptureStationarySnapshot(pass));
    }

    internal (NativePhysicalWorldSnapshot State, SourceTenureProof Proof) CapturePlacedTrain(
        Guid trainId, BlockOccupancyTick pass)
    {
        lock (gate) return CapturePlacedTrainUnlocked(trainId, occupancy.CaptureStationarySnapshot(pass));
    }

    internal ImmutableArray<FreshOccupiedReport> CaptureFreshOccupiedReports(BlockOccupancyTick pass)
    {
        lock (gate)
        {
            // The world must be live before fresh occupied reports are read for the pass.
            RequireLive();
            return occupancy.CaptureFreshOccupiedReports(pass);
        }
    }

    /// <summary>
    /// Takes no lock of its own. It uses the tick of an open pass scope when there is one,
    /// otherwise the current stationary snapshot.
    /// </summary>
    private (ImmutableDictionary<Guid, BlockOccupancyState> Blocks, ImmutableDictionary<Guid, ImmutableArray<string>> Detectors,
        ImmutableDictionary<Guid, BridgeOccupancyObservation> Bridges) Stationary()
    {
        var tick = NativePhysicalPassScope.OpenTick(this);
        return tick is null ? occupancy.CaptureStationarySnapshot() : occupancy.CaptureStationarySnapshot(tick);
    }

    internal NativePhysicalPassengerBodyContext CapturePassengerBodyContext(Guid trainId,
        PhysicalFreightPosition? position, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        lock (gate)
        {
            ArgumentNullException.ThrowIfNull(points);
            // An empty or unknown train gets an empty context instead of an exception.
            if (trainId == Guid.Empty || !knownTrains.ContainsKey(trainId))
                return new NativePhysicalPassengerBodyContext(ImmutableArray<NativeSimulationTrackSpan>.Empty,
                    ImmutableArray<NativeEnginelessTrain>.Empty, ImmutableArray<SimulationConductorEquipment>.Empty);
            var snapshot = Capture();
            // A refusal here suppresses context rather than escaping. When formation data fails
            // validation, no neighbouring groups, equipment, measured length or footprint are
            // produced.
            string? refusal = null;
            try
            {
                var (formationState, freightState, _) = ReadFormationData(operationalData);
                var definitions = consists.Values.Select(row => row.Binding.Definition);
                ValidatePhysicalFreight(freightState);
                FormationOwners(formationState, definitions);
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException or ArgumentException)
            {
                refusal = exception is InvalidDataException ? exception.Message
                    : "native_physical_freight_state_invalid";
            }
            // Only other trains' engineless groups that have a track footprint are included.
            var groups = refusal is null
                ? snapshot.Engineless.Where(row => row.TrainId != trainId && !row.Footprint.IsDefaultOrEmpty).ToImmutableArray()
                : ImmutableArray<NativeEnginelessTrain>.Empty;
            var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
            // seen keeps a car that appears in several groups to one equipment entry. A car
            // missing from the roster throws the formation-source-changed code.
            var seen = new HashSet<Guid>();
            var equipment = ImmutableArray.CreateBuilder<SimulationConductorEquipment>();
            foreach (var group in groups)
            {
                foreach (var id in group.CarIds)
                {
                    if (!seen.Add(id)) continue;
                    if (!inventory.TryGetValue(id, out var unit)) throw Invalid("simulation_formation_source_changed");
                    equipment.Add(FormationEquipment(unit, null));
                }
            }
            var footprint = ImmutableArray<NativeSimulationTrackSpan>.Empty;
            var lengthMm = refusal is null
                ? NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, snapshot, trainId)
                : null;
            // A footprint needs a valid formation, a supplied position and a measured train
            // length.
            if (refusal is null && position is not null && lengthMm is { } length)
            {
                // The reconstructed body is kept only if it touches a block the train's placement
                // occupies, and spans no longer than 1e-6 mm are dropped. An InvalidDataException
                // from geometry leaves the footprint empty while groups and equipment are still
                // returned.
                try
                {
                    var body = Geometry().Reconstruct(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, length, points);
                    if (trains.TryGetValue(trainId, out var train) &&
                        body.TouchedBlockIds.Any(train.Placement.OccupiedBlockIds.Contains))
                        footprint = ImmutableCollectionsMarshal.AsImmutableArray(
                            body.Spans.Where(span => Math.Abs(span.ToMm - span.FromMm) > 1e-6).ToArray());
                }
                catch (InvalidDataException)
                {
                }
            }
            return new NativePhysicalPassengerBodyContext(footprint, groups, equipment.ToImmutable());
        }
    }
}
