/*
 * Checks a conductor job's service equipment and station cargo for consistency while session state
 * is read. ValidateServiceEquipment checks each parked cut's shape. It then replays the job's
 * events against the freight orders to rebuild which cuts should still be parked and secured,
 * compares that with the stored cuts and unsecured units, and checks per-unit piece capacity.
 * ServicePieceCommitmentsFit tests whether baggage and cargo piece commitments fit the capacity on
 * each checked leg, and StationCargoShape passes the raw stationCargo JSON, level by level, to
 * Shape.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader {
	static void ValidateServiceEquipment(OrganizationOperatingSessionState state, OrganizationConductorJobState row) {
		// State written before schema version 14 cannot carry service equipment or station cargo,
		// so either being present is rejected and nothing further is checked.
		if (state.SchemaVersion < 14) {
			if (row.ServiceEquipment != null || row.StationCargo != null) throw Invalid();
			return;
		}
		var service = ServiceEquipment(row);
		var ids = ServiceEquipmentIds(row).ToHashSet();
		// Each parked cut must have a unique id and belong to the active freight leg. Its cars
		// must be distinct, with at least one service unit and none still in row.Equipment. Each
		// footprint span needs nonzero length and must lie within an allowed passenger stop span
		// on the same edge, within 0.000001 at either end and ignoring direction: span 120..80 on
		// edge E fits allowed 50..130 on E.
		if (service.ParkedCuts.IsDefault || service.UnsecuredUnitIds.IsDefault ||
			service.ParkedCuts.Length > 96 ||
			service.ParkedCuts.Select(cut => cut?.CutId).Distinct().Count() != service.ParkedCuts.Length ||
			service.UnsecuredUnitIds.Distinct().Count() != service.UnsecuredUnitIds.Length ||
			service.UnsecuredUnitIds.Any(id => !ids.Contains(id)) ||
			service.ParkedCuts.Any(cut => cut is null || cut.CutId == Guid.Empty ||
				cut.LegIndex != row.Freight?.ActiveLegIndex ||
				cut.CarIds.IsDefaultOrEmpty || cut.CarIds.Distinct().Count() != cut.CarIds.Length ||
				!cut.CarIds.Any(ids.Contains) ||
				cut.CarIds.Any(id => row.Equipment.Any(car => car.RollingStockId == id)) ||
				cut.SetoutMoveSequence <= 0 ||
				cut.Footprint.IsDefaultOrEmpty || row.Freight is null ||
				row.Freight.PassengerStopFootprint.IsDefaultOrEmpty ||
				cut.Footprint.Any(span => span is null || span.EdgeId == Guid.Empty ||
					!Distance(span.FromMm) || !Distance(span.ToMm) ||
					Math.Abs(span.FromMm - span.ToMm) <= 0.000001 ||
					!row.Freight.PassengerStopFootprint.Any(allowed =>
						span.EdgeId == allowed.EdgeId &&
						Math.Min(span.FromMm, span.ToMm) >= Math.Min(allowed.FromMm, allowed.ToMm) - 0.000001 &&
						Math.Max(span.FromMm, span.ToMm) <= Math.Max(allowed.FromMm, allowed.ToMm) + 0.000001)))) {
			throw Invalid();
		}
		var family = row.Passenger;
		// Cars that are also passenger service equipment are left out of the residual and
		// expected-cut comparisons below; with no passenger part this set is empty.
		var familyIds = family is null ? [] : PassengerServiceEquipment(family).ToHashSet();
		var cargoCuts = new Dictionary<Guid, (
			ImmutableArray<Guid> carIds, long move, int leg, bool secured)>();
		var activeOrder = 0;
		var residualFamilyCars = new HashSet<Guid>();
		// Each order-executed event consumes the next freight order by position, so events and
		// Orders must stay aligned.
		foreach (var history in row.Events) {
			if (history.Kind == "order-executed") {
				var progress = row.Freight.Orders[activeOrder++];
				var order = progress.Order;
				if (order.Action == "setout-cars" &&
					order.CarIds.Any(ids.Contains)) {
					// A setout touching service equipment opens an unsecured cut, and its
					// non-passenger service cars stay residual until a securing event covers them.
					cargoCuts.Add(order.CutId, (order.CarIds,
						progress.CompletedMoveSequence!.Value, order.LegIndex, false));
					residualFamilyCars.UnionWith(order.CarIds.Where(
						id => ids.Contains(id) && !familyIds.Contains(id)));
				} else if (order.Action == "pickup-cars" &&
					cargoCuts.TryGetValue(order.CutId, out var cutForPickup)) {
					// A pickup from a tracked cut requires it to be secured. Picked-up cars are
					// removed, and the cut is dropped once no service unit remains: in cut {A,B},
					// where only A is service equipment, picking up A drops the cut.
					if (!cutForPickup.secured) throw Invalid();
					var remaining = cutForPickup.carIds.Except(order.CarIds).ToImmutableArray();
					if (!remaining.Any(ids.Contains)) cargoCuts.Remove(order.CutId);
					else cargoCuts[order.CutId] = cutForPickup with { carIds = remaining };
				}
			}
			// Securing events carry the cut id as hyphenated D-format text, and unparsable or
			// untracked ids are ignored.
			if (history.Kind is "service-cut-secured" or "parked-coaches-secured" &&
				Guid.TryParseExact(history.Text, "D", out var cutId) &&
				cargoCuts.TryGetValue(cutId, out var secured)) {
				// Securing an already secured cut is rejected unless the cut holds passenger
				// service equipment.
				if (secured.secured && !secured.carIds.Any(familyIds.Contains)) throw Invalid();
				cargoCuts[cutId] = secured with { secured = true };
				residualFamilyCars.ExceptWith(secured.carIds);
			}
		}
		// Only cuts without passenger service cars are compared. They must match the replayed cuts
		// one to one in cars and order, setout move, leg and secured flag.
		var expectedCuts = service.ParkedCuts.Where(cut =>
			!cut.CarIds.Any(familyIds.Contains)).ToArray();
		if (expectedCuts.Length != cargoCuts.Values.Count(cut =>
			!cut.carIds.Any(familyIds.Contains)) ||
			expectedCuts.Any(cut => !cargoCuts.TryGetValue(cut.CutId, out var item) ||
				!cut.CarIds.SequenceEqual(item.carIds) ||
				cut.SetoutMoveSequence != item.move || cut.LegIndex != item.leg ||
				cut.SecuredForPickup != item.secured)) {
			throw Invalid();
		}
		// Stored unsecured units outside the passenger set must equal exactly the residual cars
		// from replay.
		if (!service.UnsecuredUnitIds.Where(id => !familyIds.Contains(id)).ToHashSet()
			.SetEquals(residualFamilyCars)) throw Invalid();
		// A unit with capacity in both baggage and station cargo must have the same maximum in
		// each. A unit with no piece capacity is skipped; otherwise its loaded pieces may not
		// exceed that capacity.
		foreach (var unit in ids) {
			var capacity = row.Passenger?.Baggage?.Capacity.FirstOrDefault(
				capacity => capacity.RollingStockId == unit);
			var cargoCapacity = row.StationCargo?.Capacity.FirstOrDefault(
				capacity => capacity.RollingStockId == unit);
			if (capacity is not null && cargoCapacity is not null &&
				capacity.MaximumPieces != cargoCapacity.MaximumPieces) {
				throw Invalid();
			}
			if (ServicePieceCapacity(row, unit) is not { } maximum ||
				ServiceLoadedPieces(row, unit) <= maximum) continue;
			throw Invalid();
		}
	}
	internal static bool ServicePieceCommitmentsFit(OrganizationConductorJobState state) {
		// Per-unit maxima from baggage and cargo are merged, so a unit listed in both counts once;
		// conflicting maxima make the commitments unfit.
		var maximums = new Dictionary<Guid, int>();
		foreach (var unit in state.Passenger?.Baggage?.Capacity ?? []) maximums.Add(
			unit.RollingStockId, unit.MaximumPieces);
		foreach (var unit in state.StationCargo?.Capacity ?? []) {
			if (maximums.TryGetValue(unit.RollingStockId, out var existing) &&
				existing != unit.MaximumPieces) return false;
			maximums[unit.RollingStockId] = unit.MaximumPieces;
		}
		var baggagePieces = (state.Passenger?.Baggage?.Items ?? []).Select(item =>
			(item.Check.OriginLegIndex, item.Check.DestinationLegIndex, item.Check.Pieces))
			.ToArray();
		var cargoPieces = (state.StationCargo?.Items ?? []).Select(item =>
			(item.Consignment.OriginLegIndex, item.Consignment.DestinationLegIndex,
				item.Consignment.Pieces)).ToArray();
		var pieces = baggagePieces.Concat(cargoPieces).ToArray();
		// Only legs named as an origin or destination are checked, and an item occupies legs from
		// its origin up to but not including its destination. For items (0,2,5) and (1,3,4), leg 1
		// carries 9 pieces and leg 2 carries 4. Each total must fit the merged maxima, and cargo
		// and baggage must also fit their own capacity sums.
		foreach (var leg in pieces.SelectMany(row => new[] {
			row.OriginLegIndex, row.DestinationLegIndex }).Distinct()) {
			var committed = pieces.Where(row =>
				row.OriginLegIndex <= leg && row.DestinationLegIndex > leg)
				.Sum(row => row.Pieces);
			if (committed > maximums.Values.Sum()) return false;
			var cargoCommitted = cargoPieces.Where(row =>
				row.OriginLegIndex <= leg && row.DestinationLegIndex > leg)
				.Sum(row => row.Pieces);
			if (cargoCommitted > (state.StationCargo?.Capacity.Sum(unit =>
				unit.MaximumPieces) ?? 0)) return false;
			var baggageCommitted = baggagePieces.Where(row =>
				row.OriginLegIndex <= leg && row.DestinationLegIndex > leg)
				.Sum(row => row.Pieces);
			if (baggageCommitted > (state.Passenger?.Baggage?.Capacity.Sum(unit =>
				unit.MaximumPieces) ?? 0)) return false;
		}
		// For each cargo item whose origin precedes its destination, the load on its origin leg
		// must fit within the baggage and cargo capacity sums added together, where a unit listed
		// in both counts twice.
		return cargoPieces.All(row => row.OriginLegIndex >= row.DestinationLegIndex ||
			pieces.Where(held => held.OriginLegIndex <= row.OriginLegIndex &&
				held.DestinationLegIndex > row.OriginLegIndex).Sum(held =>
				held.Pieces) <= ((state.Passenger?.Baggage?.Capacity.Sum(unit =>
					unit.MaximumPieces) ?? 0) + (state.StationCargo?.Capacity.Sum(unit =>
					unit.MaximumPieces) ?? 0)));
	}
	/// <summary>
	/// Returns without checks when stationCargo is absent or null; otherwise GetProperty and
	/// EnumerateArray throw unless capacity, items, handling and events are present arrays.
	/// </summary>
	static void StationCargoShape(JsonElement row) {
		if (!row.TryGetProperty("stationCargo", out var cargo) ||
			cargo.ValueKind == JsonValueKind.Null) return;
		Shape(cargo, "cargoJobId", "capacity", "items", "handling",
			"lastAssignedOperatorId", "assignmentGeneration", "events");
		foreach (var unit in cargo.GetProperty("capacity").EnumerateArray()) {
			Shape(unit, "rollingStockId", "maximumPieces");
		}
		foreach (var item in cargo.GetProperty("items").EnumerateArray()) {
			Shape(item, "consignment", "stage", "rollingStockId");
			Shape(item.GetProperty("consignment"), "consignmentId", "kind", "unit",
				"reference", "sender", "recipient", "description", "pieces",
				"originLegIndex", "destinationLegIndex");
		}
		foreach (var handled in cargo.GetProperty("handling").EnumerateArray()) {
			Shape(handled, "rollingStockId", "legIndex", "open");
		}
		foreach (var history in cargo.GetProperty("events").EnumerateArray()) {
			Shape(history, "sequence", "sessionId", "tick", "kind", "operatorId",
				"assignmentGeneration", "consignmentId", "rollingStockId", "legIndex",
				"handledPieces", "evidence", "presentedReference", "recipient");
		}
	}
}
