/*
 * Handles two physical-layout jobs for one owner: splitting a claimed, stopped consist at a
 * computed cut, and running the yardmaster workflow that prepares an engineer job's train before
 * it departs. UncoupleLocked checks the request, works out which end of the train is the head and
 * where to cut, then hands off to CutLocked. CutLocked asks the world to separate the train and
 * then calls RebindUncoupledControlLocked to swap in a new control object. For yard work,
 * PhysicalYardmasterCommand and CreatePhysicalYardmaster change entries in physicalYardmasters and
 * hold the train's schedules. CapturePhysicalYardmasters reports those entries, and
 * YardmasterDepartureReason blocks departure until the yard work is ready and handed off.
 * YardmasterActions is used both for the reported action lists and as the final check on a
 * command, so the two always agree.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

sealed partial class NativePhysicalStartupOwner
{
    /// <summary>
    /// Returns null on success. A decoded refusal comes back as "no-change", an ownership or claim
    /// refusal as "refused", and a train that is not yet stopped gets UncoupleDeferred, so the rule
    /// can run again later.
    /// </summary>
    NativeAutomationRuleActionOutcome UncoupleLocked(
        NativeAutomationRuleAction action,
        Guid trainId)
    {
        RequireAvailable();
        RequireSource();
        RequireResetStopped();
        // This one snapshot is used for the train lookup, the travel facts and the placement check
        // inside CutLocked, so all of those decisions see the same world state.
        var state = world.Capture();

        // Decide on the consist as the physical world knows it RIGHT
        // NOW, at execution (best physical effort). A recorded plan is
        // a promise about an equipment order the operator anchors
        // later; it says nothing about what is on the track today, and
        // it can be released or changed after scheduling accepts it.
        if (!state.Trains.TryGetValue(trainId, out var train)
            || world.CompositionEngines(trainId) is not { } engines)
        {
            return Uncouple("uncouple_train_unknown");
        }
        // With fewer than two engine-composition entries there is no place to cut between units.
        if (engines.Count < 2)
        {
            return Uncouple("uncouple_train_too_short");
        }
        // The facing words below are taken relative to the current block, so a train without one
        // cannot have its heading resolved.
        if (train.Placement.CurrentBlockId == Guid.Empty)
        {
            return Uncouple("uncouple_train_no_current_block");
        }
        // This train's occupied-block travel, and which end of each
        // block is which -- facts shared with the simulation cut
        // (NativeUncouple / NativeAutomationBlockFacts). "Toward" the
        // authored one-way travel origin is toward the head; the head
        // cut is the unmapped end; a stopped consist on two blocks has
        // a known heading only when the facing-end record proves it.
        var travel = PhysicalTrainTravel(trainId, state, world.FacingEvidence());
        // When travel is unknown, two empty word lists are passed to HeadingEnd in place of facing
        // words.
        var words = travel is null
            ? ([], [])
            : NativeAutomationBlockFacts.FacingWords(
                input.Definition, train.Placement.CurrentBlockId, travel);
        // A null heading end means neither word list settled which end leads, so the requested end
        // cannot be mapped onto the consist.
        var headingEnd = NativeUncouple.HeadingEnd(words.Forward, words.Backward);
        if (headingEnd is null)
        {
            return Uncouple("uncouple_train_heading_unknown");
        }
        // The boolean tells SeparateAt whether the requested end is the head end. The nullable
        // result is the cut index passed to CutLocked, and null means no valid cut for that end
        // and cut.
        if (NativeUncouple.SeparateAt(
                engines,
                headingEnd == action.UncoupleEnd,
                action.UncoupleCut) is not { } cutAt)
        {
            return Uncouple("uncouple_train_no_cut");
        }
        // The claim is checked only after the cut is known to be possible, so an impossible cut
        // reports the more specific no-change reason.
        if (!controls.TryGetValue(trainId, out var control))
        {
            return new(
                "refused",
                "native_physical_control_claim_required",
                null);
        }
        // Uncouple is a train-composition act (the schedule boundary's
        // physical twin of the simulation RequestTrainSeparation /
        // RequestLocomotiveSeparation), so it is admitted only on a
        // STOPPED train -- not claimed-but-running, like release. A
        // consist still applying its last motion command drains first.
        if (!PhysicalTrainStopped(control) || control.Applied > 1)
        {
            return UncoupleDeferred;
        }
        // An accepted freight plan or an admitted conductor order still
        // owns this consist: uncoupling it then would draw new targets
        // out from under its run.
        if (physicalJobs.Values.Any(row => row.TrainId == trainId)
            || (physicalConductors?.CaptureState().Any(row =>
                    row.TrainId == trainId) ?? false))
        {
            return new(
                "refused",
                "native_physical_freight_conductor_order_required",
                null);
        }
        // Hostler-owned movement is the yard operator's alone to
        // complete: a separation here would stage a second owner and
        // strand its released room. Refused, the held rule retries
        // after the hostler job ends.
        if (PhysicalHostlerOwnsTrain(trainId))
        {
            return new(
                "refused",
                "simulation_hostler_train_owned",
                null);
        }
        // Only the two position reasons from CutLocked are decoded as no-change. Any other text,
        // including a separation error message, is returned as a plain refusal.
        var cutReason = CutLocked(
            trainId, cutAt, control, state, out var outcome);
        if (cutReason is not null)
        {
            return cutReason is "uncouple_train_position_unknown"
                                or "uncouple_train_spans_blocks_by_placement"
                ? Uncouple(cutReason)
                : new("refused", cutReason, null);
        }
        // The trace uses control.Position, so "by placement" appears when the control has no edge
        // id; the created train id and its engineless flag are appended when the separation made a
        // new train.
        RuntimeTrace.Write(
            $"uncouple_train_cut train={trainId:D} "
                + $"end={action.UncoupleEnd} cut={action.UncoupleCut} "
                + $"at={cutAt}"
                + (outcome.CreatedTrainId is { } firstCar
                    ? $" train {firstCar:D} made"
                        + (outcome.CreatedTrainEngineless
                            ? " (engineless)"
                            : "")
                    : "")
            + (control.Position.EdgeId == Guid.Empty
                ? " by placement"
                : ""));
        return null;
    }

    // A decoded uncouple refusal leaves the rule at no-change, as the simulation's uncouple does;
    // the trace carries the plain explanation while the caller keeps the raw code.
    static NativeAutomationRuleActionOutcome Uncouple(string reason)
    {
        RuntimeTrace.Write($"{reason}: {NativeUncouple.Explain(reason)}");
        return new NativeAutomationRuleActionOutcome("no-change", reason, null);
    }

    // Split a claimed consist at a physical cut. `laidFrom`, when
    // given, is the anchor laid on a stopped placed train and is used
    // in place of the control's own position estimate.
    string? CutLocked(
        Guid trainId, int at,
        PhysicalTrainControl control,
        NativePhysicalWorldSnapshot state,
        out TrainCompositionOutcome outcome,
        NativePhysicalPositionEstimate? laidFrom = null)
    {
        // Set to null! up front so that every early return satisfies the out parameter; callers
        // read outcome only when the result is null.
        outcome = null!;
        // A laid anchor replaces the control's estimate for both the edge test and the refusal
        // checks below.
        var evidence = laidFrom ?? control.Position;
        var onEdge = evidence.EdgeId != Guid.Empty;
        // An estimate that carries a Reason, or one with neither an edge nor a block, cannot place
        // the cut.
        if (evidence.Reason is not null
            || (!onEdge && evidence.BlockId is null))
        {
            return "uncouple_train_position_unknown";
        }
        // Without an edge position, the cut is admitted only for a
        // train whose placement occupies exactly one block.
        if (!onEdge
            && (!state.Trains.TryGetValue(trainId, out var train)
                || train.Placement.OccupiedBlockIds.Length != 1))
        {
            return "uncouple_train_spans_blocks_by_placement";
        }
        // Decompose only after admission; a rejected waiting cut must
        // not advance the freight revision and stall its release.
        var composition = world.CapturePhysicalComposition(
            SessionId, trainId);
        try
        {
            outcome = world.SeparateTrain(
                SessionId, trainId,
                new TrainCompositionRequest(
                    composition.Revision,
                    composition.FormationRevision,
                    composition.FreightRevision,
                    true)
                {
                    SeparateAt = at,
                    NewId = Guid.NewGuid()
                },
                // Edge-certified position; a placement-only cut carries
                // none.
                onEdge
                    ? new PhysicalFreightPosition(
                        evidence.EdgeId,
                        evidence.OffsetMm,
                        evidence.ForwardAlongEdge)
                    : null,
                control.Actor,
                OwnerNow(),
                PointPositions(),
                PhysicalRouteBlocks(requestingTrainId: trainId));
        }
        catch (InvalidDataException error)
        {
            // The exception message becomes the refusal code, and the control is not rebound
            // because the separation did not complete.
            return error.Message;
        }

        // Rebinding happens only after a successful separation, so the old control is never
        // retired for a cut that failed.
        RebindUncoupledControlLocked(trainId, control);
        return null;
    }

    // Rebind the SAME actor to the shortened engine composition and
    // replace the control with a fresh one rooted where the consist
    // stood.
    void RebindUncoupledControlLocked(
        Guid trainId, PhysicalTrainControl control)
    {
        // Single throws unless exactly one consist in a fresh capture is bound to this train id,
        // which binds the replacement control to the shortened composition.
        var binding = world.Capture().Consists.Values.Single(
            row => row.Binding.Definition.TrainId == trainId).Binding;
        // Calibration, unfinished braking, the movement intent and the anchor proof are all
        // retired on the old control before the swap, so none of them stays attached to an object
        // that is about to be dropped.
        DrainSensorCalibrationAdmitted(
            control, "sensor_calibration_control_changed");
        InvalidateUnfinishedBraking(
            control, "braking_capture_control_changed", true);
        RetireMovementIntent(control);
        control.AnchorProof.Retire();
        // Only the actor, the position and the listed settings carry over; every other member of
        // the replacement starts with the constructor's values.
        var replacement = new PhysicalTrainControl(
            binding.Definition, control.Actor, control.Position)
        {
            Forward = control.Forward,
            AnchorSource = control.AnchorSource,
            ActorOrigin = control.ActorOrigin,
            SourceTenure = control.SourceTenure,
            RetainedScheduleRun = control.RetainedScheduleRun,
            RetainedOrigin = control.RetainedOrigin,
            RetainedCommandProtection = control.RetainedCommandProtection,
            GoverningSignalAuthority = control.GoverningSignalAuthority,
            SpeedKnown = control.SpeedKnown,
            DirectionKnown = control.DirectionKnown,
            ConfirmedFunctions = control.ConfirmedFunctions,
            ConfirmedKnown = control.ConfirmedKnown,
            FunctionEdges = control.FunctionEdges
        };
        // Turnout signal authorities are copied into the replacement's own list, not shared
        // through the old control's list.
        replacement.TurnoutSignalAuthorities.AddRange(
            control.TurnoutSignalAuthorities);
        controls[trainId] = replacement;
        // Schedule runs hold their control by reference, so any run that pointed at the old object
        // is redirected here; otherwise it would keep driving a retired control.
        foreach (var run in scheduleRuns.Values.Where(
                     row => ReferenceEquals(row.Train, control)))
        {
            run.Train = replacement;
        }
        // Raising both counters and dropping phone bindings tells anything that cached the old
        // control or the old revision to rebuild.
        controlGeneration++;
        InvalidatePhoneBindingsLocked();
        revision++;
    }

    /// <summary>
    /// Ledger count of authored motion refused because a wire
    /// transaction is mid-flight.
    /// </summary>
    internal long TurnoutWireBusyWaits
        => System.Threading.Interlocked.Read(ref turnoutWireBusyWaits);

    /// <summary>
    /// Ledger count of ahead-clear re-arms that waited on a busy wire.
    /// </summary>
    internal long AheadWireBusyWaits
        => System.Threading.Interlocked.Read(ref aheadWireBusyWaits);

    /// <summary>
    /// Both the general wire-busy code and the LocoNet reply-lane code count as a busy wire.
    /// </summary>
    internal static bool IsWireBusy(string? refusal)
        => refusal is WireBusy or LocoNetReplyLaneBusy;

    /// <summary>
    /// Returns the first yard job whose engineer job id matches; CreatePhysicalYardmaster refuses a
    /// second yard job for the same engineer job.
    /// </summary>
    PhysicalYardmasterJob? ActiveYardmaster(Guid engineerJobId)
        => physicalYardmasters.Values.FirstOrDefault(
            row => row.State.EngineerJobId == engineerJobId);

    void ReleaseYardmasterAssignments()
    {
        // Clear every yard job's operator and accepted engineer
        // generation; the jobs themselves remain.
        foreach (var work in physicalYardmasters.Values)
        {
            work.Actor = null;
            work.AcceptedEngineerGeneration = null;
        }
    }

    /// <summary>
    /// One observation per yard job, sorted by yardmaster job id so that repeated captures list
    /// jobs in the same order. The observer id affects only the action lists.
    /// </summary>
    System.Collections.Immutable.ImmutableArray<SimulationYardmasterJobObservation>
        CapturePhysicalYardmasters(Guid observer)
    {
        // The session is live only when all four flags agree: status active, the OperatingSession
        // profile, control active, and control not ending.
        var live = operatingStatus == "active"
            && operatingProfile == "OperatingSession"
            && controlActive
            && !controlEnding;
        // Actors are reported only while the physical operating session
        // is live.
        return
        [
            .. physicalYardmasters.Values
                .OrderBy(row => row.State.YardmasterJobId)
                .Select(work =>
        {
            var state = work.State;
            // A yard job whose engineer job is gone still gets an observation, with empty power,
            // fixed default values, no actions and the unknown-job refusal code.
            if (!physicalJobs.TryGetValue(state.EngineerJobId, out var job))
            {
                return new SimulationYardmasterJobObservation(
                    state.YardmasterJobId,
                    state.EngineerJobId,
                    state.TrainId,
                    state.Stage,
                    state.Plan,
                    YardmasterTarget(state),
                    [],
                    0,
                    1,
                    false,
                    false,
                    null,
                    state.ReadyInspectionId,
                    false,
                    false,
                    live && work.Actor != Guid.Empty ? work.Actor : null,
                    state.AssignmentGeneration,
                    false,
                    null,
                    0,
                    state.Events,
                    [],
                    "simulation_operations_job_unknown");
            }
            // The condition is read against the stored ready inspection, so readiness is judged on
            // the report that the ready act recorded.
            var condition = CaptureYardmasterCondition(
                work, state.ReadyInspectionId);
            var selected = YardmasterTargetMatches(
                state, condition.Power,
                condition.Length);
            var atOrigin = YardmasterAtOrigin(job);
            var refusal = YardmasterPreparationRefusal(
                work, job, state.ReadyInspectionId, requireStopped: false);
            // Ready means past "preparing", holding a ready report, and currently passing the
            // preparation checks without requiring a stop.
            var currentReady = state.Stage != "preparing"
                && state.ReadyInspectionId is not null
                && refusal is null;
            var currentActor = live && work.Actor != Guid.Empty
                ? work.Actor
                : null;
            var engineerActor = live && job.Actor != Guid.Empty
                ? job.Actor
                : null;
            // The final argument is the current hold. When live and the conductor is at the
            // origin, it is the preparation refusal, else readiness while preparing, else handoff.
            // For example, stage "ready" with a stale acceptance gives
            // "simulation_yardmaster_handoff_required". When not live, it is the recovery or
            // inactive code by status, or IndependentYardmasterHold if the status is active but
            // another live flag is off.
            return new SimulationYardmasterJobObservation(
                state.YardmasterJobId,
                state.EngineerJobId,
                state.TrainId,
                state.Stage,
                state.Plan,
                YardmasterTarget(state),
                condition.Power,
                condition.Length,
                condition.Formation,
                selected,
                atOrigin,
                condition.Latest,
                state.ReadyInspectionId,
                currentReady,
                (currentReady || !ConductorAtOrigin(job))
                && YardmasterAcceptanceCurrent(
                    work,
                    job),
                currentActor,
                state.AssignmentGeneration,
                live && currentActor is null
                    && ConductorAtOrigin(job),
                engineerActor,
                job.State.AssignmentGeneration,
                state.Events,
                YardmasterActions(
                    work,
                    job,
                    observer,
                    live,
                    condition),
                live
                    ? (ConductorAtOrigin(job)
                           ? refusal
                               ?? (state.Stage == "preparing"
                                   ? "simulation_yardmaster_readiness_required"
                                   : !YardmasterAcceptanceCurrent(
                                       work,
                                       job)
                                   ? "simulation_yardmaster_handoff_required"
                                   : null)
                           : null)
                    : operatingStatus == "recovery"
                    ? "native_physical_operations_recovery_required"
                    : operatingStatus != "active"
                    ? "native_physical_operations_inactive"
                    : IndependentYardmasterHold(work));
        })
        ];
    }

    /// <summary>
    /// Returns the acts the observer may take now. The same list is the last gate in
    /// PhysicalYardmasterCommand, so an act is admitted only if an observation would show it. The
    /// create act is handled before that gate and never appears here.
    /// </summary>
    System.Collections.Immutable.ImmutableArray<string> YardmasterActions(
        PhysicalYardmasterJob work,
        PhysicalEngineerJob job,
        Guid observer,
        bool live,
        (System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> Equipment,
         double TargetBusyRemainingMs,
         long ConsistRevision,
         bool Stopped,
         bool CurrentObserver,
         Guid? LastInspectionId,
         string? AuthorityFailure) condition)
    {
        // Without a live session or an identified observer, no act is offered.
        if (!live || observer == Guid.Empty)
        {
            return [];
        }
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<string>();
        // Release is offered to the holder before the origin and stop checks, so a holder can
        // always let go.
        if (work.Actor == observer)
        {
            builder.Add("release-yardmaster");
        }
        // Every later act, handoff included, needs no control hold, the conductor at the origin
        // and a stopped train.
        if (controlHold is not null || !ConductorAtOrigin(job)
            || !condition.Stopped)
        {
            return builder.ToImmutable();
        }
        // Claim is offered only when Actor is null, not when it holds Guid.Empty.
        if (work.Actor is null)
        {
            builder.Add("claim-yardmaster");
        }
        else if (work.Actor == observer)
        {
            builder.Add("plan-yardmaster");
            // Ready is offered only when the plan passes preparation against the latest inspection
            // with the train stopped.
            if (YardmasterPreparationRefusal(
                    work,
                    job,
                    condition.LastInspectionId,
                    true) is null)
            {
                builder.Add("ready-yardmaster");
            }
        }
        // Handoff is for the engineer job's actor, after readiness, while the acceptance is not
        // current and the stored ready report still passes preparation.
        if (job.Actor == observer && work.State.Stage != "preparing"
            && work.State.ReadyInspectionId is { } report
            && !YardmasterAcceptanceCurrent(work, job)
            && YardmasterPreparationRefusal(
                work,
                job,
                report,
                requireStopped: true) is null)
        {
            builder.Add("accept-yardmaster-handoff");
        }
        return builder.ToImmutable();
    }

    // Admit a physical yard act (create, claim, plan, ready, release,
    // handoff) over this owner's own yard registry. Admission records
    // the act on the yard job and holds the train's schedules for the
    // acts that start or shape work.
    string? PhysicalYardmasterCommand(
        SimulationOperationsCommand command,
        Guid actor)
    {
        // The checks run in a fixed order and the first failure is returned; the yard job is
        // changed only after every check passes.
        if (UncommittedPhysicalFinal())
        {
            return "native_physical_control_ending";
        }
        if (!SimulationYardmasterProtocol.ValidCommand(command))
        {
            return "simulation_operations_command_invalid";
        }
        if (!physicalJobs.TryGetValue(command.JobId, out var job))
        {
            return "simulation_operations_job_unknown";
        }
        // Create has its own path because there is no yard job to look up yet.
        if (command.Action == "create-yardmaster")
        {
            return CreatePhysicalYardmaster(command, actor, job);
        }
        if (!physicalYardmasters.TryGetValue(
                command.YardmasterJobId!.Value,
                out var work)
            || work.State.EngineerJobId != command.JobId)
        {
            return "simulation_yardmaster_job_unknown";
        }
        // A command built against an earlier assignment generation is stale, because any claim
        // since then has raised the generation.
        if (command.YardmasterAssignmentGeneration
            != work.State.AssignmentGeneration)
        {
            return "simulation_yardmaster_assignment_changed";
        }
        // Claim and handoff may come from someone other than the current yard operator; every
        // other act needs the holder.
        if (command.Action is not ("claim-yardmaster"
                                       or "accept-yardmaster-handoff")
            && work.Actor != actor)
        {
            return "simulation_yardmaster_assignment_required";
        }
        // Release is the one act allowed while the conductor is away from the origin.
        if (command.Action != "release-yardmaster"
            && !ConductorAtOrigin(job))
        {
            return "simulation_yardmaster_origin_required";
        }
        if (command.Action == "accept-yardmaster-handoff"
            && (job.Actor != actor
                || command.EngineerAssignmentGeneration
                    != job.State.AssignmentGeneration))
        {
            return "simulation_operations_assignment_changed";
        }
        if (command.Action is "ready-yardmaster"
            or "accept-yardmaster-handoff")
        {
            // Ready and handoff are checked against the inspection named in the command, with the
            // train required to be stopped.
            var readinessRefusal = YardmasterPreparationRefusal(
                work,
                job,
                command.InspectionId,
                requireStopped: true);
            if (readinessRefusal is not null)
            {
                return readinessRefusal;
            }
            // A handoff must name the very report that the ready act recorded; a newer or older
            // inspection is refused.
            if (command.Action == "accept-yardmaster-handoff"
                && (work.State.Stage == "preparing"
                    || work.State.ReadyInspectionId
                        != command.InspectionId))
            {
                return "simulation_yardmaster_readiness_required";
            }
        }
        // The gate uses the stored ready report, the same one observations use, so the command and
        // the displayed actions agree.
        var observed = CaptureYardmasterCondition(
            work,
            work.State.ReadyInspectionId);
        if (!YardmasterActions(
                work,
                job,
                actor,
                true,
                observed).Contains(command.Action))
        {
            return "simulation_yardmaster_action_unavailable";
        }

        // Changes go into local copies, so a capacity refusal below leaves the yard job untouched.
        var state = work.State;
        var owner = work.Actor;
        var acceptedGeneration = work.AcceptedEngineerGeneration;
        switch (command.Action)
        {
            case "claim-yardmaster":
                // The generation tops out at long.MaxValue - 1, so the increment cannot overflow.
                // For example, generation 5 becomes 6, and the new owner is recorded.
                if (state.AssignmentGeneration >= long.MaxValue - 1)
                {
                    return "simulation_operations_capacity";
                }
                state = state with
                {
                    AssignmentGeneration = state.AssignmentGeneration + 1,
                    LastAssignedOperatorId = actor
                };
                owner = actor;
                break;
            case "plan-yardmaster":
                var planRefusal = YardmasterPlanRefusal(
                    command.YardmasterPlan,
                    state.Power,
                    job);
                if (planRefusal is not null)
                {
                    return planRefusal;
                }
                // A new plan sends the job back to "preparing" and clears both the ready report
                // and the accepted generation, so it must be readied and handed off again.
                state = state with
                {
                    Plan = command.YardmasterPlan!,
                    Stage = "preparing",
                    ReadyInspectionId = null
                };
                acceptedGeneration = null;
                break;
            case "ready-yardmaster":
                state = state with
                {
                    Stage = "ready",
                    ReadyInspectionId = command.InspectionId
                };
                // Readying again also voids any earlier acceptance.
                acceptedGeneration = null;
                break;
            case "release-yardmaster":
                // Release clears only the operator; the stage, plan and generation stay as they
                // are.
                owner = null;
                break;
            case "accept-yardmaster-handoff":
                state = state with { Stage = "handed-off" };
                // Acceptance records the engineer job's current assignment generation, so a later
                // engineer reassignment makes it no longer current.
                acceptedGeneration = job.State.AssignmentGeneration;
                break;
        }
        // The event is appended before the room and capacity checks, so those checks judge the
        // state that would be stored.
        state = YardmasterEvent(state, command, actor);
        if (!YardmasterRoom(state, command.Action)
            || !YardmasterCapacity(state))
        {
            return "simulation_operations_capacity";
        }
        work.State = state;
        work.Actor = owner;
        work.AcceptedEngineerGeneration = acceptedGeneration;
        // Acts that start or shape work hold the train's schedules; release and handoff do not.
        if (command.Action is "create-yardmaster"
            or "plan-yardmaster"
            or "ready-yardmaster"
            or "claim-yardmaster")
        {
            PausePhysicalSchedules(
                state.TrainId,
                "native_physical_operations_work_held",
                false);
        }
        return null;
    }

    /// <summary>
    /// The new yard job starts in "preparing" with assignment generation 0, no operator and no
    /// ready report, and is added only after every check passes.
    /// </summary>
    string? CreatePhysicalYardmaster(
        SimulationOperationsCommand command,
        Guid actor,
        PhysicalEngineerJob job)
    {
        // Creation needs the conductor at the origin and the train stopped.
        if (!ConductorAtOrigin(job)
            || !YardmasterTrainStopped(job.State.Plan.TrainId))
        {
            return "simulation_yardmaster_origin_required";
        }
        // The yard identity must be new across every physical job kind,
        // and the engineer job may carry only one yardmaster.
        var yardIdentity = command.YardmasterJobId!.Value;
        if (physicalYardmasters.ContainsKey(yardIdentity)
            || physicalYardmasters.Values.Any(row =>
                row.State.EngineerJobId == job.State.JobId)
            || physicalJobs.ContainsKey(yardIdentity)
            || physicalHostlers.ContainsKey(yardIdentity)
            || (physicalConductors?.CaptureState().Any(
                    row => row.ConductorJobId == yardIdentity) ?? false))
        {
            return "simulation_yardmaster_job_exists";
        }
        // No more than 128 yard jobs exist at once; the count is checked before the new job is
        // added.
        if (physicalYardmasters.Count >= 128)
        {
            return "simulation_operations_capacity";
        }
        var selected = NativePhysicalOperatingEquipment.Capture(
            input.Definition,
            world.Capture(),
            job.State.Plan.TrainId);
        // A failed equipment capture leaves an empty power list, and the plan check below judges
        // the plan against that list.
        var equipment = selected.Success
            ? selected.Equipment.Where(car => car.IsLocomotive)
                .ToImmutableArray()
            : [];
        var refusal = YardmasterPlanRefusal(
            command.YardmasterPlan,
            equipment,
            job);
        if (refusal is not null)
        {
            return refusal;
        }
        var state = YardmasterEvent(
            new OrganizationYardmasterJobState(
                yardIdentity,
                job.State.JobId,
                job.State.Plan.TrainId,
                equipment,
                command.YardmasterPlan!,
                "preparing",
                null,
                0,
                null,
                []),
            command,
            actor);
        if (!YardmasterRoom(state, "create-yardmaster")
            || !YardmasterCapacity(state))
        {
            return "simulation_operations_capacity";
        }
        physicalYardmasters.Add(
            yardIdentity,
            new PhysicalYardmasterJob(state));
        // Schedules are held exactly as a claim, plan or ready act holds them.
        PausePhysicalSchedules(
            state.TrainId,
            "native_physical_operations_work_held",
            false);
        return null;
    }

    // Why the engineer job may not depart yet: an active yardmaster at
    // the origin must be prepared, ready and handed off, unless
    // switching is under way.
    string? YardmasterDepartureReason(
        PhysicalEngineerJob job,
        NativePhysicalWorldSnapshot? state = null)
    {
        // No yardmaster, a conductor away from the origin, or active switching puts no yard-side
        // hold on departure.
        var work = ActiveYardmaster(job.State.JobId);
        if (work is null || !ConductorAtOrigin(job))
        {
            return null;
        }
        if (physicalConductors.SwitchingActive(job.State.JobId))
        {
            return null;
        }
        // The preparation checks run without requiring a stop and use the caller's snapshot for
        // the origin test, before the readiness and handoff checks.
        var refusal = YardmasterPreparationRefusal(
            work,
            job,
            work.State.ReadyInspectionId,
            requireStopped: false,
            state: state);
        if (refusal is not null)
        {
            return refusal;
        }
        if (work.State.Stage == "preparing"
            || work.State.ReadyInspectionId is null)
        {
            return "simulation_yardmaster_readiness_required";
        }
        if (!YardmasterAcceptanceCurrent(work, job))
        {
            return "simulation_yardmaster_handoff_required";
        }
        return null;
    }

    /// <summary>
    /// Returns the first failing check, in this order: origin, schedule source and definition
    /// revision, stop and position when required, target, origin placement, plan, block work
    /// against conductor orders, and then the conductor, condition and independent holds.
    /// </summary>
    string? YardmasterPreparationRefusal(
        PhysicalYardmasterJob work,
        PhysicalEngineerJob job,
        Guid? report,
        bool requireStopped = true,
        NativePhysicalWorldSnapshot? state = null)
    {
        if (!ConductorAtOrigin(job))
        {
            return "simulation_yardmaster_origin_required";
        }
        // A yard job prepared against a different schedule source hash or definition revision is
        // refused until the engineer job matches the current definition.
        if (job.State.Plan.SourceSha256
                != input.Definition.AuthoredSchedules.SourceSha256
            || job.State.DefinitionRevision != Scope.DefinitionRevision)
        {
            return "simulation_operations_source_changed";
        }
        var condition = CaptureYardmasterCondition(work, report);
        // A known position is required along with the stop, so a stopped train whose position is
        // unknown is still refused.
        if (requireStopped
            && (!condition.Stopped || !condition.Position))
        {
            return "train_must_be_stopped";
        }
        if (!YardmasterTargetMatches(
                work.State,
                condition.Power,
                condition.Length))
        {
            return "simulation_yardmaster_target_mismatch";
        }
        if (!YardmasterAtOrigin(job, state))
        {
            return "simulation_yardmaster_origin_required";
        }
        var refusal = YardmasterPlanRefusal(
            work.State.Plan,
            work.State.Power,
            job);
        if (refusal is not null)
        {
            return refusal;
        }
        // The plan is checked against the engineer job's conductor orders for block work that
        // would clash with it.
        refusal = OrganizationYardmasterBuild.BlockWorkRefusal(
            work.State.Plan,
            YardmasterConductorOrders(job));
        if (refusal is not null)
        {
            return refusal;
        }
        // After the yard-specific checks, the conductor's departure reason comes first, then the
        // condition's own reason, then any independent hold.
        refusal = physicalConductors.DepartureReason(job.State.JobId);
        return refusal ?? condition.Reason
            ?? IndependentYardmasterHold(work);
    }
}
