/*
 * Turns running trains into composition inputs and back, and enforces coupling pairs while trains
 * move. StartingTrain reduces a Train to locomotive units with cars-ahead counts and an optional
 * lead. ComposedTrain rebuilds a Train from a composition, checking it against the inventory, and
 * Stand carries the old train's movement and function state onto the rebuilt one. The pair
 * routines read compositionState and the trains dictionary to refuse routes, permit call-on moves,
 * cap movement at a partner's body and track which partner holds each shared block. MaintainPairs
 * ends pairs that lost a train, parted, expired or were disturbed, and EndPair and ReplacePair
 * rebuild compositionState from compositionStarting through NativeCompositionFold.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using Scanner = NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    private NativeCompositionTrain StartingTrain(Train train)
    {
        // Builds the power units of a freshly started train; only locomotives become units, each
        // with the number of cars ahead of it (NativeCompositionUnit.CarsAhead), so only cars
        // advance the count.
        ImmutableArray<NativeCompositionUnit>.Builder powerUnits = ImmutableArray.CreateBuilder<NativeCompositionUnit>();
        var position = 0;
        foreach (SimulationConductorEquipment item in train.Equipment)
        {
            if (!item.IsLocomotive)
            {
                // Locomotives do not count, e.g. loco, car, loco gives 0 and 1 cars ahead.
                position++;
                continue;
            }
            // Facing comes from the train's recorded power unit, else from the package member for
            // that vehicle, else defaults to forward.
            var known = train.PowerUnits.FirstOrDefault(unit => unit.Id == item.RollingStockId);
            var facingForward = known?.FacingForward
                ?? train.Package?.Members.FirstOrDefault(member => member.RollingStockId == item.RollingStockId)?.FacingForward
                ?? true;
            powerUnits.Add(new NativeCompositionUnit(item.RollingStockId, facingForward, position));
        }
        var units = powerUnits.ToImmutable();
        // A lead named by the package is kept only if that locomotive is among the units just
        // built; otherwise the lead is null.
        Guid? lead = train.Package?.LeadLocomotiveId is { } named &&
            units.Any(unit => unit.LocomotiveId == named)
            ? named
            : null;
        NativeCompositionTrain composed = new(train.Id, train.Id, train.Name, train.Address, units)
        {
            Lead = lead is { } front && front != units[0].LocomotiveId ? front : null
        };
        return composed;
    }

    /// <summary>
    /// Validates the composition against the inventory, orders the members through
    /// NativeCompositionMakeup and builds a new Train with its power units and equipment in that
    /// order.
    /// </summary>
    private Train ComposedTrain(
        NativeCompositionTrain composed,
        int? address,
        IEnumerable<Guid> carIds,
        double? lengthMm,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        var lead = composed.FrontLocomotive ?? Guid.Empty;
        // Because && binds tighter than ||, this throws when a set lead is missing or not a
        // locomotive, or when any unit is missing or not a locomotive.
        if (lead != Guid.Empty
                && (!inventory.TryGetValue(lead, out RuntimeRollingStock? left) || !left.IsLocomotive)
                || composed.Units.Any(unit =>
                    !inventory.TryGetValue(unit.LocomotiveId, out RuntimeRollingStock? member) || !member.IsLocomotive))
        {
            throw Invalid("simulation_consist_roster_unresolved");
        }
        ImmutableArray<Guid> cars = [.. carIds];
        // Every car id must resolve in the inventory, or the same unresolved-roster error is
        // thrown.
        if (cars.Any(car => !inventory.ContainsKey(car)))
        {
            throw Invalid("simulation_consist_roster_unresolved");
        }
        Guid[] members = [.. new NativeCompositionMakeup(composed.Units, cars, composed.Lead)
            .Sequence.Select(item => item.VehicleId)];
        // One scale across all members with a known lead marks the consist as collective.
        bool collective = lead != Guid.Empty && members.All(member => inventory[member].ScaleRatio == inventory[lead].ScaleRatio);
        // An explicit lengthMm wins. Otherwise the summed member lengths are used, and 0 when any
        // member length is unusable.
        var length = lengthMm ?? UnitsLength(members, inventory) ?? 0;
        return new Train(
            composed.TrainId,
            composed.Name,
            collective ? lead : Guid.Empty,
            address ?? (composed.VirtualAddress > 0 ? composed.VirtualAddress : -1),
            length <= 1e6 ? length : 0)
        {
            PowerUnits = [.. composed.Units
                .Where(unit => compositionPowered.Contains(unit.LocomotiveId))
                .Select(unit => new PowerUnit(unit.LocomotiveId, unit.FacingForward))],
            Equipment = [.. members.Select((member, position) => Equipment(
                inventory[member],
                position))]
        };
    }

    /// <summary>
    /// Sums vehicle lengths. It returns null when any id is missing, or its length is non-finite or
    /// not positive, or the total exceeds 1e6. For example, three 250 mm vehicles give 750, and an
    /// empty list gives 0.
    /// </summary>
    private static double? UnitsLength(
        IEnumerable<Guid> ids,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        double length = 0;
        foreach (Guid id in ids)
        {
            if (!inventory.TryGetValue(id, out RuntimeRollingStock? vehicle)
                || !double.IsFinite(vehicle.LengthMm)
                || vehicle.LengthMm <= 0)
            {
                return null;
            }
            length += vehicle.LengthMm;
        }
        return length <= 1e6 ? length : null;
    }

    /// <summary>
    /// Moves the standing state of the pre-recomposition train (source) onto the recomposed train.
    /// Both the requested and effective steps are zeroed and any hold reason is cleared, so the new
    /// train starts at rest.
    /// </summary>
    private void Stand(Train source, Train train, List<NativeSimulationTrackSpan> body, Guid previousBlock)
    {
        train.Footprint = body;
        // The current block is looked up in the new body, with the previous block passed to
        // FindCurrentBlock.
        train.CurrentBlockId = FindCurrentBlock(body, previousBlock);
        train.RequestedForward = train.Forward = source.Forward;
        train.RequestedStep = train.EffectiveStep = 0;
        train.LegacyFacing = source.LegacyFacing;
        train.ConnectionId = source.ConnectionId;
        train.Symbol = source.Symbol;
        train.HoldReason = null;
        train.CivilObservedBlocks = Occupied(train);
        // The function state survives the recomposition for the members it still includes.
        foreach (((Guid member, int function) row, bool value) in source.Functions
            .Where(row => train.Equipment.Any(item => item.RollingStockId == row.Key.Item1)))
        {
            train.Functions[row] = value;
        }
        // Captured after the copy loop so the view includes the carried-over functions.
        train.FunctionView = CaptureFunctions(train);
    }

    /// <summary>
    /// Returns the first address from 9800 to 9899 that no train uses and no inventory DCC address
    /// uses, or null when all 100 are taken.
    /// </summary>
    private int? SessionAddress(IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        HashSet<int> used = [.. trains.Values.Select(train => train.Address), .. inventory.Values.Select(item => item.DccAddress)];
        for (var address = 9800; address <= 9899; address++)
        {
            if (!used.Contains(address)) return address;
        }
        return null;
    }

    /// <summary>The refusal, if any, of moving the train onto the given blocks against its coupling
    /// partners; null when the move is allowed.</summary>
    internal string? CouplingRouteRefusal(Guid trainId, IEnumerable<Guid> blocks)
        => CouplingRouteRefusal(trainId, blocks, out _);

    /// <summary>
    /// Under the gate lock, checks the move against every separation in turn and returns the first
    /// refusal. Partners reported in contact are collected as "D"-formatted ids in beside, which
    /// stays null when there are none. An unknown train is never refused.
    /// </summary>
    internal string? CouplingRouteRefusal(Guid trainId, IEnumerable<Guid> blocks, out IReadOnlySet<string>? beside)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        beside = null;
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out Train? train))
            {
                return null;
            }
            // The candidate body is the set of target blocks, compared with the blocks the two
            // trains currently share.
            HashSet<Guid> body = [.. blocks];
            HashSet<string> touching = new(StringComparer.Ordinal);
            foreach ((NativeCouplingPair pair, Train partner) in Separations(train))
            {
                HashSet<Guid> trainBlocks = Occupied(train), partnerBlocks = Occupied(partner);
                HashSet<Guid> shared = [.. trainBlocks.Intersect(partnerBlocks)];
                // The coupling graph is built lazily, only when Refusal invokes the partner-side
                // callback, and is then cached in couplingGraph for later calls.
                var refusal = NativeCouplingRoutes.Refusal(
                    pair, trainId, shared, body,
                    () => NativeCouplingRoutes.PartnerSide(
                        couplingGraph ??= new NativeCouplingRoutes.Graph(nodes, edges, adjacency, this.blocks, TryTurnout),
                        LocomotiveEndBody(partner), pair.EndOf(partner.Id), partnerBlocks, trainBlocks),
                    out bool contacts);
                if (refusal is not null) return refusal;
                // Contact with a partner does not refuse the move; it is only reported through
                // beside.
                if (contacts) touching.Add(partner.Id.ToString("D"));
            }
            beside = touching.Count == 0 ? null : touching;
            return null;
        }
    }

    /// <summary>The trains a movement may separate from: its coupling partner, and any engineless
    /// train it left standing in blocks it still occupies.</summary>
    private IEnumerable<(NativeCouplingPair Pair, Train Other)> Separations(Train train)
    {
        // First yields the stored coupling partner, if that train still exists.
        NativeCouplingPair? pair = compositionState.PairOf(train.Id);
        if (pair is not null && trains.TryGetValue(pair.Other(train.Id), out Train? other))
        {
            yield return (pair, other);
        }
        // A train with no footprint cannot overlap anything, so the search for standing trains it
        // left behind is skipped.
        if (train.Footprint.Count == 0) yield break;
        foreach (Train abandoned in StandingEngineless(train.Id)
            .Where(other => LeftBy(other) == train.Id && Occupied(other).Overlaps(Occupied(train))))
        {
            // The pair for a left-behind train is built on the spot and is not stored in
            // compositionState; the end is chosen by NearerEnd.
            yield return (new NativeCouplingPair(
                train.Id, abandoned.Id, false, NativeCompositionEnd.Rear,
                NearerEnd(abandoned, train), [], [], null), abandoned);
        }
    }

    /// <summary>
    /// Gap gives the smallest distance from a point on an edge to any end of the moving train's
    /// spans on that edge, or null when it has no span there. The standing train's first span start
    /// and last span end are measured, and Rear is returned when the first span start is measurably
    /// closer, or when only that end is measurable.
    /// </summary>
    private static NativeCompositionEnd NearerEnd(Train standing, Train train)
    {
        double? Gap(Guid edge, double at) => train.Footprint
            .Where(span => span.EdgeId == edge)
            .Select(span => Math.Min(Math.Abs(span.FromMm - at), Math.Abs(span.ToMm - at)))
            .Cast<double?>()
            .Min();
        List<NativeSimulationTrackSpan> body = LocomotiveEndBody(standing);
        double? rear = Gap(body[^1].EdgeId, body[^1].ToMm);
        double? lead = Gap(body[0].EdgeId, body[0].FromMm);
        // For example, a lead gap of 40 and a rear gap of 300 give Rear; equal gaps, or no lead
        // gap, give Lead.
        return lead is not null && rear is null || (lead is not null && rear is not null && lead < rear)
            ? NativeCompositionEnd.Rear
            : NativeCompositionEnd.Lead;
    }

    private bool MayShare(Guid trainId, Guid otherId)
    {
        NativeCouplingPair? pair = compositionState.PairOf(trainId);
        // True only when otherId is the current partner; a train without a pair yields null, which
        // never equals a Guid.
        return pair?.Other(trainId) == otherId;
    }

    /// <summary>
    /// A call-on applies only with an active dispatch movement, a stop restriction on this node and
    /// outgoing edge that is not an independent hold, and permission from CallOnPermitted.
    /// </summary>
    private bool CallOnAt(Guid node, Guid outgoingEdge, Train train)
        => dispatchMovement is not null
            && dispatchMovement.Signals.TryGetValue((node, outgoingEdge), out OrganizationSimulationDispatchRestriction? restriction)
            && restriction.Stop
            && !restriction.IndependentHold
            && CallOnPermitted(train, restriction.CallOnBlocks);

    private bool CallOnPermitted(Train train, ImmutableArray<Guid> blocks)
    {
        // Call-on needs a non-empty block list, an armed pair and a partner that still exists.
        if (blocks.IsDefaultOrEmpty || compositionState.PairOf(train.Id) is not { Armed: true } pair ||
            !trains.TryGetValue(pair.Other(train.Id), out Train? partner))
        {
            return false;
        }
        // The predicate reports a block as blocked when any train other than this one and its
        // partner occupies it.
        return NativeCouplingCallOn.Permits(blocks, Occupied(partner), block => trains.Values
            .Any(other => other.Id != train.Id && other.Id != partner.Id && Occupied(other).Contains(block)));
    }

    /// <summary>
    /// Looks for the nearest end of the partner's spans on this edge, ahead of offset in the travel
    /// direction and no farther than end. It returns true and that position in boundary; otherwise
    /// it returns false with boundary equal to end.
    /// </summary>
    private bool PartnerBoundary(Train train, Guid edgeId, double offset, double end, bool along, out double boundary)
    {
        boundary = end;
        NativeCouplingPair? pair = compositionState.PairOf(train.Id);
        if (pair is null || !trains.TryGetValue(pair.Other(train.Id), out Train? partner))
        {
            return false;
        }
        var bound = Math.Abs(end - offset) + Epsilon;
        var found = false;
        foreach (NativeSimulationTrackSpan span in partner.Footprint.Where(span => span.EdgeId == edgeId))
        {
            // When moving along the edge the partner's lower end faces the train; otherwise its
            // higher end does. progress is the signed distance ahead.
            double near = along ? Math.Min(span.FromMm, span.ToMm) : Math.Max(span.FromMm, span.ToMm);
            var progress = (near - offset) * (along ? 1 : -1);
            if (progress < -Epsilon || progress > bound)
            {
                continue;
            }
            // Shrinking bound means only closer spans can replace the boundary, whatever the span
            // order. For example, with offset 100, end 500 and spans 300–400 and 200–250, the
            // result is 200.
            bound = Math.Max(0, progress);
            boundary = near;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Maps each block shared by a stored pair to its holder and the other train. A block shared by
    /// several pairs keeps the last pair's entry.
    /// </summary>
    private Dictionary<Guid, (Guid Holder, Guid Other)> SharedBlockHolders()
    {
        var holders = new Dictionary<Guid, (Guid Holder, Guid Other)>();
        foreach (NativeCouplingPair pair in compositionState.Pairs)
        {
            if (!trains.TryGetValue(pair.PrimaryTrainId, out Train? primary) ||
                !trains.TryGetValue(pair.SecondaryTrainId, out Train? secondary))
            {
                continue;
            }
            // Each shared block has one holder: the one the pair recorded, else the pair's primary.
            foreach (Guid block in Occupied(primary).Intersect(Occupied(secondary)))
            {
                Guid? resolved = pair.HolderOf(block);
                Guid holder = resolved ?? pair.PrimaryTrainId;
                holders[block] = (holder, pair.Other(holder));
            }
        }
        return holders;
    }

    /// <summary>
    /// Keeps the recorded holders of blocks that are still shared and assigns each newly shared
    /// block to the other train, in sorted block order. For example, recorded {A held by X} with
    /// {A, B} now shared becomes {A by X, B by other}.
    /// </summary>
    private void RecordShared(Train train)
    {
        NativeCouplingPair? current = compositionState.PairOf(train.Id);
        if (current is null || !trains.TryGetValue(current.Other(train.Id), out Train? other))
        {
            return;
        }
        HashSet<Guid> shared = [.. Occupied(train).Intersect(Occupied(other))];
        List<NativeSharedBlock> observed = current.Shared.Where(row => shared.Contains(row.BlockId)).ToList();
        foreach (Guid block in shared.Where(block => observed.All(row => row.BlockId != block)).Order())
        {
            observed.Add(new NativeSharedBlock(block, other.Id));
        }
        // An unchanged row set skips the replacement, so compositionState is rebuilt only on a
        // real change.
        if (observed.Count == current.Shared.Length && observed.All(current.Shared.Contains))
        {
            return;
        }
        ReplacePair(current, current with { Shared = [.. observed] });
    }

    private void MaintainPairs(DateTimeOffset nowUtc)
    {
        // Iterates a copy because EndPair replaces compositionState during the loop.
        foreach (NativeCouplingPair pair in compositionState.Pairs.ToArray())
        {
            if (!trains.TryGetValue(pair.PrimaryTrainId, out Train? primary) ||
                !trains.TryGetValue(pair.SecondaryTrainId, out Train? secondary))
            {
                EndPair(pair, "native_composition_pair_train_missing");
                continue;
            }
            if (!pair.Armed)
            {
                // An unarmed pair ends once the trains no longer share a block.
                if (!Occupied(primary).Overlaps(Occupied(secondary)))
                {
                    EndPair(pair, "native_composition_parted");
                }
                continue;
            }
            // Expiry is inclusive: an arm ends at exactly ArmedUntilUtc.
            if (nowUtc >= pair.ArmedUntilUtc)
            {
                EndPair(pair, "native_composition_arm_expired");
                continue;
            }
            HashSet<Guid> way = [.. pair.WayBlockIds];
            OrganizationSimulationDispatchMovement? dispatch = dispatchMovement;
            if (trains.Values.Any(other => other.Id != primary.Id && other.Id != secondary.Id && Occupied(other).Overlaps(way)) ||
                dispatch is not null && way.Any(block =>
                    dispatch.ClaimedBlocks.TryGetValue(block, out IReadOnlySet<Guid>? claimants) &&
                    claimants.Any(train => train != primary.Id && train != secondary.Id)))
            {
                // A third train occupying or claiming a block of the way ends the arm.
                EndPair(pair, "native_composition_arm_third_train");
                continue;
            }
            // Occupancy outside the way ends the arm, even while the trains stay in contact.
            if (!way.IsSupersetOf(Occupied(primary)) || !way.IsSupersetOf(Occupied(secondary)))
            {
                EndPair(pair, "native_composition_arm_left_way");
            }
        }
    }

    private void EndPair(NativeCouplingPair pair, string reason)
    {
        // Rebuilds compositionState without this pair, then records the reason for both trains,
        // overwriting any earlier reason.
        compositionState = NativeCompositionFold.WithPairs(compositionStarting, compositionState,
            compositionState.Pairs.Where(row => row != pair));
        pairEndings[pair.PrimaryTrainId] = reason;
        pairEndings[pair.SecondaryTrainId] = reason;
    }

    private void ReplacePair(NativeCouplingPair pair, NativeCouplingPair replacement)
    {
        compositionState = NativeCompositionFold.WithPairs(compositionStarting, compositionState,
            compositionState.Pairs.Select(row => row == pair ? replacement : row));
    }

    private TrainCouplingObservation? CouplingObservation(Train train)
    {
        NativeCouplingPair? pair = compositionState.PairOf(train.Id);
        if (pair is null || !trains.TryGetValue(pair.Other(train.Id), out Train? partner))
        {
            return null;
        }
        // The fourth value is true when this train holds at least one shared block of the pair.
        return new TrainCouplingObservation(
            partner.Id,
            partner.Name,
            pair.Armed,
            pair.Shared.Any(row => row.HolderTrainId == train.Id),
            [.. pair.Shared.Select(row => row.BlockId)],
            pair.ArmedUntilUtc);
    }

    private static string StatusReason(Scanner.CoupleEligibilityStatus status)
        => NativeCoupleVerdict.StatusReason(status);
}
