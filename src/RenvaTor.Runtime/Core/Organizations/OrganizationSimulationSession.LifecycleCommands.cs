/*
 * Runs clock, end and session commands against one simulation session. Each public method opens a
 * trace span and then claims the `lifecycle` semaphore, so lifecycle work never overlaps. State
 * checks and changes happen under the `gate` lock, and `revision` goes up after each accepted
 * change. Saves, scheduler calls and `EndCoreAsync` are awaited after the lock is left but while
 * the semaphore is still held. Each `finally` releases the semaphore before it disposes the span.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationSession : ISimulationTickProgram, IAsyncDisposable
{
	public async Task<string?> ClockAsync(SimulationClockCommand command)
	{
		// In this file clock commands trace as stage 7, end as 5 and session commands as 0–4.
		var span = RuntimeBoundaryTrace.Measure(diagnostic, diagnosticOwner, RuntimeBoundaryKind.SessionLifecycle, 7, -1L);
		try
		{
			// A zero timeout only tries the semaphore, so a caller that overlaps another lifecycle
			// operation gets "simulation_busy" at once instead of queueing.
			if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
			{
				span.Refused();
				return "simulation_busy";
			}
			span.Acquired();
			try
			{
				lock (gate)
				{
					if (disposed || command.SessionId != sessionId) return "simulation_session_changed";
					// `Hold` does not return, so the status check on the next line decides whether
					// the command still goes ahead.
					if (!scopeCurrent()) Hold("simulation_scope_changed");
					if (status is not ("running" or "paused")) return reason ?? "simulation_session_ended";
					// While paused, only "start" is refused; other clock actions still reach
					// `clock.Command`.
					if (status != "running" && command.Action == "start") return "simulation_session_paused";
					var error = clock.Command(command);
					if (error == null)
					{
						// `checked` makes an overflow throw instead of wrapping, and `revision`
						// only moves when the clock accepted the command.
						revision = checked(revision + 1);
						ObserveSpeedWarnings(Now());
					}
					return error;
				}
			}
			finally
			{
				lifecycle.Release();
			}
		}
		finally
		{
			span.Dispose();
		}
	}

	public async Task<string?> EndAsync()
	{
		var span = RuntimeBoundaryTrace.Measure(diagnostic, diagnosticOwner, RuntimeBoundaryKind.SessionLifecycle, 5, -1L);
		try
		{
			// Unlike the other entry points, ending waits for the semaphore, so it queues behind a
			// running operation instead of being refused.
			await lifecycle.WaitAsync().ConfigureAwait(false);
			span.Acquired();
			try
			{
				return await EndCoreAsync().ConfigureAwait(false);
			}
			finally
			{
				lifecycle.Release();
			}
		}
		finally
		{
			span.Dispose();
		}
	}

	public async Task<string?> CommandAsync(SimulationSessionCommand command)
	{
		// Actions not listed here, such as "place" or "throttle", trace as stage 0.
		var stage = command.Action switch { "pause" => 1, "resume" => 2, "save" => 3, "end" => 4, _ => 0 };
		var span = RuntimeBoundaryTrace.Measure(diagnostic, diagnosticOwner, RuntimeBoundaryKind.SessionLifecycle, stage, -1L);
		try
		{
			if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
			{
				span.Refused();
				return "simulation_busy";
			}
			span.Acquired();
			try
			{
				// These flags carry decisions out of the lock, because `SaveCoreAsync` is awaited
				// and cannot run inside `lock`.
				string? throttleReason = null;
				bool saveAfterThrottle = false, saveAfterLap = false;
				lock (gate)
				{
					if (disposed || command.SessionId != sessionId) return "simulation_session_changed";
					// Ending an already ended session succeeds with null, so repeated end requests
					// do no harm.
					if (status == "ended") return command.Action == "end" ? null : "simulation_session_ended";
					if (!scopeCurrent()) Hold("simulation_scope_changed");
					// A faulted session accepts only end, save and stop, and answers anything else
					// with its stored `reason`.
					if (status == "faulted" && command.Action is not ("end" or "save" or "stop")) return reason;
					// A lap action that succeeds is saved after the lock is left. The save runs at
					// the `saveAfterLap` step unless the action also belongs to the group below.
					if (TrainLapProtocol.IsAction(command.Action))
					{
						var lapError = LapCommandLocked(command);
						if (lapError != null) return lapError;
						revision = checked(revision + 1);
						saveAfterLap = true;
					}
					if (command.Action is "place" or "throttle" or "stop" or "restricted-report")
					{
						// A paused session still allows throttle steps of 1 or less, so a train
						// can be brought down to a stop.
						if (status != "running" && command.Action == "throttle" && command.SpeedStep > 1) return "simulation_session_paused";
						if (operations == null && command.EngineerJobId.HasValue) return "simulation_operations_assignment_changed";
						if (command.Action == "restricted-report")
						{
							var ownership = operations?.RestrictedReportOwnership(command.TrainId!.Value, command.EngineerJobId, command.EngineerAssignmentGeneration);
							if (ownership != null) return ownership;
						}
						if (command.Action == "place")
						{
							var refusal = PlacementAdmissionLocked(command.TrainId!.Value);
							if (refusal is not null) return refusal.Reason;
						}
						// The `operations` revision is captured before acting, so the throttle
						// check after the switch can tell whether the throttle changed operations
						// state.
						var operationsRevision = operations?.Capture().Revision;
						operations?.CaptureState();
						// A throttle goes through `operations` when it exists, and the `??` falls
						// back to `engine.SetThrottle` otherwise.
						var result = command.Action switch
						{
							"place" => engine.Place(command.TrainId!.Value, command.EdgeId!.Value, command.OffsetMm!.Value, command.Forward!.Value, command.LengthMm, null),
							"throttle" => operations?.Throttle(command.TrainId!.Value, command.SpeedStep!.Value, command.Forward!.Value, command.EngineerJobId, command.EngineerAssignmentGeneration)
								?? engine.SetThrottle(command.TrainId!.Value, command.SpeedStep!.Value, command.Forward!.Value, null, null),
							"restricted-report" => engine.ReportRestrictedVisibility(command.TrainId!.Value, operatorId, command.RestrictedReport),
							_ => engine.Stop(command.TrainId)
						};
						if (result.Success)
						{
							if (command.Action == "place")
							{
								OperatorPlacedLocked(command.TrainId);
								RelocatedForLapsLocked(command.TrainId);
							}
							if (command.Action is "place" or "stop") operations?.HumanTakeover(command.TrainId);
							if (command.Action != "restricted-report") schedules?.HumanTakeover(command.TrainId);
							revision = checked(revision + 1);
							ObserveSpeedWarnings(Now());
						}
						// Even a failed throttle is saved if it moved the `operations` revision,
						// and its reason is kept for after the save.
						if (command.Action == "throttle" && operations is { } current && current.Capture().Revision != operationsRevision)
						{
							saveAfterThrottle = true;
							throttleReason = result.Reason;
						}
						else
						{
							return result.Reason;
						}
					}
				}
				// A save error takes precedence, and the throttle's own reason is returned only
				// when the save succeeds.
				if (saveAfterThrottle) return await SaveCoreAsync(false, false).ConfigureAwait(false) ?? throttleReason;
				if (saveAfterLap) return await SaveCoreAsync(false, false).ConfigureAwait(false);
				switch (command.Action)
				{
					case "pause":
						// The scheduler is paused outside the lock, and the session state is
						// changed only afterward.
						await scheduler.PauseAsync().ConfigureAwait(false);
						lock (gate)
						{
							schedules?.Pause();
							operations?.Pause(true);
							engine.PauseAllMotion();
							status = "paused";
							revision++;
							ObserveSpeedWarnings(Now());
						}
						return await SaveCoreAsync(false, false).ConfigureAwait(false);
					case "resume":
						lock (gate)
						{
							if (status != "paused") return "simulation_not_paused";
							// Resuming is blocked while automation still needs an episode save.
							if (automation?.EpisodeSavePending ?? false) return "episode_context_save_required";
							schedules?.ResumeSession();
							operations?.Pause(false);
							status = "running";
							reason = null;
							revision++;
						}
						// The status is already "running" here; if the scheduler fails to resume,
						// `Hold` is applied under the lock and the failure is reported.
						try
						{
							await scheduler.ResumeAsync().ConfigureAwait(false);
						}
						catch
						{
							lock (gate) Hold("simulation_resume_failed");
							return "simulation_resume_failed";
						}
						return null;
					case "save":
						return await SaveCoreAsync(false, false).ConfigureAwait(false);
					case "train-symbol":
						lock (gate)
						{
							// Symbol changes are refused while the session is starting or ending.
							if (status is "ending" or "starting") return "simulation_session_ended";
							var symbolError = engine.SetSymbol(command.TrainId!.Value, TrainSymbolProtocol.Normalize(command.Symbol));
							if (symbolError != null) return symbolError;
							revision = checked(revision + 1);
						}
						return await SaveCoreAsync(false, false).ConfigureAwait(false);
					case "place-starting-positions":
						return await PlaceStartingPositionsAsync().ConfigureAwait(false);
					case "place-first-train":
						return await PlaceFirstTrainAsync().ConfigureAwait(false);
					case "end":
						return await EndCoreAsync().ConfigureAwait(false);
					default:
						return "simulation_command_invalid";
				}
			}
			finally
			{
				lifecycle.Release();
			}
		}
		finally
		{
			span.Dispose();
		}
	}
}
