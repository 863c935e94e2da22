/*
 * Handles train composition for the simulation: it reports a train's composition state, runs
 * operator and automation composition commands, and walks return paths over the track graph. Every
 * entry point takes the gate lock and looks the train up first. ChangeComposition then checks that
 * the caller's composition, formation and freight revisions are still current, and all commands
 * apply the shared CompositionRefusal. A split runs in two phases. PrepareSplit builds and
 * validates a plan by briefly swapping the staged catalog in and restoring it; Separate then calls
 * CommitSplit and, for an engineless cut, installs a freight state that records a setout move.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;
using NorraTia.Domain.RenvaTor.Coupling;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Walks from the end of <paramref name="head"/> along the track graph, edge after
    /// edge, until it reaches <paramref name="target"/> in the same direction; refuses
    /// with a reason when the direction or the requirements forbid an edge, when no
    /// next edge exists, or when the walk runs too long or loops.
    /// </summary>
    private ImmutableArray<NativeSimulationTrackSpan>? ConductorReturnPathTo(
        NativeSimulationTrackSpan head,
        NativeSimulationTrackSpan target,
        out string? reason)
    {
        reason = null;
        var path = ImmutableArray.CreateBuilder<NativeSimulationTrackSpan>();
        var visited = new HashSet<Guid>();
        var edge = edges[head.EdgeId];
        // Direction comes from the span's orientation: ToMm greater than FromMm means travel
        // toward the edge's target node. The walk starts at the head span's leading end.
        var forward = head.ToMm > head.FromMm;
        var positionMm = head.ToMm;
        // The loop ends after 64 edges, or as soon as an edge repeats, because HashSet.Add returns
        // false for an id already seen. Either exit falls through to the return-path-required
        // refusal.
        for (var step = 0; step < 64 && visited.Add(edge.Id); step += 1)
        {
            // Travel from target node to source node is allowed only on a bidirectional edge, and
            // this includes the head's own edge.
            if (!forward && !edge.IsBidirectional)
            {
                reason = "simulation_direction_not_allowed";
                return null;
            }

            // RequirementsAllow sets reason itself when it refuses, so it is returned unchanged.
            if (!RequirementsAllow(edge, out reason))
            {
                return null;
            }

            // The target counts as reached only on its own edge, in its own direction, with its
            // end at or ahead of the current position within Epsilon. For example, going backward
            // from 800 mm, a target ending at 300 mm gives (300 − 800) × −1 = 500 ≥ −Epsilon, so
            // it matches.
            if (edge.Id == target.EdgeId
                && forward == target.ToMm > target.FromMm
                && (target.ToMm - positionMm) * (forward ? 1 : -1) >= -Epsilon)
            {
                // The final span ends at the target's end point, not at its start.
                path.Add(new NativeSimulationTrackSpan(edge.Id, positionMm, target.ToMm));
                return path.ToImmutable();
            }

            // Otherwise the rest of the edge is taken: up to LengthMm when going forward, down to
            // 0 when going backward.
            var endMm = forward ? edge.LengthMm : 0d;
            path.Add(new NativeSimulationTrackSpan(edge.Id, positionMm, endMm));
            var node = forward ? edge.TargetNodeId : edge.SourceNodeId;
            // NextEdge receives the node just reached. When it returns null, the reason it set is
            // passed out unchanged.
            var next = NextEdge(edge.Id, node, false, out reason);
            if (next is null)
            {
                return null;
            }

            edge = next;
            // The next edge is travelled forward when it leaves from the shared node, and the
            // position starts at that node's end of the edge.
            forward = edge.SourceNodeId == node;
            positionMm = forward ? 0d : edge.LengthMm;
        }

        reason = "simulation_conductor_return_path_required";
        return null;
    }

    /// <summary>
    /// Advances a footprint along a return path, merging spans that continue the last
    /// one and trimming the rear to the train's length; an over-long footprint yields
    /// an empty one.
    /// </summary>
    private static List<NativeSimulationTrackSpan> FollowConductorReturn(
        List<NativeSimulationTrackSpan> initial,
        ImmutableArray<NativeSimulationTrackSpan> path,
        double length)
    {
        // Works on a copy, so the caller's list is not changed. footprint[^1] needs at least one
        // span in initial once any path span has length.
        var footprint = initial.ToList();
        foreach (var span in path)
        {
            // Spans of zero length (within Epsilon) add nothing and are skipped.
            if (Math.Abs(span.ToMm - span.FromMm) <= Epsilon)
            {
                continue;
            }

            var last = footprint[^1];
            // A span on the same edge that starts where the last one ends extends it. For example,
            // 0–500 followed by 500–900 on one edge becomes 0–900.
            if (last.EdgeId == span.EdgeId && Math.Abs(last.ToMm - span.FromMm) <= Epsilon)
            {
                footprint[^1] = last with { ToMm = span.ToMm };
            }
            else
            {
                footprint.Add(span);
            }

            // Trimming after every step keeps the footprint at the train's length as the front
            // advances, so the rear drops off edges it has left.
            TrimRear(footprint, length);
            // Going past MaximumFootprintEdges abandons the whole follow and returns an empty
            // list.
            if (footprint.Count > MaximumFootprintEdges)
            {
                return [];
            }
        }

        return footprint;
    }

    /// <summary>
    /// Builds a read-only snapshot under the gate. It holds the three revisions, whether
    /// composition is allowed and why not, the current coupling, an optional couple verdict against
    /// a second train, and the coupler gaps. It returns null when trainId names no train.
    /// </summary>
    internal RenvaTor.Runtime.Contracts.TrainCompositionSnapshot CaptureComposition(
        Guid sessionId,
        Guid trainId,
        Guid? secondaryId,
        string? outerRefusal = null
    )
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train))
            {
                return null!;
            }

            // A refusal the outer call already knows wins over this train's own.
            var refusal = outerRefusal ?? CompositionRefusal(train);
            // The verdict stays null when there is a refusal or when no second train was asked
            // about.
            RenvaTor.Runtime.Contracts.TrainCoupleVerdict verdict = null!;
            Guid secondary;
            if (refusal is null && secondaryId is { } otherId)
            {
                secondary = otherId;
                // A missing second train and the train named as its own partner both read as
                // TrainNotFound.
                if (!trains.TryGetValue(secondary, out var other) || secondary == trainId)
                {
                    verdict = NativeCoupleVerdict.Read(
                        CoupleEligibilityResult.Blocked(CoupleEligibilityStatus.TrainNotFound),
                        []);
                }
                else
                {

                    // With an armed pair that names the second train, Touching supplies a contact
                    // pair or null. With a contact, the full evaluation runs at that contact over
                    // the pair's way blocks; otherwise ArmVerdict judges the two trains.
                    var active = compositionState.PairOf(trainId);
                    var touching = active is { Armed: true } && active.Names(secondary)
                        ? Touching(train, other, active)
                        : null;
                    var evaluation = touching is { } contact
                        ? Evaluate(train, other, contact.Item1, contact.Item2, true,
                            active!.WayBlockIds, out var touchingRollingStock)
                        : ArmVerdict(train, other, out _, out _,
                            out touchingRollingStock);
                    verdict = NativeCoupleVerdict.Read(evaluation, touchingRollingStock);
                }
            }

            // CouplingEnded is taken from pairEndings only when the train has no current coupling.
            var coupling = CouplingObservation(train);
            return new RenvaTor.Runtime.Contracts.TrainCompositionSnapshot(
                sessionId, trainId, compositionState.Revision, formationState.Revision,
                freightState.Revision, refusal is null, refusal)
            {
                Coupling = coupling,
                Verdict = verdict,
                CouplingEnded = coupling is null ? pairEndings.GetValueOrDefault(trainId) : null,
                CouplerGaps = CouplerGaps(train),
            };
        }
    }

    /// <summary>
    /// Applies one operator composition action under the gate. It returns a refusal reason, or null
    /// on success, with outcome filled in and, for join or arm, verdict as well.
    /// </summary>
    internal string ChangeComposition(
        Guid sessionId,
        Guid operatorId,
        string action,
        Guid trainId,
        RenvaTor.Runtime.Contracts.TrainCompositionRequest request,
        DateTimeOffset nowUtc,
        out RenvaTor.Runtime.Contracts.TrainCompositionOutcome outcome,
        out RenvaTor.Runtime.Contracts.TrainCoupleVerdict verdict)
    {
        outcome = null!;
        verdict = null!;
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train))
            {
                return "simulation_train_unknown";
            }

            // An empty session or operator id counts as unconfirmed, as does Confirmed set to
            // false; a null Confirmed passes.
            if (sessionId == Guid.Empty
                || operatorId == Guid.Empty
                || request.Confirmed is false)
            {
                return "simulation_freight_confirmation_required";
            }

            // All three revisions the caller saw must still be current, so a request built on a
            // stale snapshot is refused instead of applied.
            if (request.ExpectedRevision != compositionState.Revision
                || request.ExpectedFormationRevision != formationState.Revision
                || request.ExpectedFreightRevision != freightState.Revision)
            {
                return "native_composition_revision_changed";
            }

            // This runs after the revision check, so a stale caller hears about staleness first.
            if (CompositionRefusal(train) is { } refusal)
            {
                return refusal;
            }

            switch (action)
            {
                case "separate":
                    return Separate(sessionId, operatorId, train, request, out outcome);
                case "disarm":
                {
                    // Disarming needs an armed pair. EndPair receives the reason that is recorded
                    // for the ending.
                    var active = compositionState.PairOf(trainId);
                    if (active is not { Armed: true })
                    {
                        return "native_composition_not_armed";
                    }

                    EndPair(active, "native_composition_arm_disarmed");
                    outcome = new RenvaTor.Runtime.Contracts.TrainCompositionOutcome(
                        action, trainId);
                    return null!;
                }
                case "arm-join":
                case "join":
                {
                    // The second train must exist, must differ from the first, and must pass the
                    // same shared refusal.
                    if (request.SecondaryTrainId is not { } secondaryId
                        || secondaryId == trainId
                        || !trains.TryGetValue(secondaryId, out var secondary))
                    {
                        return "native_composition_couple_train_not_found";
                    }

                    if (CompositionRefusal(secondary) is { } secondaryRefusal)
                    {
                        return secondaryRefusal;
                    }

                    if (action == "join")
                    {
                        return Join(train, secondary, out outcome, out verdict);
                    }

                    // ARM is stamped at the simulation's last tick, or at the caller's
                    // clock before the first tick.
                    return Arm(train, secondary, lastTickUtc ?? nowUtc, out outcome, out verdict);
                }
                default:
                    // Any other action string is refused; the switch matches the strings exactly,
                    // so case differences are refused too.
                    return "native_composition_action_invalid";
            }
        }
    }

    /// <summary>
    /// The shared precondition for every composition operation (cut, join, arm): a valid
    /// formation, a placed train standing still, not changing direction, whose makeup
    /// still matches its equipment. Anything short of that refuses with a reason.
    /// </summary>
    private string CompositionRefusal(
        OrganizationSimulationTrainEngine.Train train,
        bool ownSchedule = false)
    {
        // The formation check comes first, and ownSchedule is passed through to it; Uncouple
        // passes true.
        if (FormationRefusal(train, null, null, null, ownSchedule) is { } formationRefusal)
        {
            return formationRefusal;
        }

        if (train.Footprint.Count == 0)
        {
            return "simulation_placement_required";
        }

        if (!Stopped(train))
        {
            return "train_must_be_stopped";
        }

        // A pending reversal, where the requested direction differs from the current one, counts
        // as not ready for composition.
        if (train.Forward != train.RequestedForward)
        {
            return "simulation_freight_direction_changing";
        }

        if (!MakeupMatches(train))
        {
            return "simulation_freight_makeup_required";
        }

        return null!;
    }

    /// <summary>
    /// True iff this train's own composition sequence still names exactly the vehicles
    /// it is equipped with.
    /// </summary>
    private bool MakeupMatches(
        OrganizationSimulationTrainEngine.Train train)
    {
        try
        {
            // SequenceEqual compares vehicle ids position by position, so the same vehicles in a
            // different order do not match.
            return Makeup(train).Sequence.Select(item => item.VehicleId)
                .SequenceEqual(
                    train.Equipment.Select(equipment => equipment.RollingStockId));
        }
        catch (Exception exception) when (
            exception is InvalidDataException or KeyNotFoundException)
        {
            // A makeup that cannot be built from the data reads as a mismatch instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// The automation's uncouple action: it resolves the cut from the train's heading and
    /// runs the same <see cref="Separate"/> command an operator does.
    /// </summary>
    internal (string?, string?, bool, RenvaTor.Runtime.Contracts.TrainCompositionOutcome?) Uncouple(Guid sessionId, Guid operatorId, NativeAutomationRuleAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (gate)
        {
            if (!trains.TryGetValue(action.TargetId, out var train))
            {
                return ("uncouple_train_unknown", null, false, null);
            }

            NativeCompositionMakeup makeup;
            try
            {
                makeup = Makeup(train);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or KeyNotFoundException)
            {
                return ("uncouple_train_unknown", null, false, null);
            }

            // A copy of the engines is taken as an array for SeparateAt.
            var engines = makeup.Engines.AsSpan().ToArray();
            if (engines.Length < 2)
            {
                // Fewer than two units leave nothing to cut.
                return ("uncouple_train_too_short", null, false, null);
            }

            if (train.CurrentBlockId == Guid.Empty)
            {
                return ("uncouple_train_no_current_block", null, false, null);
            }

            // The facing words of the current block tell which end leads.
            var (head, rear) = NativeAutomationBlockFacts.FacingWords(definition, train.CurrentBlockId, Travel(train));
            // HeadingEnd returns null when the facing words do not settle which end heads.
            var heading = NativeUncouple.HeadingEnd(head, rear);
            if (heading is null)
            {
                return ("uncouple_train_heading_unknown", null, false, null);
            }

            // The boolean tells SeparateAt whether the rule's uncouple end is the heading end. A
            // null result means the requested cut has nowhere to separate.
            var separateAt = NativeUncouple.SeparateAt(
                                 engines, heading == action.UncoupleEnd, action.UncoupleCut);
            if (separateAt is not { } at)
            {
                return ("uncouple_train_no_cut", null, false, null);
            }

            // This check comes after the cut is resolved, so a rule with no possible cut still
            // refuses while the train is moving.
            if (Stopped(train) is false || train.Forward != train.RequestedForward)
            {
                // Not standing yet: the cut waits instead of refusing.
                return (null, null, true, null);
            }

            if (CompositionRefusal(train, true) is { } refusal)
            {
                return (null, refusal, false, null);
            }

            // The train keeps the schedule it held before the cut.
            var held = train.Schedule;
            var heldGeneration = train.ScheduleGeneration;

            // The request carries the current revisions and a fresh Guid for the new train.
            var outcome = Separate(sessionId, operatorId, train, new(
                compositionState.Revision, formationState.Revision, freightState.Revision, true)
            {
                SeparateAt = at, NewId = Guid.NewGuid(),
            }, out var separated);
            if (outcome is not null)
            {
                return (null, outcome, false, null);
            }

            // The entry under this id is read again after the split, and the saved schedule and
            // generation are restored on it.
            if (trains.TryGetValue(train.Id, out var refreshed))
            {
                refreshed.Schedule = held;
                refreshed.ScheduleGeneration = heldGeneration;
            }

            return (null, null, false, separated);
        }
    }

    /// <summary>
    /// Cuts a standing train at one coupler: the train keeps one section and a new
    /// session-only train takes the other; an engineless section also records a setout
    /// move in the freight state.
    /// </summary>
    private string Separate(
        Guid sessionId,
        Guid operatorId,
        OrganizationSimulationTrainEngine.Train train,
        RenvaTor.Runtime.Contracts.TrainCompositionRequest request,
        out RenvaTor.Runtime.Contracts.TrainCompositionOutcome outcome)
    {
        outcome = null!;
        // Both a cut position and a non-empty new id are required.
        if (request.SeparateAt is not { } at || request.NewId is not { } newId
            || newId == Guid.Empty)
        {
            return "native_composition_separate_at_invalid";
        }

        var preparation = PrepareSplit(
            train, at, newId, request.TailLengthMm, request.NewTrainName,
            request.MarkAsSet, null, out var plan);
        if (preparation is not null)
        {
            return preparation;
        }

        NativeSimulationFreightState freight = null!;
        // For an engineless cut, the capacity check and the new freight state both come before
        // CommitSplit, so a failure here leaves nothing changed.
        if (plan!.Engineless)
        {
            if (freightState.Moves.Length >= MaximumRetainedCycleOccurrences)
            {
                return "simulation_freight_capacity_exceeded";
            }

            // A null result from WithMove refuses as an invalid freight state.
            freight = WithMove(SetoutMove(sessionId, operatorId, plan)) ?? null!;
            if (freight is null)
            {
                return "simulation_freight_state_invalid";
            }
        }

        CommitSplit(plan);
        // freightState is replaced only after the split is committed, and only for an engineless
        // cut.
        if (freight is not null)
        {
            freightState = freight;
        }

        // In this method the created train is always reported as session-only.
        outcome = new RenvaTor.Runtime.Contracts.TrainCompositionOutcome("separate", train.Id)
        {
            CreatedTrainId = newId,
            CreatedTrainSessionOnly = true,
            CreatedTrainEngineless = plan.Engineless,
            CreatedTrainIsSet = plan.IsSet,
        };
        return null!;
    }

    /// <summary>
    /// Validates one complete split without mutating this engine. The section that keeps
    /// the consist's identity stays under this train's id; the other becomes a new
    /// train. Every staged change is rolled back before returning; the plan is published
    /// by <c>CommitSplit</c>.
    /// </summary>
    private string PrepareSplit(OrganizationSimulationTrainEngine.Train train,
        int at,
        Guid newId,
        double? tailLengthMm,
        string? newName,
        bool markAsSet,
        Guid? conductorJobId,
        out OrganizationSimulationTrainEngine.SplitPlan plan)
    {
        plan = null!;
        if (compositionState.PairOf(train.Id) is not null)
        {
            // A train that belongs to a coupling pair is not cut.
            return "native_composition_train_coupling";
        }

        if (newId == Guid.Empty)
        {
            return "native_composition_separate_at_invalid";
        }

        try
        {
            var makeup = Makeup(train);
            // The makeup is divided at the given coupler into head and rear sections.
            var (head, rear) = makeup.Separate(at);
            var inventory = definition.Roster.Inventory.ToDictionary(item => item.Id);
            // Without an explicit length, the cut takes the length of the rear
            // section's units.
            var length = tailLengthMm
                ?? UnitsLength(rear.Sequence.Select(item => item.VehicleId), inventory);
            // The cut must be finite, positive beyond Epsilon, and shorter than the train by more
            // than Epsilon. For example, a 20000 mm train accepts cuts strictly between Epsilon
            // and 20000 − Epsilon.
            if (length is not { } cutLength || !double.IsFinite(cutLength)
                || cutLength <= Epsilon || cutLength >= train.LengthMm - Epsilon)
            {
                return "simulation_train_length_required";
            }

            // The new id must not already name a train, a freight move or any
            // composition row, live or retired.
            if (trains.ContainsKey(newId)
                || freightState.Moves.Any(move => move.CutId == newId)
                || compositionStarting.Any(row => row.TrainId == newId || row.ConsistId == newId)
                || compositionState.Trains.Any(row => row.TrainId == newId || row.ConsistId == newId)
                || compositionState.Retired.Any(row => row.TrainId == newId || row.ConsistId == newId))
            {
                return "native_composition_identity_reused";
            }

            var headPart = head.AsSplitPart(true, makeup.LeadControllingLocomotive);
            var rearPart = rear.AsSplitPart(false, makeup.LeadControllingLocomotive);
            // When KeepsIdentity is true, the head stays under this train's id and the rear
            // becomes the new train; otherwise the roles swap.
            var owned = TrainCouplingDecider.KeepsIdentity(headPart, rearPart);
            var (source, part) = owned ? (head, rear) : (rear, head);
            // The new section is engineless when it has no locomotives, and only such a section
            // can be marked as a set.
            var engineless = part.Locomotives.IsEmpty;
            if (markAsSet && !engineless)
            {
                return "native_composition_set_requires_cars";
            }

            if (engineless)
            {
                // Passenger equipment is checked only for an engineless section's cars.
                var passengerRefusal = PassengerEquipmentRefusal(
                    part.Cars, train.Id, conductorJobId, false);
                if (passengerRefusal is not null)
                {
                    return passengerRefusal;
                }
            }

            var partName = TrainCouplingDecider.NewTrainName(
                owned ? rearPart : headPart,
                owned ? headPart : rearPart,
                newName,
                inventory);

            // Only a section with locomotives needs a session address, and a null from
            // SessionAddress refuses.
            var partAddress = engineless
                ? null as int?
                : SessionAddress(inventory);
            if (!engineless && partAddress is null)
            {
                return "virtual_address_pool_exhausted";
            }

            // Both sides of the body split must contain spans, otherwise the length is refused.
            SplitFreightBody(LocomotiveEndBody(train), cutLength, out var cutSpans, out var restSpans);
            if (cutSpans.Count == 0 || restSpans.Count == 0)
            {
                return "native_composition_separate_length_invalid";
            }

            // Each half is reversed when the train is not running forward, and kept as it is
            // otherwise.
            var cutBody = train.Forward ? cutSpans : ReverseFreightBody(cutSpans);
            var restBody = train.Forward ? restSpans : ReverseFreightBody(restSpans);
            // Lengths follow the same ownership. For example, a 20000 mm train with a 6000 mm cut
            // gives the rest 14000 mm, which goes to the source when it keeps the identity.
            var restLength = train.LengthMm - cutLength;
            var (sourceBody, sourceLength, partBody, partLength) = owned
                ? (restBody, restLength, cutBody, cutLength)
                : (cutBody, cutLength, restBody, restLength);

            // The new train uses newId as both its train id and its consist id. An engineless
            // section gets address 0 from GetValueOrDefault and names this train in LeftBy.
            var partTrain = new NativeComposedTrain(
                newId, newId, true, partName!, partAddress.GetValueOrDefault(), part.Locomotives)
            {
                NameOrigin = TrainCouplingDecider.NewTrainOrigin(newName),
                LeftBy = engineless ? train.Id : null,
                IsSet = markAsSet,
            };
            // The composition fold is staged from the starting rows and the current state, and
            // nothing is stored yet.
            var reformedState = NativeCompositionFold.Split(compositionStarting, compositionState,
                train.Id,
                source.Locomotives,
                partTrain,
                default(ImmutableArray<NativeSimulationTrackSpan>),
                source.LeadControllingLocomotive);

            // Sections that still share blocks after the cut stay paired, unarmed,
            // over exactly those blocks.
            var sharedBlocks = Occupied(sourceBody, FindCurrentBlock(sourceBody, train.CurrentBlockId), null)
                .Intersect(Occupied(partBody, FindCurrentBlock(partBody, Guid.Empty), null))
                .Order()
                .ToArray();
            // Engineless sections are never paired, even when they share blocks.
            if (sharedBlocks.Length != 0 && !engineless)
            {
                // When the source is the head section, its end toward the new train is its Rear;
                // otherwise it is its Lead.
                var (sourceEnd, partEnd) = owned
                    ? (NativeCompositionEnd.Rear, NativeCompositionEnd.Lead)
                    : (NativeCompositionEnd.Lead, NativeCompositionEnd.Rear);
                reformedState = NativeCompositionFold.WithPairs(compositionStarting, reformedState,
                    reformedState.Pairs.Append(new NativeCouplingPair(
                        train.Id, newId, false, sourceEnd, partEnd,
                        ImmutableArray<Guid>.Empty,
                        [.. sharedBlocks.Select(block => new NativeSharedBlock(block, train.Id))],
                        null)));
            }

            // The formation replaces this train's row with two rows, raises the revision by one,
            // and orders the rows by train id.
            var reformedFormation = formationState with
            {
                Revision = formationState.Revision + 1,
                Trains = [.. formationState.Trains
                    .Where(row => row.TrainId != train.Id)
                    .Append(new(train.Id, source.Cars, sourceLength))
                    .Append(new(newId, part.Cars, partLength))
                    .OrderBy(row => row.TrainId)],
            };
            NativeSimulationFormationState.Validate(reformedFormation, definition.LayoutId);
            var reformed = NativeCompositionFold.Apply(compositionStarting, reformedState);
            // The source keeps this train's address, and the new section gets partAddress.
            var sourceEntry = ComposedTrain(
                reformed.Trains[train.Id], train.Address, source.Cars, sourceLength, inventory);
            var partEntry = ComposedTrain(
                reformed.Trains[newId], partAddress, part.Cars, partLength, inventory);
            if (sourceEntry.Equipment.IsEmpty || partEntry.Equipment.IsEmpty)
            {
                return "native_train_vehicle_required";
            }

            // Stand places each entry on its body: the source starts from the current block, the
            // new train from no block. Either one ending without a block refuses.
            Stand(train, sourceEntry, sourceBody, train.CurrentBlockId);
            Stand(train, partEntry, partBody, Guid.Empty);
            if (sourceEntry.CurrentBlockId == Guid.Empty || partEntry.CurrentBlockId == Guid.Empty)
            {
                return "simulation_block_location_required";
            }

            // The new train starts without a symbol.
            partEntry.Symbol = null;
            // The engine holds at most 4096 trains.
            if (trains.Count >= 4096)
            {
                return "simulation_train_catalog_invalid";
            }

            // Both sections' footprints count against the world's footprint budget.
            var footprintEdges = totalFootprintEdges - train.Footprint.Count
                                 + sourceBody.Count + partBody.Count;
            // For example, a world total of 4000 edges, with 3 on this train and bodies of 2 and
            // 2, gives 4000 − 3 + 4 = 4001, which is within the limit.
            if (footprintEdges > 4096)
            {
                return "simulation_world_footprint_limit";
            }

            // Blocking is judged on the staged catalog; every staged change is
            // restored afterwards, so nothing publishes here.
            var committedState = compositionState;
            var committedTrain = trains[train.Id];
            compositionState = reformedState;
            trains[train.Id] = sourceEntry;
            trains[newId] = partEntry;
            // The second Blocked call runs only when the first finds no block, and it then
            // supplies blockedReason.
            var blocked = Blocked(train.Id, sourceEntry.Footprint, sourceEntry.CurrentBlockId,
                    out var blockedReason, true, null, null, conductorJobId)
                || Blocked(newId, partEntry.Footprint, partEntry.CurrentBlockId,
                    out blockedReason, true, null, null, null);
            compositionState = committedState;
            trains[train.Id] = committedTrain;
            // Removing newId is enough, because the identity check above showed that no train held
            // that id.
            trains.Remove(newId);
            if (blocked)
            {
                return blockedReason!;
            }

            // The plan's last argument is the new train's spans: the cut spans as split when the
            // source keeps the identity, otherwise the rest spans reversed.
            plan = new(train, sourceEntry, partEntry, reformedState, reformedFormation,
                footprintEdges, engineless, markAsSet,
                partLength, part.Cars,
                owned ? [.. cutSpans] : [.. ReverseFreightBody(restSpans)]);
            return null!;
        }
        catch (InvalidDataException exception)
        {
            // Any InvalidDataException from the steps above is returned as the refusal reason
            // through its message.
            return exception.Message;
        }
    }
}
