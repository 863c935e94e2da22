/*
 * Decides which conductor freight-switching actions are offered and carries them out against the
 * train engine. AddConductorFreightActions lists the actions the current stage allows, and
 * ConductorFreightCommand re-checks payload shape, assignment, duty, stop state and that same list
 * before dispatching. Orders are saved after ValidateConductorPlan replays them against the
 * current train and stored cuts; then switching begins at a stop, orders execute one at a time
 * through ExecuteConductorOrder, and the train returns and finishes. Each state change is sized by
 * ConductorFreightFits before it is committed, and a committed change replaces work.State and
 * increments revision.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
	private void AddConductorFreightActions(ConductorWork work,
		ImmutableArray<string>.Builder actions)
	{
		// Nothing is offered while paused or when the engineer job is missing, unassigned or
		// terminal.
		if (paused || !jobs.TryGetValue(work.State.EngineerJobId, out var job)
			|| !job.Assigned || Terminal(job.State.Stage)) return;
		// Without an active leg the conductor is between switching sessions, so only planning or
		// starting is possible.
		if (work.State.Freight?.ActiveLegIndex is null)
		{
			// Orders can be saved or replaced only while no ground work is open and no order has
			// completed yet; a missing freight state counts as nothing completed.
			if (work.State.GroundWork is null
				&& (work.State.Freight?.Orders.All(progress => progress
					.CompletedMoveSequence is null) ?? true))
				actions.Add("save-conductor-orders");
			// Switching can start either at the origin when it is available and still pending, or
			// at a stop whose arrival is acknowledged and where the engine reports the train
			// arrived. Any passenger service must also be secured for the current stop.
			if (work.State.Stage is "ready" && work.State.BriefingReviewed
				&& work.State.ConsistConfirmed
				&& (ConductorOriginAvailable(job) && ConductorOriginPending(work.State)
					|| job.State.ArrivalAcknowledged && job.State.Stage is "arrived"
						&& ConductorStopPending(job)
						&& trains.CaptureHumanItinerary(job.State.JobId,
							job.State.TrainId)?.Arrived == true)
				&& (work.State.Passenger is null
					|| work.State.Passenger.SecuredForSwitchingLegIndex
						== PassengerCurrentStop(job)))
				actions.Add("begin-conductor-switching");
			return;
		}
		// With an active leg, a hold or an unreviewed briefing suppresses every action.
		if (work.State.Stage is "held" || !work.State.BriefingReviewed) return;
		// Pending means the active leg still has an order without a completion sequence.
		var pending = work.State.Freight.Orders.Any(progress =>
			progress.Order.LegIndex == work.State.Freight.ActiveLegIndex
			&& progress.CompletedMoveSequence is null);
		// Outbound, pending orders are executed and an empty leg leads to the return. Once
		// returning, finishing needs no pending orders, a ready stage, a confirmed consist and an
		// arrived train.
		if (!work.State.Freight.Returning)
		{
			if (GroundDepartureRefusal(work.State) is null)
			{
				if (pending)
				{
					if (work.State.GroundWork is null)
						actions.Add("execute-conductor-order");
				}
				else actions.Add("return-conductor-stop");
			}
		}
		else if (!pending && work.State.Stage is "ready"
			&& work.State.ConsistConfirmed
			&& trains.CaptureHumanItinerary(job.State.JobId,
				job.State.TrainId)?.Arrived == true)
			actions.Add("finish-conductor-switching");
	}

	/// <summary>
	/// Returns null on success or a refusal code. Refusals come before any state or engine change,
	/// except where the engine itself refuses.
	/// </summary>
	private string? ConductorFreightCommand(SimulationOperationsCommand command,
		Job job, ConductorWork work)
	{
		// Payload shape depends on the action: save needs a plan and no execution, execute needs
		// an execution and no plan, and every other action takes neither.
		if (command.Action is "save-conductor-orders"
			? command.FreightPlan is null || command.FreightExecution is not null
			: command.Action is "execute-conductor-order"
				? command.FreightExecution is null || command.FreightPlan is not null
				: command.FreightExecution is not null
					|| command.FreightPlan is not null)
			return "simulation_operations_command_invalid";
		if (work.State.GroundWork is not null && command.Action
			is "execute-conductor-order" or "save-conductor-orders")
			return "simulation_ground_work_required";
		if (!job.Assigned)
			return "simulation_operations_assignment_required";
		if (command.Action is "begin-conductor-switching" or "return-conductor-stop")
		{
			// Duty is observed again before starting or returning, because observing can end the
			// assignment or tenure.
			ObserveDuty(job);
			if (!job.Assigned || job.TenureId is null)
				return "simulation_operations_assignment_required";
			if (DutyBlocksPositive(job))
				return job.State.Reason
					?? NativeCrewDutyDefaults.Hook.Reason("denied");
		}
		if (paused || !ConductorStopped(job.State.TrainId))
			return "simulation_conductor_stopped_job_required";
		if (work.State.Stage is "held")
			return "simulation_conductor_hold_active";
		if (command.Action is "begin-conductor-switching" && work.State.Passenger is { } service
			&& (PassengerCurrentStop(job) is not { } stop
				|| service.SecuredForSwitchingLegIndex != stop))
			return "simulation_passenger_switching_clearance_required";
		// The command must be one AddConductorFreightActions would offer now, so every stage rule
		// above also applies here.
		if (!ConductorActions(work).Contains(command.Action))
			return "simulation_conductor_action_unavailable";
		if (command.Action is "save-conductor-orders")
		{
			if (ValidateConductorPlan(job, command.FreightPlan!) is { } refusal) return refusal;
			if (MixedFreightPlanRefusal(work.State, command.FreightPlan!) is { } mixedRefusal)
				return mixedRefusal;
			// Saving resets every order to uncompleted, clears passenger security and the
			// briefing, and moves the stage back to checking.
			var saved = work.State with
			{
				Freight = new OrganizationConductorFreightState(command.FreightPlan!.Orders
					.Select(order => new SimulationConductorFreightProgress(order, null))
					.ToImmutableArray(), null, null, false),
				Passenger = work.State.Passenger is null
					? null : work.State.Passenger with
					{
						SecuredForSwitchingLegIndex = null
					},
				BriefingReviewed = false,
				Stage = "checking"
			};
			return CommitConductorFreight(work, ConductorEvent(saved, "orders-saved", null));
		}
		else if (command.Action is "begin-conductor-switching")
		{
			// The origin setout uses leg -1; otherwise the active leg is the movement's current
			// objective occurrence.
			var setout = ConductorOriginAvailable(job) && ConductorOriginPending(work.State);
			var train = trains.Capture(false).Trains.Single(row => row.TrainId == job.State.TrainId);
			var movement = trains.CaptureState(DateTimeOffset.UnixEpoch).Movement
				.Trains.Single(row => row.TrainId == job.State.TrainId);
			// The provisional anchor is the far end of the last footprint edge, with direction
			// true when that edge runs toward increasing millimetres.
			var edge = movement.Footprint[^1];
			var anchor = new OrganizationSimulationTrainEngine.ConductorStopAnchor(
				edge.EdgeId, edge.ToMm, edge.ToMm > edge.FromMm, train.Forward,
				movement.CurrentBlockId);
			var next = work.State with
			{
				Freight = work.State.Freight with
				{
					ActiveLegIndex = setout ? -1 : (int)job.State.Movement.ObjectiveOccurrence,
					Anchor = anchor,
					Returning = false,
					PassengerStopFootprint = ServiceIds(work.State).IsEmpty
						? ImmutableArray<NativeSimulationTrackSpan>.Empty
						: movement.Footprint,
					PassengerStopOrder = work.State.Equipment
						.Where(car => ServiceIds(work.State).Contains(car.RollingStockId))
						.Select(car => car.RollingStockId).ToImmutableArray()
				}
			};
			var begun = ConductorEvent(next, "switching-begun", null);
			// Capacity is checked before the engine is asked to begin, so a refusal leaves both
			// the engine and work.State unchanged.
			if (!ConductorFreightFits(work, begun)) return "simulation_operations_capacity";
			if (trains.BeginConductorSwitching(job.State.JobId, job.State.TrainId,
				null, work.State.Freight.Orders.ToArray(), setout) is { } refusal)
				return refusal;
			job.Plan = null;
			work.State = begun with
			{
				Freight = begun.Freight! with
				{
					// After a successful begin, the engine's own captured anchor replaces the
					// provisional one.
					Anchor = trains.CaptureConductorStopAnchor(
						job.State.JobId, job.State.TrainId)
				}
			};
			revision++;
		}
		else if (command.Action is "execute-conductor-order")
		{
			var execution = command.FreightExecution!;
			// Orders run strictly in plan order. The first uncompleted order in the whole list
			// must lie on the active leg and match the requested order id.
			if (work.State.Freight!.Orders.FirstOrDefault(progress =>
				progress.CompletedMoveSequence is null) is not { } due
				|| due.Order.LegIndex != work.State.Freight.ActiveLegIndex
				|| due.Order.OrderId != execution.OrderId)
				return "simulation_conductor_order_required";
			if (ExecuteConductorOrder(job, work, due.Order, execution)
				is { } refusal) return refusal;
		}
		else if (command.Action is "return-conductor-stop")
		{
			// Return is refused while service cuts stay parked, or, when a passenger stop order
			// was recorded, if the service cars in the consist no longer appear in that order.
			if (!ServiceState(work.State).ParkedCuts.IsEmpty
				|| !work.State.Freight!.PassengerStopOrder.IsEmpty
				&& !work.State.Equipment.Where(car =>
					ServiceIds(work.State).Contains(car.RollingStockId))
					.Select(car => car.RollingStockId)
					.SequenceEqual(work.State.Freight.PassengerStopOrder))
				return "simulation_passenger_coach_rejoin_required";
			var returning = ConductorEvent(work.State with
			{
				Freight = work.State.Freight with { Returning = true }
			}, "return-started", null);
			if (!ConductorFreightFits(work, returning))
				return "simulation_operations_capacity";
			if (trains.BeginConductorReturn(job.State.JobId, job.State.TrainId) is
				{ } refusal) return refusal;
			work.State = returning;
			revision++;
		}
		else if (command.Action is "finish-conductor-switching")
		{
			var next = work.State with
			{
				Freight = work.State.Freight! with
				{
					ActiveLegIndex = null,
					Anchor = null,
					Returning = false
				},
				Passenger = work.State.Passenger is null
					? null : work.State.Passenger with
					{
						SecuredForSwitchingLegIndex = null
					}
			};
			var completed = ConductorEvent(next, "switching-finished", null);
			if (!ConductorFreightFits(work, completed))
				return "simulation_operations_capacity";
			if (Itinerary(job.State.ScheduleId, out var schedule, out var route)
				is { } refusal) return refusal;
			// The engine supplies the onward plan, which replaces the plan cleared when switching
			// began.
			if (trains.FinishConductorSwitching(job.State.JobId, job.State.TrainId,
				route, job.State.Movement, out var plan) is { } heldRefusal)
				return heldRefusal;
			job.Plan = plan;
			work.State = completed;
			revision++;
			PrepareProtection();
		}
		else return "simulation_operations_command_invalid";
		return null;
	}

	/// <summary>
	/// The engine applies the move and calls back with its receipt, resulting equipment and cuts.
	/// The callback builds the accepted state and can veto it by returning a refusal, which becomes
	/// the result.
	/// </summary>
	private string? ExecuteConductorOrder(Job job, ConductorWork work,
		SimulationConductorFreightOrder order,
		SimulationConductorFreightExecution execution,
		Guid? groundJobId = null,
		Func<OrganizationConductorJobState, SimulationFreightMove,
			OrganizationConductorJobState>? groundUpdate = null)
	{
		OrganizationConductorJobState? accepted = null;
		var result = trains.ChangeConductorFreight(scope.SessionId, operatorId,
			job.State.TrainId, work.State.ConductorJobId, order, execution,
			(receipt, equipment, cuts) =>
		{
			if (ParkedServiceMutation(work.State, receipt, cuts, out var next)
				is { } refusal) return refusal;
			// The executed order takes the receipt sequence as its completion mark. The new
			// consist gets a fresh digest and must be confirmed again.
			accepted = ConductorEvent(next with
			{
				Freight = work.State.Freight with
				{
					Orders = work.State.Freight.Orders.Select(progress =>
						progress.Order.OrderId == execution.OrderId
							? progress with
							{ CompletedMoveSequence = receipt.Sequence } : progress).ToImmutableArray()
				},
				Equipment = equipment,
				ConsistSha256 = OrganizationOperatingSessionStateReader.ConductorDigest(equipment),
				ConsistConfirmed = false,
				Stage = "checking"
			}, "order-executed", null);
			if (groundUpdate is not null)
				accepted = groundUpdate(accepted, receipt);
			// Ground work is capped at 256 recorded plus remaining events.
			if (accepted.GroundWork is { } groundWork
				&& groundWork.Events.Length + RemainingGroundEvents(groundWork)
					> 256)
				return "simulation_operations_capacity";
			return ConductorFreightFits(work, accepted)
				? null : "simulation_operations_capacity";
		}, groundJobId);
		if (result is not null) return result;
		work.State = accepted!;
		revision++;
		RefreshPassengerReservations();
		return null;
	}

	private string? ValidateConductorPlan(Job job,
		SimulationConductorFreightPlan plan)
	{
		// Shape limits: at most 32 orders, each valid for the job's leg count, unique order ids,
		// and at most 1024 car ids in total.
		if (plan.Orders.IsDefault || plan.Orders.Length > 32
			|| plan.Orders.Any(order => order is null
				|| !OrganizationOperatingSessionStateReader.ValidConductorOrder(
					order, job.State.LegCount))
			|| plan.Orders.Select(order => order.OrderId).Distinct().Count()
			!= plan.Orders.Length
			|| plan.Orders.Sum(order => order.CarIds.Length) > 1024)
			return "simulation_conductor_orders_invalid";
		if (Itinerary(job.State.ScheduleId, out var schedule, out var route)
			is { } itineraryRefusal)
			return itineraryRefusal;
		// The loop replays the plan against copies of the engine's current cuts, engineless
		// storage and non-locomotive consist, so later orders see the effects of earlier ones.
		var freight = trains.CaptureFreightState();
		var storage = trains.CaptureEngineless()
			.ToDictionary(standing => standing.TrainId, standing => standing.CarIds);
		var cuts = freight.Moves.Select(move => move.CutId).ToHashSet();
		var equipment = trains.CaptureEquipment(job.State.TrainId)
			.Where(item => !item.IsLocomotive).Select(item => item.RollingStockId)
			.ToList();
		var locomotives = trains.CaptureEquipment(job.State.TrainId)
			.Count(item => item.IsLocomotive);
		var originPending = ConductorOriginAvailable(job);
		var lastLeg = originPending ? -1 : (int)job.State.Movement.ObjectiveOccurrence;
		foreach (var order in plan.Orders)
		{
			var edge = definition.Edges.FirstOrDefault(item => item.Id == order.EdgeId);
			// Leg indexes may not go backwards. Leg -1 is allowed only while the origin is
			// available, and any other leg must stop at its destination.
			if (order.LegIndex < lastLeg
				|| (order.LegIndex == -1
					? !originPending
					: !route![order.LegIndex].StopAtDestination)
				|| edge is null || order.OffsetMm > edge.LengthMm)
				return "simulation_conductor_orders_invalid";
			if (order.Action == "setout-cars")
			{
				// A setout needs a new cut id and must take exactly the rear cars of the consist
				// in their current order; for example, a train of A,B,C with setout B,C leaves A.
				if (cuts.Contains(order.CutId) || storage.ContainsKey(order.CutId)
					|| !equipment.TakeLast(order.CarIds.Length)
						.SequenceEqual(order.CarIds))
					return "simulation_conductor_order_cars_changed";
				cuts.Add(order.CutId);
				storage.Add(order.CutId, order.CarIds);
				equipment.RemoveRange(equipment.Count - order.CarIds.Length,
					order.CarIds.Length);
			}
			else
			{
				// A pickup takes cars from the front of the stored cut in order, or from its rear
				// in reversed order. For example, from a cut A,B,C, picking up A,B leaves C, and
				// picking up C,B leaves A; anything else is refused.
				if (!storage.TryGetValue(order.CutId, out var storedCut)
					|| equipment.Intersect(order.CarIds).Any())
					return "simulation_conductor_order_cars_changed";
				var take = order.CarIds.Length;
				var resulting = storedCut.Take(take).SequenceEqual(order.CarIds)
					? storedCut.Skip(take).ToImmutableArray()
					: storedCut.TakeLast(take).Reverse().SequenceEqual(order.CarIds)
						? storedCut.Take(storedCut.Length - take).ToImmutableArray()
						: default;
				if (resulting.IsDefault)
					return "simulation_conductor_order_cars_changed";
				if (resulting.IsEmpty) storage.Remove(order.CutId);
				else storage[order.CutId] = resulting;
				equipment.AddRange(order.CarIds);
			}
			// The consist, locomotives included, may not exceed 512 members after any order.
			if (equipment.Count + locomotives > 512)
				return "simulation_formation_member_limit";
			lastLeg = order.LegIndex;
		}
		if (ConductorFor(job) is { } passenger && !ServicePlanReturns(passenger.State,
			plan.Orders, trains.CaptureEquipment(job.State.TrainId)))
			return "simulation_passenger_capacity_equipment_required";
		// The passenger service may have at most 16 stops when computed with the new plan
		// substituted.
		if (ConductorFor(job) is { } original && ServiceStops(original.State with
		{
			Freight = new OrganizationConductorFreightState(plan.Orders.Select(order =>
				new SimulationConductorFreightProgress(order, null)).ToImmutableArray(), null, null, false)
		}).Length > 16)
			return "simulation_passenger_stopping_leg_required";
		return null;
	}

	private string? CommitConductorFreight(ConductorWork work,
		OrganizationConductorJobState next)
	{
		if (!ConductorFreightFits(work, next)) return "simulation_operations_capacity";
		work.State = next;
		revision++;
		PrepareProtection();
		return null;
	}

	/// <summary>
	/// The job stays within 128 facts, counting recorded events, remaining freight and passenger
	/// facts and a margin of 5. The whole session must also pass Capacity with this job replaced
	/// and the revision advanced.
	/// </summary>
	private bool ConductorFreightFits(ConductorWork work,
		OrganizationConductorJobState next) =>
		next.Events.Length + RemainingConductorFreightFacts(next)
			+ RemainingPassengerFacts(next) + 5 <= 128
		&& Capacity(CaptureState() with
		{
			Revision = revision + 1,
			ConductorJobs = ConductorState().Select(row =>
				row.ConductorJobId == work.State.ConductorJobId ? next : row)
				.ToImmutableArray()
		});
}
