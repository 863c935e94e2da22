/*
 * Handles train-level commands for a simulation session that is running or paused: episode
 * refresh, first-train placement, formation, freight, inspection and mechanic edits, lap counting,
 * and the movement inputs read by other components. Operator edits share one pattern. They take
 * the lifecycle semaphore without waiting, then validate and apply the change under the gate lock
 * and bump revision. The lock is then released while SaveCoreAsync is awaited, and a fresh
 * snapshot is captured under the lock again. Failures come back as string codes rather than
 * exceptions. Lap state is read from and written to the operational JSON under the
 * "nativeLapCounters" key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NCrontab;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationSession : ISimulationTickProgram, IAsyncDisposable
{
    internal async Task<string?> RefreshEpisodeAsync(RenvaTor.Runtime.Contracts.EpisodeContextSnapshot next)
    {
        // Unlike the operator edits below, this waits for the lifecycle semaphore instead of
        // refusing with "simulation_busy".
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                // The lease must be renewed for this session and generation, and an automation
                // must exist, before any episode can be applied.
                if (!scopeCurrent() || !authority.Renew(sessionId, leaseGeneration).Accepted ||
                    status is not ("running" or "paused") || automation is null)
                    return "episode_runtime_unavailable";
                // A refresh may only replace the episode within the same era. A null captured
                // episode also counts as a mismatch, because its era is null.
                if (automation.CaptureEpisode()?.Context.Episode.EraCode != next.Context.Episode.EraCode)
                    return "episode_context_scope_changed";
            }
            // The scheduler pause is awaited, so it runs outside the gate; a lock statement cannot
            // span an await.
            await scheduler.PauseAsync().ConfigureAwait(false);
            lock (gate)
            {
                // Everything is checked again because the session may have ended or lost its lease
                // while the scheduler was pausing.
                if (!scopeCurrent() || !authority.Renew(sessionId, leaseGeneration).Accepted ||
                    status is not ("running" or "paused") || automation is null)
                    return "episode_runtime_unavailable";
                // Schedules, operations and engine motion are all halted and status set to
                // "paused" before the new episode is applied.
                schedules?.Pause();
                operations?.Pause(true);
                engine.PauseAllMotion();
                status = "paused";
                revision++;
                automation.ApplyEpisode(next);
            }
            return await SaveCoreAsync(false, false).ConfigureAwait(false);
        }
        catch (InvalidDataException error)
        {
            // An invalid episode or save surfaces its exception message as the refusal code.
            return error.Message;
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private async Task<string?> PlaceFirstTrainAsync()
    {
        string? refusal;
        lock (gate)
        {
            // An ended session reports its stored reason, falling back to a generic code.
            if (status is not ("running" or "paused")) return reason ?? "simulation_session_ended";
            var placement = engine.PlaceFirstTrain();
            if (placement.Status == "placed")
            {
                // A successful placement puts the train under human control, so operations and
                // schedules both hand it over.
                OperatorPlacedLocked(placement.TrainId);
                operations?.HumanTakeover(placement.TrainId!);
                schedules?.HumanTakeover(placement.TrainId!);
                ObserveSpeedWarnings(Now());
            }
            var facts = placement.TrainId is { } trainId ? engine.TrainFacts(trainId) : null;
            var name = facts is null ? null : Label(facts.Value.Name);
            var blockName = placement.BlockNodeId is { } blockId
                ? Label(engine.BlockDisplayName(blockId))
                : null;
            // A failure reason is only produced for "no_fit"; an unknown reason falls back to
            // "train_placement_unavailable".
            var blockFailure = placement.Status == "no_fit"
                ? TrainPlacementProtocol.Reason(placement.Reason) ?? "train_placement_unavailable"
                : null;
            // The report is stored even when placement is refused, so it is saved and can be read
            // back through CaptureFirstTrainLocked.
            firstTrain = new SimulationFirstTrainReport(
                placement.Status, placement.TrainId, name, placement.BlockNodeId, blockName,
                blockFailure, FirstTrainCopy.Message(
                    placement.Status, name, blockName, blockFailure));
            // Only "no_trains" and "no_fit" become refusals; "placed" and any other status return
            // null.
            refusal = placement.Status switch
            {
                "no_trains" => "simulation_first_train_no_trains",
                "no_fit" => "simulation_first_train_no_fit",
                _ => null
            };
            // Unlike the edits below, this increment is checked, so an overflow throws instead of
            // wrapping.
            revision = checked(revision + 1);
        }
        // A save error wins. The placement refusal is returned only when the save succeeded, so
        // "no_trains" plus a clean save yields "simulation_first_train_no_trains".
        return await SaveCoreAsync(false, false).ConfigureAwait(false) ?? refusal;
    }

    private SimulationFirstTrainReport? CaptureFirstTrainLocked() => firstTrain;

    internal async Task<(string?, SimulationFormationSnapshot?)> FormationAsync(SimulationSessionCommand command)
    {
        // A zero timeout returns false at once if another lifecycle operation holds the semaphore,
        // so concurrent commands are refused rather than queued.
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
            return ("simulation_busy", null);
        try
        {
            if (command.Formation is not { } request || command.TrainId is not { } trainId)
                return ("simulation_request_invalid", null);
            lock (gate)
            {
                if (disposed || command.SessionId != sessionId)
                    return ("simulation_session_changed", null);
                if (!scopeCurrent()) Hold("simulation_scope_changed");
                if (status is not ("running" or "paused"))
                    return (reason ?? "simulation_session_ended", null);
                // Reads return a page snapshot without bumping revision or saving.
                if (command.Action == "read-formation")
                {
                    var pageSnapshot = CaptureFormation(trainId, request);
                    return (pageSnapshot is null ? "simulation_train_unknown" : null, pageSnapshot);
                }
                if (command.Action != "save-formation")
                    return ("simulation_request_invalid", null);
                // The ownership test runs first, so the engine is never asked to change a train
                // that operations or an active schedule run still controls.
                var refusal = FormationRefusal(trainId) ?? engine.ChangeFormation(trainId, request);
                if (refusal is not null)
                    return (refusal, CaptureFormation(trainId, request));
                revision++;
            }
            // The save runs outside the gate; the snapshot is recaptured afterwards so it reflects
            // whatever state the save left.
            var error = await SaveCoreAsync(false, false).ConfigureAwait(false);
            lock (gate) return (error, CaptureFormation(trainId, request));
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private SimulationFormationSnapshot? CaptureFormation(Guid trainId, SimulationFormationRequest request) =>
        engine.CaptureFormation(sessionId, trainId, savedFormationRevision, request.Page, request.Search,
            FormationRefusal(trainId));

    private string? FormationRefusal(Guid trainId)
    {
        if (status is not ("running" or "paused"))
            return reason ?? "simulation_session_ended";
        // A train is owned if operations holds it, or if any schedule run for it is outside the
        // five terminal statuses. A run in "running" blocks edits, while a run in "completed" does
        // not.
        if ((operations?.OwnsTrain(trainId) ?? false) ||
            (schedules?.Capture().Runs.Any(row =>
                row.TrainId == trainId && row.Status is not ("completed" or "cancelled" or "taken-over" or
                    "failed" or "expired")) ?? false))
            return "simulation_formation_train_owned";
        return null;
    }

    internal async Task<(string?, SimulationFreightSnapshot?)> FreightAsync(SimulationSessionCommand command)
    {
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
            return ("simulation_busy", null);
        try
        {
            if (command.Freight is not { } request || command.TrainId is not { } trainId)
                return ("simulation_request_invalid", null);
            lock (gate)
            {
                if (disposed || command.SessionId != sessionId)
                    return ("simulation_session_changed", null);
                if (!scopeCurrent()) Hold("simulation_scope_changed");
                if (status is not ("running" or "paused"))
                    return (reason ?? "simulation_session_ended", null);
                if (command.Action == "read-freight")
                {
                    var snapshot = CaptureFreight(trainId);
                    return (snapshot is null ? "simulation_train_unknown" : null, snapshot);
                }
                // Freight edits accept only these two actions; anything else is invalid before the
                // engine is touched.
                if (command.Action is not ("setout-cars" or "pickup-cars"))
                    return ("simulation_request_invalid", null);
                // Freight is subject to the same ownership rule as formation edits.
                var refusal = FormationRefusal(trainId) ?? engine.ChangeFreight(
                    sessionId, operatorId, command.Action, trainId, request);
                if (refusal is not null) return (refusal, CaptureFreight(trainId));
                revision++;
            }
            var error = await SaveCoreAsync(false, false).ConfigureAwait(false);
            lock (gate) return (error, CaptureFreight(trainId));
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private SimulationFreightSnapshot? CaptureFreight(Guid trainId) =>
        engine.CaptureFreight(sessionId, trainId, savedFreightRevision,
            FormationRefusal(trainId));

    internal async Task<(string?, SimulationInspectionSnapshot?)> InspectionAsync(SimulationInspectionCommand command)
    {
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
            return ("simulation_busy", null);
        try
        {
            lock (gate)
            {
                if (disposed || command.SessionId != sessionId)
                    return ("simulation_session_changed", null);
                if (!scopeCurrent()) Hold("simulation_scope_changed");
                if (status is not ("running" or "paused"))
                    return (reason ?? "simulation_session_ended", null);
                // The command is validated only after the session checks, so a stale session
                // reports its own code first.
                if (!SimulationInspectionProtocol.ValidCommand(command))
                    return ("simulation_inspection_command_invalid", null);
                if (command.Action == "read")
                {
                    var inspection = engine.CaptureInspection(sessionId, command.TrainId, savedInspectionRevision, operatorId);
                    return (inspection is null ? "simulation_train_unknown" : null, inspection);
                }
                // Any non-read action that passes validation is handed to the engine, which
                // returns its own refusal or null.
                var refusal = engine.ChangeInspection(command, operatorId);
                if (refusal is not null)
                    return (refusal, engine.CaptureInspection(sessionId, command.TrainId, savedInspectionRevision, operatorId));
                revision++;
            }
            var error = await SaveCoreAsync(false, false).ConfigureAwait(false);
            lock (gate) return (error, engine.CaptureInspection(sessionId, command.TrainId, savedInspectionRevision, operatorId));
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private TrainLapCounter ReadLaps()
    {
        // A key that matches "nativeLapCounters" only when case is ignored is rejected, so a case
        // variant cannot coexist with or stand in for the real key.
        if (operationalData.Any(row => row.Key.Equals("nativeLapCounters", StringComparison.OrdinalIgnoreCase) &&
            row.Key != "nativeLapCounters"))
            throw new InvalidDataException("simulation_lap_state_invalid");
        TrainLapState? counters = null;
        if (operationalData.TryGetPropertyValue("nativeLapCounters", out var node))
        {
            // Any read failure is rethrown under one uniform code.
            try { counters = TrainLapCounter.Read(node, input.Definition.LayoutId); }
            catch (InvalidDataException) { throw new InvalidDataException("simulation_lap_state_invalid"); }
        }
        // The counter gets membership tests for the engine's current trains and the layout's
        // blocks.
        var trains = engine.Capture(false).Trains.Select(row => row.TrainId).ToHashSet();
        var blocks = input.Definition.Blocks.Select(row => row.BlockId).ToHashSet();
        return new TrainLapCounter(input.Definition.LayoutId, counters, trains.Contains, blocks.Contains);
    }

    private string? LapBlockName(Guid blockId)
    {
        // The name map is built once, on first use. GroupBy keeps the first name for each
        // duplicated node id, where ToDictionary alone would throw; unknown ids return null.
        lapBlockNames ??= input.Definition.Nodes.GroupBy(row => row.Id).ToDictionary(
            group => group.Key, group => group.First().Name);
        return lapBlockNames.GetValueOrDefault(blockId);
    }

    private string LapCommandLocked(SimulationSessionCommand command)
    {
        // Lap commands are refused for a missing train id or a train the engine does not currently
        // hold.
        if (command.TrainId is not { } trainId || !engine.Capture(false).Trains.Any(row => row.TrainId == trainId))
            return "lap_train_unknown";
        switch (command.Action)
        {
            case "lap-start":
            {
                // With no block hint, a Guid.Empty block means the train is not in any block, so
                // the lap cannot start.
                var position = engine.LapPosition(trainId, null);
                return position.BlockId != Guid.Empty
                    ? laps.Start(trainId, position.BlockId, position.EntryEdgeId)
                    : "lap_train_not_in_block";
            }
            case "lap-reset":
                return laps.Reset(trainId);
            case "lap-stop":
                return laps.Stop(trainId);
            default:
                return "simulation_command_invalid";
        }
    }

    private void ObserveLapsLocked(DateTimeOffset now)
    {
        // Nothing is done while no train is counting.
        if (laps.CountingTrains.Count == 0) return;
        // The loop runs over a copied array, so the counting set may change during Observe without
        // breaking the enumeration.
        foreach (var trainId in laps.CountingTrains.ToArray())
        {
            // The train's current lap block is passed to the engine as the block to measure
            // against.
            var position = engine.LapPosition(trainId, laps.LapBlock(trainId));
            laps.Observe(trainId, position.BlockId, position.EntryEdgeId, now);
        }
    }

    private void RelocatedForLapsLocked(Guid? trainId)
    {
        // Relocations only matter for trains whose laps are being counted.
        if (trainId is not { } movedTrain || !laps.IsCounting(movedTrain)) return;
        laps.Relocated(movedTrain, engine.LapPosition(movedTrain, null).BlockId);
    }

    private TrainLapObservation LapObservationLocked(Guid trainId) =>
        laps.Observation(trainId, LapBlockName);

    private static void WriteLaps(System.Text.Json.Nodes.JsonObject data, TrainLapState state)
    {
        // Sessions that never counted laps do not gain the key. Once the key exists it is always
        // overwritten, even with an empty state, so cleared counters replace the old ones.
        if (state.Trains.IsEmpty && !data.ContainsKey("nativeLapCounters")) return;
        data["nativeLapCounters"] = System.Text.Json.JsonSerializer.SerializeToNode(
            state, AccountProtocol.Json);
    }

    internal async Task<(string?, SimulationMechanicSnapshot?)> MechanicAsync(
        SimulationMechanicCommand command)
    {
        // Mechanic edits follow the same busy, validate, apply, save and recapture sequence as
        // inspection edits.
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
            return ("simulation_busy", null);
        try
        {
            lock (gate)
            {
                if (disposed || command.SessionId != sessionId)
                    return ("simulation_session_changed", null);
                if (!scopeCurrent()) Hold("simulation_scope_changed");
                if (status is not ("running" or "paused"))
                    return (reason ?? "simulation_session_ended", null);
                if (!SimulationMechanicProtocol.ValidCommand(command))
                    return ("simulation_mechanic_command_invalid", null);
                if (command.Action == "read")
                {
                    var mechanic = engine.CaptureMechanic(sessionId, command.TrainId, savedMechanicRevision, operatorId);
                    return (mechanic is null ? "simulation_train_unknown" : null, mechanic);
                }
                // The engine records the operator id with the change and returns a refusal code or
                // null.
                var refusal = engine.ChangeMechanic(command, operatorId);
                if (refusal is not null)
                    return (refusal, engine.CaptureMechanic(sessionId, command.TrainId, savedMechanicRevision, operatorId));
                revision++;
            }
            var error = await SaveCoreAsync(false, false).ConfigureAwait(false);
            // The snapshot is taken after the save, under the gate again.
            lock (gate) return (error, engine.CaptureMechanic(sessionId, command.TrainId, savedMechanicRevision, operatorId));
        }
        finally
        {
            lifecycle.Release();
        }
    }

    internal Action? FirstAdvanceObserved
    {
        // The observer is read and written under the gate, like the rest of the session state.
        get { lock (gate) return firstAdvance; }
        set { lock (gate) firstAdvance = value; }
    }

    private void ObserveFirstAdvanceLocked()
    {
        var observer = firstAdvance;
        // The observer fires only once the engine reports at least one advanced movement.
        if (observer is null || engine.AdvancedMovements == 0) return;
        // The observer is cleared before it is invoked, so it runs at most once, even if it
        // throws.
        firstAdvance = null;
        try { observer(); }
        catch (Exception error) { RuntimeTrace.Write("simulation first-advance observer failed: " + error.GetType().Name); }
    }

    /// <summary>
    /// One simulated train's movement inputs, read from one session snapshot: placement, requested
    /// and applied steps, the engine's hold while speed is asked for, the session's hold while it
    /// is not running, the drive refusal, and the governing civil and turnout limit.
    /// </summary>
    private TrainMovementInputs MovementInputsLocked(SimulationSessionSnapshot snapshot,
        SimulationTrainObservation train, Guid? viewer, DateTimeOffset at)
    {
        // The limit combines the civil speed with the turnout's maximum, when a turnout speed
        // exists.
        var limit = TrainMovementInputs.Limit(train.CivilSpeed, train.TurnoutSpeed?.MaximumSpeedMph);
        // A Guid.Empty head block is reported as null.
        var headBlock = engine.CaptureCurrentBlock(train.TrainId);
        // Steps 0 and 1 count as stopped, and the engine hold reason appears only while a step
        // above 1 is requested. A paused session with no reason reports
        // "simulation_session_paused".
        return new("simulation", snapshot.LayoutId, train.TrainId, train.Name, at)
        {
            Placed = train.EdgeId is not null,
            HeadBlockId = headBlock == Guid.Empty ? null : headBlock,
            RequestedStep = train.RequestedStep,
            AppliedStep = train.EffectiveStep,
            Moving = train.EffectiveStep > 1,
            HoldReason = train.RequestedStep > 1 ? train.HoldReason : null,
            SessionHold = snapshot.Status == "running" ? null : snapshot.Reason ?? "simulation_session_" + snapshot.Status,
            ViewerId = viewer,
            StopHold = train.DriveRefusal,
            LimitMph = limit.Mph,
            LimitVehicle = limit.Vehicle
        };
    }

    internal (string? Failure, TrainMovementInputs? Inputs) MovementInputs(
        Guid layoutId, Guid trainId, Guid? viewer)
    {
        lock (gate)
        {
            // Layout and disposal checks come before any capture, so a mismatch never reads train
            // state.
            var scope = MovementScope(layoutId); if (scope is not null) return (scope, null);
            var snapshot = Capture();
            // Trains are matched by id within the single captured snapshot.
            var train = snapshot.Trains.FirstOrDefault(train => train.TrainId == trainId);
            return train is null
                ? ("train_movement_train_unknown", null)
                : (null, MovementInputsLocked(snapshot, train, viewer, Now()));
        }
    }

    internal RuntimeRosterDefinition MovementRoster => input.Definition.Roster;

    internal (string? Failure, ImmutableArray<TrainMovementInputs> Inputs)
        MovementHealthInputs(Guid layoutId, Guid? viewer)
    {
        lock (gate)
        {
            var scope = MovementScope(layoutId);
            if (scope is not null) return (scope, ImmutableArray<TrainMovementInputs>.Empty);
            var snapshot = Capture();
            // One timestamp is shared by every train's inputs, so all rows describe the same
            // instant.
            var at = Now();
            return (null, ImmutableArray.ToImmutableArray(snapshot.Trains.Select(row =>
                MovementInputsLocked(snapshot, row, viewer, at))));
        }
    }

    private string? MovementScope(Guid layoutId)
    {
        // A disposed session is reported before the layout comparison.
        if (disposed) return "simulation_session_changed";
        return input.Definition.LayoutId == layoutId ? null : "layout_data_mismatch";
    }

    private string OperationsCapacityInput(System.Text.Json.Nodes.JsonObject data)
    {
        // Without the OperatingSession profile or an existing "nativeOperatingSession" slot, the
        // data is serialized unchanged.
        if (profile != "OperatingSession" &&
            data["nativeOperatingSession"] is null)
            return data.ToJsonString(AccountProtocol.Json);
        // Otherwise a deep clone has its slot replaced by a string of 1,048,576 spaces, so the
        // measured text includes that allowance while the caller's data stays untouched.
        var clone = (System.Text.Json.Nodes.JsonObject)data.DeepClone();
        clone["nativeOperatingSession"] = new string(' ', 1_048_576);
        return clone.ToJsonString(AccountProtocol.Json);
    }
}
