/*
 * Covers logical blocks, freight protection, fresh-occupancy reports, vanish holds and claim
 * synchronisation. ApplyLogical must follow the pass of the same sequence. It evaluates each
 * logical condition and commits the result through Held and Commit. It then returns that pass
 * extended with the logical readings and flagman changes. Held turns a known-clear report after
 * known-occupied into a timed hold, which SeenBeyond can end early once every occupant has been
 * claimed by a block outside its baseline. CurrentLogical and the two input checks decide whether
 * a stored logical state is still valid against later samples.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Runtime.InteropServices;

internal sealed partial class BlockOccupancyEngine
{
    /// <summary>
    /// Distinct union of block, switch and contact addresses; this is the set that each pass
    /// captures and steps.
    /// </summary>
    private IEnumerable<SensorAddress> AllDetectors => definitions.Values.Concat(switches.Values).SelectMany(row => row.Detectors).Concat(contacts.Values.SelectMany(addresses => addresses)).Distinct();

    /// <summary>
    /// Validates the normalized sets under the gate. An identical pair of sets returns the existing
    /// object with its Generation unchanged; any difference stores the normalized value with
    /// Generation incremented under checked arithmetic.
    /// </summary>
    internal FreightTrackProtection SetFreightProtection(
        FreightTrackProtection protection)
    {
        ArgumentNullException.ThrowIfNull(protection);
        // Normalized values escape; the settled observation below may keep its
        // own unchanged immutable value rather than rebinding identity.
        var normalized = FreightTrackProtection.Capture(
            protection.ProtectedBlockIds, protection.FouledTurnoutNodeIds);
        lock (gate)
        {
            foreach (var blockId in normalized.ProtectedBlockIds)
            {
                if (blockId == Guid.Empty || !definitions.ContainsKey(blockId))
                {
                    throw new InvalidDataException(
                        "freight_protection_block_invalid");
                }
            }
            if (normalized.FouledTurnoutNodeIds.Contains(Guid.Empty))
            {
                throw new InvalidDataException(
                    "freight_protection_turnout_invalid");
            }
            if (freightProtection.ProtectedBlockIds.SetEquals(
                    normalized.ProtectedBlockIds)
                && freightProtection.FouledTurnoutNodeIds.SetEquals(
                    normalized.FouledTurnoutNodeIds))
            {
                return freightProtection;
            }
            freightProtection = normalized with
            {
                Generation = checked(freightProtection.Generation + 1),
            };
            return freightProtection;
        }
    }

    /// <summary>Observes current route-eligible transitions without changing authoritative occupancy.</summary>
    internal ImmutableArray<FreshOccupiedReport> CaptureFreshOccupiedReports()
    {
        lock (gate)
        {
            // Reads the current samples for the same sensor set the route view uses, so both
            // describe one reading scope.
            return feedback.UseCurrentReadings(ObservedSensors, FreshOccupiedReports);
        }
    }

    /// <summary>Observes the same transition report returned at an exact engine pass.</summary>
    internal ImmutableArray<FreshOccupiedReport> CaptureFreshOccupiedReports(
        BlockOccupancyTick pass)
    {
        lock (gate)
        {
            // Rejects stale passes, then evaluates against that pass's own recorded readings.
            RequirePassLocked(pass);
            return FreshOccupiedReports(pass.Readings);
        }
    }

    /// <summary>
    /// Reports detector-bound, non-logical blocks that the stored state still calls known clear,
    /// not held, while the same-epoch sample is already known active: occupancy seen before
    /// settling admits it.
    /// </summary>
    private ImmutableArray<FreshOccupiedReport> FreshOccupiedReports(
        IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        var reports = ImmutableArray.CreateBuilder<FreshOccupiedReport>();
        // Ordered by block id so that reports come out in a deterministic order.
        foreach (var (blockId, state) in states.OrderBy(pair => pair.Key))
        {
            var definition = definitions[blockId];
            if (definition.Logical is not null || !definition.HasDetectors)
            {
                continue;
            }
            var combined = Combine(definition, samples);
            if (!state.Known || state.Occupied
                || state.HeldUntilUtc is not null || !combined.Known || !combined.Active
                || combined.InputEpoch != state.InputEpoch)
            {
                continue;
            }
            // The age is StableTicks + 1 when the raw sense already tracks active, and 0 when the
            // active sample is newer than the stored raw sense.
            reports.Add(new FreshOccupiedReport(
                blockId, state.InputEpoch, state.RawSensorState
                    ? state.StableTicks + 1 : 0));
        }
        return reports.ToImmutable();
    }

    /// <summary>
    /// Logical input addresses are added so that current-reading scopes also cover what
    /// ApplyLogical last used.
    /// </summary>
    private IEnumerable<SensorAddress> ObservedSensors =>
        AllDetectors.Concat(logicalInputs.Keys).Distinct();

    /// <summary>
    /// Requires a logical pass in this tenure no more than one sequence behind the latest pass. For
    /// example, with lastTick 10, logicalTick 9 passes and 8 fails. With recorded inputs, each of
    /// the block's own inputs must be sampled and equal to the recorded reading.
    /// </summary>
    private bool LogicalInputsCurrent(Guid blockId,
                                      IReadOnlyDictionary<SensorAddress, SensorReading> samples) =>
        logicalTick > 0
               && lastTick is not null
               && logicalTick >= lastTick.TickSequence - 1
               && (logicalInputs.Count == 0 || OwnLogicalInputs(blockId)
                   .All(address => logicalInputs.TryGetValue(address, out var before)
                                   && samples.TryGetValue(address, out var after)
                                   && after == before));

    /// <summary>
    /// <see cref="LogicalInputsCurrent"/> would also hold for a live foreign
    /// input (a sibling latch always accepts non-empty readings). Latest truth
    /// must stay <i>fail-closed</i>, not merely held by hysteresis after a
    /// foreign replay — carry hysteresis only when <i>this</i> block's logical
    /// inputs are the same value objects. Catalogue owned-input declarations
    /// do not early-demand another latch's replay.
    /// </summary>
    private bool LogicalInputsSameTenure(Guid blockId,
        IReadOnlyDictionary<SensorAddress, SensorReading> samples) =>
        logicalTick > 0
        && lastTick is not null
        && logicalTick >= lastTick.TickSequence - 1
        && (logicalInputs.Count == 0 || OwnLogicalInputs(blockId)
            .All(address => logicalInputs.TryGetValue(address, out var before)
                && samples.TryGetValue(address, out var after)
                && after.Known == before.Known
                && after.InputEpoch == before.InputEpoch));

    /// <summary>Logical members of the block itself — one latch never substitutes for another’s lamp.</summary>
    private IEnumerable<SensorAddress> OwnLogicalInputs(Guid blockId)
    {
        // An unknown or non-logical block yields no addresses, so the All checks that use this
        // pass vacuously.
        if (!definitions.TryGetValue(blockId, out var named)
                || named.Logical is not { } logical)
        {
            return [];
        }
        // When the inputs cannot be enumerated, every recorded logical input counts as the block's
        // own.
        return logical.InputsNotEnumerable is not null
            ? logicalInputs.Keys
            : logical.InputAddresses;
    }

    /// <summary>
    /// The stored logical state survives if its inputs are exactly current. A known-occupied state
    /// also survives if its inputs keep the same Known and epoch. Anything else becomes
    /// unknown-occupied with its hold clock removed.
    /// </summary>
    private BlockOccupancyState CurrentLogical(BlockOccupancyState state,
        IReadOnlyDictionary<SensorAddress, SensorReading> samples) =>
        LogicalInputsCurrent(state.BlockId, samples)
            || (state is { Known: true, Occupied: true }
                && LogicalInputsSameTenure(state.BlockId, samples))
            ? state
            : state with { Known = false, Occupied = true, HeldUntilUtc = null };

    /// <summary>
    /// Runs under the gate against the pass with the same sequence; it throws
    /// logical_occupancy_tick_stale for any other.
    /// </summary>
    internal BlockOccupancyTick ApplyLogical(long sequence, DateTimeOffset now, RuleConditionContext facts, IReadOnlyDictionary<SensorAddress, SensorReading> inputs)
    {
        lock (gate)
        {
            // Current flags need not join the final road snapshot digest. Keep
            // the already-advanced counter rows as the previous comparison base
            // while replacing every flag read and the lock-coherent tick.
            if (lastTick?.TickSequence != sequence)
            {
                throw new InvalidOperationException(
                    "logical_occupancy_tick_stale");
            }
            // A second call for the same sequence returns the already-extended pass without
            // re-evaluating.
            if (logicalTick == sequence)
            {
                return lastTick;
            }
            // Starts from the pass's own changes so that logical changes are appended to the
            // detector changes of the same sequence.
            var changes = lastTick.Changes.ToList();
            var consistChanges = lastTick.ConsistChanges.ToList();
            // Stored before evaluation so that later CurrentLogical calls compare against exactly
            // these inputs.
            logicalInputs = inputs.ToDictionary();
            logicalTick = sequence;
            foreach (var definition in definitions.Values.Where(row => row.Logical is not null).OrderBy(row => row.BlockId))
            {
                var logical = definition.Logical!;
                // Mid-flip Y is a disjunction, not undefined cascade state.
                bool? composition = logical.UnresolvedReason is null
                    && logical.FlagmanIds.All(id => facts.IsFlagmanOn?.Invoke(id.ToString("D")) is not null)
                        ? logical.Condition?.Evaluate(facts) : null;
                var before = states[definition.BlockId];
                // Null gives unknown-occupied, true gives known-occupied with raw sense active,
                // and false gives known-clear, which Held may still hold.
                Commit(before, Held(definition, before, before with { Known = composition.HasValue, Occupied = composition != false, RawSensorState = composition == true, InputEpoch = null, StableTicks = 0 }, composition == true, now), now, changes, consistChanges);
            }
            // Logical readings overwrite the pass readings at the same address, so views of this
            // pass see the logical values.
            var inputReadings = lastTick.Readings.ToDictionary();
            foreach (var pair in logicalInputs)
            {
                inputReadings[pair.Key] = pair.Value;
            }
            lastTick = lastTick with
            {
                Changes = changes.AsReadOnly(),
                ConsistChanges = consistChanges.AsReadOnly(),
                FlagmanChanges = ChangedFlagmen(facts),
                Readings = inputReadings.AsReadOnly(),
            };
            return lastTick;
        }
    }

    /// <summary>
    /// Reads every flagman named by any block. It reports those whose value differs from the last
    /// recorded one, in id order, and then replaces the baseline. A flagman never seen before
    /// compares against null, so only a non-null first value is reported.
    /// </summary>
    private IReadOnlyList<FlagmanOccupancyChange> ChangedFlagmen(RuleConditionContext facts)
    {
        // Current truthiness is read in this engine's one-writer section; logs
        // only see changes or refresh during an unchanged run.
        var current = definitions.Values.SelectMany(row => row.CompositionFlagmanIds).Distinct()
            .ToDictionary(id => id, id => facts.IsFlagmanOn?.Invoke(id.ToString("D")));
        var changes = current.Where(pair => logicalFlagmen.GetValueOrDefault(pair.Key) != pair.Value)
            .OrderBy(pair => pair.Key)
            .Select(pair => new FlagmanOccupancyChange(pair.Key,
                logicalFlagmen.GetValueOrDefault(pair.Key), pair.Value))
            .ToArray();
        logicalFlagmen = current;
        return changes;
    }

    /// <summary>Reconfiguration tombstone: in-memory holds have no wall authority until restored.</summary>
    internal ImmutableDictionary<Guid, DateTimeOffset> CaptureOccupancyHolds()
    {
        lock (gate)
        {
            // Only blocks with an active hold clock appear, mapped to their expiry.
            return states.Values.Where(state => state.HeldUntilUtc is not null)
                .ToImmutableDictionary(state => state.BlockId,
                    state => state.HeldUntilUtc!.Value);
        }
    }

    /// <summary>
    /// For unbound blocks only. A dark-territory clear becomes unknown-occupied. Unlike
    /// SetUnboundOccupancy, the candidate goes through Held, so a clear after known-occupied can
    /// start or keep a hold.
    /// </summary>
    internal BlockOccupancyChange ObserveUnboundOccupancy(
        Guid blockId, bool occupied, DateTimeOffset now)
    {
        UsageJson.RequireUtc(now);
        lock (gate)
        {
            var before = RequireBlock(blockId);
            var definition = definitions[blockId];
            if (definition.HasDetectors || definition.Logical is not null)
            {
                throw new InvalidOperationException("Bound detector occupancy requires current input feedback.");
            }
            var changes = new List<BlockOccupancyChange>();
            var claims = new List<ConsistOccupancyChange>();
            // Explicit observation supersedes an earlier no-detector hold.
            var candidate = !occupied && definition.IsDarkTerritory
                ? before with { Occupied = true, Known = false }
                : before with { Occupied = occupied, Known = true };
            Commit(before, Held(definition, before, candidate, occupied, now),
                now, changes, claims);
            // A single Commit adds at most one change; when nothing changed, the default is
            // returned.
            return changes.SingleOrDefault();
        }
    }

    /// <summary>
    /// Decides whether a candidate is published as is or held occupied. It returns the candidate
    /// with its hold clock set whenever a hold applies. It may also create, keep or remove the
    /// entry in holds.
    /// </summary>
    private BlockOccupancyState Held(BlockOccupancyDefinition definition,
                                     BlockOccupancyState before,
                                     BlockOccupancyState candidate,
                                     bool reportsOccupied,
                                     DateTimeOffset now)
    {
        // Public state exposes one clock even when a fresh observation clears
        // it: stale distance is never stored as live evidence.
        candidate = candidate with { HeldUntilUtc = null };
        // A live report supersedes an earlier vanish hold immediately; a
        // re-entrant vanish must not inherit an outcome-era boundary set.
        if (reportsOccupied)
        {
            holds.Remove(definition.BlockId);
            return candidate;
        }
        // Only a known-clear candidate counts as a vanish; unknown candidates pass through and
        // leave an existing hold in place.
        var detectorVanish = candidate is { Known: true, Occupied: false };
        if (holds.TryGetValue(definition.BlockId, out var held))
        {
            if (!detectorVanish)
            {
                return candidate;
            }
            // A siding occupant that presses another boundary commits soon;
            // anything older returns to the ordinary safety default.
            if (now < held.Until && !held.SeenBeyond)
            {
                return candidate with { Occupied = true, HeldUntilUtc = held.Until };
            }
            holds.Remove(definition.BlockId);
            return candidate;
        }
        // A new hold starts only on a move from known-occupied to known-clear, with a positive
        // hold time, outside dark territory.
        if (!detectorVanish || !before.Known || !before.Occupied
            || definition.OccupancyHold <= TimeSpan.Zero
            || definition.IsDarkTerritory)
        {
            return candidate;
        }
        // For example, a 30-second OccupancyHold gives an expiry 30 seconds after now.
        var until = now + definition.OccupancyHold;
        // For each consist claiming the block now, records the full set of blocks it claims at
        // this moment, or just this block if the reverse map has no entry.
        var baselines = OccupantsOf(definition.BlockId).ToImmutableDictionary(consist => consist,
            consist => consistToBlocks.TryGetValue(consist, out var all)
                ? all.ToImmutableHashSet()
                : [definition.BlockId]);
        // Beyond starts empty. A block with no occupants has empty baselines, so its hold can only
        // end by expiry.
        holds[definition.BlockId] = new OccupancyHoldState(until, baselines, []);
        return candidate with { Occupied = true, HeldUntilUtc = until };
    }

    /// <summary>
    /// Called when a consist arrives in blockId. Every other hold whose baseline lists that
    /// consist, and whose baseline did not already include blockId, marks the consist as seen
    /// beyond.
    /// </summary>
    private void SeenBeyond(string consistId, Guid blockId)
    {
        if (holds.Count == 0)
        {
            return;
        }
        foreach (var (heldBlock, state) in holds.ToArray())
        {
            if (heldBlock != blockId && !state.Beyond.Contains(consistId)
                && state.Baselines.TryGetValue(consistId, out var baseline)
                && !baseline.Contains(blockId))
            {
                holds[heldBlock] = state with { Beyond = state.Beyond.Add(consistId) };
            }
        }
    }

    /// <summary>Once-per-pass default for unbound holds that nobody has released this pass.</summary>
    private void TickUnboundHolds(DateTimeOffset now,
                                  List<BlockOccupancyChange> changes,
                                  List<ConsistOccupancyChange> claims)
    {
        // Nothing to release when no holds exist.
        if (holds.Count == 0)
        {
            return;
        }
        // Re-submits known-clear for each held unbound block in id order, so a hold that has
        // expired or been seen beyond is released once per pass. Detector and logical blocks are
        // skipped because their own paths already go through Held.
        foreach (var id in holds.Keys.Order().ToArray())
        {
            var definition = definitions[id];
            if (definition.HasDetectors || definition.Logical is not null)
            {
                continue;
            }
            var before = states[id];
            Commit(before, Held(definition, before,
                before with { Occupied = false, Known = true }, false,
                now), now, changes, claims);
        }
    }

    /// <summary>Snapshot overlay of the accept-first claim map (clear is authoritative by replacing the empty array).</summary>
    private BlockOccupancyState Project(BlockOccupancyState state) =>
        state is { Known: true, Occupied: false }
        && blockToConsists.ContainsKey(state.BlockId)
            ? state with { Occupied = true, OccupiedByPlacementOnly = true }
            : state;

    //──────────────────────────────────────────────────────────────
    // Claim synchronisation (runtime reconfiguration recovery)
    //──────────────────────────────────────────────────────────────

    /// <summary>
    /// Applies a known placement/recovery occupant set, replacing the
    /// previous knowledge for every listed block.
    /// </summary>
    internal IReadOnlyList<ConsistOccupancyChange> SyncClaims(
        IReadOnlyDictionary<Guid, ImmutableArray<string>> occupants,
        IEnumerable<Guid> standing)
    {
        // All entries are validated before any mutation, so an invalid entry leaves the claim maps
        // untouched.
        ArgumentNullException.ThrowIfNull(occupants);
        ArgumentNullException.ThrowIfNull(standing);

        lock (gate)
        {
            foreach (var (blockId, claim) in occupants)
            {
                RequireBlock(blockId);
                // Each claim must be non-empty and free of ordinal duplicates.
                if (claim.IsDefaultOrEmpty || claim.Distinct(StringComparer.Ordinal).Count() != claim.Length)
                {
                    throw new InvalidDataException("block_occupants_invalid");
                }
                foreach (var consistId in claim)
                {
                    RequireConsist(consistId);
                }
            }
            var changes = new List<ConsistOccupancyChange>();
            // Blocks that currently hold claims but are absent from the new set are cleared first,
            // in id order.
            foreach (var vanished in blockToConsists.Keys.Where(id => !occupants.ContainsKey(id)).Order().ToArray())
            {
                changes.AddRange(ClearClaim(vanished));
            }
            // Listed blocks are then replaced in id order, and their change records follow the
            // clears.
            foreach (var (blockId, occupantSet) in occupants.OrderBy(pair => pair.Key))
            {
                changes.AddRange(SetOccupants(blockId, occupantSet));
            }
            // Standing heads are replaced entirely and limited to blocks named in occupants.
            standingHeads.Clear();
            standingHeads.UnionWith(standing.Where(occupants.ContainsKey));
            return changes.AsReadOnly();
        }
    }
}
