/*
 * Checks recorded ground work and ground-coordinator histories against the operating state, and
 * owns the industry simulation state that is read and changed under the `gate` lock. An industry
 * command runs through `NativeIndustryWorkOwner.Propose`, which is given this class's start and
 * location refusal checks as callbacks. An accepted state is written out before it replaces the
 * in-memory `industryState`. On start-up, `InitializeIndustry` either creates an empty state at
 * revision 1 or reads a saved one, then validates it and checks it against the roster and the
 * layout.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using SimulationGroundEventReceipt = RenvaTor.Runtime.Contracts.SimulationGroundEvent;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Gathers every job id the state owns and has each conductor's ground work validated against
    /// them. When `requireReceipts` is true, each "execute-ground-order" receipt must also match a
    /// freight move with the same sequence, the same operator and the conductor's train; otherwise
    /// it throws simulation_ground_receipt_changed.
    /// </summary>
    private void ValidatePhysicalGround(
        NativePhysicalOperatingState state,
        bool requireReceipts = true)
    {
        // Default hostler and yardmaster arrays stand for "none" and are swapped for empty ones
        // before enumeration. The concatenated sequence is a deferred query and is not
        // materialized.
        var ownedJobIds = state.Jobs.Select(row => row.JobId).Concat(
                (state.HostlerJobs.IsDefault
                    ? ImmutableArray<OrganizationHostlerJobState>.Empty
                    : state.HostlerJobs).Select(row => row.HostlerJobId))
            .Concat(
                (state.YardmasterJobs.IsDefault
                    ? ImmutableArray<OrganizationYardmasterJobState>.Empty
                    : state.YardmasterJobs).Select(row => row.YardmasterJobId));
        foreach (var conductor in state.Conductors)
        {
            OrganizationOperatingSessionStateReader.ValidateGround(
                conductor,
                state.Conductors,
                ownedJobIds,
                state.SchemaVersion >= 14);
            foreach (var entry in conductor.GroundWork?.Events
                                  ?? ImmutableArray<SimulationGroundEventReceipt>.Empty)
            {
                // With receipts not required, the loop still walks the events but checks none of
                // them.
                if (!requireReceipts)
                    continue;
                if (entry.Kind != "execute-ground-order")
                    continue;
                // Only the first move with the receipt's sequence is compared.
                var move = freightState.Moves.FirstOrDefault(row =>
                    row.Sequence == entry.CompletedMoveSequence);
                if (move is null ||
                    move.OperatorId != entry.OperatorId ||
                    move.TrainId != conductor.TrainId)
                    throw Invalid("simulation_ground_receipt_changed");
            }
        }
    }

    /// <summary>
    /// Replays each ground coordinator's event log and requires the replay to end in the row's
    /// stored generation, persona and pending order. Any violation throws the single code
    /// physical_ground_coordinator_history_invalid.
    /// </summary>
    private static void ValidatePhysicalGroundCoordinators(
        NativePhysicalOperatingState state)
    {
        var rows = state.GroundCoordinators.IsDefault
            ? ImmutableArray<PhysicalGroundCoordinator>.Empty
            : state.GroundCoordinators;
        // Because `||` short-circuits, a null row is rejected before the distinct-id count would
        // dereference it. At most 128 rows are allowed, their ground job ids must be unique, and
        // no rows at all are allowed before schema 14.
        if (rows.Length > 128 ||
            (state.SchemaVersion < 14 && !rows.IsEmpty) ||
            rows.Any(row => row is null) ||
            rows.Select(row => row.GroundJobId).Distinct().Count() != rows.Length)
            throw Invalid("physical_ground_coordinator_history_invalid");
        foreach (var row in rows)
        {
            var work = state.Conductors.FirstOrDefault(conductor =>
                conductor.GroundWork?.GroundJobId == row.GroundJobId)?.GroundWork;
            // Each row needs a conductor whose ground work carries the same job id. Generation
            // must lie between 1 and `long.MaxValue - 1`. A pending order may be null but not
            // empty, and it must name one of that work's orders. The log must hold between 1 and
            // 256 events.
            if (work is null || row.PersonaId == Guid.Empty || row.TemplateId == Guid.Empty ||
                row.Generation is < 1 or long.MaxValue ||
                !PhysicalOperationsProtocol.ValidText(row.Name) ||
                !PhysicalOperationsProtocol.ValidText(row.Era) ||
                row.PendingOrderId == Guid.Empty ||
                (row.PendingOrderId is { } scopedOrderId &&
                 !work.Orders.Any(item => item.OrderId == scopedOrderId)) ||
                row.Events.IsDefaultOrEmpty || row.Events.Length > 256)
                throw Invalid("physical_ground_coordinator_history_invalid");
            // Replay state starts with no coordinator. Since every event needs a non-empty persona
            // and non-assign events must match `persona`, the first event can only be an
            // assignment with generation 1.
            long generation = 0;
            Guid persona = Guid.Empty;
            Guid? pending = null;
            var active = false;
            foreach (var (entry, index) in row.Events.Select((entry, index) => (entry, index)))
            {
                // Sequences must run 1, 2, 3… in array order with no gaps.
                if (entry is null || entry.Sequence != index + 1 ||
                    entry.SessionId == Guid.Empty || entry.Tick < 0 ||
                    entry.PersonaId == Guid.Empty ||
                    entry.RequestedByOperatorId == Guid.Empty ||
                    !PhysicalGroundProtocol.IsCoordinatorAction(entry.Action))
                    throw Invalid("physical_ground_coordinator_history_invalid");
                if (entry.Action == "assign-ground-coordinator")
                {
                    // Each assignment raises the generation by exactly one and carries no order.
                    // The replay does not require a release before a reassignment, which replaces
                    // the persona and clears the pending order.
                    if (entry.Generation != generation + 1 || entry.OrderId is not null)
                        throw Invalid("physical_ground_coordinator_history_invalid");
                    generation = entry.Generation;
                    persona = entry.PersonaId;
                    pending = null;
                    active = true;
                    continue;
                }
                // Releases and orders must carry the current generation and persona, so an event
                // from an earlier assignment is rejected.
                if (entry.Generation != generation || entry.PersonaId != persona)
                    throw Invalid("physical_ground_coordinator_history_invalid");
                if (entry.Action == "release-ground-coordinator")
                {
                    if (entry.OrderId is not null)
                        throw Invalid("physical_ground_coordinator_history_invalid");
                    pending = null;
                    active = false;
                    continue;
                }
                // Any other coordinator action needs an active coordinator and an order id present
                // in the ground work. It becomes the pending order, replacing any earlier one.
                if (!active || entry.OrderId is not { } requested ||
                    !work.Orders.Any(item => item.OrderId == requested))
                    throw Invalid("physical_ground_coordinator_history_invalid");
                pending = entry.OrderId;
            }
            // Example: the log assign (gen 1), order X, release ends with generation 1, that
            // persona and no pending order, so the row must store exactly those values.
            if (generation != row.Generation || persona != row.PersonaId ||
                pending != row.PendingOrderId)
                throw Invalid("physical_ground_coordinator_history_invalid");
        }
    }

    internal NativeSimulationIndustryState CaptureIndustryState()
    {
        // The lock ensures the returned reference is never a state being swapped by
        // `ChangeIndustry`.
        lock (gate)
            return industryState;
    }

    internal ImmutableHashSet<Guid> IndustryHeldCars()
    {
        // Cars in work that is "working" or "ready" count as held; a car in several such entries
        // appears once.
        lock (gate)
            return ImmutableHashSet.ToImmutableHashSet(
                industryState.Work.Where(row => row.Work.Status is "working" or "ready")
                    .SelectMany(row => row.Work.Service.CarIds));
    }

    internal string? IndustryPickupRefusal(IEnumerable<Guid>? selectedCars)
    {
        lock (gate)
            return NativeIndustryWorkOwner.PickupRefusal(industryState, selectedCars);
    }

    internal SimulationIndustrySnapshot CaptureIndustry(Guid sessionId)
    {
        lock (gate)
        {
            // The stored industry data is validated before any snapshot is built from it.
            ValidatePhysicalIndustry(operationalData);
            // The snapshot lists industry nodes by id. Each node carries its touching measured
            // edges and its configured spots, alongside the current revision, the last saved
            // revision, and the work, cars and cycles.
            return new(sessionId, industryState.Revision, savedIndustryRevision,
                input.Definition.Nodes.Where(node => node.Kind == RuntimeGraphNodeKind.Industry)
                    .OrderBy(node => node.Id)
                    .Select(node => new SimulationIndustrySite(node.Id, node.Name,
                        // Only measured edges at the site are offered for placement, named by the
                        // nodes they join; a site without one is still listed, with no edges.
                        [.. input.Definition.Edges
                            .Where(edge => edge.IsMeasured && (edge.SourceNodeId == node.Id || edge.TargetNodeId == node.Id))
                            .OrderBy(edge => edge.Id)
                            .Select(edge => new SimulationPlacementEdge(edge.Id,
                                NodeName(edge.SourceNodeId) + " to " + NodeName(edge.TargetNodeId),
                                edge.LengthMm, edge.IsBidirectional))])
                    {
                        // With no industry spot configuration, every site gets an empty spot list.
                        Spots = [.. (input.Definition.IndustrySpots?.Spots ?? [])
                            .Where(spot => spot.IndustryNodeId == node.Id).OrderBy(spot => spot.SpotId)]
                    }).ToImmutableArray(),
                industryState.Work.Select(entry => entry.Work).ToImmutableArray(),
                industryState.Cars, industryState.Cycles);
        }
    }

    internal ImmutableArray<PhysicalIndustryCut> CaptureIndustryCuts()
    {
        lock (gate)
        {
            ValidatePhysicalIndustry(operationalData);
            var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
            // Only cuts with a track footprint are returned, ordered by train id.
            return EnginelessUnlocked().Where(cut => !cut.Footprint.IsDefaultOrEmpty).OrderBy(cut => cut.TrainId)
                .Select(cut =>
                {
                    // A cut car missing from the roster inventory throws instead of being dropped.
                    if (cut.CarIds.Any(id => !inventory.ContainsKey(id))) throw Invalid("simulation_formation_source_changed");
                    return new PhysicalIndustryCut(cut.TrainId,
                        cut.CarIds.Select((id, index) => FormationEquipment(inventory[id],
                            index)).ToImmutableArray(), cut.LengthMm);
                }).ToImmutableArray();
        }
    }

    internal string? ChangeIndustry(SimulationIndustryCommand command, Guid operatorId)
    {
        lock (gate)
        {
            // The freight edit refusal is checked before the proposal, so it takes precedence over
            // any industry-specific refusal.
            RequireLive();
            if (FreightEditReason() is { } reason) return reason;
            var refusal = NativeIndustryWorkOwner.Propose(industryState, command, operatorId, lastTick, OperationsClock(),
                IndustryStartRefusal, IndustryLocationRefusal, out var next);
            // A proposal that neither refuses nor produces a state is reported as a generic
            // invalid command.
            if (refusal is not null || next is null) return refusal ?? "simulation_industry_command_invalid";
            // The write comes first: if it throws, the in-memory state keeps its previous value.
            WriteIndustryState(next);
            industryState = next;
            return null;
        }
    }

    private DateTimeOffset OperationsClock()
    {
        // Prefers the history's fast clock and falls back to the initial operations time.
        var clock = history?.FastClockTime ?? initialOperationsTime;
        // Times with a non-zero offset are normalized to UTC. For example, 10:00+02:00 becomes
        // 08:00+00:00, while zero-offset times pass through unchanged.
        return clock.Offset == TimeSpan.Zero ? clock : clock.ToUniversalTime();
    }

    private string? IndustryStartRefusal(SimulationIndustryServiceRequest service)
    {
        // The first non-null refusal wins, so equipment, ground and inspection problems are
        // reported before location, spot profile and pickup conflicts.
        var refusal = PassengerEquipmentRefusal(service.CarIds, Guid.Empty, null, false)
            ?? GroundEquipmentRefusal(service.CarIds)
            ?? InspectionProtectionRefusal(service.CarIds)
            ?? IndustryLocationRefusal(service)
            ?? IndustryProfileRefusal(service)
            ?? NativeIndustryWorkOwner.PickupRefusal(industryState, service.CarIds);
        return refusal;
    }

    private string? IndustrySiteRefusal(SimulationIndustryServiceRequest service)
    {
        // The site must exist and be an industry node. The edge must touch the site, and the
        // service must not extend past the edge's measured length.
        var site = input.Definition.Nodes.SingleOrDefault(row => row.Id == service.IndustryNodeId);
        if (site is null || site.Kind != RuntimeGraphNodeKind.Industry) return "simulation_industry_site_unknown";
        var edge = input.Definition.Edges.SingleOrDefault(row => row.Id == service.EdgeId);
        if (edge is null || (edge.SourceNodeId != site.Id && edge.TargetNodeId != site.Id) ||
            service.ToMm > edge.LengthMm)
            return "simulation_industry_spot_invalid";
        return null;
    }

    private string? IndustryLocationRefusal(SimulationIndustryServiceRequest service)
    {
        if (IndustrySiteRefusal(service) is { } siteRefusal) return siteRefusal;
        // A matching cut must have a footprint and contain every requested car.
        var cut = EnginelessUnlocked().SingleOrDefault(row => row.TrainId == service.CutId && !row.Footprint.IsDefaultOrEmpty);
        if (cut is null || service.CarIds.Any(id => !cut.CarIds.Contains(id))) return "simulation_industry_cut_changed";
        // Every span of the cut must lie on the service edge inside FromMm..ToMm, checked in
        // either span direction with a 1e-6 mm tolerance. For example, a span from 100 to 40
        // passes for a service covering 40 to 100.
        if (cut.Footprint.Any(span => span.EdgeId != service.EdgeId ||
                                      Math.Min(span.FromMm, span.ToMm) < service.FromMm - 1e-6 ||
                                      Math.Max(span.FromMm, span.ToMm) > service.ToMm + 1e-6))
            return "simulation_industry_spot_required";
        return null;
    }

    private string? IndustryProfileRefusal(SimulationIndustryServiceRequest service)
    {
        // A missing spot configuration counts as a site without profiles.
        var profiles = input.Definition.IndustrySpots?.Spots
                           .Where(profile => profile.IndustryNodeId == service.IndustryNodeId).ToArray()
                       ?? [];
        if (service.SpotId is null)
            return profiles.Length == 0 ? null : "simulation_industry_spot_selection_required";
        var profile = profiles.SingleOrDefault(row => row.SpotId == service.SpotId);
        if (profile is null) return "simulation_industry_spot_unknown";
        // The request must repeat the chosen spot's configured location, operation, commodity and
        // cycle limits exactly.
        if (profile.EdgeId != service.EdgeId || profile.FromMm != service.FromMm ||
            profile.ToMm != service.ToMm || profile.Operation != service.Operation ||
            profile.Commodity != service.Commodity || profile.MinimumCycles != service.MinimumCycles ||
            profile.MaximumCycles != service.MaximumCycles)
            return "simulation_industry_spot_changed";
        // Collects all cars of every cut that contains the requested cars, not just the requested
        // cars. With an empty car list, every engineless cut qualifies.
        var proposed = EnginelessUnlocked()
            .Where(cut => service.CarIds.All(cut.CarIds.Contains))
            .SelectMany(cut => cut.CarIds).ToHashSet();
        HashSet<Guid> occupied;
        try
        {
            // Blocks touched by the spot's span are resolved from track geometry; geometry
            // rejecting the span becomes a spot refusal instead of an exception.
            occupied = Geometry().Occupancy([new NativeSimulationTrackSpan(profile.EdgeId, profile.FromMm, profile.ToMm)])
                .TouchedBlockIds.ToHashSet();
        }
        catch (InvalidDataException) { return "simulation_industry_spot_invalid"; }
        var snapshot = Capture();
        var roster = input.Definition.Roster.Inventory.ToDictionary(car => car.Id);
        // Non-locomotive cars of any train already occupying those blocks count toward the spot,
        // unless that train's equipment cannot be captured.
        foreach (var train in trains)
        {
            if (train.Value.Placement.OccupiedBlockIds.Any(occupied.Contains))
            {
                var equipment = NativePhysicalOperatingEquipment.Capture(input.Definition, snapshot, train.Key);
                if (equipment.Reason is { } reason)
                    return reason;
                foreach (var row in equipment.Equipment.Where(row => !row.IsLocomotive))
                    proposed.Add(row.RollingStockId);
            }
        }
        // An empty accepted-type list admits any car type. Locomotives are never type-checked, and
        // type names compare case-sensitively.
        if (!profile.AcceptedCarTypes.IsEmpty && proposed.Any(id =>
                !roster[id].IsLocomotive && !profile.AcceptedCarTypes
                    .Contains(roster[id].RollingStockType, StringComparer.Ordinal)))
            return "simulation_industry_spot_car_type_refused";
        // Example: with capacity 4, a 3-car cut plus a train already on the spot holding 2 cars
        // gives 5, so the request is refused.
        return proposed.Count > profile.CapacityCars
            ? "simulation_industry_spot_capacity_exceeded" : null;
    }

    private void InitializeIndustry(bool restored)
    {
        if (!restored)
        {
            // A fresh session starts with revision 1 and empty collections, and counts as already
            // saved at revision 1.
            industryState = new(1, scope.LayoutId, 1, [], [], []);
            savedIndustryRevision = 1;
            return;
        }
        // A restored state is validated for the layout before being checked against the roster and
        // track.
        industryState = ReadIndustryState(operationalData);
        NativeSimulationIndustryState.Validate(industryState, scope.LayoutId);
        RestorePhysicalIndustry(industryState);
        savedIndustryRevision = ReadSavedIndustryRevision(operationalData);
    }

    private void RestorePhysicalIndustry(NativeSimulationIndustryState state)
    {
        // Restored industry cars must be non-locomotive roster entries.
        var inventory = input.Definition.Roster.Inventory
            .Where(car => !car.IsLocomotive).Select(car => car.Id).ToHashSet();
        if (state.Cars.Any(car => !inventory.Contains(car.RollingStockId)))
            throw Invalid("simulation_industry_car_unknown");
        foreach (var entry in state.Work)
        {
            if (IndustrySiteRefusal(entry.Work.Service) is { } siteRefusal)
                throw Invalid(siteRefusal);
            // Every work entry must still name a valid site and spot. Only held work, "working" or
            // "ready", must still sit on its cut in the same location.
            var isHeld = entry.Work.Status is "working" or "ready";
            if (isHeld && IndustryLocationRefusal(entry.Work.Service) is { } locationRefusal)
                throw Invalid(locationRefusal);
        }
    }
}
