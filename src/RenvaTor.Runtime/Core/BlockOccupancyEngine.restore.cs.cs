/*
 * Holds the vanish-hold record, cold recovery, checkpoint capture and the switch occupancy path.
 * RestoreStationary builds an engine through the normal constructor, then overwrites block states
 * from saved placements and rebuilds both claim maps from consist Guids formatted as strings. The
 * stationary snapshot is taken through the same route views as live reads. Switches are
 * pseudo-blocks that only Settle advances; after each pass their published map is replaced in one
 * volatile write.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Runtime.InteropServices;

internal sealed partial class BlockOccupancyEngine
{
    /// <summary>Bounded in-memory recovery for fleet eviction/release hold boundaries.</summary>
    private sealed record OccupancyHoldState(
        DateTimeOffset Until,
        ImmutableDictionary<string, ImmutableHashSet<Guid>> Baselines,
        ImmutableHashSet<string> Beyond)
    {
        /// <summary>
        /// False for empty baselines, so a hold with no recorded occupants never releases early.
        /// </summary>
        internal bool SeenBeyond => !Baselines.IsEmpty && Baselines.Keys.All(Beyond.Contains);
    }

    /// <summary>Cold recovery is deliberately portless: socket observation time supplies transition clocks only.</summary>
    internal static BlockOccupancyEngine RestoreStationary(
        Guid layoutId,
        IEnumerable<BlockOccupancyDefinition> blocks,
        SensorFeedbackStore feedback,
        DateTimeOffset observedAtUtc,
        long lastCompletedTick,
        ImmutableDictionary<Guid, RestoredBlockPlacement> placements,
        ImmutableDictionary<Guid, ImmutableArray<Guid>> claims,
        IReadOnlyDictionary<Guid, ImmutableArray<SensorAddress>> switchDetectors,
        DetectorTimingTable? timings = null,
        IReadOnlyDictionary<Guid, ImmutableArray<SensorAddress>>? contacts = null)
    {
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(claims);

        // Runs full constructor validation before any placement is applied.
        var engine = new BlockOccupancyEngine(
            layoutId, blocks, feedback, observedAtUtc, lastCompletedTick,
            switchDetectors, timings, contacts);
        // Exactly one placement per defined block is required, and there cannot be more claims
        // than placements.
        if (placements.Count != engine.definitions.Count || claims.Count > placements.Count)
        {
            throw new InvalidDataException("stationary_block_set_mismatch");
        }

        foreach (var (blockId, placement) in placements)
        {
            // A placement must match its key and a defined block. The unknown-but-clear
            // combination is rejected.
            if (placement is null || placement.BlockId != blockId
                    || !engine.definitions.TryGetValue(blockId, out var routeDefinition)
                    || (!placement.OccupancyKnown && !placement.Occupied))
            {
                throw new InvalidDataException("stationary_block_placement_invalid");
            }
            // Blocks that need fresh evidence are restored as unknown-occupied whatever the
            // placement says.
            var unavailable = routeDefinition.NeedsFreshEvidence;
            engine.states[blockId] = new BlockOccupancyState(
                blockId,
                unavailable || placement.Occupied,
                !unavailable && placement.OccupancyKnown,
                observedAtUtc);
        }

        foreach (var (blockId, owners) in claims)
        {
            // Owners must be non-empty, non-empty Guids and distinct, and the block must be
            // occupied after the placement step.
            if (owners.IsDefaultOrEmpty || owners.Contains(Guid.Empty)
                    || owners.Distinct().Count() != owners.Length
                    || !engine.states.TryGetValue(blockId, out var state)
                    || !state.Occupied)
            {
                throw new InvalidDataException("stationary_block_claim_invalid");
            }
            // Owner Guids become "D"-formatted strings; AsImmutableArray wraps the new array
            // without copying it.
            var anonymous = ImmutableCollectionsMarshal.AsImmutableArray(
                owners.Select(consist => consist.ToString("D")).ToArray());
            engine.blockToConsists.Add(blockId, anonymous);
            foreach (var consistId in anonymous)
            {
                if (!engine.consistToBlocks.TryGetValue(consistId, out var all))
                {
                    all = [];
                    engine.consistToBlocks.Add(consistId, all);
                }
                all.Add(blockId);
            }
        }
        return engine;
    }

    /// <summary>Observation-only immutable checkpoint input captured atomically under the engine gate.</summary>
    internal (
        ImmutableDictionary<Guid, BlockOccupancyState> States,
        ImmutableDictionary<Guid, ImmutableArray<string>> Claims,
        ImmutableDictionary<Guid, BridgeOccupancyObservation> Bridges)
        CaptureStationarySnapshot() =>
            UseCurrentRouteView(current => Stationary(current));

    /// <summary>Bind: packages exactly that completed generation's observations for cold snapshot.</summary>
    internal (
        ImmutableDictionary<Guid, BlockOccupancyState> States,
        ImmutableDictionary<Guid, ImmutableArray<string>> Claims,
        ImmutableDictionary<Guid, BridgeOccupancyObservation> Bridges)
        CaptureStationarySnapshot(BlockOccupancyTick pass) =>
            UseRouteViewAt(pass, Stationary);

    /// <summary>
    /// Packages the projected block states, the claim map and the bridge observations from one
    /// view.
    /// </summary>
    private static (
        ImmutableDictionary<Guid, BlockOccupancyState> States,
        ImmutableDictionary<Guid, ImmutableArray<string>> Claims,
        ImmutableDictionary<Guid, BridgeOccupancyObservation> Bridges)
        Stationary(RouteOccupancyView current) =>
            (current.Blocks.ToImmutableDictionary(),
             current.OccupyingTrains.ToImmutableDictionary(),
             current.BridgeOccupancy);

    /// <summary>Observation-only eager topology used by later physical cleanup.</summary>
    internal ImmutableDictionary<Guid, BlockOccupancyState> CaptureObservedBlocks()
    {
        lock (gate)
        {
            // Stored states as they stand, without recombination or claim overlay.
            return states.ToImmutableDictionary();
        }
    }

    //──────────────────────────────────────────────────────────────
    // Switch input concern
    //──────────────────────────────────────────────────────────────

    private void InitializeSwitches(
        IReadOnlyDictionary<Guid, ImmutableArray<SensorAddress>>? detectors,
        DateTimeOffset createdAt)
    {
        // With no switch table the snapshot stays the empty initial map.
        if (detectors is null)
        {
            return;
        }
        foreach (var (node, addresses) in detectors)
        {
            // A switch node must be non-empty, have addresses and not reuse a block id.
            if (node == Guid.Empty || addresses.IsDefaultOrEmpty || definitions.ContainsKey(node))
            {
                throw new InvalidDataException("switch_occupancy_definition_invalid");
            }
            foreach (var address in addresses)
            {
                address.Validate();
            }
            // Wrapped as a pseudo-block so that Settle and Current can evaluate it.
            switches[node] = new BlockOccupancyDefinition(node, BlockNodeKind.Block) { Detectors = addresses };
            // Each switch starts unknown and occupied until its detectors settle.
            switchStates[node] = new BlockOccupancyState(node, true, false, createdAt);
        }
        // Initial entries have the same shape as those published after a pass, with Known false
        // and Occupied true.
        switchSnapshot = switches.Keys.ToImmutableDictionary(node => node, _ => new SwitchOccupancy(true, false, true));
    }

    /// <summary>
    /// Reads without the gate; an unknown node gets SwitchOccupancy.None.
    /// </summary>
    internal SwitchOccupancy ReadSwitch(Guid node) =>
        Volatile.Read(ref switchSnapshot).TryGetValue(node, out var occupancy)
            ? occupancy : SwitchOccupancy.None;

    private IReadOnlyDictionary<Guid, BlockOccupancyState> CurrentSwitches(
        IReadOnlyDictionary<SensorAddress, SensorReading> samples) =>
        switches.ToDictionary(pair => pair.Key,
            pair => Current(pair.Value, switchStates[pair.Key], samples));

    /// <summary>
    /// Only Settle applies to switches, with no holds, settling counter or change records;
    /// LastStateChange is stamped only when Known or Occupied flips.
    /// </summary>
    private void TickSwitches(IReadOnlyDictionary<SensorAddress, SensorReading> samples,
                              DateTimeOffset now)
    {
        foreach (var (id, definition) in switches)
        {
            var before = switchStates[id];
            var candidate = Settle(definition, before, samples);
            switchStates[id] = candidate.Known == before.Known
                           && candidate.Occupied == before.Occupied
                ? candidate
                : candidate with { LastStateChange = now };
        }

        // Without switches the empty initial snapshot needs no republishing.
        if (switches.Count == 0)
        {
            return;
        }
        // Immutable publication replaces the whole map; foreground reads cannot
        // observe a partially updated switch array.
        Volatile.Write(ref switchSnapshot, switches.ToImmutableDictionary(
            pair => pair.Key,
            pair =>
            {
                // The published value is the read-side Current projection of the just-settled
                // state against the same samples.
                var current = Current(pair.Value,
                    switchStates[pair.Key], samples);
                return new SwitchOccupancy(true, current.Known, current.Occupied);
            }));
    }
}
