/*
 * Moves simulation state into and out of the train engine and handles a few small operations on
 * it. Restore first rebuilds block-level train positions, obstacles and turnout positions from a
 * saved operational state. Then, if a movement checkpoint is given, it replaces each listed
 * train's block list with an exact track footprint and checks that no two trains collide.
 * CaptureState writes the same two shapes back out under gate, using schema 4 (the highest version
 * Restore accepts) and recording the facing convention that Restore reads back. CaptureCore builds
 * the live snapshot, and the remaining methods place schedule stop points, record turnout throws
 * and set train symbols.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core.Organizations;

sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Throws through Invalid with a reason code at the first row it cannot resolve. Train fields
    /// and obstacles are written as the loops go, so a throw can leave earlier rows already
    /// applied.
    /// </summary>
    void Restore(SavedOperationalState? restored, NativeSimulationMovementCheckpoint? movement)
    {
        if (restored is not null)
        {
            // Maps each block to the first train that listed it, so a later train claiming the
            // same block is checked against that first train only.
            var seen = new Dictionary<Guid, Guid>();
            // These sets refuse a train, block or turnout that is listed twice in the saved state.
            var trainIds = new HashSet<Guid>();
            var blockIds = new HashSet<Guid>();
            var turnoutIds = new HashSet<TurnoutIdentity>();
            foreach (var row in restored.Trains)
            {
                if (!Guid.TryParse(row.TrainId, out var id) || !trainIds.Add(id) || !trains.TryGetValue(id, out var train) || !Guid.TryParse(row.CurrentBlockId, out var current) || !blocks.Contains(current)) throw Invalid("simulation_restore_train_unresolved");
                var occupied = ImmutableArray.CreateBuilder<Guid>();
                foreach (var text in row.OccupiedBlockIds)
                {
                    if (!Guid.TryParse(text, out var block) || !blocks.Contains(block))
                        throw Invalid("simulation_restore_block_unresolved");
                    // A block may be shared in two cases: the two trains are the coupled pair and
                    // the pair names a holder for the block, or either train is engineless. Two
                    // trains that both have engines are refused.
                    if (!seen.TryAdd(block, id))
                    {
                        var coupling = compositionState.PairOf(id);
                        if (coupling?.Other(id) == seen[block] && coupling.HolderOf(block) is not null) { }
                        else if (!Engineless(train) && !Engineless(trains[seen[block]])) throw Invalid("simulation_restore_block_unresolved");
                    }
                    occupied.Add(block);
                }
                // The current block must be one of the train's own occupied blocks.
                if (!occupied.Contains(current)) throw Invalid("simulation_restore_block_mismatch");
                train.CurrentBlockId = current;
                train.LegacyBlocks = occupied.ToImmutable();
                // A row without a facing convention is read as graph orientation.
                train.LegacyFacing = BlockEndFacing.Restore(definition, current, row.Facing, row.FacingConvention ?? SavedFacingConvention.GraphOrientation);
                train.CivilObservedBlocks = train.LegacyBlocks.ToHashSet();
                // Both the requested and the actual direction take the commanded direction.
                train.RequestedForward = train.Forward = row.ForwardCommanded;
                train.ConnectionId = row.ConnectionId;
            }
            foreach (var row in restored.Blocks)
            {
                if (!Guid.TryParse(row.BlockId, out var block) || !blockIds.Add(block) || !blocks.Contains(block)) throw Invalid("simulation_restore_block_unresolved");
                // Rows that list occupying trains add nothing here, because that occupancy comes
                // from the train rows above.
                if (row.OccupyingTrainIds.IsEmpty)
                {
                    if (row.Occupied || !row.OccupancyKnown)
                    {
                        // Unknown occupancy always becomes an obstacle. An occupied, known block
                        // with no listed train becomes one unless an engineless train occupies it.
                        // Unoccupied, known blocks never reach this line.
                        if (!row.Occupied || !row.OccupancyKnown || !EnginelessOccupies(block)) obstacles.Add(block, row);
                    }
                }
            }
            foreach (var row in restored.Turnouts)
            {
                if (!TryTurnout(row.TurnoutId, out var id) || !turnoutIds.Add(id) || !turnouts.ContainsKey(id)) throw Invalid("simulation_restore_turnout_unresolved");
                // Any position other than Normal or Reverse is stored as Unknown.
                turnouts[id] = row.Position is TurnoutPosition.Normal or TurnoutPosition.Reverse ? row.Position : TurnoutPosition.Unknown;
            }
        }
        // Without a checkpoint, trains keep only their block-level positions.
        if (movement is null) return;
        // The checkpoint is checked against the train rows restored above, so it needs a saved
        // state, a schema version from 1 to 4, the same layout and at most 4096 trains.
        if (restored is null || movement.SchemaVersion is < 1 or > 4 || movement.LayoutId != definition.LayoutId || movement.Trains.IsDefault || movement.Trains.Length > 4096) throw Invalid("simulation_movement_checkpoint_invalid");
        var ids = new HashSet<Guid>();
        foreach (var saved in movement.Trains)
        {
            // Each train needs restored blocks, a footprint of bounded size and a length above 0
            // and up to 1,000,000 mm, and its current block and direction must match the train
            // row.
            if (saved is null || !ids.Add(saved.TrainId) || !trains.TryGetValue(saved.TrainId, out var train) || train.LegacyBlocks.IsEmpty
                || saved.Footprint.IsDefaultOrEmpty || saved.Footprint.Length > MaximumFootprintEdges || !double.IsFinite(saved.LengthMm) || saved.LengthMm <= 0 || saved.LengthMm > 1_000_000
                || saved.CurrentBlockId != train.CurrentBlockId || saved.Forward != train.Forward) throw Invalid("simulation_movement_checkpoint_invalid");
            // Any formation entry for the same train must agree on length within Epsilon.
            if (formationState.Trains.Any(row => row.TrainId == saved.TrainId && Math.Abs(row.LengthMm - saved.LengthMm) > Epsilon)) throw Invalid("simulation_formation_length_mismatch");
            var spans = new HashSet<Guid>(); NativeSimulationTrackSpan? previous = null;
            foreach (var span in saved.Footprint)
            {
                // Each span needs a known edge that is used once per train, finite offsets inside
                // 0 to the edge length, and nonzero length.
                if (span is null || !edges.TryGetValue(span.EdgeId, out var edge) || !spans.Add(span.EdgeId)
                    || !double.IsFinite(span.FromMm) || !double.IsFinite(span.ToMm) || span.FromMm < 0 || span.FromMm > edge.LengthMm || span.ToMm < 0 || span.ToMm > edge.LengthMm || Math.Abs(span.ToMm - span.FromMm) <= Epsilon)
                    throw Invalid("simulation_movement_geometry_invalid");
                if (previous is not null)
                {
                    var pedge = edges[previous.EdgeId]; var pforward = previous.ToMm > previous.FromMm; var forward = span.ToMm > span.FromMm;
                    // Consecutive spans must join end to start at a shared node. For example, a
                    // previous span 200→500 on a 500 mm edge runs forward and leaves at that
                    // edge's target node, so a next span 0→300 must start at a source node equal
                    // to that target.
                    if (Math.Abs(previous.ToMm - (pforward ? pedge.LengthMm : 0)) > Epsilon || (Math.Abs(span.FromMm - (forward ? 0 : edge.LengthMm)) > Epsilon || (pforward ? pedge.TargetNodeId : pedge.SourceNodeId) != (forward ? edge.SourceNodeId : edge.TargetNodeId))) throw Invalid("simulation_movement_geometry_invalid");
                } previous = span;
            }
            // The span lengths must add up to LengthMm within 0.001 mm, and the blocks the
            // footprint covers must be exactly the restored blocks.
            if (Math.Abs(saved.Footprint.Sum(span => Math.Abs(span.ToMm - span.FromMm)) - saved.LengthMm) > .001 || !Occupied(saved.Footprint, saved.CurrentBlockId, null).SetEquals(train.LegacyBlocks)) throw Invalid("simulation_movement_checkpoint_mismatch");
            // totalFootprintEdges is a field, so the 4096 limit counts edges across all trains,
            // including any counted before this call.
            if (totalFootprintEdges + saved.Footprint.Length > 4096) throw Invalid("simulation_world_footprint_limit");
            totalFootprintEdges += saved.Footprint.Length;
            // The footprint now replaces the block list, so LegacyBlocks is emptied and the train
            // is held as stopped.
            train.Footprint = [.. saved.Footprint]; train.LengthMm = saved.LengthMm; train.LegacyBlocks = ImmutableArray<Guid>.Empty; train.HoldReason = "simulation_restored_stopped";
            // Each helper receives the checkpoint's schema version. A false return refuses the
            // restore with the code shown.
            if (!TryRestoreGoverning(train, saved.GoverningSpeed, movement.SchemaVersion)) throw Invalid("simulation_movement_checkpoint_invalid");
            if (!TryRestoreRestricted(train, saved.RestrictedEncounters, movement.SchemaVersion)) throw Invalid("simulation_restricted_checkpoint_invalid");
            if (!TryRestoreCivilHistory(train, saved.CivilOccupancyEvents, movement.SchemaVersion)) throw Invalid("simulation_civil_checkpoint_invalid");
            if (!TryRestoreTurnoutRestrictions(train, saved.TurnoutSpeedRestrictions, movement.SchemaVersion)) throw Invalid("simulation_movement_checkpoint_invalid");
        }
        // Collisions are checked only after every footprint is in place, so each train is tested
        // against all the others.
        foreach (var train in trains.Values.Where(train => train.Footprint.Count != 0))
        {
            var id = train.Id; var selected = train.Footprint; var start = train.CurrentBlockId;
            if (Blocked(id, selected, start, out _, true, FreightApproachCut(train), null, null)) throw Invalid("simulation_movement_restore_collision");
        }
    }
    NativeSimulationTrainSnapshot CaptureCore(bool includeOccupancy = false)
    {
        var rows = ImmutableArray.CreateBuilder<NativeSimulationTrain>(trains.Count); var occupied = ImmutableDictionary.CreateBuilder<Guid,Guid>();
        // Going through trains in id order makes both the row order and the outcome of a block
        // conflict repeatable.
        foreach (var train in trains.Values.OrderBy(train=>train.Id))
        {
            // The last footprint span gives the reported position, and the direction comes from
            // whether its offsets increase.
            var span = train.Footprint.LastOrDefault(); var forward = span is not null && span.ToMm > span.FromMm; var heldBlocks = Occupied(train).Order().ToImmutableArray();
            // The first train to claim a block holds it. For a coupled pair, the pair's named
            // holder takes over. A train with an engine displaces an engineless one, and two
            // trains with engines throw.
            foreach (var block in heldBlocks) if(!occupied.TryAdd(block,train.Id)) { var other=trains[occupied[block]]; var pair=compositionState.PairOf(train.Id); if(pair?.Names(other.Id)==true) occupied[block]=pair.HolderOf(block)??occupied[block]; else if(!Engineless(train)&&!Engineless(other)) throw Invalid("simulation_train_occupancy_overlap"); else if(Engineless(other)&&!Engineless(train)) occupied[block]=train.Id; }
            // Without a span, the facing flag comes from the legacy facing. The hold reason shown
            // is the movement refusal, else the hostler refusal, else HoldReason. Tag is filled
            // only when occupancy is requested.
            rows.Add(new NativeSimulationTrain(train.Id,train.Name,train.LocomotiveId,train.Address,train.LengthMm,span is not null,span?.EdgeId,span?.ToMm??0,span is null?train.LegacyFacing==TrainFacingOrientation.TowardBlockEnd:forward==train.Forward,train.RequestedStep,train.EffectiveStep,train.RequestedForward,train.Forward,ResolveMotion(train,train.EffectiveStep,train.Forward,true).Speed,heldBlocks,TrainMovementRefusal(train)??HostlerMovementRefusal(train)??train.HoldReason) {RestrictedMovements=CaptureRestricted(train),SimulatedVisibleDistanceMm=train.ScenarioVisibilityMm,CivilSpeed=CaptureCivilSpeed(train),TurnoutSpeed=CaptureTurnoutSpeed(train),Symbol=train.Symbol,Tag=includeOccupancy?CaptureTag(train):null,DecoderFunctions=train.FunctionView,Coupling=CouplingObservation(train),DriveRefusal=DriveRefusal(train)});
        }
        return new(definition.LayoutId,tickSequence,rows.ToImmutable(),occupied.ToImmutable()) { SimulatedDetectors = includeOccupancy ? CaptureSimulatedDetectorsCore() : null };
    }
    internal NativeSimulationStateCapture CaptureState(DateTimeOffset now)
    {
        lock(gate)
        {
            // Truncates the capture time to whole milliseconds.
            now = DateTimeOffset.FromUnixTimeMilliseconds(now.ToUnixTimeMilliseconds());
            var rows = ImmutableArray.CreateBuilder<SavedTrainState>();
            // Each block starts as its restored obstacle row (with the id rewritten in "D" form)
            // or as unoccupied and known with no trains.
            var blockStates = blocks.ToDictionary(id => id, id => obstacles.TryGetValue(id, out var blocked) ? blocked with { BlockId = id.ToString("D") } : new SavedBlockState(id.ToString("D"), false, true, ImmutableArray<string>.Empty));
            var movements = ImmutableArray.CreateBuilder<NativeSimulationTrainMovement>(); var holders = SharedBlockHolders();
            foreach (var train in trains.Values.OrderBy(train=>train.Id))
            {
                // A train with no current block is left out of both the saved rows and the
                // checkpoint.
                if (train.CurrentBlockId == Guid.Empty) continue;
                var blockIds = Occupied(train).Order().ToImmutableArray(); var span = train.Footprint.LastOrDefault();
                // The facing is taken from the head span's direction compared with the train's
                // direction, or from the legacy facing when there is no footprint.
                var facing = span is null ? train.LegacyFacing : BlockEndFacing.FromHead(definition, train.CurrentBlockId, edges[span.EdgeId], span.ToMm > span.FromMm == train.Forward);
                // A train of cars alone holds no address (0); the saved row writes that as -1.
                rows.Add(new(train.Id.ToString("D"), train.Name, train.Address > 0 ? train.Address : -1, train.CurrentBlockId.ToString("D"), blockIds.Select(id => id.ToString("D")).ToImmutableArray(), facing, train.Forward, train.ConnectionId) { FacingConvention = BlockEndFacing.Convention(definition, train.CurrentBlockId) });
                foreach (var block in blockIds)
                {
                    // A shared block records its agreed holder rather than whichever train reaches
                    // it first.
                    var holder = holders.TryGetValue(block, out var names) ? names.Holder : train.Id;
                    // Appending, de-duplicating and sorting ordinally keeps the id list stable
                    // when several trains write the same block.
                    var ids = blockStates[block].OccupyingTrainIds.Append(holder.ToString("D")).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray();
                    blockStates[block] = new(block.ToString("D"), true, true, ids);
                }
                // Only trains that have a footprint get a movement entry, and their civil events
                // are sorted by block id.
                if (span is not null) movements.Add(new(train.Id, train.LengthMm, train.CurrentBlockId, train.Forward, [.. train.Footprint], train.GoverningSpeed, [.. train.TurnoutSpeedRestrictions], CaptureRestrictedHistory(train), [.. train.CivilOccupancyEvents.Values.OrderBy(row=>row.BlockId)]));
            }
            var next = baseline with { CapturedAtUtc = now, Trains = rows.ToImmutable(),
                Blocks = [.. blockStates.OrderBy(pair => pair.Key).Select(pair => pair.Value)],
                Turnouts = [.. turnouts.OrderBy(pair=>pair.Key.ToString(),StringComparer.Ordinal).Select(pair=>new SavedTurnoutState(pair.Key.ToString(),pair.Value,false))], SharedBlocks=[.. holders.OrderBy(pair=>pair.Key).Select(pair=>new SavedSharedBlockState(pair.Key.ToString("D"),pair.Value.Holder.ToString("D"),pair.Value.Other.ToString("D")))] };
            // The built state is validated before it is returned, so an inconsistent capture
            // throws instead of being saved.
            SavedOperationalStateCodec.Validate(next);
            return new(next, new NativeSimulationMovementCheckpoint(4, definition.LayoutId, movements.ToImmutable()));
        }
    }

    OrganizationBlockStopGeometryTarget? PlaceStopPoint(Train train, OrganizationBlockStopGeometryTarget? target, RunToStopPoint point, NativeSimulationScheduleLeg leg, ImmutableArray<NativeSimulationTrackSpan> spans, out string? refusal)
    {
        refusal = point.Refusal;
        if (refusal is not null) return null;
        if (target is null) { refusal = "simulation_schedule_run_to_stop_point_reference_unresolved"; return null; }
        // The first marker whose id matches the point's reference marker is used.
        var marker = target.Markers.FirstOrDefault(row => row.MarkerId == point.ReferenceMarkerId);
        if (marker is null) { refusal = "simulation_schedule_run_to_stop_point_reference_unknown"; return null; }
        NativeCompositionMakeup makeup;
        // A makeup that cannot be built is reported as an unknown length rather than thrown.
        try { makeup = Makeup(train); }
        catch (InvalidDataException) { refusal = "simulation_schedule_run_to_stop_point_length_unknown"; return null; }
        // ToDictionary throws if the roster holds two units with the same id.
        var units = definition.Roster.Inventory.ToDictionary(row => row.Id);
        var footprint = makeup.Sequence.Select(row => new NativeTrainContactSpot.Unit(row.VehicleId, row.Unit?.FacingForward, 0)).ToArray();
        string? reason = null;
        // The Boundary point needs BoundaryNumber and BoundaryCount. If the engines cannot be
        // separated there, clear is null and reason comes from SeparateAt.
        var clear = point.TrainPoint == "Boundary"
            ? NativeTrainPoints.SeparateAt(makeup.Engines, point.BoundaryNumber!.Value, point.BoundaryCount!, out reason) is { } boundary
                ? NativeTrainPoints.BoundaryBehindLeadingEndMm(boundary, footprint, units, train.Forward, out reason)
                : null
            : NativeTrainPoints.BehindLeadingEndMm(point.TrainPoint, footprint, units, out reason);
        // Only train_point_length_unknown maps to the length refusal, and every other reason is
        // reported as a boundary outside the train.
        if (clear is not double p) { refusal = reason == "train_point_length_unknown" ? "simulation_schedule_run_to_stop_point_length_unknown" : "simulation_schedule_run_to_stop_point_boundary_outside_train"; return null; }
        // For example, along the edge with reference 1000, marker distance 200, ramp 50 and p 120,
        // stop is 1250 and StopOffsetMm is 1370. Against the edge, the same values give 750 and
        // 630.
        var sign = target.AlongEdge ? 1 : -1; var stop = target.ReferenceOffsetMm + sign * (marker.DistanceMm + marker.RampMm);
        // Any brake offset carried by the target is cleared for the placed stop.
        var placed = target with { StopOffsetMm = stop + sign * p, BrakeOffsetMm = null };
        if (!MarkerOnPath(placed, leg, spans)) { refusal = "simulation_schedule_run_to_stop_point_beyond_path"; return null; }
        return placed;
    }

    void CommitTurnout(TurnoutIdentity id, TurnoutPosition position)
    {
        turnouts[id] = position;
        // Every committed position is also reported to switchThrows with the flag set to true.
        switchThrows.Observe(id, position, true);
    }

    void BaselineSwitchThrows()
    {
        lock (gate)
        {
            // Gives switchThrows each turnout's current position as its starting point.
            foreach (var entry in turnouts) switchThrows.Baseline(entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// These members forward to switchThrows without taking gate.
    /// </summary>
    internal ImmutableArray<SwitchThrowDelta> TakeSwitchThrows() => switchThrows.TakePending();
    internal void ReturnSwitchThrows(ImmutableArray<SwitchThrowDelta> batch) => switchThrows.Return(batch);
    internal ImmutableDictionary<Guid, SwitchThrowDelta> PendingSwitchThrows => switchThrows.PeekPending();
    internal long SwitchThrowsCounted => switchThrows.Counted;

    internal string? SetSymbol(Guid trainId, string symbol)
    {
        // The symbol must already be in normalized form and be valid. This check reads no engine
        // state, so it runs before the lock.
        if (TrainSymbolProtocol.Normalize(symbol) != symbol || !TrainSymbolProtocol.IsValid(symbol)) return "train_symbol_invalid";
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train)) return "train_symbol_train_unknown";
            // Returns null on success and an error code string otherwise.
            train.Symbol = symbol;
            return null;
        }
    }
}
