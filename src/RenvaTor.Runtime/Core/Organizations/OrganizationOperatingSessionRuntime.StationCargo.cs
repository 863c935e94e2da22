/*
 * Works out which station-cargo actions a conductor job offers, snapshots cargo work for the
 * simulation view, and applies cargo commands. CargoCommand checks a command, then builds a new
 * OrganizationStationCargoState for one of four cases: creation, claim or release, opening or
 * closing handling on one car, or moving one consignment one stage. It then checks event and
 * capacity budgets before it writes work.State, cargoAssignments, role tenure and revision.
 * CargoActions both lists the offered actions and gates every non-create command, so the two stay
 * in step. Each accepted command appends one event through CargoEvent, and RemainingCargoEvents
 * estimates how many more can follow.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
	/// <summary>
	/// Returns nothing while paused, retired or without cargo. An unassigned cargo job can offer
	/// only a claim, and only while the cargo is unfinished. An assigned one always offers release,
	/// plus a stage move for each stage that some item is in and handling actions for the capacity
	/// cars' service locations.
	/// </summary>
	private ImmutableArray<string> CargoActions(ConductorWork work)
	{
		OrganizationStationCargoState cargo;
		if (paused || retired || (cargo = work.State.StationCargo) is null)
		{
			return ImmutableArray<string>.Empty;
		}

		var actions = ImmutableArray.CreateBuilder<string>();
		if (!cargoAssignments.Contains(cargo.CargoJobId))
		{
			if (!CargoFinished(cargo))
			{
				actions.Add("claim-station-cargo-work");
			}

			return actions.ToImmutable();
		}

		actions.Add("release-station-cargo-work");
		if (cargo.Items.Any(item => item.Stage == "planned"))
		{
			actions.Add("receive-station-cargo");
		}

		if (cargo.Items.Any(item => item.Stage == "received"))
		{
			actions.Add("tag-station-cargo");
		}

		if (cargo.Items.Any(item => item.Stage == "unloaded"))
		{
			actions.Add("handoff-station-cargo");
		}

		// Only locations of the cargo capacity cars count; other cars in the train are ignored.
		var ids = cargo.Capacity.Select(unit => unit.RollingStockId).ToHashSet();
		var sameTrain = ServiceLocations(work.State)
			.Where(location => ids.Contains(location.Equipment.RollingStockId))
			.ToArray();
		// Begin is offered if any capacity car is closed and secure if any is open, so both appear
		// when cars differ.
		if (sameTrain.Any(location => !location.CargoHandlingOpen))
		{
			actions.Add("begin-station-cargo-handling");
		}

		if (sameTrain.Any(location => location.CargoHandlingOpen))
		{
			actions.Add("secure-station-cargo-equipment");
		}

		// A tagged item has no car yet, so any open capacity car standing at its origin leg
		// permits loading; unloading below needs the item's own car, open, at its destination leg.
		if (sameTrain.Any(location => location.CargoHandlingOpen
			&& cargo.Items.Any(item => item.Stage == "tagged"
				&& item.Consignment.OriginLegIndex == location.ServiceLegIndex)))
		{
			actions.Add("load-station-cargo");
		}

		if (sameTrain.Any(location => location.CargoHandlingOpen
			&& cargo.Items.Any(item => item.Stage == "loaded"
				&& item.RollingStockId == location.Equipment.RollingStockId
				&& item.Consignment.DestinationLegIndex == location.ServiceLegIndex)))
		{
			actions.Add("unload-station-cargo");
		}

		return actions.ToImmutable();
	}

	/// <summary>
	/// Returns null without cargo or when the conductor job is not in conductorJobs. The operator
	/// id is shown only while assigned, and the claimable flag is set when unassigned and
	/// unfinished.
	/// </summary>
	private SimulationStationCargoWork CaptureCargo(OrganizationConductorJobState state)
	{
		var cargo = state.StationCargo;
		ConductorWork? work;
		if (cargo is null || !conductorJobs.TryGetValue(state.ConductorJobId, out work))
		{
			return null;
		}

		var assigned = cargoAssignments.Contains(cargo.CargoJobId);
		return new SimulationStationCargoWork(
			cargo.CargoJobId,
			cargo.Capacity,
			cargo.Items,
			cargo.Handling,
			assigned ? operatorId : null,
			cargo.AssignmentGeneration,
			!assigned && !CargoFinished(cargo),
			cargo.Events,
			CargoActions(work),
			cargo.Handling.Any(window => window.Open)
				? "simulation_station_cargo_handling_open"
				: null);
	}

	/// <summary>
	/// Returns null on success, otherwise an error code; nothing is written until every check,
	/// including the final capacity check, has passed.
	/// </summary>
	private string CargoCommand(SimulationOperationsCommand command)
	{
		if (!SimulationStationCargoProtocol.ValidCommand(command))
		{
			return "simulation_operations_command_invalid";
		}

		Job job;
		ConductorWork? work;
		// The conductor job must exist and belong to the engineer job named by the command.
		if (!jobs.TryGetValue(command.JobId, out job)
			|| !conductorJobs.TryGetValue(command.ConductorJobId!.Value, out work)
			|| work.State.EngineerJobId != job.State.JobId)
		{
			return "simulation_conductor_job_unknown";
		}

		if (paused)
		{
			return "simulation_operations_paused";
		}

		var id = command.CargoJobId!.Value;
		var current = work.State.StationCargo;
		var assigned = cargoAssignments.Contains(id);
		RoleClaimCandidate? candidate = null;
		OrganizationStationCargoState state;
		if (command.Action == "create-station-cargo-work")
		{
			NativeSimulationScheduleLeg[] legs;
			if (!CanCreateCargo(work))
			{
				return "simulation_station_cargo_origin_required";
			}

			// A new cargo id must not match any engineer, conductor, hostler or yardmaster job,
			// nor any cargo, baggage, station or ticket book id held by a conductor job.
			if (jobs.ContainsKey(id)
				|| conductorJobs.ContainsKey(id)
				|| hostlerJobs.ContainsKey(id)
				|| yardmasterJobs.ContainsKey(id)
				|| conductorJobs.Values.Any(row => row.State.StationCargo?.CargoJobId == id
					|| row.State.Passenger is { } passenger
						&& (passenger.Baggage?.BaggageJobId == id
							|| passenger.Stations.Any(station => station.StationJobId == id)
							|| passenger.TicketBooks.Any(book => book.TicketBookId == id))))
			{
				return "simulation_station_cargo_job_exists";
			}

			var plan = command.CargoPlan!;
			// Each capacity unit must be a non-locomotive car of this job, and the job's equipment
			// must equal the train's current equipment in the same order.
			if (plan.Capacity.Any(unit => !work.State.Equipment.Any(
					car => !car.IsLocomotive && car.RollingStockId == unit.RollingStockId))
				|| !work.State.Equipment.SequenceEqual(trains.CaptureEquipment(work.State.TrainId)))
			{
				return "simulation_service_equipment_required";
			}

			if (Itinerary(job.State.ScheduleId, out _, out legs) is { } error)
			{
				return error;
			}

			// The destination must be a stopping leg in range; a negative origin skips the origin
			// stop check. With 3 legs, destination 3 fails and origin -1 passes.
			if (plan.Consignments.Any(item =>
				item.DestinationLegIndex >= legs.Length
				|| !legs[item.DestinationLegIndex].StopAtDestination
				|| item.OriginLegIndex >= legs.Length
				|| (item.OriginLegIndex >= 0 && !legs[item.OriginLegIndex].StopAtDestination)))
			{
				return "simulation_station_cargo_stopping_leg_required";
			}

			// New cargo starts with every consignment planned and no car, no handling windows and
			// generation 0.
			state = new OrganizationStationCargoState(
				id,
				plan.Capacity,
				plan.Consignments.Select(item => new SimulationStationCargoProgress(item, "planned", null)).ToImmutableArray(),
				ImmutableArray<SimulationBaggageHandling>.Empty,
				null,
				0,
				ImmutableArray<SimulationStationCargoEvent>.Empty);
			state = CargoEvent(state, command);
			var withCargo = work.State with { StationCargo = state };
			if (!OrganizationOperatingSessionStateReader.ServicePieceCommitmentsFit(withCargo))
			{
				return "simulation_station_cargo_capacity_exceeded";
			}

			if (work.State.Freight is not null
				&& !ServicePlanReturns(withCargo, work.State.Freight.Orders.Select(order => order.Order), work.State.Equipment))
			{
				return "simulation_passenger_coach_rejoin_required";
			}

			if (ServiceStops(withCargo).Length > 16)
			{
				return "simulation_passenger_stopping_leg_required";
			}
		}
		else
		{
			if (current is null || current.CargoJobId != id)
			{
				return "simulation_station_cargo_job_unknown";
			}

			// The command must carry the current generation, so a command built before a later
			// claim is refused.
			if (command.CargoAssignmentGeneration != current.AssignmentGeneration)
			{
				return "simulation_station_cargo_assignment_changed";
			}

			if (command.Action != "claim-station-cargo-work" && !assigned)
			{
				return "simulation_station_cargo_assignment_required";
			}

			// Also refuses actions not offered now, such as a claim while assigned or a stage move
			// with no item in the matching stage.
			if (!CargoActions(work).Contains(command.Action))
			{
				return "simulation_station_cargo_action_unavailable";
			}

			if (command.Action == "claim-station-cargo-work")
			{
				// The claim uses generation + 1; this bound keeps that increment from overflowing.
				if (current.AssignmentGeneration >= long.MaxValue - 1)
				{
					return "simulation_operations_capacity";
				}

				if (PrepareRoleClaim(
					operatorId,
					NativeCrewDutyPrincipalKind.Human,
					"Baggage Handler",
					id,
					work.State.TrainId,
					current.AssignmentGeneration + 1,
					dutyEra,
					out candidate) is { } claimError)
				{
					return claimError;
				}
			}
			else if (command.Action != "release-station-cargo-work"
				&& command.Action != "secure-station-cargo-equipment"
				&& ObserveRoleDuty(
					operatorId,
					NativeCrewDutyPrincipalKind.Human,
					"Baggage Handler",
					id,
					work.State.TrainId,
					dutyEra) is { } dutyError)
			{
				return dutyError;
			}

			if (command.Action == "claim-station-cargo-work")
			{
				if (current.AssignmentGeneration >= long.MaxValue - 1)
				{
					return "simulation_operations_capacity";
				}

				// The generation rises before CargoEvent, so the claim event records the new
				// value.
				state = current with { AssignmentGeneration = current.AssignmentGeneration + 1 };
				state = state with { LastAssignedOperatorId = operatorId };
				state = CargoEvent(state, command);
				assigned = true;
			}
			else if (command.Action == "release-station-cargo-work")
			{
				state = CargoEvent(current, command);
				assigned = false;
			}
			else if (command.Action == "begin-station-cargo-handling"
				|| command.Action == "secure-station-cargo-equipment")
			{
				// The car must be a capacity car standing at a service leg that is not among the
				// passenger's cleared stops.
				if (!current.Capacity.Any(capacity => capacity.RollingStockId == command.CargoRollingStockId!.Value))
				{
					return "simulation_service_equipment_required";
				}

				var location = ServiceLocations(work.State)
					.SingleOrDefault(location => location.Equipment.RollingStockId
						== command.CargoRollingStockId!.Value);
				var leg = location?.ServiceLegIndex;
				if (leg is null
					|| work.State.Passenger?.ClearedStops.Contains(leg.Value) == true)
				{
					return "simulation_station_cargo_actual_stop_required";
				}

				// Begin opens and secure closes; asking for the state the car is already in fails.
				var open = command.Action == "begin-station-cargo-handling";
                if (location!.CargoHandlingOpen == open)
				{
					return "simulation_station_cargo_handling_state_changed";
				}

				// A car cannot be closed while it still holds loaded items due at this leg.
				if (!open && current.Items.Any(
						item => item.Stage == "loaded"
							&& item.RollingStockId == command.CargoRollingStockId.Value
							&& item.Consignment.DestinationLegIndex == leg.Value))
				{
					return "simulation_station_cargo_unload_required";
				}

				// Drops every window for this car, adds one for the current leg and sorts by
				// rolling stock id, so each car keeps one window.
				var handling = current with
				{
					Handling = current.Handling
						.Where(window => window.RollingStockId != command.CargoRollingStockId!.Value)
						.Append(new SimulationBaggageHandling(command.CargoRollingStockId!.Value, leg.Value, open))
						.OrderBy(window => window.RollingStockId)
						.ToImmutableArray()
				};
				state = CargoEvent(
					handling,
					command,
					unit: command.CargoRollingStockId!.Value,
					leg: leg.Value);
			}
			else
			{
				var item = current.Items
					.SingleOrDefault(arg => arg.Consignment.ConsignmentId == command.CargoConsignmentId);
				if (item is null)
				{
					return "simulation_station_cargo_consignment_unknown";
				}

				// Each stage action needs the item in the prior stage: planned, received, tagged,
				// loaded, unloaded, handed-off. The default arms cover handoff, the only other
				// action CargoActions offers.
				var stage = command.Action switch
				{
					"receive-station-cargo" => "planned",
					"tag-station-cargo" => "received",
					"load-station-cargo" => "tagged",
					"unload-station-cargo" => "loaded",
					_ => "unloaded"
				};
				var next = command.Action switch
				{
					"receive-station-cargo" => "received",
					"tag-station-cargo" => "tagged",
					"load-station-cargo" => "loaded",
					"unload-station-cargo" => "unloaded",
					_ => "handed-off"
				};
				// Handled pieces must equal the full consignment count; a wrong stage gives the
				// same error.
				if (item.Stage != stage || command.CargoHandledPieces != item.Consignment.Pieces)
				{
					return "simulation_station_cargo_piece_count_required";
				}

				// Tag and handoff must present the consignment reference; handoff must also name
				// the recipient.
				if ((command.Action == "tag-station-cargo"
						|| command.Action == "handoff-station-cargo")
					&& command.CargoPresentedReference != item.Consignment.Reference
					|| command.Action == "handoff-station-cargo"
					&& command.CargoRecipient != item.Consignment.Recipient)
				{
					return "simulation_station_cargo_recipient_reference_mismatch";
				}

				// Load takes its car from the command, and other actions keep the item's car;
				// unload and handoff work at the destination leg, the others at the origin leg.
				var unit = command.Action == "load-station-cargo"
					? command.CargoRollingStockId
					: item.RollingStockId;
				var leg = command.Action is "unload-station-cargo" or "handoff-station-cargo"
					? item.Consignment.DestinationLegIndex
					: item.Consignment.OriginLegIndex;
				if (command.Action is "load-station-cargo" or "unload-station-cargo")
				{
					if (!current.Capacity.Any(capacity =>
						capacity.RollingStockId == unit))
					{
						return "simulation_service_equipment_required";
					}

					var location = ServiceLocations(work.State)
						.SingleOrDefault(location => location.Equipment.RollingStockId == unit);
					if (location?.ServiceLegIndex != leg
						|| work.State.Passenger?.ClearedStops.Contains(leg) == true)
					{
						return "simulation_station_cargo_actual_stop_required";
					}

					if (!location.CargoHandlingOpen)
					{
						return "simulation_station_cargo_begin_handling_required";
					}

					// For example, 10 loaded pieces plus a 5-piece consignment on a car with room
					// for 12 are refused.
					if (command.Action == "load-station-cargo"
						&& location.LoadedPieces + item.Consignment.Pieces > location.MaximumPieces)
					{
						return "simulation_station_cargo_capacity_exceeded";
					}
				}

				// Only the matched item changes stage and car; the event records its consignment,
				// car and leg.
				state = CargoEvent(
					current with
					{
						Items = current.Items
							.Select(row => row == item
								? row with { Stage = next, RollingStockId = unit }
								: row)
							.ToImmutableArray()
					},
					command,
					item.Consignment.ConsignmentId,
					unit,
					leg);
			}
		}

		var updated = WithService(work.State with { StationCargo = state }, ServiceState(work.State));
		// Recorded events plus the worst-case remainder must not pass 192. For example, 2 events
		// and 3 planned items with no open windows give 2 + 27 + 2 = 31. The session is then
		// checked at the next revision, including any pending duty claim.
		if (state.Events.Length + RemainingCargoEvents(state) > 192
			|| !ConductorFreightFits(work, updated)
			|| !Capacity(CaptureState() with
			{
				Revision = revision + 1,
				CrewDuty = RoleDuty(candidate)
			}))
		{
			return "simulation_operations_capacity";
		}

		// Everything below runs only after all checks pass; the assignment set follows the
		// assigned flag computed above.
		work.State = updated;
		if (assigned)
		{
			cargoAssignments.Add(id);
		}
		else
		{
			cargoAssignments.Remove(id);
		}

		if (command.Action == "claim-station-cargo-work")
		{
			CommitRoleClaim(candidate!);
		}
		else if (command.Action == "release-station-cargo-work")
		{
			EndRoleTenure(operatorId, id);
		}

		// Every accepted command bumps the revision and refreshes passenger reservations.
		revision++;
		RefreshPassengerReservations();
		return null;
	}

	/// <summary>
	/// The sequence is the event count + 1, so numbers start at 1 and run without gaps. Each event
	/// records the current generation, tick and operator together with the command's pieces,
	/// evidence, reference and recipient.
	/// </summary>
	private OrganizationStationCargoState CargoEvent(
		OrganizationStationCargoState state,
		SimulationOperationsCommand command,
		Guid? item = default,
		Guid? unit = default,
		int? leg = default)
	{
		return state with
		{
			Events = state.Events.Add(new SimulationStationCargoEvent(
				state.Events.Length + 1,
				scope.SessionId,
				tick,
				command.Action,
				operatorId,
				state.AssignmentGeneration,
				item,
				unit,
				leg,
				command.CargoHandledPieces,
				command.CargoEvidence,
				command.CargoPresentedReference,
				command.CargoRecipient))
		};
	}

	/// <summary>
	/// Adds a fixed count per item stage (a tagged item counts 7, a handed-off one 0), one per open
	/// window and a constant 2.
	/// </summary>
	private static int RemainingCargoEvents(OrganizationStationCargoState state) => state.Items
		.Sum(item => item.Stage switch
		{
			"planned" => 9,
			"received" => 8,
			"tagged" => 7,
			"loaded" => 4,
			"unloaded" => 1,
			_ => 0
		})
		+ state.Handling.Count(window => window.Open)
		+ 2;

	/// <summary>
	/// Budgets 1024 bytes per remaining event, or 0 without cargo.
	/// </summary>
	private static long RemainingCargoBytes(OrganizationConductorJobState state) => (state.StationCargo
		is { } cargo
		? RemainingCargoEvents(cargo)
		: 0) * 1024L;

	/// <summary>
	/// Uses the accepted count when set, otherwise the group size.
	/// </summary>
	private static int PassengerCount(SimulationPassengerProgress progress) => progress.AcceptedCount
		?? progress.Group.Count;
}
