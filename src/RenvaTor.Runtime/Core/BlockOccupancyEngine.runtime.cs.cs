namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Runtime.InteropServices;

internal sealed partial class BlockOccupancyEngine
{
    internal bool UsesSameBlocks(LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var current = layout.ContactAddresses();
        var expected = layout.OccupancyBlocks();
        // Timings and contacts are compared too, because either difference changes the engine's
        // filtering.
        return LayoutId == layout.LayoutId
               && definitions.Count == expected.Count
               && expected.All(block => definitions.TryGetValue(
                   block.BlockId, out var candidate) && SameBlock(candidate, block))
               && timings.SameAs(layout.DetectorTimings)
               && contacts.Count == current.Count
               && current.All(pair => contacts.TryGetValue(pair.Key, out var addresses)
                   && addresses.SequenceEqual(pair.Value));
    }

    private static bool SameBlock(BlockOccupancyDefinition left,
                                  BlockOccupancyDefinition right) =>
        ReferenceEquals(left, right)
        || (left.Kind == right.Kind
            && left.IsDarkTerritory == right.IsDarkTerritory
            && left.OccupancyHold == right.OccupancyHold
            && left.Detectors.SequenceEqual(right.Detectors)
            && SameLogical(left.Logical, right.Logical)
            && (left.BridgeOverlay is null
                ? right.BridgeOverlay is null
                : right.BridgeOverlay is { } overlay
                  && overlay.NodeId == left.BridgeOverlay.NodeId
                  && overlay.Status == left.BridgeOverlay.Status
                  && overlay.SourceSha256 == left.BridgeOverlay.SourceSha256));

    private static bool SameLogical(LogicalBlockOccupancyDefinition? left,
                                    LogicalBlockOccupancyDefinition? right) =>
        left is null
            ? right is null
            : right is not null
              && left.UnresolvedReason == right.UnresolvedReason
              && left.Condition?.AuthoredJson == right.Condition?.AuthoredJson
              && left.FlagmanIds.SequenceEqual(right.FlagmanIds)
              && left.IndicatorContacts.SequenceEqual(right.IndicatorContacts)
              && left.InputAddresses.SequenceEqual(right.InputAddresses)
              && left.InputsNotEnumerable == right.InputsNotEnumerable;

    /// <summary>
    /// Creates the only authority allowed to advance this engine's current
    /// tick. A newly attached ticker starts after the reconciled snapshot.
    /// </summary>
    internal BlockOccupancyTicker AcquireTicker(long lastCompletedTick)
    {
        if (lastCompletedTick < 0)
        {
            throw new InvalidDataException("Occupancy ticker baseline is invalid.");
        }
        lock (gate)
        {
            return AcquireTickerLocked(lastCompletedTick);
        }
    }

    /// <summary>
    /// Takes the ticker only when no current attempt owns the engine. The
    /// foreground socket and manual empty mode share one production engine;
    /// truth-review shadow passes no longer evict an active socket.
    /// </summary>
    internal BlockOccupancyTicker? TryAcquireFreeTicker(long lastCompletedTick)
    {
        if (lastCompletedTick < 0)
        {
            throw new InvalidDataException("Occupancy ticker baseline is invalid.");
        }
        lock (gate)
        {
            return ticker is null ? AcquireTickerLocked(lastCompletedTick) : null;
        }
    }

    /// <summary>
    /// Revokes an attempt ticker without clearing shared occupancy. Shutdown
    /// invocation proves the owner stopped and its snapshot task drained.
    /// </summary>
    internal void ReleaseTicker(BlockOccupancyTicker held)
    {
        ArgumentNullException.ThrowIfNull(held);
        lock (gate)
        {
            held.Revoked = true;
            if (ReferenceEquals(ticker, held))
            {
                ticker = null;
            }
        }
    }

    internal BlockOccupancyTick? TickHeld(BlockOccupancyTicker held,
        long sequence, DateTimeOffset now)
    {
        lock (gate)
        {
            // A revoked or replaced ticker has its tick ignored and gets null, without any
            // exception.
            return ReferenceEquals(ticker, held) && !held.Revoked
                ? TickLocked(sequence, now)
                : null;
        }
    }

    private BlockOccupancyTicker AcquireTickerLocked(long lastCompletedTick)
    {
        var previous = ticker;
        if (previous is not null)
        {
            // The earlier owner is revoked first, so its later TickHeld calls do nothing.
            previous.Revoked = true;
        }
        // Every ticker handoff is followed by an explicit seed. Keeping an
        // older tick can make feedback which returned while offline spring back
        // as the previous sample for the next pass.
        lastTick = new BlockOccupancyTick(LayoutId, epoch, lastCompletedTick,
            Array.Empty<BlockOccupancyChange>(), Array.Empty<ConsistOccupancyChange>());
        // Zero marks logical inputs stale until ApplyLogical runs for the new tenure.
        logicalTick = 0;
        return ticker = new BlockOccupancyTicker(this);
    }

    /// <summary>
    /// Attaches restored placements while this ticker is the sole execution owner.
    /// The caller must have released the control gate and paused the scheduler.
    /// </summary>
    internal BlockOccupancyTicker Attach(
        ImmutableDictionary<Guid, RestoredBlockPlacement> placements,
        long lastCompletedTick,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(placements);
        UsageJson.RequireUtc(observedAtUtc);
        if (lastCompletedTick < 0)
        {
            throw new InvalidDataException("Occupancy ticker baseline is invalid.");
        }

        lock (gate)
        {
            // Every placement is validated before any state changes, so a bad entry leaves the
            // engine unchanged.
            if (placements.Count != definitions.Count)
            {
                throw new InvalidDataException("stationary_block_set_mismatch");
            }
            foreach (var (blockId, placement) in
                placements.OrderBy(pair => pair.Key))
            {
                if (placement is null || placement.BlockId != blockId
                        || !definitions.ContainsKey(blockId)
                        || (!placement.OccupancyKnown && !placement.Occupied))
                {
                    throw new InvalidDataException("stationary_block_placement_invalid");
                }
            }

            foreach (var (blockId, placement) in placements.OrderBy(pair => pair.Key))
            {
                // Blocks that need fresh evidence keep their current state rather than taking the
                // snapshot.
                if (definitions[blockId].NeedsFreshEvidence)
                {
                    continue;
                }
                // A physical snapshot supersedes contrary returning evidence.
                holds.Remove(blockId);
                states[blockId] = new BlockOccupancyState(
                    blockId, placement.Occupied,
                    placement.OccupancyKnown, observedAtUtc);
            }
            return AcquireTickerLocked(lastCompletedTick);
        }
    }

    /// <summary>
    /// Enters topology neither-known without replacing its ownership boundary.
    /// The caller must already own placement mutation and have fenced Composite.
    /// </summary>
    internal void Detach(BlockOccupancyTicker held)
    {
        ArgumentNullException.ThrowIfNull(held);
        // The observation time is read before taking the lock.
        var observedAt = feedback.UtcNow;
        lock (gate)
        {
            held.Revoked = true;
            if (ReferenceEquals(ticker, held))
            {
                ticker = null;
            }
            blockToConsists.Clear();
            consistToBlocks.Clear();
            standingHeads.Clear();
            // Cleared protection still raises its generation, so consumers can see the reset.
            freightProtection = FreightTrackProtection.Empty with
            {
                Generation = checked(freightProtection.Generation + 1),
            };
            trackWorkProtection = TrackWorkTrackProtection.Empty with
            {
                Generation = checked(trackWorkProtection.Generation + 1),
            };
            // Only logical and unbound blocks are reset; detector blocks keep their debounced
            // state for the next attempt.
            foreach (var definition in definitions.Values.Where(
                row => row.Logical is not null || !row.HasDetectors))
            {
                holds.Remove(definition.BlockId);
                states[definition.BlockId] = new BlockOccupancyState(
                    definition.BlockId,
                    definition.StartsUnknown,
                    !definition.StartsUnknown,
                    observedAt);
            }
            // Tombstone the logical tick counter. Latest values may still be observed,
            // but the next attempt's first tick must publish ordinary changes.
            logicalTick = 0;
            // Logical inputs are attempt epochs; evidence from a previous
            // engine tenure must never survive reattachment.
            logicalInputs = new Dictionary<SensorAddress, SensorReading>();
            logicalFlagmen = [];
        }
    }

    internal TrackWorkTrackProtection SetTrackWorkProtection(
        TrackWorkTrackProtection protection)
    {
        ArgumentNullException.ThrowIfNull(protection);
        var normalized = TrackWorkTrackProtection.Capture(protection.ProtectedBlockIds);
        lock (gate)
        {
            foreach (var blockId in normalized.ProtectedBlockIds)
            {
                if (blockId == Guid.Empty || !definitions.ContainsKey(blockId))
                {
                    throw new InvalidDataException(
                        "track_work_protection_block_invalid");
                }
            }
            // An equal set returns the current value with the generation unchanged.
            if (trackWorkProtection.ProtectedBlockIds.SetEquals(
                    normalized.ProtectedBlockIds))
            {
                return trackWorkProtection;
            }
            trackWorkProtection = normalized with
            {
                Generation = checked(trackWorkProtection.Generation + 1),
            };
            return trackWorkProtection;
        }
    }
}
