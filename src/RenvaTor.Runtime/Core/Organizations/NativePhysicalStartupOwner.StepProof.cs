/*
 * Proves a shunting step by physically testing it. For a coupling, the train first creeps into its
 * partner until it is held at the coupling allowance. For either kind, it then drives away by a
 * stretch distance and reads the result against a block-occupancy baseline taken before the pull.
 * World state and controls are touched only under gate, while drives and waits run outside it, so
 * each locked section re-fetches the control and rechecks what it needs. A proven reading is
 * handed to MakeProvenChangeAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner
{
    /// <summary>
    /// Returns (null, null) when no step with this id is being proved. Otherwise it returns a
    /// refusal code paired with the train id, and the id is left null on early refusals where the
    /// train has not been driven.
    /// </summary>
    public async Task<(string? Refusal, Guid? TrainId)> TryProveStepAsync(
        Guid stepId,
        CancellationToken cancellation)
    {
        NativePhysicalWorld.PhysicalShuntingStep? observedStep;
        bool observedLeadCoupling = false;
        bool observedRearCoupling = false;
        // Both are set under the first lock and carried across every later await, so one deadline
        // budgets closing in, standing and pulling away together.
        NativeCouplingProofParameters placement;
        DateTimeOffset deadline;
        lock (gate)
        {
            var current = world.ProvingShuntingStep(stepId);
            if (current is null)
                return (null, null);
            if (!controls.TryGetValue(current.TrainId, out var trainAtStarting))
                return ("automation_step_proof_stopped", null);
            // A null Value means the rules refused, and that refusal is only traced, not returned.
            var proofDecision = CouplingProofRules.Decide(world.ShuntingProofFacts(current),
                OwnerNow(), null);
            var proofDerivedRule = proofDecision.Value;
            if (proofDerivedRule is null)
            {
                RuntimeTrace.Write($"automation step {stepId:D} has no coupling proof rule: {proofDecision.Refusal}");
                return ("automation_step_proof_rule_unavailable", null);
            }
            placement = proofDerivedRule;
            // For example, a TimeoutMs of 30000 puts the deadline 30 s after this moment, whatever
            // phase is running when it passes.
            deadline = OwnerNow()
                + TimeSpan.FromMilliseconds(placement.TimeoutMs);
            if (current is { Kind: "uncouple" })
            {
                var split = world.ShuntingSplitParts(current);
                // An uncouple is tested only when the leaving part is unpowered and the tail
                // length is known.
                if (split is null || split.LeavingPowered || split.TailLengthMm is null)
                    return ("automation_step_proof_no_evidence", null);
                // HeadKeeps decides the pull-away direction for an uncouple; no closing in happens
                // for this kind.
                observedRearCoupling = split.HeadKeeps;
            }
            else
            {
                var partner = world.CouplingPartner(current.TrainId);
                // The partner tuple must have its second element true, and its last element names
                // the end being joined.
                if (partner is not (_, true, _, _, var proofEnd))
                    return ("automation_step_proof_stopped", null);
                // Closing in goes toward the Lead end when that end is joined, and pulling away
                // later uses the opposite direction.
                observedLeadCoupling = proofEnd == NativeCompositionEnd.Lead;
                // This is written on the live control while gate is held, so the close-in bound is
                // in place before any drive begins.
                trainAtStarting.CouplingProofCloseInMm = (double)placement.CloseInMm;
            }
            observedStep = current;
        }

        var trainId = observedStep.TrainId;
        if (observedStep.Kind == "couple")
        {
            // A non-null result means the drive did not start, and the step stops without waiting.
            var closingAt = await DriveProofAsync(trainId, placement.CreepSpeedStep,
                    observedLeadCoupling, deadline)
                .ConfigureAwait(false);
            if (closingAt is not null)
                return ("automation_step_proof_stopped", trainId);
            // This waits for the control to be Held and yields the hold reason. A null result
            // means the deadline passed first.
            var didNotArrive = await UntilProofAsync(trainId, deadline, Held)
                .ConfigureAwait(false);
            // A hold for a partner ahead gets one more drive. If that drive reports
            // CouplingAllowance, that counts as arrival; otherwise the wait ignores further
            // partner-ahead holds.
            if (didNotArrive == "native_composition_partner_ahead")
            {
                var header = await DriveProofAsync(trainId, placement.CreepSpeedStep,
                        observedLeadCoupling, deadline)
                    .ConfigureAwait(false);
                if (header is not null && header != CouplingAllowance)
                    return ("automation_step_proof_stopped", trainId);
                didNotArrive = header ?? await UntilProofAsync(trainId, deadline,
                        control => Held(control) && control.Reason
                            != "native_composition_partner_ahead")
                    .ConfigureAwait(false);
            }

            if (didNotArrive is null)
            {
                RuntimeTrace.Write($"automation step {stepId:D} stretch test timed out closing in");
                return ("automation_step_proof_timeout", trainId);
            }
            // Only a hold at the coupling allowance proves the train closed in far enough; any
            // other hold reason stops the step.
            if (didNotArrive != CouplingAllowance)
            {
                RuntimeTrace.Write($"automation step {stepId:D} stretch test held short of its bound: {RuntimeTrace.Bounded(didNotArrive)}");
                return ("automation_step_proof_stopped", trainId);
            }

            // The train must stand before the stretch starts, and any refusal from StandAsync is
            // returned as is.
            var stillThere = await StandAsync(trainId, deadline).ConfigureAwait(false);
            if (stillThere is not null)
                return (stillThere, trainId);
        }

        // For a couple with observedLeadCoupling true, closing in ran toward the lead end and
        // pulling away runs with lead false. For an uncouple, the HeadKeeps value is used.
        var leadBefore = observedStep.Kind == "couple"
            ? !observedLeadCoupling
            : observedRearCoupling;
        // An uncouple has not moved the train yet, so early refusals here report no train id.
        Guid? baselineTail = observedStep.Kind == "couple" ? trainId : null;
        NativePhysicalPositionEstimate test;
        RenvaTor.Runtime.Contracts.PhysicalFreightPosition? headPosition = null;
        IReadOnlyDictionary<Guid, BlockOccupancyState> baseline;
        lock (gate)
        {
            if (!controls.TryGetValue(trainId, out var control))
                return ("automation_step_proof_stopped", baselineTail);
            test = control.Position;
            if (test.Reason is not null || test.EdgeId == Guid.Empty)
                return ("automation_step_proof_no_evidence", baselineTail);
            if (observedStep.Kind == "couple")
            {
                // A couple also needs a valid position for its partner, which serves as the head
                // for the stretch check and for the later join.
                if (observedStep.PartnerId is not { } headId
                    || !controls.TryGetValue(headId, out var headControl)
                    || headControl.Position is not
                        { Reason: null, EdgeId: var headEdge, OffsetMm: var headOffset }
                    || headEdge == Guid.Empty)
                {
                    return ("automation_step_proof_no_evidence", baselineTail);
                }

                headPosition = new RenvaTor.Runtime.Contracts.PhysicalFreightPosition(
                    headEdge, headOffset, headControl.Position.ForwardAlongEdge);
            }
            // The step is refused before any pull when the world says this stretch from this
            // position could not tell the outcomes apart.
            if (!world.ShuntingStretchCanTell(
                    observedStep,
                    new RenvaTor.Runtime.Contracts.PhysicalFreightPosition(
                        test.EdgeId, test.OffsetMm, test.ForwardAlongEdge),
                    (double)placement.StretchMm,
                    leadBefore,
                    headPosition,
                    PointPositions()))
            {
                return ("automation_step_proof_no_evidence", baselineTail);
            }
            // This occupancy snapshot is taken before pulling away, so the reading can compare
            // against it.
            baseline = world.ShuntingStretchBaseline();
            // Only an uncouple records its starting position here, and a disproven reading clears
            // it again below.
            if (observedStep.Kind == "uncouple")
                world.NoteShuntingStretch(stepId, test);
        }
        // ProofTravel accumulates distance from the test position as positions are observed.
        var travel = new ProofTravel(test);
        var pulledAway = await DriveProofAsync(trainId, placement.CreepSpeedStep, leadBefore,
                deadline)
            .ConfigureAwait(false);
        if (pulledAway is not null)
            return ("automation_step_proof_stopped", trainId);
        // The wait ends on a refusal or once travel reaches StretchMm. For example, with StretchMm
        // 120, 80 mm of travel keeps waiting and 125 mm ends it.
        var completed = await UntilProofAsync(trainId, deadline, control =>
        {
            if (control.Status == "refused" && control.Reason is { } failure)
            {
                RuntimeTrace.Write($"automation step {stepId:D} stopped while pulling away reason={failure}");
                return true;
            }
            return travel.Observe(control.Position) >= (double)placement.StretchMm;
        }).ConfigureAwait(false);
        if (completed is null)
        {
            RuntimeTrace.Write($"automation step {stepId:D} stretch test timed out pulling away after {travel.Travelled:0} mm");
            return ("automation_step_proof_timeout", trainId);
        }
        // A refusal also ends the wait, so travel short of the stretch separates a stop from a
        // completed pull.
        if (travel.Travelled < (double)placement.StretchMm)
        {
            RuntimeTrace.Write($"automation step {stepId:D} stretch test stopped after {travel.Travelled:0} mm of its stretch");
            return ("automation_step_proof_stopped", trainId);
        }
        var alreadyFailed = await StandAsync(trainId, deadline).ConfigureAwait(false);
        if (alreadyFailed is not null)
            return (alreadyFailed, trainId);
        // Take the reading from a pass started after the stop was received, so the
        // coast of the last full profile step cannot lag the measured travel.
        await WaitForFreshObservationPassesAsync(1, observationStop.Token)
            .ConfigureAwait(false);
        RenvaTor.Runtime.Contracts.PhysicalFreightPosition? headToJoin = null;
        NativeShuntingStretchReading read;
        lock (gate)
        {
            // The step may have finished or lost its control during the awaits, so both are
            // checked again before reading.
            if (!controls.TryGetValue(trainId, out var control)
                || world.ProvingShuntingStep(stepId) is null)
            {
                return ("automation_step_proof_stopped", trainId);
            }
            var now = control.Position;
            if (test.Reason is not null || now.Reason is not null
                || test.EdgeId == Guid.Empty || now.EdgeId == Guid.Empty)
            {
                return ("automation_step_proof_no_evidence", trainId);
            }
            // The reading combines the start and current positions, the measured travel, the head
            // position and the pre-pull baseline.
            read = world.ReadShuntingStretch(
                observedStep,
                new RenvaTor.Runtime.Contracts.PhysicalFreightPosition(
                    test.EdgeId, test.OffsetMm, test.ForwardAlongEdge),
                new RenvaTor.Runtime.Contracts.PhysicalFreightPosition(
                    now.EdgeId, now.OffsetMm, now.ForwardAlongEdge),
                travel.Travelled,
                headPosition,
                baseline,
                PointPositions());
            RuntimeTrace.Write(
                $"automation step {stepId:D} stretch test read {read.Outcome} " +
                $"over blocks {string.Join(',', read.EvidenceBlocks.Select(block => block.ToString("D")))}");
            if (observedStep.Kind == "couple" && headPosition is not null)
            {
                // Measured while the stock was still separate, because reach
                // depends on the very thing the coupling is about to change.
                var reach = headPosition;
                headToJoin = world.ShuntingJoinHead(
                    observedStep, reach, travel.Travelled, PointPositions());
            }
        }

        // Any outcome other than the three named ones falls to default and is treated as proof.
        switch (read.Outcome)
        {
            case "no-evidence":
                return ("automation_step_proof_no_evidence", trainId);
            case "ambiguous":
                return ("automation_step_proof_ambiguous", trainId);
            case "disproven" when observedStep.Kind == "couple":
                return ("automation_step_proof_not_coupled", trainId);
            case "disproven":
                // A disproven uncouple drops the stretch noted at the start, under gate as every
                // world change is here.
                lock (gate)
                    world.NoteShuntingStretch(stepId, null);
                return ("automation_step_proof_not_uncoupled", trainId);
            default:
                // The original test position and the head to join are passed on, and a null result
                // leaves the proof with no refusal.
                var standingFailure = await MakeProvenChangeAsync(
                        observedStep, test, headToJoin)
                    .ConfigureAwait(false);
                return (standingFailure, trainId);
        }
    }
}
