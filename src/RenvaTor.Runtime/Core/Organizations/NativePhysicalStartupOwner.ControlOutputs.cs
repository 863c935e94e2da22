/*
 * Writes queued control outputs to the layout hardware one at a time and runs the stretch-test
 * proofs that confirm shunting steps. A single worker drains the control output queue under
 * `gate`. Each item becomes a lamp write, a turnout throw, a micro node accessory pulse or an
 * accessory output, and its refusal or success is recorded in `world`. Coupling proofs run one
 * worker per step. They wait for the observation pass that was current when they started, then
 * drive proof trains through `DriveProofAsync`, `StandAsync` and `UntilProofAsync`, which wait on
 * successive `observationPassed` tasks. Changes to the world are made under `mutation`, then
 * `worldObservation`, then `gate`, taken in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
   /// <summary>
   /// The worker takes one item per loop under `gate` and performs the hardware write outside the
   /// lock. On every exit path it sets `controlOutputWorker` to null, which marks that no worker is
   /// running.
   /// </summary>
   private async Task RunPhysicalControlOutputsAsync()
   {
      using var live = NativePhysicalPassScope.Live("control outputs are written as commands on their own worker");
      while (true)
      {
         NativePhysicalAutomationRuntime.ControlOutputRequest work;
         Func<string?> authorization;
         lock (gate)
         {
            // Once released, any work still queued is discarded rather than written.
            if (controlOutputWork.Count == 0 || released)
            {
               controlOutputWork.Clear();
               controlOutputWorker = null;
               return;
            }
            // A hold stops the worker without dequeuing. The head item is recorded with the hold
            // as its refusal and stays queued, unless recording throws, in which case the whole
            // queue is dropped.
            var hold = ControlOutputHold();
            if (hold is not null)
            {
               try { world.RecordControlOutput(controlOutputWork.Peek().ControlId, hold); }
               catch (InvalidOperationException) { controlOutputWork.Clear(); }
               controlOutputWorker = null;
               return;
            }
            // The authorization delegate is read under the same lock as the dequeue, so each write
            // uses the delegate in force when its item was taken.
            work = controlOutputWork.Dequeue();
            authorization = controlAuthorization;
         }
         string? refusal = null;
         // Lamp work is recorded through `RecordLampOutput` and never reaches the turnout, micro
         // node or accessory branches below.
         if (work.Lamp is { } lamp)
         {
            refusal = await WriteLampAsync(lamp, authorization).ConfigureAwait(false);
            try { world.RecordLampOutput(work.ControlId, refusal); }
            catch (InvalidOperationException)
            {
               // A failure to record ends the worker and discards all remaining work, including
               // lamps and outputs queued after this one.
               lock (gate) { controlOutputWork.Clear(); controlOutputWorker = null; return; }
            }
            continue;
         }
         if (work.Output.Turnout is { } point)
         {
            // Released turnout work is skipped without sending anything and without recording a
            // result for its control.
            if (work.Released) continue;
            // When `For` yields no position, `ThrowControlTurnoutAsync` returns null and the
            // output is recorded as written with no refusal.
            try { refusal = await ThrowControlTurnoutAsync(point, work.Output.For(work.IsOn)).ConfigureAwait(false); }
            catch (OperationCanceledException) { refusal = "hardware_command_cancelled"; }
            catch (InvalidOperationException ex) { refusal = ex.Message; }
         }
         else if (work.Output.MicroNode is { } microNode)
         {
            try
            {
               // The pulse is thrown only when the output's position is `Reverse`. `Normal` or no
               // position both send the closed state.
               var dispatch = await hardware.DispatchMicroNodeAccessoryAsync(
                  lease,
                  microNode,
                  work.Output.For(work.IsOn) == TurnoutPosition.Reverse,
                  () => authorization?.Invoke(),
                  observationStop.Token).ConfigureAwait(false);
               refusal = dispatch.PulseOn.Accepted
                  ? null
                  : dispatch.PulseOn.Reason ?? "control_output_refused";
            }
            catch (OperationCanceledException) { refusal = "hardware_command_cancelled"; }
            catch (InvalidOperationException ex) { refusal = ex.Message; }
         }
         else
         {
            // An output with no connection of its own falls back to the single enabled
            // turnout-capable connection. Zero or several candidates give the unresolved refusal.
            var connection = ResolveControlConnection(work.Output);
            if (connection is null)
            {
               refusal = ControlOutputConnectionUnresolved;
            }
            else
            {
               try
               {
                  // Attempts run from 0 to `MaximumBusyRetries`, so a wire that stays busy is sent
                  // at most `MaximumBusyRetries` + 1 times. Any refusal other than `WireBusy`
                  // stops at once.
                  for (var attempt = 0; ; attempt++)
                  {
                     var dispatch = await hardware.DispatchAccessoryOutputAsync(
                        lease,
                        connection.Value,
                        work.Output.Address,
                        work.Output.For(work.IsOn) ?? TurnoutPosition.Normal,
                        () => authorization?.Invoke(),
                        observationStop.Token).ConfigureAwait(false);
                     refusal = dispatch.PulseOn.Accepted
                        ? null
                        : dispatch.PulseOn.Reason ?? "control_output_refused";
                     if (refusal is not WireBusy || attempt >= MaximumBusyRetries) break;
                     // The delay honours `observationStop`, so a shutdown during a retry lands in
                     // the cancellation catch and is recorded as cancelled.
                     await Task.Delay(BusyRetryDelay, observationStop.Token).ConfigureAwait(false);
                  }
               }
               catch (OperationCanceledException) { refusal = "hardware_command_cancelled"; }
               catch (InvalidOperationException ex) { refusal = ex.Message; }
            }
         }
         // A null refusal records the output as written. Any other value records the reason it was
         // refused.
         try { world.RecordControlOutput(work.ControlId, refusal); }
         catch (InvalidOperationException)
         {
            lock (gate) { controlOutputWork.Clear(); controlOutputWorker = null; return; }
         }
      }
   }

   /// <summary>Throws one configured turnout to the position a control
   /// output asks for, through the same point dispatch an operator uses,
   /// under the layout mutation and as the pending dispatch.</summary>
   private async Task<string?> ThrowControlTurnoutAsync(TurnoutIdentity point, TurnoutPosition? output)
   {
      // No requested position means there is nothing to throw, and this is not a refusal.
      if (output is not { } requested) return null;
      if (!TurnoutDefinitions.TryGetValue(point, out var definition))
         return "native_physical_turnout_unknown";
      // The configured wiring maps the requested position to the one actually driven, with
      // standard wiring when none is configured. Any result other than `Normal` or `Reverse`
      // counts as unwired.
      var position = (definition.Control?.Wiring ?? TurnoutWiring.Standard).Logical(requested);
      if (position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
         return ControlOutputTurnoutUnwired;
      // `mutation` is taken before the `try`, so a cancelled wait leaves nothing to release. Once
      // taken, it is held until the dispatch finishes.
      await mutation.WaitAsync(observationStop.Token).ConfigureAwait(false);
      // `done` is published as `dispatchPending` so other code can await this dispatch. The linked
      // `stop` source lets `dispatchStop` cancel this dispatch alone, without stopping
      // observation.
      var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      using var stop = CancellationTokenSource.CreateLinkedTokenSource(observationStop.Token);
      try
      {
         lock (gate)
         {
            // Release and hold are checked again here because either may have changed while
            // waiting for `mutation`.
            if (released) return "native_physical_startup_released";
            var hold = ControlOutputHold();
            if (hold is not null) return hold;
            dispatchStop = stop;
            dispatchPending = done.Task;
         }
         return await SetPhysicalPointAsync(
            new PhysicalDispatchRequest(
               ScheduleStartup(),
               DispatchSnapshot().Revision,
               point.ToString(),
               null,
               position.ToString(),
               null),
            stop.Token,
            null,
            null,
            null,
            null,
            null).ConfigureAwait(false);
      }
      finally
      {
         lock (gate)
         {
            // The slots are cleared only if they still hold this dispatch, so a later dispatch's
            // entries are not wiped.
            if (dispatchPending == done.Task)
            {
               dispatchPending = null;
               dispatchStop = null;
            }
         }
         // `done` completes on every path, including the early returns, so nothing awaiting
         // `dispatchPending` is left waiting.
         done.TrySetResult();
         mutation.Release();
      }
   }

   /// <summary>Writes every lamp write in order, through the lamp's micro
   /// node or its resolved connection; the first refusal ends the lamp.
   /// A busy wire is retried after a short delay.</summary>
   private async Task<string?> WriteLampAsync(
      NativePhysicalAutomationRuntime.LampOutputWork lamp,
      Func<string?> authorization)
   {
      // On the micro node path each write is sent once, in order, with no busy retry. The first
      // refusal or exception ends the lamp.
      if (lamp.MicroNode is { } microNode)
      {
         foreach (var write in lamp.Writes)
         {
            try
            {
               var dispatch = await hardware.DispatchMicroNodeAccessoryAsync(
                  lease,
                  microNode,
                  write.Thrown,
                  () => authorization?.Invoke(),
                  observationStop.Token).ConfigureAwait(false);
               if (!dispatch.PulseOn.Accepted)
                  return dispatch.PulseOn.Reason ?? "control_lamp_output_refused";
            }
            catch (OperationCanceledException) { return "hardware_command_cancelled"; }
            catch (InvalidOperationException ex) { return ex.Message; }
         }
         return null;
      }
      // A lamp with no micro node needs a resolved connection before any write is sent.
      var connection = ResolveControlConnection(lamp.ConnectionId);
      if (connection is null) return ControlOutputConnectionUnresolved;
      foreach (var write in lamp.Writes)
      {
         string? refusal;
         try
         {
            for (var attempt = 0; ; attempt++)
            {
               // Signal head lamps go out as signal output commands. Other lamps go out as
               // accessory outputs, with `Thrown` mapped to `Reverse` and not thrown to `Normal`.
               if (lamp.Kind == AutomationDefinitions.LampOutputKind.SignalHead)
               {
                  // The send callback `send => send()` invokes the send immediately.
                  var result = await hardware.DispatchSignalOutputAsync(
                     lease,
                     new NativeSignalOutputCommand(connection.Value, write.Address, write.Thrown, false),
                     send => send(),
                     () => authorization?.Invoke(),
                     observationStop.Token).ConfigureAwait(false);
                  refusal = result.Accepted
                     ? null
                     : result.Reason ?? "control_lamp_output_refused";
               }
               else
               {
                  var dispatch = await hardware.DispatchAccessoryOutputAsync(
                     lease,
                     connection.Value,
                     write.Address,
                     write.Thrown ? TurnoutPosition.Reverse : TurnoutPosition.Normal,
                     () => authorization?.Invoke(),
                     observationStop.Token).ConfigureAwait(false);
                  refusal = dispatch.PulseOn.Accepted
                     ? null
                     : dispatch.PulseOn.Reason ?? "control_lamp_output_refused";
               }
               if (refusal is not WireBusy || attempt >= MaximumBusyRetries) break;
               await Task.Delay(BusyRetryDelay, observationStop.Token).ConfigureAwait(false);
            }
         }
         catch (OperationCanceledException) { refusal = "hardware_command_cancelled"; }
         catch (InvalidOperationException ex) { refusal = ex.Message; }
         // The first refused write ends the lamp, and later writes are not sent.
         if (refusal is not null) return refusal;
      }
      // Null is returned when every write was accepted, which includes a lamp with no writes.
      return null;
   }

   private Guid? ResolveControlConnection(AutomationDefinitions.ControlOutput output) =>
      ResolveControlConnection(output.ConnectionId);

   /// <summary>The named connection, or else the single enabled
   /// connection that can control turnouts; null when there is none or
   /// more than one.</summary>
   private Guid? ResolveControlConnection(Guid? connectionId)
   {
      // A named connection is returned as given, without checking it against the configuration.
      if (connectionId is { } named) return named;
      // Candidates are enabled, turnout-capable rows whose id parses to a non-empty GUID.
      // Duplicate ids count once.
      var candidates = input.Definition.HardwareConfiguration.Connections
         .Where(row => row.IsEnabled && row.CanTurnoutControl &&
            Guid.TryParse(row.ConnectionId, out var parsed) && parsed != Guid.Empty)
         .Select(row => Guid.Parse(row.ConnectionId))
         .Distinct()
         .ToArray();
      // For example, no candidates gives null, one gives that id, and two distinct ids give null.
      return candidates.Length == 1 ? candidates[0] : null;
   }

   /// <summary>
   /// The rules are built from `input` on first use and then reused.
   /// </summary>
   private NativeCouplingProofRules CouplingProofRules =>
      couplingProofRules ??= new NativeCouplingProofRules(input);

   /// <summary>A refusal because the evidence a command was admitted on changed before it
   /// committed (restricted-speed proof, civil-speed event observation or generation, automation tick). Such a
   /// command is sent again after the next observation pass instead of stopping the work.</summary>
   private static bool StaleProofRefusal(string? reason) =>
      reason is "restricted_evidence_changed"
         or "civil_speed_event_observation_changed" or "civil_speed_event_changed"
         or "physical_automation_tick_stale";

   /// <summary>Starts a proof worker for every requested shunting step not
   /// already being proven. An uncouple step whose train is under control
   /// waits until that train is stopped with at most speed step 1 applied.
   /// Each worker begins once the current observation pass ends.</summary>
   private void StartCouplingProofsLocked()
   {
      // Callers hold `gate`. A step that is skipped here is considered again on the next call.
      foreach (var step in world.ShuntingProofRequests())
      {
         if (couplingProofWorkers.ContainsKey(step.Id)) continue;
         // `&&` binds tighter than `||`, so the stopped check applies only to an uncouple step
         // whose train is under control. Couple steps, and uncouples of uncontrolled trains, start
         // at once.
         if (step.Kind != "uncouple" || !controls.TryGetValue(step.TrainId, out var own)
            || PhysicalTrainStopped(own) && own.Applied <= 1)
         {
            world.StartShuntingProof(step.Id);
            // The pass task is read before the worker starts, so the worker waits for the end of
            // the pass in progress, not a later one.
            var passEnd = Volatile.Read(ref observationPassed).Task;
            // The worker is keyed by step id, which keeps a step from getting a second worker
            // until the first one removes itself.
            couplingProofWorkers[step.Id] = Task.Run(() => RunCouplingProofAsync(step.Id, passEnd));
         }
      }
   }

   internal Task DrainCouplingProofsForTests()
   {
      // The worker set is taken under `gate`, so workers started after this call are not awaited.
      lock (gate) return Task.WhenAll(couplingProofWorkers.Values.ToArray());
   }

   /// <summary>Runs one step's proof after the given observation pass
   /// ends. When the proof returns a fallback reason, or is stopped, the
   /// step falls back to that reason, and a proof train that was in hand is
   /// stopped; the worker then leaves the table.</summary>
   private async Task RunCouplingProofAsync(Guid stepId, Task passEnd)
   {
      using var live = NativePhysicalPassScope.Live("a stretch test drives as the operator's hand does");
      string? reason;
      Guid? trainId = null;
      try
      {
         // If this wait or `TryProveStepAsync` throws, `trainId` stays null, so the catches below
         // fall back without stopping any train.
         await passEnd.WaitAsync(observationStop.Token).ConfigureAwait(false);
         (reason, trainId) = await TryProveStepAsync(stepId, observationStop.Token).ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
         // Cancellation by `observationStop` falls back with the stopped reason.
         reason = "automation_step_proof_stopped";
      }
      catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
      {
         RuntimeTrace.Write(
            $"automation step {stepId:D} stretch test stopped: {ex.GetType().Name} {RuntimeTrace.Bounded(ex.Message)}");
         reason = "automation_step_proof_stopped";
      }
      // On a fallback the proof train is stopped; a failure of that stop
      // is not reported again.
      if (reason is not null && trainId is { } stopped)
      {
         // The stop drive has no deadline, so a stale or settling refusal is not retried.
         try { await DriveProofAsync(stopped, 0).ConfigureAwait(false); }
         catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException
            or OperationCanceledException) { }
      }
      lock (gate)
      {
         // The close-in distance is cleared whether the proof succeeded or fell back.
         if (reason is not null) world.FallBackShuntingStep(stepId, reason);
         if (trainId is { } held &&
            controls.TryGetValue(held, out var control))
            control.CouplingProofCloseInMm = null;
         // Removing the entry lets a later `StartCouplingProofsLocked` start a new worker for this
         // step.
         couplingProofWorkers.Remove(stepId);
      }
   }

   private async Task<string?> MakeProvenChangeAsync(
      NativePhysicalWorld.PhysicalShuntingStep step,
      NativePhysicalPositionEstimate before,
      PhysicalFreightPosition? joinHead)
   {
      // The order is `mutation`, then `worldObservation`, then `gate`, and the `finally` blocks
      // release them in reverse.
      await mutation.WaitAsync(observationStop.Token).ConfigureAwait(false);
      try
      {
         await worldObservation.WaitAsync(observationStop.Token).ConfigureAwait(false);
         try
         {
            TrainCompositionOutcome? joined = null;
            {
               lock (gate)
               {
                  RequireAvailable();
                  RequireSource();
                  RequireResetStopped();
                  // If the train's control has ended or the step is no longer being proved, the
                  // change is not made.
                  if (!controls.TryGetValue(step.TrainId, out var item) ||
                     world.ProvingShuntingStep(step.Id) is null)
                     return "automation_step_proof_stopped";
                  var actorId = item.Actor;
                  // An uncouple confirms a split. Any other kind confirms a join, which may report
                  // the resulting composition in `joined`.
                  var grounded = step.Kind == "uncouple"
                     ? ConfirmShuntingSplitLocked(step, actorId, before)
                     : ConfirmShuntingJoinLocked(step, actorId, out joined, joinHead);
                  // A non-null result means the change was not made. If the step has already left
                  // proving, null is returned and no fallback follows; otherwise the step falls
                  // back as stopped.
                  if (grounded is not null)
                  {
                     RuntimeTrace.Write(
                        $"automation step {step.Id:D} proven but not made: {grounded}");
                     return world.ProvingShuntingStep(step.Id) is null
                        ? null
                        : "automation_step_proof_stopped";
                  }
                  RuntimeTrace.Write(
                     $"automation step {step.Id:D} {(step.Kind == "couple"
                        ? "join"
                        : "split")} proven by the stretch test and made");
               }
            }
            // The world is saved outside `gate` but still under `mutation` and `worldObservation`.
            await SaveObservedWorldAsync().ConfigureAwait(false);
            lock (gate)
               if (joined is not null)
               {
                  // After a join, control ends for the step's train, for any absorbed train, and
                  // for the resulting train when its id differs.
                  EndCompositionControlLocked(step.TrainId);
                  if (joined.AbsorbedTrainId is { } absorbed)
                     EndCompositionControlLocked(absorbed);
                  if (joined.TrainId != step.TrainId)
                     EndCompositionControlLocked(joined.TrainId);
               }
            return null;
         }
         finally
         {
            worldObservation.Release();
         }
      }
      finally
      {
         mutation.Release();
      }
   }

   /// <summary>Sends a drive command for a proof train at the given speed
   /// step, in the given direction or the train's own. A stale or settling
   /// refusal is retried after the next observation pass while a deadline
   /// is set and not yet passed; any other refusal is returned.</summary>
   private async Task<string?> DriveProofAsync(
      Guid trainId,
      int speedStep,
      bool? forward = null,
      DateTimeOffset? deadline = null)
   {
      while (true)
      {
         Guid actor;
         bool down;
         Task wait;
         lock (gate)
         {
            if (!controls.TryGetValue(trainId, out var control))
               return "native_physical_control_claim_required";
            actor = control.Actor;
            // An explicit direction overrides the train's current one.
            down = forward ?? control.Forward;
         }
         var response = await CommandControlAsync(
            new PhysicalControlRequest(
               ScheduleStartup(),
               trainId,
               speedStep,
               null,
               down),
            "/api/v1/organization-files/physical-control/drive",
            actor,
            observationStop.Token,
            null,
            null,
            false,
            null,
            false,
            null,
            null,
            null,
            null,
            false,
            null,
            false,
            speedStep > 1).ConfigureAwait(false);
         if (response.Success) return null;
         var reason = response.ErrorMessage ?? "native_physical_control_unavailable";
         lock (gate)
         {
            // A retry needs three things: a stale-proof or settling refusal, a deadline, and a
            // current time before that deadline. Without a deadline, every refusal is returned and
            // traced.
            if ((StaleProofRefusal(reason) ||
                  reason == "native_physical_manual_block_settling") &&
               deadline is { } limit && OwnerNow() < limit)
            {
               // The next pass task is read under `gate`, and the command is sent again once that
               // pass ends.
               wait = Volatile.Read(ref observationPassed).Task;
            }
            else
            {
               RuntimeTrace.Write(
                  $"stretch test drive of train {trainId:D} at step {speedStep} refused: {RuntimeTrace.Bounded(reason)}");
               return reason;
            }
         }
         // A stop of observation surfaces here as `OperationCanceledException` to the caller.
         await wait.WaitAsync(observationStop.Token).ConfigureAwait(false);
      }
   }

   /// <summary>Stops a proof train and waits until it is observed stopped
   /// with at most speed step 1 applied.</summary>
   private async Task<string?> StandAsync(Guid trainId, DateTimeOffset deadline)
   {
      // Any drive refusal is reported as the step being stopped, not by its own reason.
      if (await DriveProofAsync(trainId, 0, deadline: deadline).ConfigureAwait(false) is not null)
         return "automation_step_proof_stopped";
      // `UntilProofAsync` returns null only on timeout, so null maps to the timeout reason and any
      // other result means the train stands.
      return await UntilProofAsync(trainId, deadline, control =>
         control.Applied <= 1 && PhysicalTrainStopped(control))
         .ConfigureAwait(false) is null
            ? "automation_step_proof_timeout"
            : null;
   }

   /// <summary>Whether the train asked for more than step 1, has at most
   /// step 1 applied, and names a reason.</summary>
   private static bool Held(PhysicalTrainControl control) =>
      control.Applied <= 1 &&
      control.Requested > 1 &&
      control.Reason is { Length: > 0 };

   /// <summary>Waits, under the proof's deadline, until the train's own
   /// decision satisfies the supplied statement; null means the deadline
   /// passed, and a vanished claim throws its own name.</summary>
   private async Task<string?> UntilProofAsync(
      Guid trainId,
      DateTimeOffset deadline,
      Func<PhysicalTrainControl, bool> ready)
   {
      // `ready` is checked before the deadline, so a train that becomes ready exactly at the
      // deadline still counts.
      while (true)
      {
         Task wait;
         lock (gate)
         {
            if (!controls.TryGetValue(trainId, out var control))
               throw new InvalidOperationException("native_physical_control_claim_required");
            // A missing reason becomes "", which keeps null reserved for the deadline passing.
            if (ready(control)) return control.Reason ?? "";
            if (OwnerNow() >= deadline) return null;
            // Each loop waits for the next observation pass end before checking the train again.
            wait = Volatile.Read(ref observationPassed).Task;
         }
         await wait.WaitAsync(observationStop.Token).ConfigureAwait(false);
      }
   }

   /// <summary>
   /// Exposes the scope of the session lease this owner dispatches hardware commands under.
   /// </summary>
   internal NativeSessionScope Scope => lease.Scope;

   /// <summary>
   /// Exposes the physical world this owner records outputs and shunting steps in.
   /// </summary>
   internal NativePhysicalWorld PhysicalWorld => world;
}
