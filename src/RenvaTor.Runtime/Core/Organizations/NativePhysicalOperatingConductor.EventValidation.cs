/*
 * Rebuilds a conductor job's expected state by replaying its saved event log and freight orders,
 * and throws an InvalidDataException with one fixed message whenever a saved field disagrees.
 * ValidateHistory checks the job rows as a set, then for each row runs the ground, event, freight,
 * passenger, service-equipment and station-cargo checks in that order. The event replay tracks
 * claims, briefing, confirmation, holds and stage, while the service replay rebuilds parked cuts
 * and unsecured units from setout, pickup and securing facts. Counting outstanding securing facts
 * and checking equipment rows and passenger work permissions fill out the rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Checks service cuts in two passes: shape rules on the saved service state, then a replay of
    /// order-executed and securing events whose result must equal the saved parked cuts and
    /// unsecured units, followed by per-unit piece-capacity limits.
    /// </summary>
    private void ValidateServiceEquipment(OrganizationConductorJobState row)
    {
        var service = ServiceState(row);
        var ids = ServiceIds(row).ToHashSet();
        // With neither service equipment nor station cargo the saved service state is not
        // inspected at all.
        if (row.ServiceEquipment is null && row.StationCargo is null) return;
        // Cuts need an active leg: if Freight.ActiveLegIndex is null, the LegIndex comparison is
        // false and any parked cut fails. The null and freight tests come before the footprint
        // test, so the span check never dereferences a null cut or null Freight.
        if (service.ParkedCuts.IsDefault ||
            service.UnsecuredUnitIds.IsDefault ||
            service.ParkedCuts.Length > 96 ||
            service.ParkedCuts.Select(static cut => cut?.CutId).Distinct().Count() !=
            service.ParkedCuts.Length ||
            service.UnsecuredUnitIds.Distinct().Count() != service.UnsecuredUnitIds.Length ||
            service.UnsecuredUnitIds.Any(id => !ids.Contains(id)) ||
            service.ParkedCuts.Any(cut =>
                !(cut is not null &&
                  cut.CutId != Guid.Empty &&
                  cut.LegIndex == row.Freight?.ActiveLegIndex &&
                  !cut.CarIds.IsDefaultOrEmpty &&
                  cut.CarIds.Distinct().Count() == cut.CarIds.Length &&
                  cut.CarIds.Any(ids.Contains) &&
                  !cut.CarIds.Any(id => row.Equipment.Any(car => car.RollingStockId == id)) &&
                  cut.SetoutMoveSequence > 0L &&
                  !cut.Footprint.IsDefaultOrEmpty && row.Freight is not null &&
                  !row.Freight.PassengerStopFootprint.IsDefaultOrEmpty) ||
                cut.Footprint.Any(span => span is null || span.EdgeId == Guid.Empty ||
                    !double.IsFinite(span.FromMm) || !double.IsFinite(span.ToMm) ||
                    Math.Abs(span.FromMm - span.ToMm) <= 1e-6 ||
                    !PassengerBodyWithin(cut.Footprint, row.Freight.PassengerStopFootprint))))
            throw InvalidState();

        // Units that belong to passenger service; cuts holding any of them are left out of the
        // service comparisons below.
        var passengerFamily = row.Passenger is null
            ? new HashSet<Guid>()
            : OrganizationOperatingSessionStateReader
                .PassengerServiceEquipment(row.Passenger).ToHashSet();
        // Replayed parked cuts keyed by cut id; a cut starts unsecured when its setout executes.
        var cargoCuts = new Dictionary<Guid, (ImmutableArray<Guid> Cars, long Sequence,
            int LegIndex, bool Secured)>();
        // Cursor into Freight.Orders: each order-executed event consumes the next stored order, so
        // events and orders must line up one to one from the first order.
        var order = 0;
        var unsecured = new HashSet<Guid>();
        foreach (var entry in row.Events)
        {
            if (entry.Kind == "order-executed")
            {
                // More order-executed events than stored orders is invalid.
                if (row.Freight is null || order >= row.Freight.Orders.Length) throw InvalidState();
                var progress = row.Freight.Orders[order++];
                var body = progress.Order;
                // Only setouts touching a service unit open a cut, and their service cars outside
                // the passenger family become unsecured.
                if (body.Action == "setout-cars" && body.CarIds.Any(ids.Contains))
                {
                    cargoCuts.Add(body.CutId, (body.CarIds,
                        progress.CompletedMoveSequence!.Value, body.LegIndex, false));
                    unsecured.UnionWith(body.CarIds.Where(id =>
                        ids.Contains(id) && !passengerFamily.Contains(id)));
                }
                else if (body.Action == "pickup-cars" &&
                         cargoCuts.TryGetValue(body.CutId, out var removed))
                {
                    // Picking up from an unsecured cut is invalid. Example: a cut of A, B, C with
                    // A and B service units; picking up A and B leaves only C, so the cut is
                    // removed, while picking up A alone keeps it as B, C.
                    if (!removed.Secured) throw InvalidState();
                    var remaining = removed.Cars.Except(body.CarIds).ToImmutableArray();
                    if (remaining.Any(ids.Contains)) cargoCuts[body.CutId] =
                        removed with { Cars = remaining };
                    else cargoCuts.Remove(body.CutId);
                }
            }
            // The securing event names its cut by GUID text in "D" format; text that does not
            // parse or names no replayed cut is skipped here.
            if ((entry.Kind == "service-cut-secured" ||
                 entry.Kind == "parked-coaches-secured") &&
                Guid.TryParseExact(entry.Text, "D", out var cutId) &&
                cargoCuts.TryGetValue(cutId, out var cut))
            {
                // A pure service cut may be secured only once, but a cut carrying passenger-family
                // cars may be secured a second time, since both event kinds match it.
                if (cut.Secured && !cut.Cars.Any(passengerFamily.Contains))
                    throw InvalidState();
                cargoCuts[cutId] = cut with { Secured = true };
                unsecured.ExceptWith(cut.Cars);
            }
        }
        // Count, car order (through SequenceEqual), setout sequence, leg and secured flag must all
        // equal the replay for cuts without passenger-family cars.
        var activeServiceCars = service.ParkedCuts
            .Where(cut => !cut.CarIds.Any(passengerFamily.Contains)).ToArray();
        if (activeServiceCars.Length !=
                cargoCuts.Values.Count(cut => !cut.Cars.Any(passengerFamily.Contains)) ||
            activeServiceCars.Any(cut =>
                !cargoCuts.TryGetValue(cut.CutId, out var state) ||
                !cut.CarIds.SequenceEqual(state.Cars) ||
                cut.SetoutMoveSequence != state.Sequence ||
                cut.LegIndex != state.LegIndex ||
                cut.SecuredForPickup != state.Secured))
            throw InvalidState();
        // Unsecured ids are compared as sets, ignoring passenger-family units.
        if (!service.UnsecuredUnitIds.Where(id => !passengerFamily.Contains(id))
                .ToHashSet().SetEquals(unsecured)) throw InvalidState();
        foreach (var unit in ids)
        {
            // Baggage and station-cargo capacities, when both exist for a unit, must declare the
            // same maximum.
            var baggageCapacity = row.Passenger?.Baggage?.Capacity.FirstOrDefault(
                capacity => capacity.RollingStockId == unit);
            var cargoCapacity = row.StationCargo?.Capacity.FirstOrDefault(
                capacity => capacity.RollingStockId == unit);
            if (baggageCapacity is not null && cargoCapacity is not null &&
                baggageCapacity.MaximumPieces != cargoCapacity.MaximumPieces)
                throw InvalidState();
            var capacity = OrganizationOperatingSessionStateReader
                .ServicePieceCapacity(row, unit);
            // Units with no service capacity have no load limit to check.
            if (capacity is null)
            {
                continue;
            }
            if (OrganizationOperatingSessionStateReader.ServiceLoadedPieces(row, unit) >
                capacity.Value) throw InvalidState();
        }
        // Passenger state must hold no parked cuts or unsecured coaches of its own; default and
        // empty arrays both pass.
        if (row.Passenger is not null &&
            (!row.Passenger.ParkedCuts.IsDefault && !row.Passenger.ParkedCuts.IsEmpty ||
             !row.Passenger.UnsecuredCoachIds.IsDefault && !row.Passenger.UnsecuredCoachIds.IsEmpty))
            throw InvalidState();
    }

    /// <summary>
    /// Counts securing events still owed: pending setouts touching service units plus parked cuts
    /// not yet secured, both excluding cuts with passenger-family cars. Example: two unexecuted
    /// service setouts and one unsecured parked cut give 3; a terminal stage or no freight gives 0.
    /// </summary>
    private static int RemainingServiceSecureFacts(OrganizationConductorJobState state)
    {
        if (Terminal(state.Stage) || state.Freight is null) return 0;
        var passengerFamily = state.Passenger is null
            ? new HashSet<Guid>()
            : OrganizationOperatingSessionStateReader
                .PassengerServiceEquipment(state.Passenger).ToHashSet();
        var service = ServiceIds(state).ToHashSet();
        return state.Freight.Orders.Count(progress =>
                   progress.CompletedMoveSequence is null &&
                   progress.Order.Action == "setout-cars" &&
                   progress.Order.CarIds.Any(service.Contains) &&
                   !progress.Order.CarIds.Any(passengerFamily.Contains)) +
               ServiceState(state).ParkedCuts.Count(cut => !cut.SecuredForPickup &&
                   !cut.CarIds.Any(passengerFamily.Contains));
    }

    /// <summary>
    /// Validates the whole set of conductor job rows and then each row in turn; the first broken
    /// rule throws.
    /// </summary>
    private void ValidateHistory(
        ImmutableArray<OrganizationConductorJobState> rows)
    {
        // At most 128 rows, none null, with conductor and engineer job ids each unique across the
        // set.
        if (rows.Length > 128 ||
            rows.Any(row => row is null) ||
            rows.Select(row => row.ConductorJobId).Distinct().Count() != rows.Length ||
            rows.Select(row => row.EngineerJobId).Distinct().Count() != rows.Length) throw InvalidState();
        foreach (var row in rows)
        {
            // The engineer job found by lookup must exist and carry the same train; the generation
            // stays below long.MaxValue so a further claim cannot overflow it, and ConsistSha256
            // must equal the digest of the listed equipment.
            if (row.ConductorJobId == Guid.Empty || row.EngineerJobId == Guid.Empty ||
                row.ConductorJobId == row.EngineerJobId || row.TrainId == Guid.Empty ||
                lookup(row.EngineerJobId)?.TrainId != row.TrainId ||
                row.Stage is not ("checking" or "held" or "ready" or "completed" or "cancelled") ||
                row.AssignmentGeneration < 0 || row.AssignmentGeneration == long.MaxValue ||
                row.LastAssignedOperatorId == Guid.Empty ||
                !ValidEquipment(row.Equipment) || row.ConsistSha256 != Digest(row.Equipment) ||
                row.Events.IsDefaultOrEmpty || row.Events.Length > 128) throw InvalidState();
            // The ground check sees every row and all engineer job ids, not just this row.
            OrganizationOperatingSessionStateReader.ValidateGround(row, rows,
                rows.Select(value => value.EngineerJobId), true);
            // ValidateFreight runs before ValidateServiceEquipment, whose replay dereferences
            // progress.Order that ValidateFreight has already required to be non-null.
            ValidateEvents(row);
            ValidateFreight(row);
            ValidatePassenger(row);
            ValidateServiceEquipment(row);
            ValidateStationCargo(row);
        }
    }

    /// <summary>
    /// Replays the event log as a state machine and requires the row's stored generation, last
    /// operator, stage, briefing, confirmation and hold to equal the result.
    /// </summary>
    private static void ValidateEvents(OrganizationConductorJobState row)
    {
        // assigned is the current holder and is cleared by release or finish; lastAssigned
        // survives both and must match LastAssignedOperatorId.
        long generation = 0; Guid? assigned = null, lastAssigned = null;
        var stage = "checking"; var briefing = false; var confirmed = false;
        string? hold = null; var moving = false;
        // Last tick seen per session, so ticks never go backwards within one session.
        var last = new Dictionary<Guid, long>();
        foreach (var (entry, index) in row.Events.Select((entry, index) => (entry, index)))
        {
            // Sequences must be 1, 2, 3 and so on with no gaps; Allocations may appear only on
            // passengers-allocated; the Terminal(stage) check rejects events after the replay
            // reaches a terminal stage.
            if (entry is null || entry.Sequence != index + 1L ||
                entry.SessionId == Guid.Empty || entry.OperatorId == Guid.Empty ||
                entry.Tick < 0 || (entry.Kind != "passengers-allocated" && entry.Allocations is not null) ||
                (entry.Text is not null && !ValidText(entry.Text)) ||
                last.TryGetValue(entry.SessionId, out var previous) && entry.Tick < previous ||
                Terminal(stage)) throw InvalidState();
            last[entry.SessionId] = entry.Tick;
            // The first event must be "created" at generation 0 with no text.
            if (index == 0)
            {
                if (entry.Kind != "created" || entry.AssignmentGeneration != 0 ||
                    entry.Text is not null) throw InvalidState();
                continue;
            }
            // Each claim raises the generation by exactly one and resets briefing and
            // confirmation; an unreleased hold puts the stage back to "held".
            if (entry.Kind == "claimed")
            {
                if (entry.Text is not null || entry.AssignmentGeneration != generation + 1) throw InvalidState();
                generation++; assigned = lastAssigned = entry.OperatorId;
                briefing = confirmed = false; stage = hold is null ? "checking" : "held"; continue;
            }
            // An order-executed event counts as ground work when a ground fact with the same
            // operator, session and tick exists.
            var groundOrder = entry.Kind == "order-executed" &&
                row.GroundWork?.Events.Any(fact =>
                    fact.Kind == "execute-ground-order" &&
                    fact.OperatorId == entry.OperatorId &&
                    fact.SessionId == entry.SessionId &&
                    fact.Tick == entry.Tick) == true;
            // Every other event must come from the assigned operator, except ground orders, and
            // must carry the current generation.
            if (assigned != entry.OperatorId && !groundOrder ||
                entry.AssignmentGeneration != generation) throw InvalidState();
            switch (entry.Kind)
            {
                case "briefing-reviewed":
                    if (briefing || entry.Text is not null) throw InvalidState();
                    briefing = true; break;
                case "consist-confirmed":
                    if (confirmed || entry.Text is not null) throw InvalidState();
                    confirmed = true; break;
                case "ready":
                    // "ready" needs both briefing and confirmation; while held it must carry text,
                    // and it clears the hold.
                    if (!briefing || !confirmed || stage == "ready" || (hold is not null && entry.Text is null)) throw InvalidState();
                    stage = "ready"; hold = null; break;
                case "held":
                    if (!ValidText(entry.Text)) throw InvalidState();
                    stage = "held"; hold = entry.Text; break;
                case "released":
                    if (entry.Text is not null) throw InvalidState();
                    // Release clears the holder but keeps stage and lastAssigned.
                    assigned = null; break;
                case "completed":
                case "cancelled":
                    // Finishing is only allowed from "ready" and needs text.
                    if (stage != "ready" || !briefing || !confirmed || !ValidText(entry.Text)) throw InvalidState();
                    stage = entry.Kind; assigned = null; break;
                case "orders-saved":
                    if (entry.Text is not null || hold is not null) throw InvalidState();
                    // Saving orders voids the briefing and returns the stage to "checking".
                    briefing = false; stage = "checking"; break;
                case "switching-begun":
                    if (entry.Text is not null) throw InvalidState();
                    // moving only feeds PassengerWorkEventAllowed.
                    moving = true; break;
                case "return-started":
                    if (entry.Text is not null) throw InvalidState();
                    break;
                case "switching-finished":
                    if (entry.Text is not null) throw InvalidState();
                    moving = false; break;
                case "order-executed":
                    if (entry.Text is not null || hold is not null) throw InvalidState();
                    // An executed order voids the consist confirmation, so it must be confirmed
                    // again before "ready".
                    confirmed = false; stage = "checking"; break;
                case "passengers-saved":
                    if (entry.Text is not null || hold is not null) throw InvalidState();
                    // Saving passengers voids the briefing and returns the stage to "checking".
                    briefing = false; stage = "checking"; break;
                case "passengers-allocated":
                    // Allocations must be present and accepted by
                    // SimulationPassengerProtocol.ValidAllocations.
                    if (!PassengerWorkEventAllowed(stage, briefing, confirmed, hold, moving) ||
                        entry.Text is null || !ValidText(entry.Text) ||
                        entry.Allocations is null ||
                        !RenvaTor.Runtime.Contracts.SimulationPassengerProtocol
                            .ValidAllocations(entry.Allocations.Value)) throw InvalidState();
                    break;
                case "station-passengers-accepted":
                    if (!PassengerWorkEventAllowed(stage, briefing, confirmed, hold, moving) ||
                        entry.Text is null || !ValidText(entry.Text) ||
                        entry.Allocations is not null) throw InvalidState();
                    break;
                case "passengers-boarded":
                case "parked-coaches-secured":
                case "service-cut-secured":
                case "passengers-alighted":
                    if (!PassengerWorkEventAllowed(stage, briefing, confirmed, hold, moving) ||
                        entry.Text is null || !ValidText(entry.Text) ||
                        entry.Allocations is not null) throw InvalidState();
                    break;
                case "platform-cleared":
                case "platform-secured-for-switching":
                    // Platform events need the full ready state with no hold.
                    if (stage != "ready" || !briefing || !confirmed || hold is not null ||
                        entry.Text is null || !ValidText(entry.Text) || entry.Allocations is not null) throw InvalidState();
                    break;
                case "ground-order-accepted":
                case "passenger-ticket-validated":
                    // These events have no stage rule; their text must parse as a GUID in "D"
                    // format.
                    if (entry.Text is null || !ValidText(entry.Text) ||
                        entry.Allocations is not null || !Guid.TryParseExact(entry.Text, "D",
                            out _)) throw InvalidState();
                    break;
                default:
                    // Unknown kinds are rejected, and so is a second "created", which has no case.
                    throw InvalidState();
            }
        }
        // The replayed state must match the stored fields exactly.
        if (row.AssignmentGeneration != generation || row.LastAssignedOperatorId != lastAssigned ||
            row.Stage != stage || row.BriefingReviewed != briefing ||
            row.ConsistConfirmed != confirmed || row.HoldText != hold) throw InvalidState();
    }

    /// <summary>
    /// Passenger work needs a reviewed briefing and no hold. While switching, "checking" is enough,
    /// because each executed order clears confirmation; otherwise the job must be ready and
    /// confirmed.
    /// </summary>
    private static bool PassengerWorkEventAllowed(string stage, bool briefing,
        bool confirmed, string? hold, bool switching) =>
        briefing && hold is null &&
        (switching ? stage is "checking" or "ready" : stage == "ready" && confirmed);

    /// <summary>
    /// Requires 1 to 512 rows, at least one locomotive, distinct ids and valid text fields; a null
    /// DeclaredPosition passes the `is not &lt; 0` pattern. The id projection runs only after All
    /// has excluded null rows.
    /// </summary>
    private static bool ValidEquipment(
        ImmutableArray<SimulationConductorEquipment> equipment) =>
        !equipment.IsDefaultOrEmpty && equipment.Length <= 512 &&
        equipment.Any(row => row is not null && row.IsLocomotive) &&
        equipment.All(row => row is not null && row.RollingStockId != Guid.Empty &&
            row.DeclaredPosition is not < 0 && EquipmentText(row.Name) &&
            EquipmentText(row.RoadName) && EquipmentText(row.RoadNumber) &&
            EquipmentText(row.RollingStockType)) &&
        equipment.Select(row => row.RollingStockId).Distinct().Count() == equipment.Length;

    /// <summary>
    /// Text must be non-null, at most 1024 characters and free of control characters; the empty
    /// string passes.
    /// </summary>
    private static bool EquipmentText(string? value) =>
        value is { Length: <= 1024 } && !value.Any(char.IsControl);

    /// <summary>
    /// Every rule shares this one message, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidDataException InvalidState() =>
        new("native_physical_conductor_state_invalid");

    /// <summary>
    /// Checks a job's saved freight orders: at most 32 orders with distinct ids and 1024 cars in
    /// all, each a valid order for the plan's legs, sorted by leg and completed in a prefix with
    /// rising move sequences; an active leg needs an anchor and one of its orders, and a
    /// completed job needs every order completed.
    /// </summary>
    private void ValidateFreight(OrganizationConductorJobState row)
    {
        var freight = row.Freight;
        if (freight is null) return;
        // A missing engineer job or plan gives zero legs to the order check.
        var legCount = lookup(row.EngineerJobId)?.Plan?.Legs.Length ?? 0;
        if (freight.Orders.IsDefault || freight.Orders.Length > 32 ||
            freight.Orders.Any(progress => progress?.Order is null) ||
            freight.Orders.Select(progress => progress.Order.OrderId).Distinct().Count() != freight.Orders.Length ||
            freight.Orders.Sum(progress => progress.Order.CarIds.IsDefault ? 0 : progress.Order.CarIds.Length) > 1024 ||
            freight.ActiveLegIndex.HasValue != (freight.Anchor is not null) ||
            (freight.Returning && !freight.ActiveLegIndex.HasValue) ||
            (freight.ActiveLegIndex is { } active &&
                (Terminal(row.Stage) || !freight.Orders.Any(progress => progress.Order.LegIndex == active))) ||
            (freight.Anchor is { } anchor &&
                (anchor.EdgeId == Guid.Empty || anchor.BlockId == Guid.Empty ||
                 !double.IsFinite(anchor.OffsetMm) || anchor.OffsetMm < 0)) ||
            (row.Stage == "completed" && freight.Orders.Any(progress => !progress.CompletedMoveSequence.HasValue)))
            throw InvalidState();
        // Walks orders to enforce leg order and a completed prefix. Example: sequences 3, 5, none
        // passes; 3, none, 7 fails after an incomplete order; 5, 5 fails because sequences must
        // strictly rise.
        var previousLeg = -1;
        // Starting at 0 makes the first completed sequence at least 1.
        var previousCompleted = 0L;
        var sawIncomplete = false;
        foreach (var progress in freight.Orders)
        {
            if (!OrganizationOperatingSessionStateReader.ValidConductorOrder(progress.Order, legCount) ||
                progress.Order.LegIndex < previousLeg ||
                (progress.CompletedMoveSequence is { } sequence && (sawIncomplete || sequence <= previousCompleted)))
                throw InvalidState();
            previousLeg = progress.Order.LegIndex;
            if (progress.CompletedMoveSequence is { } completed) previousCompleted = completed;
            else sawIncomplete = true;
        }
    }

    /// <summary>
    /// A group may take a new coach allocation while the job is live: a waiting group whose
    /// boarding stop is not yet cleared, or an onboard group that has no allocation yet.
    /// </summary>
    private static bool CanAllocatePassenger(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext? context,
        SimulationPassengerProgress group) =>
        context is not null && !Terminal(state.Stage) && state.HoldText is null &&
        state.Passenger is { } passenger && PassengerCount(group) > 0 &&
        (group.Status == "waiting"
            ? !passenger.ClearedStops.Contains(group.Group.BoardLegIndex)
            : group.Status == "onboard" && group.Allocations.IsDefaultOrEmpty);
}
