/*
 * Keeps each physical train's motion model and motion context in step with calibration, formation
 * and position, and turns speed-limit-only step reductions into drive commands that run on their
 * own flow. EnsureMotionModel rebuilds a train's model only when a composed identity changes or
 * its proof is no longer valid, and BindTrainMotion then ties that model to the calibration zone
 * ahead of the train's estimated position. When an evaluation lowers a train's step purely because
 * of speed limits, CaptureSpeedLimitReduction snapshots the retained drive request and
 * StartSpeedLimitReduction replays it at most once at a time per train. If that command fails, a
 * stop-train command follows, and the train is marked uncertain if that stop cannot be confirmed.
 * Shared train and control state is read and written under the gate lock, while the commands
 * themselves are awaited outside it.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Ports;
using RenvaTor.Runtime.Contracts;
using System.Diagnostics.CodeAnalysis;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Native physical runtime: resolves real organization objects, builds observation-shaped snapshots, and answers the field's
/// physical-control protocol through the same PREPARE, command-router, and journal path packaging uses.
/// </summary>
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    internal NativeDynamicCalibrationState? CaptureLiveDynamicCalibration()
    {
        // Stamped with the layout and the current world revision; null when no control calibration
        // is configured.
        lock (gate) return controlCalibration?.Capture(input.Definition.LayoutId, world.Capture().Revision);
    }

    private void EnsureMotionModel(PhysicalTrainControl train, NativePhysicalWorldSnapshot state)
    {
        // Without calibration or speed data nothing can be built, and any existing model and
        // context are left untouched.
        if (controlCalibration is null || controlSpeeds is null)
            return;
        var formation = NativeDynamicCalibrationFormation.Capture(
            input.Definition, state, train.Definition.TrainId, out var formationUnavailable);
        var calibration = controlCalibration.Capture(input.Definition.LayoutId, state.Revision);
        var baselineIdentity = NativeCalibrationBaselineIdentity.FromConsist(controlSpeeds, train.Definition);
        var matchingIdentity = formation is null ? "" : NativeTrainMotionContext.BuildMatchingIdentity(
            calibration.Profiles, formation.Hash, baselineIdentity: baselineIdentity);
        // Any change in train, formation hash or revision, matched profiles, profile generation or
        // baseline forces a rebuild; a missing formation contributes empty segments.
        var identity = string.Concat(
            train.Definition.TrainId.ToString("N"), "|",
            formation?.Hash, "|",
            formation?.Revision.ToString(), "|",
            matchingIdentity, "|",
            controlProfileGeneration.ToString(), "|",
            baselineIdentity);
        // Reuse needs all three conditions: same identity, a still-valid proof and a model
        // actually present.
        if (train.MotionIdentity == identity && train.MotionProof is { IsValid: true } && train.MotionModel is not null)
            return;
        // Retiring the old proof, issuing a new one and bumping the generation ties every context
        // built from here on to this rebuild only.
        train.MotionProof?.Retire();
        train.MotionProof = new();
        train.MotionIdentity = identity;
        train.MotionContextGeneration++;
        // An unresolved formation leaves no model, and the stored invalid context carries the
        // capture's reason or a default one.
        if (formation is null || formationUnavailable is not null)
        {
            train.MotionModel = null;
            train.MotionContext = NativeTrainMotionContext.Invalid(
                train.Definition.TrainId, train.MotionProof,
                formationUnavailable ?? "simulation_conductor_consist_unresolved", train.MotionContextGeneration);
            return;
        }
        var ceiling = NativeTrainMotionContext.Ceiling(train.Definition, controlSpeeds);
        // Profiles for this formation that look implausible against the train's ceiling are only
        // noted; the model below still receives every profile.
        foreach (var profile in calibration.Profiles.Where(row => row.FormationHash == formation.Hash &&
                 !NativeTrainMotionContext.Plausible(row, ceiling)))
            controlCalibration.NoteImplausibleProfile(train.Definition.TrainId, profile.FloorMmPerSec, ceiling);
        train.MotionModel = new NativeTrainMotionModel(
            train.Definition.TrainId, formation, calibration.Profiles, controlCalibrationZones,
            controlProfileGeneration, input.Definition.StaticCalibrations.SourceSha256, train.MotionProof,
            train.MotionContextGeneration, baselineIdentity);
    }

    private NativeTrainMotionContext BindTrainMotion(
        PhysicalTrainControl train, NativePhysicalWorldSnapshot state, NativePhysicalPositionEstimate position,
        bool evaluatedForward)
    {
        var model = train.MotionModel;
        // With no valid model or no speed or estimator services, the context stored by
        // EnsureMotionModel, possibly an invalid one, is returned unchanged.
        if (model is not { Proof.IsValid: true } || controlSpeeds is null || controlEstimator is null)
            return train.MotionContext;
        // A train reported inside a block binds without a zone.
        if (position.BlockId is not null)
            return NativeTrainMotionContext.Bind(
                model, null, evaluatedForward, train.Definition, controlSpeeds);
        bool selected = position.EstimatedSpeedStep > 1 && evaluatedForward == position.EstimatedForward
            ? position.EstimatedForward : evaluatedForward;
        // True when the chosen travel direction matches the edge's own forward direction.
        bool along = position.ForwardAlongEdge == selected;
        var turnouts = ControlPointPositions();
        // Looks ahead from the edge offset using current turnout positions to the next block, and
        // overwrites along with the direction relative to that block; a failure yields an invalid
        // context with the graph's reason or a track-end reason.
        if (!controlEstimator.Graph.TryOutgoingAnchor(
                position.EdgeId, position.OffsetMm, along, turnouts,
                out var blockId, out _, out along, out string? reason))
            return NativeTrainMotionContext.Invalid(
                train.Definition.TrainId, model.Proof, reason ?? "native_physical_manual_track_end",
                train.MotionContextGeneration);
        return NativeTrainMotionContext.Bind(
            model, NativeTrainMotion.SelectZone(model.Zones, blockId, along, input.Definition),
            evaluatedForward, train.Definition, controlSpeeds);
    }

    /// <summary>
    /// Replaces the command proof so holders of the old one can see it is no longer current.
    /// </summary>
    private void RetireStaleCommandAttempt(PhysicalTrainControl train)
    {
        train.CommandProof.Retire();
        train.CommandProof = new();
    }

    private static PhysicalControlMovementObservation? ProjectAttempt(
        NativeTrainMovementDecision? request, NativeTrainMovementDecision? candidate,
        NativePhysicalMovementAdmission? admission)
    {
        // Priority: a finally denied admission decision, then a candidate whose Rejected is true
        // or null, then the request, then any admission final decision. For example, a candidate
        // with Rejected false and a null request falls through to admission?.FinalDecision.
        var selected = admission is { FinalDenialReason: not null, FinalDecision: not null }
            ? admission.FinalDecision
            : candidate is { Rejected: not false } ? candidate : request ?? admission?.FinalDecision;
        var facts = selected?.Facts;
        if (facts is null)
            return null;
        // Each evidence row is reduced to its reason, or its value text, and empty strings are
        // dropped.
        var evidence = selected!.Evidence.Select(row => row.Reason ?? row.Value.ToString() ?? "")
            .Where(row => row.Length > 0)
            .ToImmutableArray();
        return new(
            selected.Rejected, selected.Reason, facts.Phase.ToString(), facts.ReevaluationCause,
            facts.ProjectedSpeedMph, facts.ProjectedSpeedProvenance?.ToString(), facts.BlockId,
            facts.BlockRelation.ToString(), facts.BlockSpeedLimitMph, facts.CurrentBlockId,
            facts.LengthMm, facts.LengthSource?.ToString(), facts.RequestedSpeedStep,
            facts.CandidateSpeedStep, facts.PreviousAcknowledgedSpeedStep,
            facts.SelectedRuleSourceDigest, evidence);
    }

    /// <summary>
    /// Precedence is Phone, then Automation, then Schedule, then Cab or Human; a schedule run with
    /// no matching entry in scheduleRuns still counts as Schedule.
    /// </summary>
    private string CommandOrigin(NativeDelegatedCommandContext? origin, bool cabOrigin, Guid? scheduleRun)
    {
        if (origin is { PhoneOrigin: true })
            return "Phone";
        if (scheduleRun is { } run && scheduleRuns.GetValueOrDefault(run)?.AutomationInvocation is not null)
            return "Automation";
        if (scheduleRun.HasValue)
            return "Schedule";
        return cabOrigin ? "Cab" : "Human";
    }

    /// <summary>
    /// The first call adopts the current source tenure and its proof; later calls pass only if the
    /// same tenure object is captured again and the stored proof is still valid and still that
    /// tenure's proof.
    /// </summary>
    private bool TryAdmitCommandSource(
        ref RuntimeSourceAdmission? runtimeSource, ref SourceTenureProof? runtimeSourceProof, out string? refusal)
    {
        refusal = null;
        var current = files.CaptureRuntimeSourceTenure(input);
        if (current is null)
        {
            refusal = "native_physical_source_changed";
            return false;
        }
        if (runtimeSource is null)
        {
            runtimeSource = current;
            runtimeSourceProof = current.Proof;
            return true;
        }
        if (ReferenceEquals(runtimeSource, current) && runtimeSourceProof is { IsValid: true } proof &&
            ReferenceEquals(runtimeSource.Proof, proof))
            return true;
        refusal = "native_physical_source_changed";
        return false;
    }

    private RetainedSpeedLimitReduction? CaptureSpeedLimitReduction(
        PhysicalTrainControl train, NativePhysicalControlEvaluation evaluation)
    {
        // Applies only when no command is pending, a drive request is retained under a still-valid
        // intent, and speed limits alone explain the lower step.
        if (train.Pending is not null || train.RetainedDriveRequest is null || !train.IntentProof.IsValid ||
            !IsOnlyTrainSpeedLimitReduction(train, evaluation))
            return null;
        return new(
            train, train.RetainedDriveRequest, train.RetainedScheduleRun, train.RetainedCommandProtection,
            train.RetainedOrigin, train.IntentProof);
    }

    private bool IsOnlyTrainSpeedLimitReduction(PhysicalTrainControl train, NativePhysicalControlEvaluation evaluation)
    {
        // Rejects stops, positive blocks, steps of 1 or below, steps not below the applied one,
        // direction changes and a missing speed table.
        if (evaluation.BlocksPositive || evaluation.Safety.RequiresStop || evaluation.AllowedStep <= 1 ||
            evaluation.AllowedStep >= train.Applied || evaluation.AllowedForward != train.Forward || controlSpeeds is null)
            return false;
        var request = evaluation.RequestSpeedLimit;
        // Both request and candidate limits apply together when both exist; a candidate limit
        // alone is ignored.
        var bound = request is not null && evaluation.CandidateSpeedLimit is { } candidate
            ? NativeTrainSpeedLimitDecision.Intersect(request, candidate) : request;
        var civil = evaluation.CivilSpeed;
        var turnout = evaluation.TurnoutSpeed;
        if (bound?.Matched != true && civil?.Matched != true && turnout?.Matched != true)
            return false;
        var refusal = SpeedLimitRefusal(train.Applied, train, bound, civil, turnout);
        // The applied step must be refused specifically for exceeding a limit, not for any other
        // reason.
        if (refusal is not ("train_speed_limit_rule_step_exceeded" or "train_speed_limit_rule_speed_exceeded" or
            "civil_speed_rule_speed_exceeded" or "turnout_speed_rule_speed_exceeded"))
            return false;
        // The first lower step the limits accept must be exactly the allowed step. Example:
        // Applied 10, AllowedStep 6; if 9, 8 and 7 are refused and 6 passes, the result is true,
        // but if 8 passes, something other than the limits lowered the step and the result is
        // false.
        for (int step = train.Applied - 1; step >= evaluation.AllowedStep; step--)
            if (SpeedLimitRefusal(step, train, bound, civil, turnout) is null)
                return step == evaluation.AllowedStep;
        return false;
    }

    /// <summary>
    /// The first refusal the speed limits give a step: the train speed-limit rule (by step, then
    /// by projected speed), then civil speed, then turnout speed. The projection is the lead
    /// locomotive's profile speed at that step in the train's direction; without a calibrated
    /// profile it is unknown, which a speed cap refuses as needing a projection.
    /// </summary>
    private string? SpeedLimitRefusal(int step, PhysicalTrainControl train,
        NativeTrainSpeedLimitDecision? bound, NativeCivilSpeedDecision? civil, NativeTurnoutSpeedDecision? turnout)
    {
        // Falls back to the position's locomotive when no current lead is found.
        Guid lead = CurrentLeadLocoId(train.Definition) ?? train.Position.LocomotiveId;
        decimal? projected = controlSpeeds?.ProfileScaleMph(lead, step, train.Forward) is { } mph
            ? (decimal)mph
            : null;
        return bound?.CandidateRefusal(step, projected)
            ?? civil?.CandidateRefusal(step, projected)
            ?? turnout?.CandidateRefusal(step, projected);
    }

    private Task StartSpeedLimitReduction(RetainedSpeedLimitReduction work)
    {
        // At most one reduction runs per train: a superseded intent or an unfinished earlier task
        // returns a completed task, and the new task is published under the gate before the worker
        // starts.
        using (NativePhysicalPassScope.Live("a speed limit reduction is a command on its own flow"))
        lock (gate)
        {
            if (!work.Intent.IsValid || !ReferenceEquals(work.Train.IntentProof, work.Intent) ||
                work.Train.SpeedLimitReductionTask is { IsCompleted: false })
                return Task.CompletedTask;
            // Asynchronous continuations keep awaiters from running inline inside the worker's
            // finally block.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            work.Train.SpeedLimitReductionTask = completion.Task;
            // The worker is not awaited here; callers observe it through the completion task
            // instead.
            _ = CompleteSpeedLimitReductionAsync(work, completion);
            return completion.Task;
        }
    }

    private async Task CompleteSpeedLimitReductionAsync(
        RetainedSpeedLimitReduction work, TaskCompletionSource completion)
    {
        using var live = NativePhysicalPassScope.Live("a speed limit reduction is a command on its own flow");
        try
        {
            // Hands over its own task so the worker can clear the train's slot only if that slot
            // still holds this reduction.
            await ApplySpeedLimitReductionAsync(work, completion.Task).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Trace.TraceError("Physical speed-limit worker fault. Train {0}; exception {1}.",
                work.Train.Definition.TrainId, ex.GetType().Name);
            // A fault escaping the worker leaves stop status unknown, so the train is marked
            // uncertain.
            MarkSpeedLimitStopUncertain(work, "native_physical_stop_unconfirmed");
        }
        finally
        {
            // Always signalled, so SpeedLimitReductionTask can never stay incomplete for ever.
            completion.TrySetResult();
        }
    }

    private async Task ApplySpeedLimitReductionAsync(RetainedSpeedLimitReduction work, Task ownedCompletion)
    {
        PhysicalControlResult result;
        try
        {
            // Replays the retained request; the protection callback refuses as soon as the intent
            // proof is invalidated, before the retained protection is consulted.
            result = await CommandControlAsync(
                work.Request, "/api/v1/organization-files/physical-control/drive", work.Train.Actor,
                observationStop.Token, work.ScheduleRun,
                () => !work.Intent.IsValid ? "native_physical_authority_changed" : work.Protection?.Invoke(),
                false, null, false, work.Origin, null, null, null, true, null, false, false).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or OperationCanceledException)
        {
            // Cancellation is reported as an authority change; invalid data keeps its own message.
            result = ControlRefused(ex is OperationCanceledException ? "native_physical_authority_changed" : ex.Message);
        }
        catch (Exception ex)
        {
            Trace.TraceError("Physical speed-limit reduction fault. Train {0}; exception {1}.",
                work.Train.Definition.TrainId, ex.GetType().Name);
            // An unexpected fault marks motion uncertain, and the stop path below still runs.
            lock (gate) work.Train.MotionUncertain = true;
            result = ControlRefused("train_speed_limit_rule_reduction_uncertain");
        }
        if (result.Success)
            return;
        Task<PhysicalControlResult> stop;
        lock (gate)
        {
            // A superseded intent means a newer command owns the train, so no stop is sent.
            if (!work.Intent.IsValid || !ReferenceEquals(work.Train.IntentProof, work.Intent))
                return;
            // Freeing the slot first lets a later reduction start while the stop is pending.
            if (ReferenceEquals(work.Train.SpeedLimitReductionTask, ownedCompletion))
                work.Train.SpeedLimitReductionTask = null;
            // The stop is started under the gate but awaited outside it, so the lock is not held
            // across the command.
            stop = StopCapturedTrainAsync(
                work.Request, "/api/v1/organization-files/physical-control/stop-train", work.Train.Actor,
                result.ErrorMessage ?? "train_speed_limit_rule_reduction_refused", false, work.Train);
        }
        try
        {
            var stopped = await stop.ConfigureAwait(false);
            if (stopped.Success)
                return;
            MarkSpeedLimitStopUncertain(work, stopped.ErrorMessage ?? "native_physical_stop_unconfirmed");
        }
        catch (Exception ex)
        {
            Trace.TraceError("Physical speed-limit fallback Stop fault. Train {0}; exception {1}.",
                work.Train.Definition.TrainId, ex.GetType().Name);
            MarkSpeedLimitStopUncertain(work, "native_physical_stop_unconfirmed");
        }
    }

    private void MarkSpeedLimitStopUncertain(RetainedSpeedLimitReduction work, string reason)
    {
        lock (gate)
        {
            // Only a train still registered under the same control object is marked; the revision
            // bump lets readers see the change.
            if (!ReferenceEquals(controls.GetValueOrDefault(work.Train.Definition.TrainId), work.Train))
                return;
            work.Train.MotionUncertain = true;
            work.Train.Status = "uncertain";
            work.Train.Reason = reason;
            controlRevision++;
        }
    }

    /// <summary>
    /// Returns a refusal reason with null inputs when the train is not among the captured movement
    /// rows.
    /// </summary>
    internal (string?, TrainMovementInputs?) MovementInputs(
        Guid trainId, Guid? viewer, ImmutableArray<HardwareRuntimeConnection> connections)
    {
        lock (gate)
        {
            var inputs = CaptureMovementLocked(viewer, connections).FirstOrDefault(row => row.TrainId == trainId);
            return inputs is not null ? (null, inputs) : ("train_movement_train_unknown", null);
        }
    }

    internal RuntimeRosterDefinition MovementRoster => input.Definition.Roster;

    internal ImmutableArray<TrainMovementInputs> MovementHealthInputs(
        Guid? viewer, ImmutableArray<HardwareRuntimeConnection> connections)
    {
        // The whole capture runs under the gate, so every row reflects one consistent state.
        lock (gate) return CaptureMovementLocked(viewer, connections);
    }
}
