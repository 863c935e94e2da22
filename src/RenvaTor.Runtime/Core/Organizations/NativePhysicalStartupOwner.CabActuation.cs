/*
 * Turns reported hand-cab input into queued physical-control work for one train at a time. Each
 * event is checked against the batch and the train's live cab assignment, deduplicated, and merged
 * into the assignment's desired intent; stops, drives, direction changes and function changes then
 * go onto a per-train executor lane. Other methods retire cab sources, stale client tenures and
 * superseded dial observations, check admission and re-queue drives after a world pass. They share
 * the `cabAssignments`, `cabObservations`, `cabCursors`, `cabCompletedKeys` and `cabExecutors`
 * collections. `CabReevaluationRunnableLocked` re-proves a queued drive just before it is sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Applies one current cab input event to the train's live cab
    /// assignment: a stop sentinel, a speed or direction change, function
    /// changes and momentary function actions are queued as cab work.
    /// </summary>
    private void ConsiderCabActuationLocked(Guid trainId, HardwareThrottleInputSource source, CabInputBatch batch, CabInputEvent reported)
    {
        // Drops events from another connection, or whose epochs, tenure or any of the three proofs
        // do not match the batch.
        if (reported.ConnectionId != source.ConnectionId || !CabEventIsCurrent(batch, reported))
        {
            return;
        }
        // The assignment must exist and must not be revoked. Its train must be the same object now
        // held in `controls`; a replaced control record makes the assignment stale.
        if (!cabAssignments.TryGetValue(trainId, out var live)
            || Volatile.Read(in live.Revoked) != 0
            || !ReferenceEquals(live.Train, controls.GetValueOrDefault(trainId)))
        {
            return;
        }
        // Identity must match on connection, cab, both epochs and client tenure before the event
        // can touch desired state.
        if (live.ConnectionId != source.ConnectionId
            || live.CabId != reported.CabId
            || live.ConnectionEpoch != batch.ConnectionEpoch
            || live.InputEpoch != batch.InputEpoch
            || live.ClientTenureId != reported.ClientTenureId)
        {
            return;
        }
        var cursor = live.Cursor;
        // Sequences must rise strictly: with `LastSequence` 7, an event with sequence 7 is ignored
        // and 8 passes. The cursor is only read here, not advanced.
        if (cursor is not null && reported.Sequence <= cursor.LastSequence)
        {
            return;
        }
        // The key joins connection, both epochs, tenure and sequence, so a replayed event yields
        // the same key. Suffixes added below keep the work items from one event apart.
        var key = batch.ConnectionId.ToString("N") + ":" + batch.ConnectionEpoch.ToString("N") + ":" + batch.InputEpoch.ToString("N")
            + ":" + reported.ClientTenureId.ToString("N") + ":" + reported.Sequence;
        // `HashSet.Add` returns false on a duplicate, so an event already handled is ignored.
        if (!cabCompletedKeys.Add(key))
        {
            return;
        }
        // Bounds the set: adding the 4097th key clears it and keeps only the current key. Older
        // keys can then pass this check again, leaving the cursor check above as the remaining
        // guard.
        if (cabCompletedKeys.Count > 4096)
        {
            cabCompletedKeys.Clear();
            cabCompletedKeys.Add(key);
        }
        var train = live.Train;
        // Stop sentinel: revoke desired state, clear the admitted and
        // completed output, drop queued positive work and enqueue a stop.
        if (reported.SpeedStep is 0 or 1)
        {
            // Keeps the existing intent object before revoking it, so the stop work still refers
            // to it; with no intent, a fresh one marked `Stopped` is used.
            var speedStop = live.Desired ?? new CabDesiredIntent { Admission = PhysicalCabAdmission.Stopped };
            live.Desired?.Revoke();
            live.Desired = null;
            live.LastAdmittedSpeed = null;
            live.LastAdmittedForward = null;
            live.CompletedOutputSpeed = null;
            live.CompletedOutputForward = null;
            // Queued positive work is dropped before the stop is enqueued, so an earlier drive
            // cannot run after it.
            DropCabPositiveLocked(trainId);
            EnqueueCabWork(new CabWork(trainId, key + ":stop",
                "/api/v1/organization-files/physical-control/stop-train",
                live.JobRequest(StartupScope()) with { TrainId = trainId },
                live, speedStop, stop: true, explicitOperatorStop: true, null, reevaluation: false, null, explicitDirection: false));
            return;
        }
        if (TrainHasContestLocked(trainId) || Volatile.Read(in live.Contested) != 0)
        {
            return;
        }
        // Admission is taken fresh with no world pass.
        var admission = AdmitCabOwnedLocked(live, train, null);
        // Stopped, uncertain, held and not-launched results end here; any other result goes on to
        // update the desired intent.
        if (admission is PhysicalCabAdmission.Stopped or PhysicalCabAdmission.Uncertain
            or PhysicalCabAdmission.StartupHold or PhysicalCabAdmission.NotLaunched)
        {
            return;
        }
        // Creates the intent on first use. An existing intent that was revoked stops processing
        // instead of being reused.
        live.Desired ??= new CabDesiredIntent();
        if (Volatile.Read(in live.Desired!.Revoked) != 0)
        {
            return;
        }
        var desired = live.Desired!;
        // Snapshots taken before the merge, used below to decide what actually changed.
        var previousSpeed = desired.SpeedStep;
        var previousForward = desired.Forward;
        var previousFunctions = desired.FunctionBits;
        var previousFunctionKnown = desired.FunctionKnown;
        if (reported.SpeedStep is int newSpeed)
        {
            desired.SpeedStep = newSpeed;
        }
        if (reported.Forward is bool newForward)
        {
            desired.Forward = newForward;
        }
        if (reported.ReportedFunctions != 0)
        {
            // Masked merge: only bits named in `ReportedFunctions` are overwritten. Example: bits
            // 0b0101, reported mask 0b0011, reported bits 0b0010 gives (0b0101 & ~0b0011) | 0b0010
            // = 0b0110, and `FunctionKnown` gains 0b0011.
            desired.FunctionBits = (desired.FunctionBits & ~reported.ReportedFunctions) | (reported.FunctionBits & reported.ReportedFunctions);
            desired.FunctionKnown |= reported.ReportedFunctions;
        }
        desired.Admission = admission;
        // A field counts as changed only if the event reported it and the value differs.
        var speedChanged = reported.SpeedStep is not null && desired.SpeedStep != previousSpeed;
        var forwardChanged = reported.Forward is not null && desired.Forward != previousForward;
        // An unreported direction falls back to the train's current direction.
        var forward = desired.Forward ?? train.Forward;
        // A drive is queued only for a positive step (2 or more) whose speed or direction changed.
        // Repeating the same speed queues nothing.
        if (desired.SpeedStep is int speed && speed >= 2 && (speedChanged || forwardChanged))
        {
            var attempted = EvaluateControl(train, speed, forward, null, false, NativePhysicalMovementRead.ProposedCommand, null);
            // Admitted when the allowed step reaches the requested one, otherwise Delayed. The
            // drive is queued either way.
            desired.Admission = attempted.AllowedStep >= speed ? PhysicalCabAdmission.Admitted : PhysicalCabAdmission.Delayed;
            var motion = desired.CaptureMotion(speed, forward);
            // A motion that cannot be reserved queues no drive.
            if (motion.TryReserve())
            {
                EnqueueCabWork(new CabWork(trainId, key + ":speed",
                    "/api/v1/organization-files/physical-control/drive",
                    live.JobRequest(StartupScope()) with { TrainId = trainId, SpeedStep = speed, Forward = forward },
                    live, desired, false, false, motion, false, null, false));
            }
        }
        else if (reported.SpeedStep is null
            && reported.Forward is bool stopOnlyDirection
            && (desired.SpeedStep is null or <= 1)
            && (forwardChanged || stopOnlyDirection != train.Forward || !train.DirectionKnown))
        {
            // Stop-only forward is direction-only: never synthesize a positive speed.
            var attempted = EvaluateControl(train, 0, stopOnlyDirection, null, true, NativePhysicalMovementRead.DirectedPath, null);
            // A direction-only change at step 0 is Admitted when evaluation gives no reason,
            // otherwise Delayed; the work is queued in both cases.
            desired.Admission = attempted.Reason is null ? PhysicalCabAdmission.Admitted : PhysicalCabAdmission.Delayed;
            EnqueueCabWork(new CabWork(trainId, key + ":direction",
                "/api/v1/organization-files/physical-control/drive",
                live.JobRequest(StartupScope()) with { TrainId = trainId, SpeedStep = 0, Forward = stopOnlyDirection },
                live, desired, false, false, null, false, null, explicitDirection: true));
        }
        // Covers functions 0 to 28. Reported bits above 28 are merged into desired state but never
        // sent.
        for (var function = 0; function <= 28; function++)
        {
            var bit = 1u << function;
            if ((reported.ReportedFunctions & bit) == 0)
            {
                continue;
            }
            var on = (desired.FunctionBits & bit) != 0;
            // Sends a function when its bit was not known before or its value flipped.
            // Re-reporting a known, unchanged value sends nothing.
            if ((previousFunctionKnown & bit) == 0 || ((previousFunctions & bit) != 0) != on)
            {
                EnqueueCabWork(new CabWork(trainId, key + ":fn:" + function,
                    "/api/v1/organization-files/physical-control/function",
                    live.JobRequest(StartupScope()) with { TrainId = trainId, Function = function, FunctionOn = on },
                    live, desired, false, false, null, false, null, false));
            }
        }
        // Momentary function action: dispatched from the explicit action,
        // never reconstructed from desired state above.
        if (reported.FunctionAction is CabInputFunctionAction action)
        {
            // The key includes the action number and kind, so the action and a state change for
            // the same function in one event stay separate items.
            EnqueueCabWork(new CabWork(trainId, key + ":fn-action:" + action.Number + ":" + action.Kind,
                "/api/v1/organization-files/physical-control/function",
                live.JobRequest(StartupScope()) with { TrainId = trainId, Function = action.Number, FunctionOn = action.Operand },
                live, desired, false, false, null, false, action, false));
        }
    }

    /// <summary>
    /// Fresh admission check for a cab-owned train: active control without
    /// startup hold, certain motion, matching ownership, no manual
    /// authorization or refusal, no contest and a valid phone binding.
    /// </summary>
    private PhysicalCabAdmission AdmitCabOwnedLocked(CabLiveAssignment live, PhysicalTrainControl train, BlockOccupancyTick? pass)
    {
        // Checks run in order and the first failure decides. Inactive, ending or held control
        // reports `StartupHold` before the world is captured.
        if (!controlActive || controlEnding || controlHold is not null)
        {
            return PhysicalCabAdmission.StartupHold;
        }
        // A captured world with any startup hold reason also holds the cab.
        var startupWorld = CaptureWorld(pass);
        if (startupWorld.StartupHoldReasons.Length > 0)
        {
            return PhysicalCabAdmission.StartupHold;
        }
        if (train.MotionUncertain)
        {
            return PhysicalCabAdmission.Uncertain;
        }
        // A different actor, or a different train object than the assignment holds, rejects
        // ownership.
        if (train.Actor != live.Actor || !ReferenceEquals(live.Train, train))
        {
            return PhysicalCabAdmission.RejectedOwnership;
        }
        // A non-null result from any of these three checks rejects ownership.
        if (HardwareCommandFence.ReadNativeManualAuthorization(live.Authorization) is not null
            || AdmitPhysicalJobIdentity(live.JobRequest(StartupScope()), train, live.Actor) is not null
            || hardware.CaptureManualControlRefusal(lease) is not null)
        {
            return PhysicalCabAdmission.RejectedOwnership;
        }
        if (TrainHasContestLocked(train.Definition.TrainId))
        {
            return PhysicalCabAdmission.RejectedOwnership;
        }
        // A phone grant must still match its device binding for this pass.
        var grant = live.PhoneGrant;
        // Without a phone grant this check is skipped. With one, any non-null binding mismatch
        // rejects.
        if (grant is not null && MatchPhoneBindingLocked(grant, out _, pass) is not null)
        {
            return PhysicalCabAdmission.RejectedOwnership;
        }
        return PhysicalCabAdmission.Admitted;
    }

    /// <summary>
    /// Source death / reconnect / remount: drop the source's observations
    /// and cursor and retire its live assignments.
    /// </summary>
    private void RetireCabSourceLocked(Guid connectionId, string reason)
    {
        // `ToArray` snapshots the matches so removal does not change the collection being
        // enumerated.
        foreach (var row in cabObservations.Values.Where(row => row.ConnectionId == connectionId).ToArray())
        {
            cabObservations.Remove(row.ObservationId);
        }
        cabCursors.Remove(connectionId);
        foreach (var row in cabAssignments.Where(row => row.Value.ConnectionId == connectionId).ToArray())
        {
            // The reason is stored on the assignment before it is retired with a stop request.
            row.Value.CommandReason = reason;
            RetireLiveAssignmentLocked(row.Key, requestStop: true);
        }
        // Bumping the revision also changes the `reeval:` work keys built below.
        cabRevision++;
    }

    /// <summary>
    /// A null proof fails the `{ IsValid: true }` pattern just as an invalid one does, and an empty
    /// tenure is never current.
    /// </summary>
    private static bool CabEventIsCurrent(CabInputBatch batch, CabInputEvent reported) =>
        reported.ConnectionId == batch.ConnectionId
        && reported.ConnectionEpoch == batch.ConnectionEpoch
        && reported.InputEpoch == batch.InputEpoch
        && reported.ClientTenureId != Guid.Empty
        && reported.ConnectionProof is { IsValid: true }
        && reported.InputProof is { IsValid: true }
        && reported.ClientProof is { IsValid: true };

    /// <summary>
    /// A newer sequence from a new client tenure on the same connection, cab
    /// and epochs proves the old tenure disconnected: its assignments are
    /// retired.
    /// </summary>
    private void RetireStaleCabClientLocked(CabInputEvent reported)
    {
        // Same validity filter as `CabEventIsCurrent`, without the batch comparison.
        if (reported.ClientTenureId == Guid.Empty
            || reported.ConnectionProof is not { IsValid: true } || reported.InputProof is not { IsValid: true }
            || reported.ClientProof is not { IsValid: true })
        {
            return;
        }
        // Selects assignments on the same connection, epochs and cab but held by a different
        // client tenure.
        foreach (var row in cabAssignments.Where(row =>
            row.Value.ConnectionId == reported.ConnectionId
            && row.Value.ConnectionEpoch == reported.ConnectionEpoch
            && row.Value.InputEpoch == reported.InputEpoch
            && row.Value.CabId == reported.CabId
            && row.Value.ClientTenureId != reported.ClientTenureId).ToArray())
        {
            var cursor = row.Value.Cursor;
            // Retires only when a cursor exists for the same connection and epochs and the new
            // sequence is past it. With no cursor nothing is retired, and no stop is requested
            // here, unlike source retirement.
            if (cursor is not null
                && cursor.ConnectionId == reported.ConnectionId
                && cursor.ConnectionEpoch == reported.ConnectionEpoch
                && cursor.InputEpoch == reported.InputEpoch
                && reported.Sequence > cursor.LastSequence)
            {
                row.Value.CommandReason = "loconet_input_changed";
                RetireLiveAssignmentLocked(row.Key, requestStop: false);
            }
        }
    }

    /// <summary>
    /// Cab-scoped dial supersede: earlier observations for the same cab are
    /// retired unless they carry the kept virtual address and client tenure.
    /// </summary>
    private void RetireCabDialLocked(Guid connectionId, string cabId, int? keepAddress = null, Guid? keepClientTenure = null)
    {
        // With no `keepAddress`, every observation for the cab is removed. With `keepAddress` 3
        // and tenure T, (3,T) is kept while (3,U) and (5,T) are removed; without a tenure, any
        // address-3 observation is kept.
        foreach (var row in cabObservations.Values.Where(value =>
            value.ConnectionId == connectionId
            && value.CabId == cabId
            && (keepAddress is null || value.VirtualAddress != keepAddress.Value
                || (keepClientTenure is not null && value.ClientTenureId != keepClientTenure.Value))).ToArray())
        {
            cabObservations.Remove(row.ObservationId);
        }
    }

    private void PruneCabObservationsLocked(DateTimeOffset now)
    {
        // Removes observations strictly older than `CabObservationTtl` relative to `now`.
        foreach (var row in cabObservations.Values.Where(value => now - value.ObservedAtUtc > CabObservationTtl).ToArray())
        {
            cabObservations.Remove(row.ObservationId);
        }
    }

    /// <summary>
    /// Built fresh on each call from the current `Scope` and `SessionId`.
    /// </summary>
    private PhysicalStartupRequest StartupScope() =>
        new(Scope.MountId, Scope.LayoutId, Scope.CatalogRevision, Scope.DefinitionRevision, Scope.RuntimeId, SessionId);

    // Cab execution: one ordered executor lane per train.

    private void EnsureCabExecutor(Guid trainId)
    {
        // Each train gets one executor, created lazily and sharing the `cabStop` token; enqueue
        // and stop paths create it first.
        if (cabExecutors.ContainsKey(trainId))
        {
            return;
        }
        cabExecutors[trainId] = new CabTrainExecutor(this, cabStop.Token);
    }

    private void EnqueueCabWork(CabWork work)
    {
        EnsureCabExecutor(work.TrainId);
        cabExecutors[work.TrainId].Enqueue(work);
    }

    private void RequestPriorityCabStop(CabLiveAssignment live, bool explicitOperatorStop)
    {
        EnsureCabExecutor(live.Train.Definition.TrainId);
        var speedStop = live.Desired ?? new CabDesiredIntent { Admission = PhysicalCabAdmission.Stopped };
        // The key uses the association generation, so repeated stops for one generation share a
        // key.
        cabExecutors[live.Train.Definition.TrainId].RequestPriorityStop(new CabWork(
            live.Train.Definition.TrainId,
            "stop:" + live.AssociationGeneration.ToString(),
            "/api/v1/organization-files/physical-control/stop-train",
            live.JobRequest(StartupScope()) with { TrainId = live.Train.Definition.TrainId },
            live,
            speedStop,
            stop: true,
            explicitOperatorStop: explicitOperatorStop,
            null,
            reevaluation: false,
            null,
            explicitDirection: false));
    }

    /// <summary>
    /// Automatic safety stop for a cab train; skipped while the assignment
    /// or the train is contested.
    /// </summary>
    private void RequestGuardedAutomaticStop(CabLiveAssignment live)
    {
        // Skipped while the assignment or the train is contested; `RequestPriorityCabStop` itself
        // has no such guard.
        if (Volatile.Read(in live.Contested) != 0 || TrainHasContestLocked(live.Train.Definition.TrainId))
        {
            return;
        }
        RequestPriorityCabStop(live, explicitOperatorStop: false);
    }

    /// <summary>
    /// Drops queued positive work from the train's executor.
    /// </summary>
    private void DropCabPositiveLocked(Guid trainId)
    {
        // A train without an executor has nothing queued, so there is nothing to drop.
        if (cabExecutors.TryGetValue(trainId, out var executor))
        {
            executor.DropPositive();
        }
    }

    /// <summary>
    /// Re-evaluates a cab-owned assignment's desired positive speed after a
    /// world pass and queues a drive when the output does not already
    /// satisfy it. Returns false when the train has no live positive cab
    /// intent.
    /// </summary>
    private bool QueueCabReevaluationLocked(PhysicalTrainControl train, BlockOccupancyTick? pass)
    {
        // Returns false when there is no assignment or it holds a different train object.
        if (!cabAssignments.TryGetValue(train.Definition.TrainId, out var live) || !ReferenceEquals(live.Train, train))
        {
            return false;
        }
        var desired = live.Desired;
        // Also false when the intent is absent, revoked, not positive (null or 1 or less), or the
        // client proof is invalid.
        if (desired is null || Volatile.Read(in desired.Revoked) != 0 || desired.SpeedStep is not > 1 || live.ClientProof is not { IsValid: true })
        {
            return false;
        }
        // A phone grant without a valid layout-source proof returns true but queues nothing, so
        // the intent is kept as it is.
        if (live.PhoneGrant is not null && live.LayoutSource?.Proof is not { IsValid: true })
        {
            return true;
        }
        var admission = AdmitCabOwnedLocked(live, train, pass);
        // Rejected ownership revokes the intent and drops queued positive work. It still returns
        // true because an intent existed.
        if (admission == PhysicalCabAdmission.RejectedOwnership)
        {
            desired.Revoke();
            live.Desired = null;
            DropCabPositiveLocked(train.Definition.TrainId);
            return true;
        }
        // Held or uncertain: never adopt desired speed.
        if (admission is PhysicalCabAdmission.StartupHold or PhysicalCabAdmission.Uncertain)
        {
            return true;
        }
        var forward = desired.Forward ?? train.Forward;
        // Uses the retained plan only when the train has both an intent id and a retained request
        // plan.
        var evaluated = EvaluateControl(train, desired.SpeedStep!.Value, forward, pass, false,
            train.IntentId == Guid.Empty || train.RetainedRequestPlan is null ? NativePhysicalMovementRead.CurrentOrSourceOwned : NativePhysicalMovementRead.RetainedPlan);
        // Delayed when the allowed step is below the desired one or positive motion is blocked.
        desired.Admission = evaluated.AllowedStep < desired.SpeedStep!.Value || evaluated.BlocksPositive ? PhysicalCabAdmission.Delayed : PhysicalCabAdmission.Admitted;
        // An invalidated current motion is left untouched.
        if (desired.CurrentMotion?.Proof is { IsValid: false })
        {
            return true;
        }
        // Reuses the current motion if there is one, else captures a new one for this speed and
        // direction.
        var motion = desired.CurrentMotion ?? desired.CaptureMotion(desired.SpeedStep!.Value, forward);
        // Nothing is queued when the motion is already reserved, the completed output already
        // matches, or reservation fails.
        if (motion.IsReserved || CabMotionAlreadySatisfied(evaluated, live, train) || !motion.TryReserve())
        {
            return true;
        }
        // Keyed by `cabRevision`, so re-evaluations within one revision share a key.
        var work = new CabWork(train.Definition.TrainId, "reeval:" + cabRevision,
            "/api/v1/organization-files/physical-control/drive",
            live.JobRequest(StartupScope()) with { TrainId = train.Definition.TrainId, SpeedStep = desired.SpeedStep, Forward = forward },
            live, desired, false, false, motion, reevaluation: true, null, explicitDirection: false);
        AttachPhoneOrigin(work, live);
        EnqueueCabWork(work);
        return true;
    }

    /// <summary>
    /// True when the completed output already matches the evaluated step
    /// and direction (or a stop when positive motion is blocked).
    /// </summary>
    private static bool CabMotionAlreadySatisfied(NativePhysicalControlEvaluation evaluated, CabLiveAssignment live, PhysicalTrainControl train)
    {
        // With no completed output recorded, nothing is satisfied yet.
        if (live.CompletedOutputSpeed is not { } completed)
        {
            return false;
        }
        // When positive motion is blocked or zero is allowed, any completed stop (step 0 or 1)
        // satisfies it.
        if (evaluated.BlocksPositive || evaluated.AllowedStep == 0)
        {
            return completed <= 1;
        }
        // Otherwise both must match exactly: allowed 5 forward against completed 5 forward is
        // satisfied, while completed 4 is not.
        return evaluated.AllowedStep == completed && evaluated.AllowedForward == live.CompletedOutputForward;
    }

    /// <summary>
    /// Proves continued ownership, intent and motion currency immediately
    /// before each cab send.
    /// </summary>
    private bool CabReevaluationRunnableLocked(CabWork work)
    {
        // The work must still name the map's current assignment, with neither revoked. Its intent
        // must still be the desired one with a valid proof, and the client proof must be valid.
        // Work with an origin also needs a valid layout-source proof.
        if (!ReferenceEquals(cabAssignments.GetValueOrDefault(work.TrainId), work.Assignment)
            || Volatile.Read(in work.Assignment.Revoked) != 0
            || Volatile.Read(in work.Intent.Revoked) != 0
            || !work.Intent.Proof.IsValid
            || work.ClientProof is not { IsValid: true }
            || work.Origin is not null && work.LayoutSourceProof is not { IsValid: true }
            || !ReferenceEquals(work.Assignment.Desired, work.Intent)
            || Volatile.Read(in work.Assignment.Contested) != 0)
        {
            return false;
        }
        var motion = work.Motion;
        var current = work.Intent.CurrentMotion;
        // The work's motion must be the intent's current motion by id, speed and direction, and
        // its proof must be that same valid proof object.
        if (motion is null
            || current is null
            || current.Id != motion.Id
            || motion.SpeedStep != current.SpeedStep
            || motion.Forward != current.Forward
            || work.MotionProof is not { IsValid: true }
            || !ReferenceEquals(motion.Proof, work.MotionProof)
            || !motion.Proof.IsValid)
        {
            return false;
        }
        // The train must still be the current control, and the request's speed and direction must
        // equal the motion's.
        if (!ReferenceEquals(work.Assignment.Train, controls.GetValueOrDefault(work.TrainId))
            || work.Request.SpeedStep is not { } speed
            || speed != motion.SpeedStep
            || work.Request.Forward != motion.Forward)
        {
            return false;
        }
        // A final evaluation makes the send runnable only if the output does not already satisfy
        // it, so a redundant drive is skipped.
        var evaluated = EvaluateControl(work.Assignment.Train, speed, work.Request.Forward,
            null, false, work.Reevaluation ? NativePhysicalMovementRead.RetainedPlan : NativePhysicalMovementRead.CurrentOrSourceOwned);
        return !CabMotionAlreadySatisfied(evaluated, work.Assignment, work.Assignment.Train);
    }
}
