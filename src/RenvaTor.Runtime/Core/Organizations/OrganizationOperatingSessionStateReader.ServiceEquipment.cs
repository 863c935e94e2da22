/*
 * Reads and checks the service-equipment and dispatcher-request parts of organization
 * operating-session state. Stop and equipment queries combine a conductor job's passenger, freight
 * and station-cargo sections into sorted leg lists, id lists and piece counts. Parked cuts and
 * unsecured coaches move out of the passenger section into a separate service-equipment section,
 * and can be projected back into passenger form for comparison. Raw JSON elements go to Shape with
 * the property names they must carry, while ValidateRequests checks the deserialized requests
 * against the session's jobs; both paths throw Invalid() on a violation.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// Collects board and alight legs of every passenger group, plus freight order legs and -1,
    /// with no duplicates, in ascending order. For example, groups (0→2) and (1→2) with a freight
    /// order on leg 1 give [-1, 0, 1, 2]. With no passenger section the result is empty, even if
    /// freight orders exist.
    /// </summary>
    internal static ImmutableArray<int> PassengerStops(OrganizationConductorJobState state)
    {
        var passengerState = state.Passenger;
        if (passengerState is null)
        {
            return ImmutableArray<int>.Empty;
        }

        // -1 is appended unconditionally and Distinct keeps one copy, so every non-empty result
        // holds -1 exactly once.
        return passengerState.Groups
            .SelectMany(progress => new[] { progress.Group.BoardLegIndex, progress.Group.AlightLegIndex })
            .Concat(state.Freight?.Orders.Select(progress => progress.Order.LegIndex) ?? Array.Empty<int>())
            .Append(-1)
            .Distinct()
            .Order()
            .ToImmutableArray();
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other kind string returns false.
    /// </summary>
    private static bool PassengerFreightEvent(string kind) =>
        kind is "orders-saved" or "switching-begun" or "order-executed" or "return-started" or "switching-finished";

    private static bool PassengerEvent(string kind) =>
        kind is "passengers-saved" or "platform-cleared"
            or "passengers-boarded" or "passengers-alighted" or "service-cut-secured" or "platform-secured-for-switching"
            or "station-passengers-accepted" or "passengers-allocated" or "parked-coaches-secured";

    /// <summary>
    /// A missing dispatcherRequests property passes, but one that is present and not an array
    /// throws.
    /// </summary>
    private static void RequestShape(JsonElement root)
    {
        if (!root.TryGetProperty("dispatcherRequests", out var requests))
        {
            return;
        }

        if (requests.ValueKind != JsonValueKind.Array)
        {
            throw Invalid();
        }

        foreach (var item in requests.EnumerateArray())
        {
            Shape(item, "requestId", "jobId", "trainId", "status", "messages");
            // GetProperty runs only after Shape has been given "messages" as a required name for
            // the item.
            var messages = item.GetProperty("messages");
            if (messages.ValueKind != JsonValueKind.Array)
            {
                throw Invalid();
            }

            foreach (var message in messages.EnumerateArray())
            {
                Shape(message, "messageId", "sessionId", "tick", "operatorId", "kind", "text");
            }
        }
    }

    /// <summary>
    /// Rejects a default array, more than 32 requests, any request when SchemaVersion is below 3,
    /// null rows, and duplicate RequestIds anywhere in the list.
    /// </summary>
    private static void ValidateRequests(OrganizationOperatingSessionState state)
    {
        var requests = state.DispatcherRequests;
        if (requests.IsDefault || requests.Length > 32 ||
            (state.SchemaVersion < 3 && !requests.IsEmpty) || requests.Any(row => row is null) ||
            requests.Select(row => row.RequestId).Distinct().Count() != requests.Length)
        {
            throw Invalid();
        }

        HashSet<Guid> messages = [];
        foreach (var request in requests)
        {
            // Each request needs non-empty ids and a job with both the same JobId and the same
            // TrainId. Its status must be exactly "open" or "closed", and it must hold 1 to 16
            // messages with no null entries.
            if (request.RequestId == Guid.Empty || request.JobId == Guid.Empty || request.TrainId == Guid.Empty ||
                !state.Jobs.Any(job => job.JobId == request.JobId && job.TrainId == request.TrainId) ||
                request.Status is not ("open" or "closed") || request.Messages.IsDefaultOrEmpty ||
                request.Messages.Length > 16 ||
                request.Messages.Any(row => row is null))
            {
                throw Invalid();
            }

            // The messages set is shared by all requests, so a MessageId reused in a different
            // request also fails.
            foreach (var (row, index) in request.Messages.Select((row, index) => (row, index)))
            {
                // The first message must be a "request" whose id equals the RequestId. Later
                // messages must be "reply" or "closed", and "closed" may appear only in the last
                // position.
                if (row.MessageId == Guid.Empty || !messages.Add(row.MessageId) || row.SessionId == Guid.Empty ||
                    row.OperatorId == Guid.Empty || row.Tick < 0 || !Text(row.Text) ||
                    (index == 0
                        ? row.Kind != "request" || row.MessageId != request.RequestId
                        : row.Kind is not ("reply" or "closed")) ||
                    (row.Kind == "closed" && index != request.Messages.Length - 1))
                {
                    throw Invalid();
                }
            }

            // == and != share precedence and group left to right, so this compares the two
            // booleans. For example, status "open" with a final "closed" message gives true !=
            // true? No: false != true, which throws; status and last message must agree.
            if (request.Status == "closed" != (request.Messages[^1].Kind == "closed"))
            {
                throw Invalid();
            }
        }
    }

    /// <summary>
    /// Passenger equipment ids come first, then station-cargo capacity units; Distinct keeps the
    /// first copy of any id found in both.
    /// </summary>
    internal static ImmutableArray<Guid> ServiceEquipmentIds(OrganizationConductorJobState state)
    {
        IEnumerable<Guid> passengerCars = state.Passenger is { } passengerState
            ? PassengerServiceEquipment(passengerState)
            : ImmutableArray<Guid>.Empty;
        var cargoUnits = state.StationCargo?.Capacity.Select(unit => unit.RollingStockId) ??
                         Array.Empty<Guid>();
        return passengerCars.Concat(cargoUnits).Distinct().ToImmutableArray();
    }

    /// <summary>Reads current service storage or a legacy passenger-owned save value.</summary>
    internal static OrganizationConductorServiceEquipmentState ServiceEquipment(OrganizationConductorJobState state) =>
        state.ServiceEquipment is { } equipment ? equipment
        : state.Passenger is not { } passengerState ? OrganizationConductorServiceEquipmentState.Empty
        : new(
            passengerState.ParkedCuts.Select(cut => new SimulationServiceParkedCut(
                cut.CutId,
                cut.LegIndex,
                cut.CarIds,
                cut.SetoutMoveSequence,
                cut.SecuredForPickup,
                cut.Footprint)).ToImmutableArray(),
            passengerState.UnsecuredCoachIds);

    internal static OrganizationConductorJobState WithServiceEquipment(
        OrganizationConductorJobState state,
        OrganizationConductorServiceEquipmentState equipment)
    {
        // Write service vehicles once; keep the passenger comparison fixture blank.
        var passengerState = state.Passenger;
        // The passenger section keeps its other data but loses parked cuts and unsecured coaches,
        // so that equipment lives only in ServiceEquipment. A null passenger section stays null.
        return state with
        {
            ServiceEquipment = equipment,
            Passenger = passengerState is null ? null : passengerState with
            {
                ParkedCuts = ImmutableArray<SimulationPassengerParkedCut>.Empty,
                UnsecuredCoachIds = ImmutableArray<Guid>.Empty,
            },
        };
    }

    /// <summary>Builds a comparison-only passenger fixture from current vehicle storage.</summary>
    internal static OrganizationConductorJobState PassengerServiceProjection(OrganizationConductorJobState state)
    {
        // Without a passenger section there is nothing to project, so the state is returned
        // unchanged.
        var passengerState = state.Passenger;
        if (passengerState is null)
        {
            return state;
        }

        var equipmentIds = PassengerServiceEquipment(passengerState).ToHashSet();
        // When ServiceEquipment is null, this falls back to the cuts and coaches still held in the
        // passenger section.
        var equipment = ServiceEquipment(state);
        // A cut is kept if any one of its cars is passenger equipment, and it keeps its full car
        // list, non-passenger cars included.
        return state with
        {
            Passenger = passengerState with
            {
                ParkedCuts = equipment.ParkedCuts
                    .Where(cut => cut.CarIds.Any(equipmentIds.Contains))
                    .Select(cut => new SimulationPassengerParkedCut(
                        cut.CutId,
                        cut.LegIndex,
                        cut.CarIds,
                        cut.SetoutMoveSequence,
                        cut.SecuredForPickup,
                        cut.Footprint))
                    .ToImmutableArray(),
                UnsecuredCoachIds = equipment.UnsecuredUnitIds.Where(equipmentIds.Contains).ToImmutableArray(),
            },
        };
    }

    /// <summary>Moves a pre-cargo passenger equipment list to the service owner.</summary>
    internal static OrganizationConductorJobState UpgradeServiceEquipment(OrganizationConductorJobState state) =>
        state.ServiceEquipment is null && state.Passenger is null && state.StationCargo is null ? state
        : WithServiceEquipment(state, ServiceEquipment(state));

    /// <summary>
    /// PassengerStops already adds freight legs and -1, and Distinct merges the repeats. For
    /// example, passenger legs [-1, 0, 2] plus a consignment from 2 to 3 give [-1, 0, 2, 3].
    /// Without a passenger section, freight legs and -1 still appear here.
    /// </summary>
    internal static ImmutableArray<int> ServiceStops(OrganizationConductorJobState state) =>
        ((IEnumerable<int>)(state.Passenger is not null ? PassengerStops(state) : ImmutableArray<int>.Empty))
        .Concat(state.StationCargo?.Items.SelectMany(item =>
            new[] { item.Consignment.OriginLegIndex, item.Consignment.DestinationLegIndex }) ?? Array.Empty<int>())
        .Concat(state.Freight?.Orders.Select(order => order.Order.LegIndex) ?? Array.Empty<int>())
        .Append(-1)
        .Distinct()
        .Order()
        .ToImmutableArray();

    /// <summary>
    /// A passenger baggage capacity row for the unit wins over a station-cargo row. The result is
    /// null only when neither section has a row for that unit.
    /// </summary>
    internal static int? ServicePieceCapacity(OrganizationConductorJobState state, Guid unit) =>
        state.Passenger?.Baggage?.Capacity.FirstOrDefault(row => row.RollingStockId == unit)?.MaximumPieces ??
        state.StationCargo?.Capacity.FirstOrDefault(row => row.RollingStockId == unit)?.MaximumPieces;

    /// <summary>
    /// Adds pieces in the "loaded" stage on this unit from both baggage and station cargo; a
    /// missing section contributes 0.
    /// </summary>
    internal static int ServiceLoadedPieces(OrganizationConductorJobState state, Guid unit) =>
        (state.Passenger?.Baggage?.Items.Where(item => item.Stage == "loaded" && item.RollingStockId == unit)
             .Sum(item => item.Check.Pieces) ?? 0) +
        (state.StationCargo?.Items.Where(item => item.Stage == "loaded" && item.RollingStockId == unit)
             .Sum(item => item.Consignment.Pieces) ?? 0);

    /// <summary>
    /// An absent or JSON-null serviceEquipment passes. Otherwise each cut and each footprint step
    /// goes to Shape, and EnumerateArray throws InvalidOperationException if parkedCuts or
    /// footprint is not an array.
    /// </summary>
    private static void ServiceEquipmentShape(JsonElement row)
    {
        if (!row.TryGetProperty("serviceEquipment", out var state) ||
            state.ValueKind == JsonValueKind.Null)
        {
            return;
        }

        Shape(state, "parkedCuts", "unsecuredUnitIds");
        foreach (var cut in state.GetProperty("parkedCuts").EnumerateArray())
        {
            Shape(cut, "cutId", "legIndex", "carIds", "setoutMoveSequence", "securedForPickup", "footprint");
            foreach (var step in cut.GetProperty("footprint").EnumerateArray())
            {
                Shape(step, "edgeId", "fromMm", "toMm");
            }
        }
    }
}
