/*
 * Arms and then joins two simulated trains into one, and records the results of a split. Arm walks
 * the track from each end of the primary train (FindWay) to find the way to the secondary, then
 * checks for third trains, dispatch claims and the two facing couplings (Evaluate). If all pass,
 * it appends an armed pair to compositionState holding those blocks. Join accepts only such an
 * armed pair with the same roles and re-runs the same checks at the meet. It then builds the
 * surviving train and commits it to trains, compositionState, formationState and
 * totalFootprintEdges, putting the first three back if the joined train turns out blocked.
 * CommitSplit, SetoutMove and WithMove apply a precomputed SplitPlan and the freight move that
 * records it.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.RenvaTor.Coupling;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Copies every part of an already computed plan into live state with no checks of its own, so
    /// the plan must be consistent before this is called; the kept train replaces the source under
    /// the source's id, and the leaving train is stored under its own id.
    /// </summary>
    private void CommitSplit(SplitPlan plan)
    {
        compositionState = plan.Composition;
        trains[plan.Source.Id] = plan.Kept;
        trains[plan.Leaving.Id] = plan.Leaving;
        totalFootprintEdges = plan.TotalFootprintEdges;
        formationState = plan.Formation;
    }

    /// <summary>
    /// Builds the "setout-cars" freight record for a split; its sequence number is one past the
    /// current move count, so three recorded moves give 4.
    /// </summary>
    private SimulationFreightMove SetoutMove(
        Guid sessionId,
        Guid operatorId,
        SplitPlan plan)
    {
        // The last span of the leaving body gives the edge and offset recorded as where the
        // leaving cars stand.
        var leavingAnchor = plan.LeavingBody[^1];
        return new(
            freightState.Moves.Length + 1L,
            sessionId,
            tickSequence,
            operatorId,
            "setout-cars",
            plan.Source.Id,
            plan.Leaving.Id,
            plan.LeavingCars,
            plan.LeavingLengthMm,
            leavingAnchor.EdgeId,
            leavingAnchor.ToMm);
    }

    /// <summary>
    /// Returns a candidate freight state with the move appended, schema version 4 and revision
    /// raised by one, or null if validation against the layout throws InvalidDataException;
    /// freightState itself is not assigned here, so the caller decides whether to keep the result.
    /// </summary>
    private NativeSimulationFreightState? WithMove(SimulationFreightMove move)
    {
        var candidate = freightState with
        {
            SchemaVersion = 4,
            Revision = freightState.Revision + 1L,
            Moves = freightState.Moves.Add(move),
        };
        try
        {
            NativeSimulationFreightState.Validate(candidate, definition.LayoutId);
            return candidate;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    // Arms a pair for coupling: neither train may already be in a pair, the two must be found on
    // one line with no other train between them, and the shared eligibility rules must allow it.
    // The way and both trains' blocks are then held for the pair until the arm lifetime runs out.
    private string? Arm(
        Train primary,
        Train secondary,
        DateTimeOffset nowUtc,
        out TrainCompositionOutcome? outcome,
        out TrainCoupleVerdict? verdict)
    {
        // Both outs are cleared first so that every early return leaves them defined.
        outcome = null;
        verdict = null;
        // A train already in any pair, armed or not, is refused before any track walk is done.
        if (compositionState.PairOf(primary.Id) is not null || compositionState.PairOf(secondary.Id) is not null)
        {
            return "native_composition_train_coupling";
        }

        // The verdict is read even when the arm fails, so the caller still receives the facing
        // couplings and status.
        var eligibility = ArmVerdict(primary, secondary, out var way, out var blocked, out var faces);
        verdict = NativeCoupleVerdict.Read(eligibility, faces);
        // A reason from the track walk (not on a line, or something between the trains) takes
        // precedence over the eligibility status.
        if (blocked is not null)
        {
            return blocked;
        }

        if (eligibility.Status != CoupleEligibilityStatus.Compatible)
        {
            return StatusReason(eligibility.Status);
        }

        try
        {
            // The joined makeup is discarded; if joining the two makeups at these ends throws
            // InvalidDataException, the catch below returns its message and nothing is armed.
            Makeup(primary).Join(way!.PrimaryEnd, Makeup(secondary), way.SecondaryEnd);
            // The held blocks are the way plus every block either train occupies, without
            // duplicates and sorted by Guid value rather than track order; for example way {B3},
            // primary on {B1, B2} and secondary on {B2, B4} give four ids.
            var ways = ImmutableArray.ToImmutableArray(
                way.Blocks.Union(Occupied(primary)).Union(Occupied(secondary)).Order());
            // More than 64 distinct held blocks refuses the arm.
            if (ways.Length > 64)
            {
                return "native_composition_arm_way_too_long";
            }

            // The new pair is armed, has no shared blocks yet, and expires at the current time in
            // UTC plus ArmLifetime; WithPairs derives the state from compositionStarting plus the
            // current state.
            compositionState = NativeCompositionFold.WithPairs(
                compositionStarting,
                compositionState,
                compositionState.Pairs.Append(new NativeCouplingPair(
                    primary.Id,
                    secondary.Id,
                    true,
                    way.PrimaryEnd,
                    way.SecondaryEnd,
                    ways,
                    ImmutableArray<NativeSharedBlock>.Empty,
                    nowUtc.ToUniversalTime() + TrainCompositionProtocol.ArmLifetime)));
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }

        // Pending endings for both trains are cleared only once the arm has succeeded.
        pairEndings.Remove(primary.Id);
        pairEndings.Remove(secondary.Id);
        outcome = new("arm-join", primary.Id);
        return null;
    }

    // Joins an armed pair that still meets: the surviving train takes over the other's cars,
    // locomotives, footprint and functions; if the joined train would be blocked, all is rolled back.
    private string? Join(
        Train primary,
        Train secondary,
        out TrainCompositionOutcome? outcome,
        out TrainCoupleVerdict? verdict)
    {
        outcome = null;
        verdict = null;
        // The pair is looked up through the primary and must be armed with these exact roles;
        // calling with primary and secondary swapped is refused.
        var pair = compositionState.PairOf(primary.Id);
        if (pair is null
            || !pair.Armed
            || pair.PrimaryTrainId != primary.Id
            || pair.SecondaryTrainId != secondary.Id)
        {
            return "native_composition_not_armed";
        }

        // Touching re-measures the gap from the trains' current bodies at the ends stored when
        // arming.
        if (Touching(primary, secondary, pair) is not { } touching)
        {
            return "native_composition_couple_not_co_located";
        }

        // Re-evaluated against the way stored at arm time, so a third train or a dispatch claim
        // that appeared since arming still stops the join.
        var eligibility = Evaluate(
            primary, secondary, pair.PrimaryEnd, pair.SecondaryEnd, atMeet: true, pair.WayBlockIds, out var faces);
        verdict = NativeCoupleVerdict.Read(eligibility, faces);
        if (eligibility.Status != CoupleEligibilityStatus.Compatible)
        {
            return StatusReason(eligibility.Status);
        }

        var inventory = definition.Roster.Inventory.ToDictionary(item => item.Id);
        Guid survivor;
        try
        {
            // The survivor is chosen from each train's name origin and rolling stock ids; the two
            // fact sets differ in their last argument, true for the primary and false for the
            // secondary.
            survivor = TrainCouplingDecider.Survivor(
                TrainCouplingDecider.TrainFacts.From(
                    primary.Id,
                    NameOriginOf(primary),
                    primary.Equipment.Select(item => item.RollingStockId),
                    inventory,
                    false,
                    true),
                TrainCouplingDecider.TrainFacts.From(
                    secondary.Id,
                    NameOriginOf(secondary),
                    secondary.Equipment.Select(item => item.RollingStockId),
                    inventory,
                    false,
                    false));
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }

        // Every role below follows the survivor, including which stored end belongs to it, so the
        // secondary can keep and the primary be absorbed.
        var keeperIsPrimary = survivor == primary.Id;
        var keeper = keeperIsPrimary ? primary : secondary;
        var absorbed = keeperIsPrimary ? secondary : primary;
        var keeperEnd = keeperIsPrimary ? pair.PrimaryEnd : pair.SecondaryEnd;
        var absorbedEnd = keeperIsPrimary ? pair.SecondaryEnd : pair.PrimaryEnd;
        // Joined length is both trains plus the measured gap, which Touching clamps at zero; for
        // example 20000 + 150 + 30000 gives 50150 mm.
        var lengthMm = keeper.LengthMm + touching.GapMm + absorbed.LengthMm;
        // Refuses a joined train over 1,000,000 mm, or one whose combined equipment count exceeds
        // MaximumDirectPathEdges.
        if (lengthMm > 1_000_000
            || keeper.Equipment.Length + absorbed.Equipment.Length > MaximumDirectPathEdges)
        {
            return "simulation_formation_member_limit";
        }

        NativeCompositionMakeup joined;
        NativeCompositionState composition;
        NativeSimulationFormationState formation;
        try
        {
            var keeperMakeup = Makeup(keeper);
            var absorbedMakeup = Makeup(absorbed);
            // The keeper's controlling lead locomotive is kept when it has one; otherwise the
            // absorbed train's lead is used.
            joined = keeperMakeup.Join(keeperEnd, absorbedMakeup, absorbedEnd)
                .WithLead(keeperMakeup.LeadControllingLocomotive ?? absorbedMakeup.LeadControllingLocomotive);
            int? sessionAddress = null;
            // A session address is drawn only when the keeper had no locomotives, gains some from
            // the absorbed train and has no positive address of its own; an exhausted pool aborts
            // the join with that reason.
            if (keeperMakeup.Locomotives.IsEmpty && !joined.Locomotives.IsEmpty && keeper.Address <= 0)
            {
                sessionAddress = SessionAddress(inventory)
                    ?? throw new InvalidDataException("virtual_address_pool_exhausted");
            }

            // The new composition is only computed here; it becomes live just before the blocking
            // check and is put back if that check fails.
            composition = NativeCompositionFold.Join(
                compositionStarting,
                compositionState,
                keeper.Id,
                absorbed.Id,
                joined.Locomotives,
                sessionAddress,
                joined.LeadControllingLocomotive);
            // Both trains' formation rows are replaced by a single row for the keeper with the
            // joined cars and length, kept ordered by train id, then validated against the layout.
            formation = formationState with
            {
                Revision = formationState.Revision + 1L,
                Trains = ImmutableArray.ToImmutableArray(formationState.Trains
                    .Where(row => row.TrainId != keeper.Id && row.TrainId != absorbed.Id)
                    .Append(new NativeSimulationTrainFormation(keeper.Id, joined.Cars, lengthMm))
                    .OrderBy(row => row.TrainId)),
            };
            NativeSimulationFormationState.Validate(formation, definition.LayoutId);
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }

        // Bodies run from rear to lead, as FindWay and Touching read them: index 0 is the rear end
        // and the last span the lead.
        var keeperBody = LocomotiveEndBody(keeper);
        var absorbedBody = LocomotiveEndBody(absorbed);
        // When the keeper couples at its rear, the absorbed body goes first and must end at its
        // coupling end, so it is reversed unless that end is its lead; when the keeper couples at
        // its lead, the absorbed body follows and is reversed unless it couples at its rear.
        var joinedBody = keeperEnd == NativeCompositionEnd.Rear
            ? JoinBodies(
                absorbedEnd == NativeCompositionEnd.Lead ? absorbedBody : ReverseFreightBody(absorbedBody),
                keeperBody)
            : JoinBodies(
                keeperBody,
                absorbedEnd == NativeCompositionEnd.Rear ? absorbedBody : ReverseFreightBody(absorbedBody));
        // The limit is on the number of spans in the joined body, checked before anything is
        // committed.
        if (joinedBody.Count > MaximumFootprintEdges)
        {
            return "simulation_footprint_limit";
        }

        // The stored footprint is reversed when the keeper is not running forward, matching the
        // keeper's own orientation.
        var footprint = keeper.Forward ? joinedBody : ReverseFreightBody(joinedBody);
        var composed = NativeCompositionFold.Apply(compositionStarting, composition);
        Train joinedTrain;
        try
        {
            // A keeper without a positive address passes null, leaving any address to the
            // composition, which may carry the session address drawn above.
            int? keptAddress = keeper.Address > 0 ? keeper.Address : null;
            joinedTrain = ComposedTrain(composed.Trains[keeper.Id], keptAddress, joined.Cars, lengthMm, inventory);
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }

        // Placing the joined train sets its current block; an empty block id means the footprint
        // lies in no block, and the join stops before any live state changes.
        Stand(keeper, joinedTrain, footprint, Guid.Empty);
        if (joinedTrain.CurrentBlockId == Guid.Empty)
        {
            return "simulation_block_location_required";
        }

        // The absorbed train's function states overwrite the keeper's for any function both have.
        foreach (var (function, on) in absorbed.Functions)
        {
            joinedTrain.Functions[function] = on;
        }

        joinedTrain.FunctionView = CaptureFunctions(joinedTrain);
        // The running edge total swaps both old footprints for the new one; for example total 40,
        // keeper 5, absorbed 4 and joined 8 give 39.
        var footprintEdges = totalFootprintEdges - keeper.Footprint.Count - absorbed.Footprint.Count + footprint.Count;
        // The previous values are captured, then the join is applied tentatively so that Blocked
        // sees the joined train in place and the absorbed one gone.
        var previous = (State: compositionState, Keeper: trains[keeper.Id], Absorbed: trains[absorbed.Id]);
        compositionState = composition;
        trains[keeper.Id] = joinedTrain;
        trains.Remove(absorbed.Id);
        if (Blocked(
                keeper.Id,
                joinedTrain.Footprint,
                joinedTrain.CurrentBlockId,
                out var blockedReason,
                true,
                null,
                null,
                null))
        {
            // Rolls back the three values changed above; formationState and totalFootprintEdges
            // have not been touched yet, so they need no restoring.
            compositionState = previous.State;
            trains[keeper.Id] = previous.Keeper;
            trains[absorbed.Id] = previous.Absorbed;
            return blockedReason;
        }

        totalFootprintEdges = footprintEdges;
        formationState = formation;
        pairEndings.Remove(primary.Id);
        pairEndings.Remove(secondary.Id);
        // The outcome names the survivor, which may be the secondary, together with the train it
        // absorbed.
        outcome = new("join", survivor) { AbsorbedTrainId = absorbed.Id };
        return null;
    }

    private TrainNameOrigin NameOriginOf(Train train)
    {
        // A session-only composed train keeps its own name origin; otherwise the package's, or the
        // roster consist's, is used, falling back to System as the physical world does.
        var composed = compositionState.Trains.FirstOrDefault(row => row.TrainId == train.Id);
        var package = train.Package ?? definition.Roster.Consists.FirstOrDefault(row => row.TrainId == train.Id);
        // A session-only composed row wins even when a package or roster consist also exists.
        if (composed?.SessionOnly == true)
        {
            return composed.NameOrigin;
        }

        return package?.NameOrigin ?? TrainNameOrigin.System;
    }

    /// <summary>
    /// Runs the track walk and, only when a way is found, the shared evaluation; with no way, faces
    /// stays empty and the reason and status both say whether the line ended or another train lay
    /// between.
    /// </summary>
    private NorraTia.Domain.RenvaTor.Coupling.CoupleEligibilityResult ArmVerdict(
        Train primary,
        Train secondary,
        out CouplingWay? way,
        out string? reason,
        out RuntimeRollingStockCoupling[] faces)
    {
        reason = null;
        faces = [];
        way = FindWay(primary, secondary, out var between);
        if (way is null)
        {
            reason = between
                ? StatusReason(CoupleEligibilityStatus.BlockedByReservation)
                : "native_composition_arm_not_on_line";
            return NorraTia.Domain.RenvaTor.Coupling.CoupleEligibilityResult.Blocked(
                between
                    ? CoupleEligibilityStatus.BlockedByReservation
                    : CoupleEligibilityStatus.NotOnLine);
        }

        return Evaluate(primary, secondary, way.PrimaryEnd, way.SecondaryEnd, atMeet: true, way.Blocks, out faces);
    }

    // The shared coupling verdict, on the simulation's own map. atMeet is whether the pair is
    // physically lapped now; an engineless train on the way is judged against the way alone.
    private NorraTia.Domain.RenvaTor.Coupling.CoupleEligibilityResult Evaluate(
        Train primary,
        Train secondary,
        NativeCompositionEnd primaryEnd,
        NativeCompositionEnd secondaryEnd,
        bool atMeet,
        ImmutableArray<Guid> way) =>
        Evaluate(primary, secondary, primaryEnd, secondaryEnd, atMeet, way, out _);

    /// <summary>
    /// Gathers the facts for the shared eligibility rules from the simulation's live trains,
    /// dispatch claims and inventory, and reports the two facing couplings through faces.
    /// </summary>
    private NorraTia.Domain.RenvaTor.Coupling.CoupleEligibilityResult Evaluate(
        Train primary,
        Train secondary,
        NativeCompositionEnd primaryEnd,
        NativeCompositionEnd secondaryEnd,
        bool atMeet,
        ImmutableArray<Guid> way,
        out RuntimeRollingStockCoupling[] faces)
    {
        // The meet covers both trains' blocks plus the way; for example primary on {B1}, secondary
        // on {B3} and way {B2} give {B1, B2, B3}.
        var meetBlocks = Occupied(primary).Union(Occupied(secondary)).Union(way).ToHashSet();
        var blocking = trains.Values.Any(other =>
            other.Id != primary.Id && other.Id != secondary.Id
            && Occupied(other).Overlaps(Engineless(other) && other.Footprint.Count > 0
                ? way.ToHashSet() : meetBlocks));
        var dispatch = dispatchMovement;
        // The meet authority is taken when any meet block is claimed in dispatch by a train
        // outside the pair; with no dispatch movement there is no such conflict.
        var conflicting = dispatch is not null && meetBlocks.Any(block =>
            dispatch.ClaimedBlocks.TryGetValue(block, out var owners)
            && owners.Any(train => train != primary.Id && train != secondary.Id));
        var inventory = definition.Roster.Inventory.ToDictionary(item => item.Id);
        faces = new[]
        {
            FaceCar(Makeup(primary), primaryEnd, inventory),
            FaceCar(Makeup(secondary), secondaryEnd, inventory),
        };
        // Both trains are reported as found, and same facing and separated set are always false
        // from this path.
        return NorraTia.Domain.RenvaTor.Coupling.CoupleEligibilityRules.Evaluate(new CouplingFacts(
            PrimaryFound: true,
            SecondaryFound: true,
            PrimaryAtMeet: atMeet,
            SecondaryAtMeet: atMeet,
            MeetHeldByThirdTrain: blocking,
            MeetAuthorityHeldByThirdTrain: conflicting,
            SameFacing: false,
            SecondaryIsSeparatedSet: false,
            PrimaryFace: CouplingFace.ForCar(faces[0].FaceCar(consistEnd: true)),
            SecondaryFace: CouplingFace.ForCar(faces[1].FaceCar(consistEnd: true)),
            false));
    }

    // The coupling of the car at the given end; a car missing from the inventory, or an empty
    // makeup, answers Unknown rather than being guessed at.
    private static RuntimeRollingStockCoupling FaceCar(
        NativeCompositionMakeup makeup,
        NativeCompositionEnd end,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        // The id at the requested end is looked up in the inventory; either miss gives Unknown.
        if (makeup.Count == 0 || !inventory.TryGetValue(makeup.At(end), out var car))
        {
            return RuntimeRollingStockCoupling.Unknown;
        }

        return car.Coupling;
    }

    // The way: walked from each end of the primary train to the first other train on the line;
    // it only counts when that train is the secondary, otherwise something lies between them.
    private CouplingWay? FindWay(Train primary, Train secondary, out bool between)
    {
        // Each end of the primary is tried in turn, and the first end whose walk reaches the
        // secondary returns the way.
        between = false;
        var primaryBody = LocomotiveEndBody(primary);
        foreach (var primaryEnd in new[] { NativeCompositionEnd.Lead, NativeCompositionEnd.Rear })
        {
            // The lead end is walked from the last span as it stands, while the rear end uses the
            // first span reversed, so each walk heads away from the primary.
            var near = primaryEnd == NativeCompositionEnd.Lead
                ? primaryBody[^1]
                : new NativeSimulationTrackSpan(primaryBody[0].EdgeId, primaryBody[0].ToMm, primaryBody[0].FromMm);
            var edge = edges[near.EdgeId];
            // Along means offsets grow on this edge, and the walk starts at the near span's end
            // offset.
            var along = near.ToMm > near.FromMm;
            var offset = near.ToMm;
            var visited = new HashSet<Guid>();
            var body = new List<NativeSimulationTrackSpan>();
            // A walk covers at most 64 edges and stops when an edge comes round a second time.
            for (var guard = 0; guard < 64 && visited.Add(edge.Id); guard++)
            {
                // The far end of this edge in the walk direction: its length going along, zero
                // going against.
                var travelled = along ? edge.LengthMm : 0;
                (double FarFace, Guid Owner)? nearest = null;
                foreach (var other in trains.Values.Where(other => other.Id != primary.Id))
                {
                    foreach (var span in other.Footprint.Where(span => span.EdgeId == edge.Id))
                    {
                        // Spans whose near face lies behind the current offset in the direction
                        // of travel are skipped; the nearest face ahead wins. A span may run either
                        // way, so its near face is its lower end walking along, else its upper.
                        var boundary = along ? Math.Min(span.FromMm, span.ToMm) : Math.Max(span.FromMm, span.ToMm);
                        if (along && boundary < offset - Epsilon
                            || !along && boundary > offset + Epsilon)
                        {
                            continue;
                        }

                        if (nearest is null
                            || (along ? boundary < nearest.Value.FarFace : boundary > nearest.Value.FarFace))
                        {
                            nearest = (boundary, other.Id);
                        }
                    }
                }

                if (nearest is not null)
                {
                    // The partial span up to the found face joins the walked body, so its block
                    // counts in the way.
                    body.Add(new(edge.Id, offset, nearest.Value.FarFace));
                    if (nearest.Value.Owner != secondary.Id)
                    {
                        between = true;
                        break;
                    }

                    var secondaryBody = LocomotiveEndBody(secondary);
                    var far = secondaryBody[^1];
                    // The secondary faces with its lead when its last span ends on this edge at
                    // the found face, within Epsilon; otherwise it is taken to face with its rear.
                    var secondaryEnd = far.EdgeId == edge.Id
                        && Math.Abs(far.ToMm - nearest.Value.FarFace) <= Epsilon
                        ? NativeCompositionEnd.Lead : NativeCompositionEnd.Rear;
                    // The way keeps only blocks that the walk crossed and neither train occupies.
                    var ways = ImmutableArray.ToImmutableArray(Occupied(body, Guid.Empty)
                        .Except(Occupied(primary)).Except(Occupied(secondary)).Order());
                    return new(primaryEnd, secondaryEnd, ways);
                }

                body.Add(new(edge.Id, offset, travelled));
                var target = along ? edge.TargetNodeId : edge.SourceNodeId;
                // No next edge means the line ends here, so this end's walk stops without a way.
                var next = NextEdge(edge.Id, target, false, out _);
                if (next is null)
                {
                    break;
                }

                edge = next;
                // On the next edge, direction is along when that edge starts at the node just
                // reached, and the offset starts at that node's end.
                along = edge.SourceNodeId == target;
                offset = along ? 0 : edge.LengthMm;
            }

            // A train found between the pair ends this walk; the other end is still tried.
            if (between)
            {
                continue;
            }
        }

        // Null means neither end reached the secondary; between tells the caller whether a train
        // was in the way or the line simply ended.
        return null;
    }

    // The pair's facing ends and the gap between them, while both trains still meet.
    private (NativeCompositionEnd PrimaryEnd, NativeCompositionEnd SecondaryEnd, double GapMm)? Touching(
        Train primary,
        Train secondary,
        NativeCouplingPair pair)
    {
        static NativeSimulationTrackSpan Reverse(NativeSimulationTrackSpan span) =>
            new(span.EdgeId, span.ToMm, span.FromMm);

        var primaryBody = LocomotiveEndBody(primary);
        var secondaryBody = LocomotiveEndBody(secondary);
        // Each facing span is taken at the end stored when arming; the primary's lead uses its
        // last span, its rear the first span reversed, and the secondary the mirror of that.
        var primaryNear = pair.PrimaryEnd == NativeCompositionEnd.Lead
            ? primaryBody[^1]
            : Reverse(primaryBody[0]);
        var secondaryNear = pair.SecondaryEnd == NativeCompositionEnd.Lead
            ? Reverse(secondaryBody[^1])
            : secondaryBody[0];
        // A gap that CouplingGap cannot measure gives null, meaning the trains no longer meet; an
        // overlap reads as a gap of zero.
        return CouplingGap(primaryNear, secondaryNear, out var gap)
            ? (pair.PrimaryEnd, pair.SecondaryEnd, Math.Max(0, gap))
            : null;
    }

    private static List<NativeSimulationTrackSpan> JoinBodies(
        List<NativeSimulationTrackSpan> first,
        List<NativeSimulationTrackSpan> second)
    {
        // The two runs meet end to end; where they share an edge, the spans are merged into one.
        var joined = first.ToList();
        // For example first ending [E, 100 to 240] and second starting [E, 250 to 400]: the end is
        // stretched to 250, then the loop merges in the next span to give [E, 100 to 400].
        if (joined[^1].EdgeId == second[0].EdgeId)
        {
            joined[^1] = joined[^1] with { ToMm = second[0].FromMm };
        }

        foreach (var span in second)
        {
            if (joined[^1].EdgeId == span.EdgeId
                && Math.Abs(joined[^1].ToMm - span.FromMm) <= Epsilon)
            {
                joined[^1] = joined[^1] with { ToMm = span.ToMm };
            }
            else
            {
                joined.Add(span);
            }
        }

        return joined;
    }

    // The coupler-face positions along a train's body; a makeup that can no longer be rebuilt
    // reads as no gaps rather than throwing mid-tick.
    private ImmutableArray<TrainCouplerGap> CouplerGaps(Train train)
    {
        // A train with no footprint has no coupler positions to place.
        if (train.Footprint.Count == 0)
        {
            return [];
        }

        NativeCompositionMakeup makeup;
        try
        {
            makeup = Makeup(train);
        }
        catch (InvalidDataException)
        {
            return [];
        }

        var inventory = definition.Roster.Inventory.ToDictionary(item => item.Id);
        var body = LocomotiveEndBody(train);
        var centres = new List<double?>();
        // One entry per vehicle in makeup order: half the length for a unit vehicle whose
        // inventory length is known, such as 9000 for an 18000 mm locomotive, and null for
        // everything else.
        centres.AddRange(makeup.Sequence.Select(vehicle =>
            vehicle.Unit is not null
            && inventory.TryGetValue(vehicle.VehicleId, out var locomotive)
            && locomotive.LengthMm is { } length
                ? (double?)length / 2
                : null));
        return NativeCouplerGaps.Locate(body, centres);
    }

    private NativeCompositionMakeup Makeup(Train train)
    {
        // The composition is re-derived from compositionStarting on each call, so the makeup
        // reflects pairs and joins committed so far; units and lead come from it, and cars are the
        // train's non-locomotive equipment in equipment order.
        var composed = NativeCompositionFold.Apply(compositionStarting, compositionState).Trains[train.Id];
        return new(
            composed.Units,
            ImmutableArray.ToImmutableArray(train.Equipment
                .Where(item => !item.IsLocomotive)
                .Select(item => item.RollingStockId)),
            composed.Lead);
    }
}
