/*
 * Decides whether control requests may claim or drive a train that belongs to a physical
 * operating-session job, and advances those jobs on each occupancy tick. Admission runs as a
 * chain: hostler checks, then job identity, then duty, switching, direction, passenger, departure
 * and braking checks, and the first non-null reason string refuses the request. The observer moves
 * each live job through departed, driving and arrived stages using the braking evaluator, and
 * queues stop or drive work for the schedule leg. Every stage change bumps operatingRevision and
 * sets operatingDirty. Operations state is loaded once and reset completely if loading fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
	        /// <summary>
	        /// Returns the first reason the train may not depart, or null when nothing blocks it.
	        /// The conductor hold is checked before the session test, so it applies even outside an
	        /// active OperatingSession. Trains with no non-terminal job are never blocked here.
	        /// </summary>
	        private string PhysicalJobDepartureReason(Guid trainId, NativePhysicalWorldSnapshot state = null)
	{
		var conductorHold = PhysicalConductorHold(trainId);

		if (conductorHold is not null)
			return conductorHold;

		if (operatingStatus != "active" || operatingProfile != "OperatingSession")
			return null;

		var row = physicalJobs.Values.FirstOrDefault(candidate => candidate.State.Plan.TrainId == trainId && !JobTerminal(candidate.State.Stage));

		if (row is null) return null;

		// A live job with no assigned actor cannot depart.
		if (operatingStatus != "active" || row.Actor is null)
			return "simulation_operations_assignment_required";

		if (physicalConductors.SwitchingActive(row.State.JobId))
			return physicalConductors.SwitchingDriveReason(row.State.JobId);

		if (row.State.Stage == "arrived")
			return "simulation_operations_arrival_acknowledgement_required";

		var conductorReason = physicalConductors.DepartureReason(row.State.JobId);

		if (conductorReason is not null) return conductorReason;

		var yardmasterHold = YardmasterDepartureReason(row, state);

		if (yardmasterHold is not null)
			return yardmasterHold;

		var leg = row.Run;

		// Legs without a route need no interlocking checks.
		if (leg?.Leg.RouteId is not Guid requiredRoute)
			return null;

		var interlocking = dispatchRoutes;

		if (interlocking is null)
			return "native_physical_operations_route_required";

		var routeState = interlocking.Snapshot();

		// The route claim must belong to this consist (its id compared in "D" format) and be
		// Active, with no movement hold and no operating-rule restriction. A restriction reason
		// for the route is preferred over the generic route-required reason.
		if (routeState.MovementHoldReason is not null ||
		    !routeState.Claims.TryGetValue(requiredRoute, out var claim) ||
		    claim.TrainId != leg.Plan.ConsistId.ToString("D") ||
		    claim.Phase != SignalRoutePhase.Active ||
		    routeState.OperatingRuleRestrictedRoutes.Contains(requiredRoute))
			return routeState.OperatingRuleRestrictionReasons.GetValueOrDefault(requiredRoute) ??
				"native_physical_operations_route_required";

		// A claim without a tenure cannot be checked for incomplete output, so it counts as not
		// established.
		if (claim.TenureId is not Guid tenure)
			return "native_physical_operations_route_required";

		if (interlocking.HasIncompleteOutput(tenure))
			return interlocking.IncompleteOutputReason(tenure) ?? "native_physical_operations_route_required";

		// Moving points are checked last, after the claim and its outputs are complete.
		if (!interlocking.RoutePointsConfirmed(requiredRoute))
			return "route_points_moving";

		return null;
	}






	/// <summary>
	/// Any non-terminal conductor row for the train with hold text yields a hold. When
	/// physicalConductors is null, the comparison with true fails and the result is null.
	/// </summary>
	string PhysicalConductorHold(Guid trainId) => physicalConductors?.CaptureState().Any(row => row.TrainId == trainId && !JobTerminal(row.Stage) && row.HoldText is not null) == true ? "simulation_conductor_hold_active" : null;





	/// <summary>
	/// Returns null when the request may act for this train, otherwise a refusal reason. Outside an
	/// active session, or when the train has no live job, a request that still carries an engineer
	/// job id is refused as a changed assignment.
	/// </summary>
	string AdmitPhysicalJobIdentity(PhysicalControlRequest request, PhysicalTrainControl train, Guid actor, Guid? scheduler = null)
	{
		var hostlerReason = AdmitPhysicalHostlerIdentity(request, train, actor, scheduler);

		if (hostlerReason is not null) return hostlerReason;

		if (operatingStatus != "active" || operatingProfile != "OperatingSession")
			return request.EngineerJobId is null ? null : "simulation_operations_assignment_changed";

		var row = physicalJobs.Values.FirstOrDefault(candidate => candidate.State.Plan.TrainId == train.Definition.TrainId && !JobTerminal(candidate.State.Stage));

		if (row is null)
			return request.EngineerJobId is null ? null : "simulation_operations_assignment_changed";

		// The actor must own the job, and the job must have a run. Without a scheduler, the
		// request must echo the current job id and assignment generation. With a scheduler, the
		// scheduler id must equal the leg id.
		if (operatingStatus != "active" || row.Actor != actor ||
		    row.Run is not { } leg ||
		    (scheduler is null && (request.EngineerJobId != row.State.JobId ||
		     request.EngineerAssignmentGeneration != row.State.AssignmentGeneration)) ||
		    scheduler is not null && scheduler != leg.Id)
		return "simulation_operations_assignment_required";

		return null;
	}


	/// <summary>
	/// Identity is checked first, so the checks that follow can rely on the actor owning the job.
	/// </summary>
	string AdmitPhysicalJobDrive(PhysicalControlRequest request, PhysicalTrainControl train, Guid actor, Guid? scheduler)
	{
		var identityReason = AdmitPhysicalJobIdentity(request, train, actor, scheduler);
		if (identityReason is not null) return identityReason;
		var hostlerDriveReason = AdmitPhysicalHostlerDrive(request, train, actor, scheduler);

		if (hostlerDriveReason is not null) return hostlerDriveReason;

		// The duty hold only stops requests above speed step 1, so stopping or idling is never
		// refused by duty.
		if (request.SpeedStep > 1 && PhysicalDutyHoldReason(train.Definition.TrainId) is { } dutyHold)
			return dutyHold;

		if (operatingStatus != "active" || operatingProfile != "OperatingSession")
			return null;

		var row = physicalJobs.Values.FirstOrDefault(candidate => candidate.State.Plan.TrainId == train.Definition.TrainId && !JobTerminal(candidate.State.Stage));

		if (row is null) return null;

		if (row.Run is not { } leg)
			return "simulation_operations_assignment_required";

		// Scheduler-issued requests during switching get the direction reason instead of the
		// conductor's switching reason.
		if (physicalConductors.SwitchingActive(row.State.JobId))
			return scheduler is null ? physicalConductors.SwitchingDriveReason(row.State.JobId) :
				"native_physical_operations_itinerary_direction";

		// These checks apply only to requests that would move the train.
		if (request.SpeedStep > 1)
		{
			if (request.Forward != leg.Leg.Forward)
				return "native_physical_operations_itinerary_direction";
			if (world.PassengerMovementRefusal(train.Definition.TrainId, null) is { } passengerReason)
				return passengerReason;
			if (PhysicalJobDepartureReason(train.Definition.TrainId) is { } departureReason)
				return departureReason;

			// While braking, the request may not exceed the evaluator's desired step. For example,
			// desired 3 and requested 5 is refused.
			var brakeProgress = leg.Progress;
			if (brakeProgress is { Braking: true } && request.SpeedStep > brakeProgress.DesiredSpeedStep)
				return "native_physical_operations_braking";
		}

		// A manual drive resumes a paused or route-waiting leg. It is refused while schedule work
		// is queued. Otherwise the stop token source is replaced so new work is not already
		// cancelled, and LastTickAt is cleared.
		if (scheduler is null && leg.Status is "paused" or "waiting-route")
		{
			if (leg.Work is not null) return "native_physical_operations_command_pending";
			leg.Stop.Dispose(); leg.Stop = new CancellationTokenSource();
			leg.Braking.ResumeObservation(); leg.Status = "moving"; leg.Reason = null; leg.LastTickAt = null;
		}

		return null;
	}

	/// <summary>
	/// Records an accepted zero-speed drive receipt on the train's live leg. The braking evaluation
	/// in ObservePhysicalJobs uses it, and its presence stops a repeated drive-to-zero.
	/// </summary>
	void CapturePhysicalJobWrite(PhysicalTrainControl train)
	{
		if (physicalJobs.Values.FirstOrDefault(row => row.Actor is not null && ReferenceEquals(row.Run?.Train, train) && !JobTerminal(row.State.Stage))?.Run is not { } leg || controlReceipt is not { Action: "drive", Status: "accepted", AppliedSpeedStep: 0 })
			return;

		leg.ZeroReceipt = controlReceipt.CommandId; leg.ZeroAt = OwnerNow();
	}

	/// <summary>
	/// Runs on each occupancy tick and only while operations are active. Every live job's position
	/// is copied from its train before any other check.
	/// </summary>
	void ObservePhysicalJobs(DateTimeOffset now, BlockOccupancyTick pass)
	{
		if (operatingStatus != "active")
			return;

		foreach (var row in physicalJobs.Values.Where(row => row.Actor is not null && !JobTerminal(row.State.Stage)))
		{
			var leg = row.Run!;
			row.State = row.State with { Position = leg.Train.Position };

			// During switching, only the tick time is refreshed; the conductor drives the train.
			if (physicalConductors.SwitchingActive(row.State.JobId))
			{
				leg.LastTickAt = now;
				continue;
			}

			// While arrived, the remaining delay counts down by the time since the last tick,
			// except under a control hold, and never drops below zero. For example, 5000 ms with
			// 1200 ms elapsed leaves 3800 ms.
			if (row.State.Stage == "arrived")
			{
				if (leg.LastTickAt is { } arrivalAt && controlHold is null)
					row.State = row.State with { RemainingDelayMs = Math.Max(0, row.State.RemainingDelayMs - (int)Math.Max(0, (now - arrivalAt).TotalMilliseconds)) };
				leg.LastTickAt = now; continue;
			}

			// LastTickAt is set before the skip checks, so the arrival countdown always measures
			// from the most recent tick.
			leg.LastTickAt = now;
			if (controlHold is not null || controlEnding || leg.Status == "paused" || leg.Work is not null || leg.Train.Pending is not null || leg.Train.Stopping) continue;

			var state = world.Capture(pass);

			// A train still in its origin block whose detector does not read clear has not
			// departed. Otherwise "departed" is recorded once per leg index.
			if (state.Trains[row.State.Plan.TrainId].Placement.CurrentBlockId == leg.Leg.OriginBlockId &&
			    state.Blocks[leg.Leg.OriginBlockId] is not { DetectorReadsClear: true })
			{}
			else if (!row.State.Events.Any(row => row.Kind == "departed" && row.LegIndex == leg.Index))
			{
				row.State = row.State with { Stage = "driving" };
				PhysicalJobEvent(row, "departed", null, null, pass);
				operatingRevision++;
				operatingDirty = true;
			}

			// Only moving or arriving legs are evaluated for braking.
			if (leg.Status is not ("moving" or "arriving"))
				continue;

			var destination = state.Blocks[leg.Leg.DestinationBlockId];
			// The destination occupant is this train only when the block's occupants hold its
			// consist.
			var destinationOccupant = BlockTrains.Holds(state.PhysicalOccupants.GetValueOrDefault(destination.BlockId), leg.Plan.ConsistId)
				? leg.Plan.TrainId : (Guid?)null;

			RefreshTrainMotion(leg.Train, state);
			// The zero receipt is passed only once its accepted time is not later than now.
			var progress = leg.Braking.Evaluate(
				new NativePhysicalScheduleBrakeInput(now, leg.Train.Position, leg.Cruise, leg.Train.Applied, leg.Train.Forward, destination, destinationOccupant, leg.Detector)
				{
					AcceptedZeroDispatchId = leg.ZeroAt is { } acceptedZeroAt && acceptedZeroAt <= now ? leg.ZeroReceipt : null,
					AcceptedZeroAtUtc = leg.ZeroAt is { } accepted && accepted <= now ? leg.ZeroAt : null,
					Motion = leg.Train.MotionContext,
					Consist = leg.Train.Definition,
					ComposedDestination = ComposedBlock(destination.BlockId)
				});
			// A detector reading is consumed by one evaluation.
			leg.Progress = progress; leg.Detector = null;
			// A braking fault pauses the train's schedules and queues a stop.
			if (progress.Reason is not null)
			{
				row.State = row.State with { Reason = progress.Reason };
				PausePhysicalSchedules(leg.Plan.TrainId, progress.Reason, false);
				QueueScheduleWork(leg, () => StopScheduleTrainAsync(leg));
				continue;
			}
			if (progress.ArrivalEligible)
			{
				leg.Arrival = new PhysicalScheduleArrival(destination.BlockId, progress.Entry.TickSequence, progress.Entry.ObservedAtUtc, true, new PhysicalControlPosition(leg.Train.Position.EdgeId, leg.Train.Position.OffsetMm, leg.Train.Position.ForwardAlongEdge, "dead-reckoning-estimate", now));
				// The final leg has no remaining delay. Other legs wait for the waiting time plus
				// the additional start delay, for example 30000 + 5000 = 35000 ms, and an
				// overflowing sum throws.
				leg.Status = "completing"; row.State = row.State with { Stage = "arrived", Arrival = leg.Arrival, ArrivalAcknowledged = false, RemainingDelayMs = leg.Index + 1 == leg.Plan.Legs.Length ? 0 : checked(leg.Leg.WaitingTimeMs + leg.Leg.AdditionalStartDelayMs), Reason = null };
				PhysicalJobEvent(row, "arrived", null, null, pass);
				operatingRevision++;
				operatingDirty = true;
				continue;
			}
			if (progress.Latched)
				leg.Status = "arriving";
			// Drive work is queued when the desired step is below the applied step, or when a stop
			// is wanted but no zero receipt has been accepted yet.
			if (progress.Braking && (progress.DesiredSpeedStep < leg.Train.Applied || (progress.DesiredSpeedStep == 0 && leg.ZeroReceipt is null)))
				QueueScheduleWork(leg, () => DriveScheduleTrainAsync(leg, progress.DesiredSpeedStep));
		}
	}

	/// <summary>
	/// Runs only when operations are loaded and active. Live jobs are marked interrupted, and every
	/// job loses its actor.
	/// </summary>
	void EndPhysicalOperations()
	{
		if (!operatingLoaded || operatingStatus != "active")
			return;

		foreach (var row in physicalJobs.Values)
		{
			if (row.Run is { } leg)
				row.State = row.State with { Position = leg.Train.Position };

			if (row.Actor is not null && !JobTerminal(row.State.Stage))
				PhysicalJobEvent(row, "interrupted", null, null, null);
			row.Actor = null;
		}
		ReleaseHostlerAssignments(null); ReleaseYardmasterAssignments(); physicalConductors.End(); operatingCompletedTick = world.Capture().LastCompletedTick; operatingStatus = "ended"; operatingRevision++; operatingDirty = true;
		RefreshPassengerReservations(false);
	}

	/// <summary>
	/// Runs under gate and loads operations first. A null or empty actor becomes Guid.Empty.
	/// </summary>
	internal PhysicalOperationsSnapshot OperationsSnapshot(Guid? actor = null) { lock(gate) {
		LoadPhysicalOperations();
		var owner = actor is { } id && id != Guid.Empty ? id : Guid.Empty;
		var jobs = physicalJobs.Values.Select(PhysicalJobSnapshot).ToImmutableArray();
		var active = operatingProfile == "OperatingSession";
		// Job and staffing details appear only for the OperatingSession profile. Recovery status
		// adds the recovery-required reason.
		return new(ControlSnapshot(), operatingSessionId, operatingProfile, operatingStatus, operatingRevision, savedOperatingRevision, active ? new(operatingRevision, jobs, operatingStatus == "recovery" ? "native_physical_operations_recovery_required" : null) { SavedRevision = savedOperatingRevision, ConductorJobs = physicalConductors.Capture(), Dispatcher = PhysicalDispatcherStaffing(), YardmasterJobs = CapturePhysicalYardmasters(owner), HostlerJobs = CapturePhysicalHostlers(owner) } : null, controlHold) { CompletedTick = ProjectedCompletedTick(), GroundStaffing = active ? CaptureGroundStaffing() : [] };
	}}

	/// <summary>
	/// Loads persisted operations at most once. Loaded state that has not ended comes back as
	/// "recovery" rather than "active".
	/// </summary>
	void LoadPhysicalOperations()
	{
		if (operatingLoaded)
			return;

		try
		{
			var state = world.ReadPhysicalOperations();
			InitializePhysicalDuty(state);

			foreach (var row in state?.GroundCoordinators ?? [])
				groundCoordinators[row.GroundJobId] = row with { AssignmentRequired = true };

			if (state is not null)
			{
				operatingSessionId = state.OperatingSessionId; operatingProfile = state.Profile; operatingRevision = savedOperatingRevision = state.Revision;
				operatingStatus = state.Status == "ended" ? "ended" : "recovery";
				operatingCompletedTick = state.HistoryCompletedTick(); physicalDispatcherAssignment = state.Dispatcher;
				foreach (var row in state.Jobs) physicalJobs.Add(row.JobId, new(row));
				// Default immutable arrays are treated as empty.
				foreach (var row in state.HostlerJobs.IsDefault ? [] : state.HostlerJobs) physicalHostlers.Add(row.HostlerJobId, new(row));
				foreach (var row in state.YardmasterJobs.IsDefault ? [] : state.YardmasterJobs) physicalYardmasters.Add(row.YardmasterJobId, new(row));
			}
			// Conductors are created even without saved state. They fall back to SessionId when
			// there is no operating session id.
			physicalConductors = new(operatingSessionId ?? SessionId, PhysicalConductorContext, () => world.Capture().LastCompletedTick, state?.Conductors ?? [], world.Capture().FreightState.Moves);
			// Conductor sessions restored from saved state are ended immediately.
			if (state is not null)
				physicalConductors.End();
			ValidatePhysicalYardmasterSources();
			TransferLegacyHostlerJobs();
			// The hook runs before operatingLoaded is set, so a throwing hook takes the cleanup
			// path.
			PhysicalOperationsLoadFaultSeam?.Invoke();
			operatingLoaded = true;
		}
		catch
		{
			// A failed load resets all partially loaded state and rethrows. operatingLoaded stays
			// false, so the next call tries again.
			ForgetLoadedPhysicalOperations();
			throw;
		}
		// Runs only after a successful load, or when operations were already loaded.
		ApplyLiveHostlerProtection();
		RefreshPassengerReservations(false);
	}

	/// <summary>
	/// Optional hook invoked during loading. An exception it throws is handled like any other load
	/// failure.
	/// </summary>
	internal Action PhysicalOperationsLoadFaultSeam { get; set; }

	/// <summary>
	/// Returns operations to the unloaded defaults: inactive status, revision 1, saved revision 0.
	/// Hostler protection is reapplied against the cleared state.
	/// </summary>
	void ForgetLoadedPhysicalOperations()
	{
		physicalDutyLedger.Clear(); groundCoordinators.Clear(); physicalJobs.Clear(); physicalHostlers.Clear(); physicalYardmasters.Clear(); physicalConductors = null; hostlerLegacyConsumed.Clear(); hostlerLegacyConflicts.Clear();
		operatingSessionId = null; operatingProfile = null; operatingStatus = "inactive"; operatingRevision = 1;
		savedOperatingRevision = 0; operatingCompletedTick = 0;
		physicalDispatcherAssignment = null; ApplyLiveHostlerProtection();
	}
}
