/*
 * Builds one movement-input record per distinct consist in the world snapshot by merging the
 * dispatch, cab and world snapshots with hardware connection state, consist links, schedule runs
 * and operating-session duty records. Lookups shared by every train (held blocks, node, signal and
 * train names, rule work limits, connection facts, hardware refusal, session and route holds) are
 * computed once before the loop. Inside the loop each hold cause is filled in a fixed order, and
 * the `??=` and null checks let an earlier cause win over a later one. The result is sorted by
 * consist name, ignoring case, then by ConsistId.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner {
	private ImmutableArray<TrainMovementInputs> CaptureMovementLocked(Guid? viewer, ImmutableArray<HardwareRuntimeConnection> connections) {
			var now = OwnerNow();
			var snapshot = DispatchSnapshot();
			var control = snapshot.Control;
			var cab = CabSnapshot(null);
			var worldSnapshot = world.Capture();
			// A lifted comparison with a null HeldUntilUtc is false, so those blocks are dropped
			// and the `!` on the next line cannot see null.
			var heldBlocks = worldSnapshot.Blocks
				.Where(pair => pair.Value.HeldUntilUtc > now)
				.ToImmutableDictionary(pair => pair.Key, pair => pair.Value.HeldUntilUtc!.Value);
			// Grouping by Id before ToDictionary keeps the first node's trimmed name when ids
			// repeat, where a plain ToDictionary would throw on the duplicate key.
			var nodeNames = input.Definition.Nodes
				.GroupBy(node => node.Id)
				.ToDictionary(group => group.Key, group => group.First().Name.Trim());
			var signalAspects = snapshot.Signals.GroupBy(signal => signal.SignalNodeId).ToDictionary(group => group.Key, group => group.First().Aspect);
			var signalRuleWorkLimits = TrainMovementRuleWorkLimitFact.From(world.CaptureRuleWorkLimits(), snapshot.Signals.Select(signal => (signal.MastId, signal.SignalNodeId)));
			// Enumerating a default ImmutableArray throws, so a default argument is swapped for
			// Empty.
			var connectionByDevice = connections.IsDefault ? ImmutableArray<HardwareRuntimeConnection>.Empty : connections;
			var movementConnections = ImmutableArray.ToImmutableArray(connectionByDevice.Select(item =>
				new TrainMovementConnectionFact(item.ConnectionId, item.DisplayName, item.Phase, item.Reason, item.TrackPowerOn, item.CanSwitchTrackPower) { Idle = item.TrackPowerIdle == true }));
			var worldConsists = worldSnapshot.Consists.Values.Select(track => track.Binding.Definition).GroupBy(track => track.TrainId).ToDictionary(group => group.Key, group => group.First().Name);
			// The refusal is only queried while control is active. It is then cleared when the
			// control hold comes from another device and the refusal is the held-output token, so
			// HardwareRefusal is null in that case.
			var hardwareRefusal = controlActive ? hardware.CaptureManualControlRefusal(lease) : null;
			if (StoppedByAnotherDevice(controlHold) && hardwareRefusal == "native_manual_output_held")
				hardwareRefusal = null;
			var consistLinks = hardware.CaptureConsistLinks();
			var routeHold = dispatchRoutes?.Snapshot().MovementHoldReason;
			var sessionHold = SessionHoldLocked(worldSnapshot);
			var builder = ImmutableArray.CreateBuilder<TrainMovementInputs>();
			// Several bindings can share a ConsistId, and only the first is used. For example,
			// consists named "alpha" and "Bravo" come out in that order.
			foreach (var consist in worldSnapshot.Consists.Values.Select(track => track.Binding.Definition).GroupBy(track => track.ConsistId).Select(group => group.First()).OrderBy(track => track.Name, StringComparer.OrdinalIgnoreCase).ThenBy(track => track.ConsistId)) {
				var trainId = consist.TrainId;
				var token = control.Trains.FirstOrDefault(item => item.TrainId == trainId);
				controls.TryGetValue(trainId, out var runtimeControl);
				var runtime = worldSnapshot.Trains.GetValueOrDefault(trainId);
				var placement = runtime?.Placement;
				// Step 0 and step 1 both count as not requested, and Moving uses the same `> 1`
				// test on the applied step.
				var requested = (token?.RequestedSpeedStep ?? 0) > 1;
				var decoderHold = (string)null;
				var throttleHold = (string)null;
				var safetyHold = (string)null;
				var routeCause = (string)null;
				var stopHold = (string)null;
				var drivability = TrainDrivability.Refusal(consist);
				// Only a drivable, placed train under active control that is not ending and has no
				// controller gets the claim-required hold.
				if (drivability == null && controlActive && !controlEnding && placement != null && token?.ControllerUserId == null) throttleHold = "native_physical_control_claim_required";
				// Picks the lowest-Position connected power unit whose matching link is Broken. A
				// unit with no matching link gives null and is skipped by the `?.Broken == true`
				// test.
				var link = consist.PowerUnits
					.Where(unit => !unit.WithoutConnection)
					.OrderBy(unit => unit.Position)
					.Select(unit => consistLinks.FirstOrDefault(item => item.ConnectionId == unit.ConnectionId && item.MemberAddress == unit.RealDccAddress))
					.FirstOrDefault(item => item?.Broken == true);
				if (link != null) decoderHold = LocoNetConsistCauses.For(link);
				// The ordering by CabId then ConnectionId makes the reported contest the same on
				// every call when several cabs collide.
				var contested = cabContested.Values
					.Where(item => consist.PowerUnits.Any(unit => unit.ConnectionId == item.ConnectionId && unit.RealDccAddress == item.RealDccAddress))
					.OrderBy(item => item.CabId).ThenBy(item => item.ConnectionId)
					.FirstOrDefault();
				// A broken consist link takes precedence, which also leaves the contest ids on the
				// record null.
				if (contested != null && decoderHold == null) decoderHold = "physical_cab_real_address_contested";
				var assignment = cab.Assignments.FirstOrDefault(item => item.TrainId == trainId);
				// A cab authority cause is used only for a controlled train whose assignment is
				// not ready. Causes that classify as neither decoder nor throttle are ignored, and
				// `??=` keeps any hold already set.
				if (token?.ControllerUserId != null && assignment != null && !assignment.AuthorityReady && assignment.AuthorityReason is string cabCause) {
					switch (TrainMovementCauseCatalog.Classify(cabCause)) {
						case "decoder_slot":
							decoderHold ??= cabCause;
							break;
						case "throttle_assignment":
							throttleHold ??= cabCause;
							break;
					}
				}
				// A safety notice on the token wins over the motion-uncertain flag.
				if (token?.SafetyNotice is { } notice) safetyHold = notice.Cause;
				else if (runtimeControl?.MotionUncertain == true) safetyHold = "native_physical_stop_confirmation_required";
				var conductorHold = PhysicalConductorHold(trainId);
				if (conductorHold != null) stopHold = conductorHold;
				var job = physicalJobs.Values.FirstOrDefault(item => item.TrainId == trainId);
				var crewHold = (string)null;
				// Crew and arrival checks apply only to an active OperatingSession with a job for
				// this train. A job with no actor needs the latest live Engineer duty for this
				// session, either unbound or bound to this train.
				if (operatingStatus == "active" && operatingProfile == "OperatingSession" && job != null) {
					if (job.Actor == null) {
						var selection = physicalDutyLedger.LastOrDefault(item => item.SessionId == operatingSessionId && PhysicalDutyAssignmentLive(item) && (item.TrainId == null || item.TrainId == job.TrainId) && item.Role == "Engineer");
						crewHold = selection == null ? "simulation_operations_assignment_required" : DutyToken(selection.Expiry?.Reason);
					}
					if (job.State.Stage == "arrived" && stopHold == null) stopHold = "simulation_operations_arrival_acknowledgement_required";
				}
				// The ledger is consulted only when the session checks left crewHold null.
				crewHold ??= DutyHoldFromLedgerLocked(trainId);
				if (freightWorkHold && stopHold == null) stopHold = "native_physical_freight_work_in_progress";
				string scheduleName = null, descriptionName = null;
				var starts = scheduleRuns.Values.Any(item => item.Train.Definition.TrainId == trainId);
				// A stored start refusal applies only when no speed is requested and no schedule
				// run exists for the train. It keeps any earlier stop hold, but the schedule and
				// description names are always taken from the refusal.
				if (!requested && !starts && physicalStartRefusals.TryGetValue(trainId, out var refusal)) {
					stopHold ??= refusal.Reason;
					scheduleName = refusal.ScheduleName;
					descriptionName = refusal.TrainDescriptionName;
				}
				var blockedBranches = ImmutableArray<Guid>.Empty;
				// Blocked branches take priority over a waiting-route run and overwrite the
				// schedule name with one truncated to 240 characters.
				var branchRun = scheduleRuns.Values.FirstOrDefault(item => item.Train.Definition.TrainId == trainId && !item.BlockedBranches.IsDefaultOrEmpty);
				if (branchRun != null) {
					routeCause = PhysicalBranchesBlocked;
					blockedBranches = branchRun.BlockedBranches;
					var source = ScheduleSource(branchRun);
					scheduleName = source == null ? null : new string(source.Name.Take(240).ToArray());
				}
				Guid? conditionBlock = null;
				if (routeCause == null) {
					var run = scheduleRuns.Values.FirstOrDefault(item => item.Train.Definition.TrainId == trainId && item.Status == "waiting-route");
					if (run != null) {
						routeCause = run.Reason;
						conditionBlock = run.ConditionBlock;
						var source = ScheduleSource(run);
						scheduleName = source == null ? null : new string(source.Name.Take(240).ToArray());
					}
				}
				var limit = TrainMovementInputs.Limit(token?.CivilSpeed, token?.TurnoutSpeed?.MaximumSpeedMph);
				// A refusal gives an immediate probe that carries it. Otherwise a look-ahead probe
				// needs active control that is not ending, runtime control and a placement, or the
				// probe is null.
				TrainMovementProbe probe = drivability == null ? controlActive && !controlEnding && runtimeControl != null && placement != null ? ProbeMovementLocked(runtimeControl, worldSnapshot) : null : new(drivability) { Immediate = true };
				// Notes on the record: the dispatch-wide route hold overrides the per-train route
				// cause, unknown blocks count as occupied for the detector set, active rules are
				// newest first, and the snapshot's rule notifications are preferred over the
				// control's.
				builder.Add(new("physical", Scope.LayoutId, trainId, consist.Name, now) {
					Placed = placement != null,
					HeadBlockId = placement?.CurrentBlockId,
					RequestedStep = token?.RequestedSpeedStep ?? 0,
					AppliedStep = token?.AppliedSpeedStep ?? 0,
					Moving = (token?.AppliedSpeedStep ?? 0) > 1,
					HoldReason = requested ? token?.LastDispatchReason ?? controlHold : null,
					Connections = movementConnections,
					OutputConnectionId = consist.OutputConnectionId == Guid.Empty ? null : consist.OutputConnectionId,
					HardwareRefusal = hardwareRefusal,
					SessionHold = sessionHold,
					SessionHoldConnection = StoppedByAnotherDevice(sessionHold) ? anotherDeviceStopConnection : null,
					CrewHold = crewHold,
					ThrottleHold = throttleHold,
					ControllerId = token?.ControllerUserId,
					ViewerId = viewer,
					VirtualAddress = consist.VirtualAddress is > 0 and var address ? address : null,
					SafetyHold = safetyHold,
					DecoderHold = decoderHold,
					DecoderContestCabId = decoderHold == "physical_cab_real_address_contested" ? contested?.CabId : null,
					DecoderContestConnectionId = decoderHold == "physical_cab_real_address_contested" ? contested?.ConnectionId : null,
					ConsistLink = link,
					RouteHold = routeHold ?? routeCause,
					StopHold = stopHold,
					LookAheadAvailable = probe != null,
					Probe = probe,
					HeldBlocks = heldBlocks,
					DetectorClearOccupiedBlocks = ImmutableHashSet.ToImmutableHashSet(worldSnapshot.Blocks
						.Where(pair => pair.Value.Occupied || !pair.Value.Known)
						.Select(pair => pair.Key)),
					LimitMph = limit.Item1,
					LimitVehicle = limit.Item2,
					ActiveRules = ImmutableArray.ToImmutableArray((snapshot.RuleNotifications?.Occurrences ?? control.RuleNotifications?.Occurrences ?? ImmutableArray<RuleNotificationOccurrence>.Empty)
						.OrderByDescending(item => item.LastObservedAtUtc)
						.Select(item => new TrainMovementRuleFact(item.RuleNumber, item.Name))),
					NodeNames = nodeNames,
					TrainNames = worldConsists,
					SignalAspects = signalAspects,
					SignalRuleWorkLimits = signalRuleWorkLimits.Item2,
					RuleWorkLimits = signalRuleWorkLimits.Item1,
					ScheduleName = scheduleName,
					TrainDescriptionName = descriptionName,
					BranchBlockIds = blockedBranches,
					ConditionBlockId = conditionBlock,
					Coupling = world.CouplingPartner(trainId) is var coupling && coupling.HasValue ? new(coupling.Value.TrainId, coupling.Value.Front, placement?.CurrentBlockId) : null
				});
			}
			// Each distinct consist adds exactly one entry, so an empty world snapshot returns an
			// empty array.
			return builder.ToImmutable();
	}
}
