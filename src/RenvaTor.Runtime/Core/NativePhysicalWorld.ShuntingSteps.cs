using System.Collections.Immutable;
using System.IO;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    // Ask an accepted uncouple or join for the operator's one leave, or report
    // on a leave already asked for: still running, ended, or refused. The
    // verdict rests on the revisions read now.
    private NativeAutomationRuleActionOutcome ShuntingStep(NativeAutomationRuleAction action, DateTimeOffset now)
    {
        lock (gate)
        {
            // A correlation means a poll on a step already asked for; every path below either
            // reports it still running or removes it, so a step that has ended is reported once
            // and then forgotten.
            if (action.RunningCorrelation is Guid running)
            {
                if (!this.shuntingSteps.TryGetValue(running, out var waiting))
                {
                    return StepRefused("automation_step_confirmation_unknown");
                } // end of if
                if (waiting.Ending is string ending)
                {
                    // The ended step is removed before its verdict is returned, so a second poll
                    // with the same correlation gets "automation_step_confirmation_unknown", not
                    // the verdict again.
                    this.shuntingSteps.Remove(running);
                    return ending == ShuntingStepDone
                        ? new NativeAutomationRuleActionOutcome("committed", null, null)
                        : StepRefused(ending);
                } // end of if
                // An uncouple is checked against the makeup captured when its prompt was issued;
                // if the revisions or vehicle order moved since, the step is dropped rather than
                // letting the operator confirm a cut at a vehicle index that now means a different
                // coupling.
                if (waiting.Kind == "uncouple" && !ShuntingMakeupMatches(waiting))
                {
                    return EndAndRefuse(waiting, "automation_step_composition_changed");
                } // end of if
                // Only an armed join can lose its arm; an unarmed one is still waiting for the arm
                // and keeps running.
                if (waiting.Kind == "couple" && waiting.Armed && !ShuntingArmHolds(waiting))
                {
                    return EndAndRefuse(waiting, "automation_step_join_arm_ended");
                } // end of if
                return StepRunning(running, waiting.Proving
                    ? "automation_step_proof_running"
                    : "automation_step_awaiting_operator");
            } // end of if

            var correlation = Guid.NewGuid();
            // Only the exact ordinal text "StretchTest" selects proving; any other value,
            // including null, means waiting for the operator.
            var proving = string.Equals(action.Confirmation, "StretchTest", StringComparison.Ordinal);
            // The target must be both a live train and a known one, because the prompt needs the
            // known train's name.
            if (!trains.ContainsKey(action.TargetId) || !knownTrains.TryGetValue(action.TargetId, out var knownTrain))
            {
                return StepRefused("automation_step_train_unknown");
            } // end of if

            if (ShuntingSteps.IsSeparateTrain(action.ActionType))
            {
                NativeCompositionMakeup makeup;
                // The makeup is read from the composition and capture taken now, under the gate,
                // so the boundary, vehicle list and revisions stored on the step all describe the
                // same moment.
                try { makeup = PhysicalMakeup(action.TargetId, CurrentComposition().Result, Capture()); }
                catch (InvalidDataException) { return StepRefused("automation_step_train_unknown"); }
                string? problem = null;
                // A missing boundary refuses without calling SeparateAt; then problem stays null
                // and the generic boundary reason is used.
                if (action.SeparateBoundary is not int boundary
                    || NativeTrainPoints.SeparateAt(makeup.Engines, boundary, action.SeparateCount, out problem)
                        is not int at)
                {
                    return StepRefused(problem ?? "train_point_boundary_outside_train");
                } // end of if
                // The vehicle order is kept on the step so ShuntingMakeupMatches can later compare
                // it element by element.
                var vehicleIds = makeup.Sequence.Select(item => item.VehicleId).ToImmutableArray();
                // DistinctBy keeps the first entry per id so ToDictionary cannot throw on
                // duplicate roster ids; a vehicle with no entry gets a null name from
                // GetValueOrDefault.
                var names = input.Definition.Roster.Inventory.DistinctBy(item => item.Id)
                    .ToDictionary(item => item.Id, item => item.Name);
                var step = new PhysicalShuntingStep(correlation, "uncouple", action.TargetId)
                {
                    SeparateAt = at,
                    Vehicles = vehicleIds,
                    Revisions = ShuntingRevisions(),
                    Proving = proving,
                };
                // The prompt names the vehicles on either side of the cleavage
                // (requirement 4080): the train ahead keeps everything up to it.
                step.Observation = new StepConfirmationObservation(correlation, "uncouple", action.TargetId,
                    knownTrain.Name, now)
                {
                    AheadVehicleName = names.GetValueOrDefault(vehicleIds[at - 1]),
                    BehindVehicleName = names.GetValueOrDefault(vehicleIds[at]),
                    KeptVehicles = at,
                    LeavingVehicles = vehicleIds.Length - at,
                };
                // The step is stored only after every check has passed, so a refused request
                // leaves no entry behind.
                shuntingSteps[correlation] = step;
                RuntimeTrace.Write($"automation step {correlation:D} " +
                        $"{(proving ? "proves by the stretch test" : "waits for the operator")} to uncouple " +
                        $"train {action.TargetId:D} after vehicle {at}");
                return StepRunning(correlation, proving
                    ? "automation_step_proof_running"
                    : "automation_step_awaiting_operator");
            } // end of if

            // A join does not capture revisions or vehicles; it is guarded instead by its arm once
            // armed.
            var partner = ShuntingPartner(action);
            if (partner is not Guid partnerId)
            {
                // The refusal reason is worked out again separately, because ShuntingPartner only
                // returns null without saying why.
                return StepRefused(ShuntingPartnerRefusal(action));
            } // end of if

            var join = new PhysicalShuntingStep(correlation, "couple", action.TargetId)
            {
                PartnerId = partnerId,
                Proving = proving,
            };
            // The prompt names the partner train (requirement 4080).
            join.Observation = new StepConfirmationObservation(correlation, "couple", action.TargetId,
                knownTrain.Name, now)
            {
                PartnerTrainId = partnerId,
                PartnerTrainName = knownTrains[partnerId].Name,
            };
            // A join starts unarmed; it reaches the operator only after ShuntingStepArmed marks it
            // armed.
            shuntingSteps[correlation] = join;
            RuntimeTrace.Write($"automation step {correlation:D} asks for the join of " +
                    $"train {partnerId:D} into train {action.TargetId:D}" +
                    $"{(proving ? ", to prove by the stretch test" : "")}");
            return StepRunning(correlation, proving
                ? "automation_step_proof_running"
                : "automation_step_awaiting_operator");
        }
    } // end of ShuntingStep

    // The unarmed couplings whose shunting step's operator has been asked for
    // the arm and not yet given it: the step, the train and its joining partner.
    internal ImmutableArray<(Guid StepId, Guid TrainId, Guid PartnerId)> ShuntingArmRequests()
    {
        lock (gate)
        {
            // Ordered by step id so repeated reads list the requests in the same order; PartnerId
            // is always set on a couple step created above.
            return [.. this.shuntingSteps.Values
                .Where(step => step.Kind == "couple" && !step.Armed && step.Ending == null)
                .OrderBy(step => step.Id)
                .Select(step => (step.Id, step.TrainId, step.PartnerId!.Value))];
        }
    } // end of ShuntingArmRequests

    internal void ShuntingStepArmed(Guid stepId)
    {
        lock (gate)
        {
            // Arming, ending, noting and completing all ignore unknown or already ended steps, so
            // the first ending reason is kept and later calls cannot overwrite it.
            if (this.shuntingSteps.TryGetValue(stepId, out var step) && step.Ending == null)
            {
                step.Armed = true;
            } // end of if
        }
    } // end of ShuntingStepArmed

    internal void EndShuntingStep(Guid stepId, string reason)
    {
        lock (gate)
        {
            if (this.shuntingSteps.TryGetValue(stepId, out var step) && step.Ending == null)
            {
                step.Ending = reason;
            } // end of if
        }
    } // end of EndShuntingStep

    // Keep the issued prompt but replace the stated reason.
    internal void NoteShuntingStep(Guid stepId, string reason)
    {
        lock (gate)
        {
            if (this.shuntingSteps.TryGetValue(stepId, out var step) && step.Ending == null)
            {
                step.Observation = step.Observation with { Note = reason };
            } // end of if
        }
    } // end of NoteShuntingStep

    internal void CompleteShuntingStep(Guid stepId)
    {
        lock (gate)
        {
            if (this.shuntingSteps.TryGetValue(stepId, out var step) && step.Ending == null)
            {
                step.Ending = ShuntingStepDone;
            } // end of if
        }
    } // end of CompleteShuntingStep

    internal void DeclineShuntingStep(Guid stepId, DateTimeOffset now)
    {
        lock (gate)
        {
            if (!this.shuntingSteps.TryGetValue(stepId, out var step) || step.Ending != null)
            {
                return;
            } // end of if
            // The arm is released before the ending is set, because EndShuntingArm only disarms
            // while the pair is still armed.
            EndShuntingArm(step, now);
            step.Ending = "automation_step_declined";
        }
    } // end of DeclineShuntingStep

    // Remove the step outright; one that had not yet ended gives up its arm.
    internal void ForgetShuntingStep(Guid correlation, DateTimeOffset now)
    {
        lock (gate)
        {
            // Remove runs first in any case, so even an ended step is dropped; only a step that
            // had not ended gives up its arm.
            if (!this.shuntingSteps.Remove(correlation, out var step) || step.Ending != null)
            {
                return;
            } // end of if
            EndShuntingArm(step, now);
        }
    } // end of ForgetShuntingStep

    // The step still waiting on the operator's leave, if any.
    internal PhysicalShuntingStep? WaitingShuntingStep(Guid stepId)
    {
        lock (gate)
        {
            // A proving step waits on the stretch test, not the operator, and an unarmed join is
            // not yet shown, so neither counts as waiting.
            return this.shuntingSteps.TryGetValue(stepId, out var step) && step.Ending == null
                && !step.Proving && (step.Kind == "uncouple" || step.Armed)
                ? step
                : null;
        }
    } // end of WaitingShuntingStep

    // Whether the train still carries the makeup its prompt showed: the
    // composition, formation and freight revisions and the vehicle order.
    internal bool ShuntingMakeupMatches(PhysicalShuntingStep step)
    {
        lock (gate)
        {
            // The revision tuple is compared first, as a cheap test that fails before the makeup
            // is rebuilt.
            if (ShuntingRevisions() != step.Revisions)
            {
                return false;
            } // end of if
            try
            {
                var makeup = PhysicalMakeup(step.TrainId, CurrentComposition().Result, Capture());
                return makeup.Sequence.Select(item => item.VehicleId).SequenceEqual(step.Vehicles);
            }
            catch (InvalidDataException) { return false; }
        }
    } // end of ShuntingMakeupMatches

    // Whether an armed join's hand still holds (REQ-SE-11).
    internal bool ShuntingArmHolds(PhysicalShuntingStep step)
    {
        lock (gate)
        {
            // The arm holds only while the target's pair is armed and still names the same
            // partner; a pair re-formed with another train does not count.
            return step.Kind == "couple" && step.Armed
                && CurrentComposition().Durable.PairOf(step.TrainId) is { Armed: true } pair
                && pair.Names(step.PartnerId!.Value);
        }
    } // end of ShuntingArmHolds

    // Every confirmation the operator still owes, in stable order.
    internal ImmutableArray<StepConfirmationObservation> CaptureStepConfirmations()
    {
        lock (gate)
        {
            // Sorted by when each prompt was raised, with the step id breaking ties, so two steps
            // from the same instant keep a fixed order.
            return [.. this.shuntingSteps.Values
                .Where(step => step.Ending == null && (step.Kind == "uncouple" || step.Armed))
                .OrderBy(step => step.Observation.SinceUtc).ThenBy(step => step.Id)
                .Select(step => step.Proving
                    ? step.Observation with { Proving = true, Note = "automation_step_proof_running" }
                    : step.Observation)];
        }
    } // end of CaptureStepConfirmations

    // Where the operator is standing as the stretch test begins.
    internal void NoteShuntingStretch(Guid stepId, NativePhysicalPositionEstimate standing)
    {
        lock (gate)
        {
            // Only an uncouple that has not ended records where the stretch test started; other
            // steps ignore the call.
            if (this.shuntingSteps.TryGetValue(stepId, out var step)
                && step.Kind == "uncouple" && step.Ending == null)
            {
                step.StretchedFrom = standing;
            } // end of if
        } // end of lock
    } // end of NoteShuntingStretch

    // Read the physical formation
    private (long Composition, long Formation, long Freight) ShuntingRevisions()
    {
        // The caller must already hold the gate; this reads operationalData and the composition
        // without taking it.
        var (formation, freight, _) = ReadFormationData(operationalData);
        return (CurrentComposition().Durable.Revision, formation.Revision, freight.Revision);
    } // end of ShuntingRevisions

    // Disarm a join whose arm still holds.
    private void EndShuntingArm(PhysicalShuntingStep step, DateTimeOffset now)
    {
        // Called under the gate by its callers; ShuntingArmHolds takes the gate again, which the
        // re-entrant lock allows.
        if (ShuntingArmHolds(step))
        {
            Disarm(step.TrainId, now);
        } // end of if
    } // end of EndShuntingArm

    private NativeAutomationRuleActionOutcome EndAndRefuse(PhysicalShuntingStep step, string reason)
    {
        this.shuntingSteps.Remove(step.Id);
        return StepRefused(reason);
    } // end of EndAndRefuse

    // The one train a join's condition names: a partner by id, or the train
    // occupying the named block. Null unless exactly one train does - a missing
    // or ambiguous condition is the operator's decision, not ours.
    private Guid? ShuntingPartner(NativeAutomationRuleAction action)
    {
        if (action.JoinPartnerId is Guid partner)
        {
            if (partner == action.TargetId || !this.trains.ContainsKey(partner)
                || !this.knownTrains.ContainsKey(partner))
            {
                return null;
            } // end of if
            return partner;
        } // end of if
        if (action.JoinPartnerBlockId is not Guid block)
        {
            return null;
        } // end of if
        // Take(2) is enough to tell one train from many; two matches make the result null.
        var found = this.trains
            .Where(pair => pair.Key != action.TargetId
                && pair.Value.Placement.OccupiedBlockIds.Contains(block)
                && this.knownTrains.ContainsKey(pair.Key))
            .Select(pair => pair.Key)
            .Take(2)
            .ToArray();
        return found.Length == 1 ? found[0] : null;
    } // end of ShuntingPartner

    private string ShuntingPartnerRefusal(NativeAutomationRuleAction action)
    {
        if (action.JoinPartnerBlockId is not Guid block)
        {
            return "automation_step_partner_unknown";
        }
        // This test skips the known-train filter used by ShuntingPartner, so a block whose only
        // other occupant is unknown is reported as ambiguous, not empty.
        var named = this.trains.Any(pair => pair.Key != action.TargetId && pair.Value.Placement.OccupiedBlockIds.Contains(block));
        return named ? "automation_step_partner_ambiguous" : "automation_step_partner_none";
    } // end of ShuntingPartnerRefusal

    private static NativeAutomationRuleActionOutcome StepRunning(Guid correlation, string reason) =>
        new("running", reason, correlation);

    private static NativeAutomationRuleActionOutcome StepRefused(string reason) =>
        new("refused", reason, null);

    internal ImmutableArray<SavedSignalAspectState> CaptureSignalAspects()
    {
        lock (this.gate)
        {
            // Aspects recorded this session come first, then those from the restored history, then
            // an empty list.
            return this.signalAspects ?? this.history?.SignalAspects ?? [];
        } // end of lock
    } // end of CaptureSignalAspects

    internal void RecordSignalAspects(ImmutableArray<SavedSignalAspectState> rows)
    {
        lock (this.gate)
        {
            RequireLive();
            var before = this.signalAspects ?? this.history?.SignalAspects ?? [];
            // Rows equal to what is already held change nothing, so the revision does not move and
            // no save is requested.
            if (before.SequenceEqual(rows))
            {
                return;
            } // end of if
            this.signalAspects = rows;
            this.revision++;
            this.requiresSave = true;
        } // end of lock
    } // end of RecordSignalAspects

    // Signal aspects for one serialized document: a final document clears
    // them; any other document carries the current ones.
    private SavedOperationalState WithSignalAspects(SavedOperationalState state, bool final)
    {
        // A final document clears the live aspects as well as the saved ones, so later captures
        // return empty rather than falling back to history.
        if (final)
        {
            this.signalAspects = ImmutableArray<SavedSignalAspectState>.Empty;
            return state with { SignalAspects = [] };
        } // end of if
        return state with { SignalAspects = this.signalAspects ?? this.history?.SignalAspects ?? [] };
    } // end of WithSignalAspects

    // The last published protection, read without the gate.
    internal TrackWorkTrackProtection PublishedTrackWorkProtection
        => Volatile.Read(ref this.publishedTrackWorkProtection)!;

    internal NativeSimulationTrackWorkState CaptureTrackWorkState()
    {
        lock (this.gate) { return this.trackWork.State; }
    } // end of CaptureTrackWorkState

    // An immutable copy of the live and saved protection.
    internal TrackWorkTrackProtection CaptureTrackWorkProtection()
    {
        lock (this.gate)
        {
            return TrackWorkTrackProtection.Capture(
                this.trackWork.ProtectedBlockIds.Union(this.savedProtectedBlockIds), 0);
        } // end of lock
    } // end of CaptureTrackWorkProtection

    internal void ReleaseTrackWorkAssignments()
    {
        lock (this.gate) { this.trackWork.ReleaseAssignments(); }
    } // end of ReleaseTrackWorkAssignments

    internal SimulationTrackWorkSnapshot CaptureTrackWork(
        Guid sessionId,
        Guid operatorId)
    {
        lock (this.gate)
        {
            // Never publish opaque work against unrelated geometry.
            ValidatePhysicalTrackWork(this.operationalData!);
            return this.trackWork.Capture(
                sessionId,
                this.savedTrackWorkRevision,
                operatorId,
                this.TrackWorkBlocks());
        }
    } // end of CaptureTrackWork

    internal string? ChangeTrackWork(
        SimulationTrackWorkCommand command,
        Guid operatorId,
        Func<ImmutableArray<Guid>, string?> additionalProtectRefusal)
    {
        ArgumentNullException.ThrowIfNull(additionalProtectRefusal);
        lock (this.gate)
        {
            RequireLive();
            // A newly requested block must exist in the opened layout.
            if (command.Action == "request")
            {
                var blockIds = this.TrackWorkBlockIds();
                // An empty or default request is refused too; one id missing from the layout
                // refuses the whole request.
                if (command.BlockIds.IsDefaultOrEmpty
                    || command.BlockIds.Any(id => !blockIds.Contains(id)))
                {
                    return "simulation_track_work_block_unknown";
                }
            } // end of if
            var refusal = this.trackWork.ProposeChange(
                command,
                operatorId,
                this.lastTick,
                ids => TrackWorkProtectRefusal(ids) ?? additionalProtectRefusal(ids),
                out var next,
                this.savedTrackWorkRevision);
            // A null next state without a reason still counts as a refusal, with a generic reason.
            if (refusal is not null || next is null)
            {
                return refusal ?? "simulation_track_work_command_invalid";
            } // end of if
            this.WriteTrackWorkState(next);
            // A protection release is written but not committed to the owner.
            if (command.Action != "release-protection")
            {
                this.trackWork.CommitChange(next, command, operatorId);
            }
            // Protection is republished after every accepted change, a release included, so
            // occupancy sees the change at once.
            this.ApplyTrackWorkProtection();
            return null;
        }
    } // end of ChangeTrackWork

    // Whether the node lies in a protected block, or an edge touching it does.
    internal bool TrackWorkFoulsTurnout(Guid nodeId)
    {
        ImmutableHashSet<Guid> protectedBlocks;
        lock (this.gate)
        {
            // Live and saved protection are joined, so a block stays protected until both sides
            // release it.
            protectedBlocks = this.trackWork.ProtectedBlockIds.Union(this.savedProtectedBlockIds);
            if (protectedBlocks.Contains(nodeId))
            {
                return true;
            }
            // A node counts as fouled when it is itself in a protected block or shares an edge
            // with one; for example node N with an edge to protected block B returns true.
            return this.input.Definition.Edges.Any(edge =>
                (edge.SourceNodeId == nodeId || edge.TargetNodeId == nodeId)
                && (protectedBlocks.Contains(edge.SourceNodeId)
                    || protectedBlocks.Contains(edge.TargetNodeId)));
        }
    } // end of TrackWorkFoulsTurnout

    internal ImmutableHashSet<TurnoutIdentity> TrackWorkProtectedTurnouts()
    {
        ImmutableHashSet<Guid> blocks;
        lock (this.gate)
        {
            blocks = this.trackWork.ProtectedBlockIds.Union(this.savedProtectedBlockIds);
            // With nothing protected the turnout table is not built at all.
            if (blocks.IsEmpty)
            {
                return [];
            }
            return RuntimeTurnoutDefinitions.Build(this.input.Definition).Keys
                .Where(id => blocks.Contains(id.NodeId)
                    || this.input.Definition.Edges.Any(edge =>
                        (edge.SourceNodeId == id.NodeId || edge.TargetNodeId == id.NodeId)
                        && (blocks.Contains(edge.SourceNodeId)
                            || blocks.Contains(edge.TargetNodeId)))).ToImmutableHashSet();
        }
    } // end of TrackWorkProtectedTurnouts

    // Set up the track-work owner, restoring saved work when the session was
    // restored, then publish the protection.
    private void InitializeTrackWork(bool restored)
    {
        this.trackWork = new NativeTrackWorkOwner(this.scope.LayoutId);
        this.savedProtectedBlockIds = ImmutableHashSet<Guid>.Empty;
        // A fresh session starts at saved revision 1 with nothing saved as protected.
        if (!restored) { this.savedTrackWorkRevision = 1; this.ApplyTrackWorkProtection(); return; }
        var work = ReadTrackWorkState(this.operationalData!);
        // Saved work with an empty list is restored as no work; the layout's block ids are passed
        // along with the restore.
        this.trackWork.Restore(work.Work.IsDefaultOrEmpty ? null : work, this.TrackWorkBlockIds());
        this.savedTrackWorkRevision = ReadSavedTrackWorkRevision(this.operationalData!);
        // The saved set is copied from the owner after the restore, so at start live and saved
        // protection agree.
        this.savedProtectedBlockIds = this.trackWork.ProtectedBlockIds;
        this.ApplyTrackWorkProtection();
    } // end of InitializeTrackWork

    // Persist-write refresh.
    private void AcceptSavedTrackWork(string json)
    {
        this.savedTrackWorkRevision = ReadSavedTrackWorkRevision(json);
        this.trackWork.Apply(ReadTrackWorkState(json));
        // After a save is accepted, what was just written becomes the saved protection.
        this.savedProtectedBlockIds = this.trackWork.ProtectedBlockIds;
        this.ApplyTrackWorkProtection();
    } // end of AcceptSavedTrackWork

    // Hand the combined protection to occupancy and publish what it returns.
    private void ApplyTrackWorkProtection()
    {
        var next = this.occupancy.SetTrackWorkProtection(
            TrackWorkTrackProtection.Capture(
                this.trackWork.ProtectedBlockIds.Union(this.savedProtectedBlockIds), 0));
        Volatile.Write(ref this.publishedTrackWorkProtection, next);
        this.PublishTrackWorkEditBlocks();
    } // end of ApplyTrackWorkProtection

    private ImmutableArray<SimulationTrackWorkBlock> TrackWorkBlocks()
    {
        var names = this.input.Definition.Nodes
            .ToDictionary(node => node.Id, node => node.Name);
        return this.input.Definition.Blocks
            .OrderBy(row => row.BlockId)
            .Select(row => (Id: row.BlockId,
                Name: names.GetValueOrDefault(row.BlockId) is { Length: > 0 } named
                    ? named : "Block"))
            .Select(row => new SimulationTrackWorkBlock(row.Id, row.Name))
            .ToImmutableArray();
    } // end of TrackWorkBlocks

    private HashSet<Guid> TrackWorkBlockIds() =>
        this.input.Definition.Blocks.Select(row => row.BlockId).ToHashSet();
} // end of NativePhysicalWorld
