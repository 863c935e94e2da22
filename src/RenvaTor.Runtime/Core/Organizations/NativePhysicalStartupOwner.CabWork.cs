using System.Buffers;
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private async Task RunCabWorkAsync(
        CabWork work,
        CancellationToken cancellation)
    {
        // Physical cab work runs as the organization's own work inside the web
        // surface's delegated pass. It is the very same admission and transport
        // a WiThrottle client must pass — authority is asserted inside — but the
        // bindings were resolved when the intent was committed (in the coordinator
        // pass), so the command body carries the station in.
        using var cabPass = NativePhysicalPassScope.Live(
            "cab work runs as the cab's commands");
        // If the work leaves before any result is set, the completion reports
        // "physical_cab_intent_revoked".
        PhysicalControlResult? completed = null;
        try
        {
            if (!work.WorkProof.IsValid)
            {
                // A superseded closure must not report an assignment it no
                // longer owns. Its successor (or the loss handling that
                // freed this worker) reports, and its completion was already
                // handed to whoever awaits it.
                return;
            }
            // Stops skip all of these checks. A halt must still reach the train after its motion
            // lease, intent or client seat has retired.
            if ((!work.Stop
                 && work.Motion != null
                 && work.MotionProof?.IsValid != true)
                || (!work.Stop
                    && (Volatile.Read(ref work.Assignment.Revoked) != 0
                        || Volatile.Read(ref work.Intent.Revoked) != 0
                        || !work.Intent.Proof.IsValid
                        || work.ClientProof == null
                        || !work.ClientProof.IsValid)))
            {
                // A motion whose lease has retired, a revoked incarnation, or
                // one whose client seat has already retired.
                return;
            }
            // A contested assignment refuses only non-stop work. A stop still goes through and is
            // checked again under the gate at line 72.
            if (!work.Stop && Volatile.Read(ref work.Assignment.Contested) != 0)
            {
                // Contest is world-side: a speed command it authorized would
                // make the bridge along the claim's own road the one actor
                // outside its authority.
                return;
            }
            if (work.Stop)
            {
                // A halt that did not ask for this revocation must not strike a
                // train a colliding claim has taken for its own — the contest
                // owns it — nor a train some other incarnation of this
                // assignment is given volition over. Both are re-checked under
                // the gate that owns them. One that did ask — the control
                // panel's STOP — speaks for its own gesture, and reaches the
                // train it was read against now.
                lock (gate)
                {
                    // An operator STOP bypasses the contest check but not the same-train check at
                    // line 78.
                    if (!work.ExplicitOperatorStop
                        && (Volatile.Read(ref work.Assignment.Contested) != 0
                            || TrainHasContestLocked(work.TrainId)))
                    {
                        return;
                    }
                    // The assignment must still hold the very control object now registered for
                    // this train. A train that was released and placed again is a different
                    // object, so the stop is dropped.
                    if (!ReferenceEquals(
                            work.Assignment.Train,
                            controls.GetValueOrDefault(work.TrainId)))
                    {
                        return;
                    }
                }
                completed = await StopCapturedTrainAsync(
                    work.Request,
                    "/api/v1/organization-files/physical-control/stop-train",
                    work.Assignment.Actor,
                    scheduleStopReason: null,
                    work.ExplicitOperatorStop,
                    // The cab this stop was read against, by its own
                    // immutable handle.
                    expectedTrain: work.Assignment.Train).ConfigureAwait(false);
                return;
            }
            var request = work.Request;
            Guid? prior;
            // A changed cab function is re-resolved UNDER the same gate that
            // proves this closure and its assignment still own the cab. A
            // release, revoked intent, or superseding assertion that won the
            // race leaves captured zero unchanged, so it can neither emit
            // obsolete F0 nor defeat a newer non-zero command.
            lock (gate)
            {
                // Re-evaluation work is checked first, before any function resolution can change
                // the record.
                if (work.Reevaluation
                    && !CabReevaluationRunnableLocked(work))
                {
                    // A transport reconnect supersedes the old closure, so the
                    // old transport emits nothing and cannot revoke the
                    // successor.
                    return;
                }
                var action = work.FunctionAction;
                if (action != null)
                {
                    if (!TryResolveCabFunctionActionLocked(
                            work, action.Value, out request,
                            out var emit, out var refusal))
                    {
                        work.Assignment.CommandStatus = "refused";
                        work.Assignment.CommandReason = refusal;
                        // A refusal changes what readers see, so the revision advances here as it
                        // does after a dispatch.
                        cabRevision++;
                        completed = new PhysicalControlResult(
                            false,
                            null,
                            refusal);
                        return;
                    }
                    // A resolved no-op, such as releasing a latching function, counts as success
                    // and sends nothing.
                    if (!emit)
                    {
                        completed = new PhysicalControlResult(
                            true, null, null);
                        return;
                    }
                }
                // The last receipt id is read under the gate before dispatch, so line 202 can tell
                // a new receipt from the one already there.
                prior = controlReceipt?.CommandId;
            }
            // A captured raw drive is the complete opaque circuit. The world
            // applies the same mapped speed to every resolved lead/trail
            // socket once, so a cab incarnation cannot serially mutate the
            // producer and its trailing engines. Cab function F-words are the
            // separate per-decoder function domain and do not collapse.
            var dispatch = new CabCompletedDispatch();
            var r = await CommandControlAsync(
                request, work.Path,
                work.Assignment.Actor, cancellation,
                null, work.Protect,
                cabOrigin: true,
                completedDispatch: dispatch,
                explicitDirection: work.ExplicitDirection,
                // The seat's own delegated channel, when it has one: its engineer
                // seat's own class command (a WiThrottle F0 on the wire) must
                // read the phone's design too, and carry the phone itself as
                // the wire's authority. Remote drive and its F seats still
                // authenticate the actor's control.
                origin: work.Origin,
                capture: work.Capture,
                runtimeSource: work.LayoutSource,
                runtimeSourceProof: work.LayoutSourceProof,
                retainedCommand: work.Reevaluation,
                brakingCaptureToken: null,
                board: false).ConfigureAwait(false);
            completed = r;
            // Recorded under the gate, and only against the cab the posting
            // read — an assignment that released or re-placed mid-dispatch has
            // already had, or will have, a record written by whoever owns it
            // now. Once the assignment is revoked, or this closure no longer
            // owns the record, it may neither steer nor mark the successor
            // intent.
            lock (gate)
            {
                // These repeat the admission checks after the await. Any ownership or validity
                // that lapsed during dispatch leaves the record untouched, though the completion
                // still returns r.
                if (!ReferenceEquals(
                        cabAssignments.GetValueOrDefault(work.TrainId),
                        work.Assignment)
                    || !ReferenceEquals(
                        work.Assignment.Desired,
                        work.Intent)
                    || !work.WorkProof.IsValid
                    || Volatile.Read(ref work.Assignment.Revoked) != 0
                    || Volatile.Read(ref work.Intent.Revoked) != 0
                    || !work.Intent.Proof.IsValid
                    || work.ClientProof == null
                    || !work.ClientProof.IsValid
                    || Volatile.Read(ref work.Assignment.Contested) != 0)
                {
                    return;
                }
                // THIS posting's captured resolution — captured, however,
                // only under the lock that proved this closure still owns
                // the cab. A stale closure does not reach this line. The record
                // adopts the socket that answered, never a socket re-derived at
                // read-back.
                if (dispatch.Captured
                    && work.Path == "/api/v1/organization-files/physical-control/drive")
                {
                    // The completed output follows whatever the captured dispatch applied, even
                    // when r failed. The admitted speed below moves only on success.
                    work.Assignment.CompletedOutputSpeed = dispatch.AppliedStep;
                    work.Assignment.CompletedOutputForward = dispatch.Forward;
                }
                // THIS closure's receipt — a receipt answering exactly this
                // request — is the truth of whether the cab was obeyed.
                var mine = r.Control?.LastCommand;
                // A receipt counts as this closure's answer only if its id differs from the one
                // seen before dispatch and it names the same action, train, function value or
                // requested step. An older receipt left on the control is never taken as the
                // answer to this request.
                var answered = mine != null
                    && mine.CommandId != prior
                    && mine.Action
                        == PhysicalControlProtocol.Action(work.Path)
                    && mine.TrainId == work.TrainId
                    && (work.Path != "/api/v1/organization-files/physical-control/function"
                        || (mine.Function == request.Function
                            && mine.FunctionOn == request.FunctionOn))
                    && (work.Path != "/api/v1/organization-files/physical-control/drive"
                        || mine.RequestedSpeedStep == request.SpeedStep);
                if (!r.Success)
                {
                    // A failed dispatch keeps the station's own "refused" or "uncertain" status
                    // when its matching receipt says so. Any other failure is recorded as
                    // "refused" with the transport's error message.
                    if (answered && mine!.Status is "refused" or "uncertain")
                    {
                        work.Assignment.CommandStatus = mine!.Status;
                        work.Assignment.CommandReason = mine.Reason ?? r.ErrorMessage;
                    }
                    else
                    {
                        work.Assignment.CommandStatus = "refused";
                        work.Assignment.CommandReason = r.ErrorMessage;
                    }
                }
                else
                {
                    // A success with no matching receipt is recorded as "accepted" with no reason,
                    // not as the status of some other receipt.
                    work.Assignment.CommandStatus = answered
                        ? mine!.Status : "accepted";
                    work.Assignment.CommandReason = answered
                        ? mine!.Reason : null;
                    // A captured posting means the answered resolution already
                    // recorded its successful output. The intent's current
                    // motion is the proof that no newer intent superseded this
                    // posting while it was off the record lock.
                    if (dispatch.Captured
                        && work.Path == "/api/v1/organization-files/physical-control/drive"
                        && (work.Motion == null
                            || work.Intent.CurrentMotion?.Id == work.Motion.Id))
                    {
                        work.Assignment.LastAdmittedSpeed = dispatch.AppliedStep;
                        work.Assignment.LastAdmittedForward = dispatch.Forward;
                        work.Intent.SubmittedSpeed = request.SpeedStep;
                        work.Intent.SubmittedForward = request.Forward;
                    }
                    // The same truth for a function change the receipt
                    // answered.
                    if (answered && work.FunctionAction == null
                        && work.Path ==
                            "/api/v1/organization-files/physical-control/function"
                        && request.Function is int cabFunction)
                    {
                        // Each function number owns one bit of the known/on masks, so F3 maps to
                        // 1u << 3 = 8; SubmittedKnown records that the value was sent, and
                        // SubmittedFunctions holds whether it was on.
                        var bit = 1u << cabFunction;
                        work.Intent.SubmittedKnown |= bit;
                        if (request.FunctionOn)
                        {
                            work.Intent.SubmittedFunctions |= bit;
                        }
                        else
                        {
                            work.Intent.SubmittedFunctions &= ~bit;
                        }
                    }
                }
                // Changes the read answer without moving an accessor.
                cabRevision++;
            }
        }
        finally
        {
            // The captured motion lease ends when the attempt does.
            work.ReleaseMotion();
            // A coordinator that handed this work over must learn its outcome —
            // completed, refused, or revoked.
            work.Completion?.TrySetResult(completed
                ?? new PhysicalControlResult(
                    false,
                    null,
                    "physical_cab_intent_revoked"));
        }
    }

    // A person's own WiThrottle seat keeps the phone's identity, its one
    // device binding's proof and — for a seat carrying an own client
    // TENURE — that tenure's own physical access proof. A tenure change
    // since the commit — a kick, a rebind — retires that proof and
    // withdraws this intent, so a posting that lost the race fails its
    // delegation check instead of actuating for whoever took the phone over.
    //
    // Held only under the owner gate.
    void AttachPhoneOrigin(
        CabWork work,
        CabLiveAssignment live)
    {
        // Without a phone device, grant and device proof, Origin is left as it was, and the work
        // keeps the actor's own authority.
        if (live.PhoneDeviceId is not { } delegatingDevice
            || live.PhoneGrant == null
            || live.PhoneDeviceProof == null)
        {
            return;
        }
        work.Origin = NativeDelegatedCommandContext.ForPhone(
            delegatingDevice,
            live.Actor,
            live.PhoneGrant,
            work.WorkProof,
            live.PhoneDeviceProof,
            live.ConnectionProof,
            live.InputProof,
            live.ClientProof,
            live.Authorization);
    }

    // Turns a physical function action into the request the world model takes,
    // from the train's captured state. Called under the owner gate, so the
    // answer is always the state being actuated.
    //
    // Held only under the owner gate.
    bool TryResolveCabFunctionActionLocked(
        CabWork work,
        CabInputFunctionAction action,
        out PhysicalControlRequest request,
        out bool emit,
        out string? refusal)
    {
        // The out values default to the unchanged request, no emission and no refusal, so every
        // early return leaves them defined.
        request = work.Request;
        emit = false;
        refusal = null;
        // The engine running the conversation is the one that can be actuated.
        if (!ReferenceEquals(
                work.Assignment.Train,
                controls.GetValueOrDefault(work.TrainId)))
        {
            refusal = "native_physical_control_claim_required";
            return false;
        }
        var def = ControlDefinition(work.TrainId);
        if (def == null)
        {
            refusal = "native_physical_train_placement_required";
            return false;
        }
        // F28 at most: a higher number is refused here rather than numbered
        // into a 28-bit mask. F29+ has no lossless NMRA digital-packet
        // resolution.
        if (action.Number is < 0 or > 28)
        {
            refusal = "native_physical_function_not_actuable";
            return false;
        }
        // The captured decoder makes the same choice the world model's own
        // resolution will make, so a stale or hostile state cannot steer it
        // differently, and a blocked decoder is named in the record instead of
        // falling back to no capabilities at all.
        var decoder = LeadDecoderFunctions(def);
        if (action.Kind == CabInputFunctionActionKind.Key)
        {
            // Only a toggle needs the decoder's capabilities, so only a toggle is refused for a
            // blocked decoder. A direct set passes through.
            if (decoder.UnavailableReason is { } decoderBlock)
            {
                refusal = decoderBlock;
                return false;
            }
        }
        var on = action.Operand;
        if (action.Kind == CabInputFunctionActionKind.Key)
        {
            // A momentary function follows the press or release operand directly.
            if (FunctionIsMomentary(decoder, action.Number))
            {
                on = action.Operand;
            }
            else if (!action.Operand)
            {
                // RELEASING a latching function must be a NO-OP: toggle
                // acts on the press and never actuates on the release.
                return true;
            }
            else
            {
                // The train's current confirmed state decides the new value:
                // a function known to be on turns off, anything else turns on.
                var bit = 1u << action.Number;
                // The toggle turns the function off only when the train's confirmed state both
                // knows it and shows it on. Known=8 and Functions=8 for F3 gives off; an unknown
                // bit gives on, so an unconfirmed function is always driven on first.
                on = !((work.Assignment.Train.ConfirmedKnown & bit) != 0
                       && (work.Assignment.Train.ConfirmedFunctions
                           & bit) != 0);
            }
        }
        // The request is copied with the resolved function number and value. The captured request
        // itself is never changed.
        request = work.Request with
        {
            Function = action.Number,
            FunctionOn = on,
        };
        emit = true;
        return true;
    }

    // A job change re-admits every live cab and phone binding against the
    // job identity it was granted under; one that no longer holds is revoked.
    void RevokeCabOnJobChangeLocked()
    {
        // The dictionary is copied first because DropCabPositiveLocked removes entries during the
        // loop.
        foreach (var (trainId, assignment) in cabAssignments.ToArray())
        {
            // An assignment is kept only when its train is still the registered control object and
            // its job identity is still admitted (a null answer). Anything else revokes its intent
            // and drops it.
            if (controls.TryGetValue(trainId, out var train)
                && ReferenceEquals(assignment.Train, train)
                && AdmitPhysicalJobIdentity(
                    assignment.JobRequest(StartupScope()),
                    train,
                    assignment.Actor,
                    null) == null)
            {
                continue;
            }
            assignment.Desired?.Revoke();
            DropCabPositiveLocked(trainId);
        }
        // This is also a copy, because the withdraw and kick steps can change phoneBindings.
        foreach (var binding in phoneBindings.Values.ToArray())
        {
            var grant = binding.Grant;
            if (controls.TryGetValue(grant.TrainId, out var train)
                && ReferenceEquals(train, binding.Train)
                && AdmitPhysicalJobIdentity(
                    PhoneJobRequest(
                        grant.TrainId,
                        grant.EngineerJobId,
                        grant.EngineerAssignmentGeneration,
                        grant.HostlerJobId,
                        grant.HostlerAssignmentGeneration),
                    train,
                    grant.DelegatingActor,
                    null) == null)
            {
                continue;
            }
            // Proofs are retired before the withdraw and the kick, so any posting still in flight
            // fails its delegation check.
            RetirePhoneBindingProofsLocked(binding);
            WithdrawPhoneAssignmentLocked(binding);
            KickPhoneClientRetirementLocked(binding);
        }
    }

    async Task StopCabExecutorsAsync()
    {
        CabTrainExecutor[] executors;
        // Executors are taken and cleared under the gate but stopped outside it, since an await
        // cannot run inside a lock. New work cannot find them once they are cleared.
        lock (gate)
        {
            executors = cabExecutors.Values.ToArray();
            cabExecutors.Clear();
        }
        foreach (var executor in executors)
        {
            await executor.StopAsync().ConfigureAwait(false);
        }
    }

    NativeCivilSpeedRules CivilRules
        => physicalCivilRules ??= new NativeCivilSpeedRules(input);

    /// <summary>
    /// This returns a proof that is already invalid, for holders that must never pass a validity
    /// check.
    /// </summary>
    static SourceTenureProof RetiredProof()
    {
        var proof = new SourceTenureProof();
        proof.Retire();
        return proof;
    }

    SourceTenureProof CivilEventGeneration(Guid trainId)
    {
        if (!civilEventGenerations.TryGetValue(trainId, out var generation))
        {
            generation = new SourceTenureProof();
            civilEventGenerations.Add(trainId, generation);
        }
        return generation;
    }

    /// <summary>
    /// The old generation is retired and then replaced, so anyone holding it sees it turn invalid
    /// while later callers get a fresh one.
    /// </summary>
    void RetireCivilEventGeneration(Guid trainId)
    {
        CivilEventGeneration(trainId).Retire();
        civilEventGenerations[trainId] = new SourceTenureProof();
    }

    void LoadCivilEvents()
    {
        // Stored events are read only once, so events added later are not overwritten by a reload.
        if (civilEventsLoaded)
        {
            return;
        }
        foreach (var state in world.ReadCivilSpeedEvents())
        {
            civilEvents.Add(
                (state.Facts.TrainId, state.Facts.BlockId),
                new PhysicalCivilEvent(state));
        }
        civilEventsLoaded = true;
    }

    // The train's modelled scale speed, only while its position estimate is
    // fresh, resolved and its motion binding still holds.
    decimal? CurrentCivilModelSpeed(
        PhysicalTrainControl train,
        NativePhysicalWorldSnapshot state)
    {
        var position = train.Position;
        // No speed is given while the position carries a reason, the speed is unknown, the motion
        // is uncertain, more than 1e-6 mm of travel is unresolved, or the estimate is older than
        // MaximumAdvance.
        if (controlSpeeds == null
            || position.Reason != null
            || !train.SpeedKnown
            || train.MotionUncertain
            || position.UnresolvedTravelMm > 1e-6
            || OwnerNow() - position.EstimatedAtUtc
                > NativePhysicalPositionEstimator.MaximumAdvance)
        {
            return null;
        }
        EnsureMotionModel(train, state);
        var motion = BindTrainMotion(
            train, state, position, position.EstimatedForward);
        if (motion == null || !motion.Proof.IsValid || motion.Refusal != null)
        {
            return null;
        }
        var plan = NativeManualSpeedPlanner.Plan(
            train.Definition,
            position.EstimatedSpeedStep,
            position.EstimatedForward,
            controlSpeeds);
        var resolution = NativeTrainMotion.Project(plan, motion, controlSpeeds);
        var mph = plan.ScaleMilesPerHour(resolution.Speed);
        // The negated comparisons also reject NaN. The upper bound keeps the decimal cast at line
        // 530 from throwing OverflowException.
        if (!resolution.Speed.IsResolved
            || !double.IsFinite(mph)
            || !(mph >= 0d)
            || !(mph < (double)decimal.MaxValue))
        {
            return null;
        }
        return (decimal)mph;
    }

    void ObserveCivilOccupancy(BlockOccupancyTick tick, DateTimeOffset now)
    {
        LoadCivilEvents();
        var state = world.Capture(tick);
        var changed = false;
        foreach (var change in tick.Changes)
        {
            // A change counts only when known-ness, occupancy or the input epoch moved. A new
            // epoch with the same occupancy still produces an event.
            if (change.Before.Known == change.After.Known
                && change.Before.Occupied == change.After.Occupied
                && change.Before.InputEpoch == change.After.InputEpoch)
            {
                continue;
            }
            var block = change.After.BlockId;
            var occupants = state.Trains.Values
                .Where(row => row.Placement.OccupiedBlockIds.Contains(block))
                .ToArray();
            // A block with no occupant or with several cannot be charged to one train, so it is
            // skipped.
            if (occupants.Length != 1)
            {
                continue;
            }
            var trainId = occupants[0].Placement.TrainId;
            controls.TryGetValue(trainId, out var train);
            var key = (trainId, block);
            // A block that became unknown records no event. It invalidates the train's generation
            // and marks any existing event as refused under a new proof.
            if (!change.After.Known)
            {
                RetireCivilEventGeneration(trainId);
                if (civilEvents.TryGetValue(key, out var unknown))
                {
                    unknown.Proof.Retire();
                    unknown.Proof = new SourceTenureProof();
                    unknown.Refusal = "civil_speed_event_observation_changed";
                }
                continue;
            }
            var modelSpeed = train != null
                ? CurrentCivilModelSpeed(train, state)
                : null;
            // A block that newly became known and occupied is skipped when there is no evidence of
            // speed at all: no model speed, and either no train or a train with neither a motion
            // model nor a known speed.
            if (!change.Before.Known
                && change.After.Occupied
                && !modelSpeed.HasValue
                && (train == null
                    || (train.MotionModel == null && !train.SpeedKnown)))
            {
                continue;
            }
            var limit = BlockDesignations.For(input.Definition)
                .SpeedLimit(block).Mph;
            var facts = new NativeCivilOccupancyFacts(
                trainId,
                block,
                change.After.Occupied,
                limit,
                modelSpeed,
                modelSpeed.HasValue
                    ? NativeCivilCurrentSpeedProvenance.PhysicalModel
                    : (NativeCivilCurrentSpeedProvenance?)null,
                NativeCivilOccupancyPhase.Event,
                Guid.NewGuid(),
                now,
                tick.TickSequence,
                change.After.InputEpoch);
            var next = new NativePhysicalCivilEventState(
                facts, CivilRules.Provenance.SelectedCatalogDigest);
            // A repeat event for the same train and block is appended to the existing state, which
            // keeps its first facts. The old proof is retired, and the entry is replaced under a
            // fresh proof.
            if (civilEvents.TryGetValue(key, out var existing))
            {
                // There are at most 127 additional events, so 128 facts per train and block. Past
                // that, the event and generation are retired and the tick throws before anything
                // is recorded.
                if (existing.State.AdditionalEvents.Length >= 127)
                {
                    existing.Proof.Retire();
                    RetireCivilEventGeneration(trainId);
                    throw new InvalidDataException(
                        "civil_speed_event_history_capacity");
                }
                next = existing.State with
                {
                    AdditionalEvents = existing.State.AdditionalEvents.Add(facts),
                };
                existing.Proof.Retire();
                civilEvents.Remove(key);
            }
            civilEvents.Add(key, new PhysicalCivilEvent(next));
            RetireCivilEventGeneration(trainId);
            changed = true;
        }
        // Pruning runs even when no change was seen, so events left behind by trains that moved on
        // are dropped on every tick.
        changed |= PruneCivilEvents(state);
        // civilEventsUnrecorded forces a write even on a tick with no change.
        if (changed || civilEventsUnrecorded)
        {
            RecordCivilEvents();
        }
        // The recorded tick advances whether or not anything was written.
        civilRecordedTick = world.OccupancyChanges.Tick;
    }

    // An event whose train no longer occupies its block is dropped.
    bool PruneCivilEvents(NativePhysicalWorldSnapshot state)
    {
        var pruned = false;
        // This is a copy because entries are removed while iterating. A train missing from the
        // snapshot also counts as having left.
        foreach (var (key, civilEvent) in civilEvents.ToArray())
        {
            RestoredTrainPlacement? placement =
                state.Trains.TryGetValue(key.Item1, out var row)
                    ? row.Placement
                    : null;
            if (placement != null
                && placement.OccupiedBlockIds.Contains(key.Item2))
            {
                continue;
            }
            civilEvent.Proof.Retire();
            civilEvents.Remove(key);
            RetireCivilEventGeneration(key.Item1);
            pruned = true;
        }
        return pruned;
    }

    void RecordCivilEvents()
    {
        // Ordering by train and then block makes the written set independent of dictionary order.
        world.RecordCivilSpeedEvents(civilEvents.Values
            .Select(row => row.State)
            .OrderBy(row => row.Facts.TrainId)
            .ThenBy(row => row.Facts.BlockId)
            .ToImmutableArray());
        civilEventsUnrecorded = false;
    }
}
