namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

internal sealed partial class BlockOccupancyEngine
{
    /// <summary>Serial-executor only. Advances by the context's tick sequence while no ticker holds the engine. Readings belong to the authoritative socket.</summary>
    internal BlockOccupancyTick Tick(SimulationTickContext context)
    {
        // Only a context for this layout with the fixed step period and a tick sequence is
        // accepted.
        if (context.ExecutionScope?.LayoutId != LayoutId
            || context.TickSequence is not { } sequence
            || context.Delta != FixedStepClock.Period)
        {
            throw new InvalidDataException("Occupancy requires the owning layout's fixed-step context.");
        }
        context.ThrowIfSchedulingStale();
        return Tick(sequence, context.UtcNow);
    }

    /// <summary>Advances contacts, raw settlement, and the composed immutable snapshot while no ticker holds this instance.</summary>
    internal BlockOccupancyTick Tick(long sequence, DateTimeOffset now)
    {
        lock (gate)
        {
            if (ticker is not null)
            {
                // Production occupancy has one writer: the current attempt.
                throw new InvalidOperationException("occupancy_ticker_held");
            }
            return TickLocked(sequence, now);
        }
    }

    private BlockOccupancyTick TickLocked(long sequence, DateTimeOffset now)
    {
        UsageJson.RequireUtc(now);
        if (lastTick?.TickSequence == sequence)
        {
            return lastTick; // Single-writer idempotence: repeated work is wasted motion, never duplicate motion.
        }
        // checked stops sequence overflow; a gap or step backwards throws, so no pass can be
        // skipped.
        if (sequence != checked((lastTick?.TickSequence ?? initialTick) + 1))
        {
            throw new InvalidDataException("Occupancy tick sequence is not consecutive.");
        }

        // Contacts are stepped before settlement, because Settle reads the updated filter state.
        var samples = feedback.Capture(AllDetectors);
        StepContacts(samples);
        var changes = new List<BlockOccupancyChange>();
        var claimChanges = new List<ConsistOccupancyChange>();

        foreach (var definition in definitions.Values.OrderBy(b => b.BlockId))
        {
            if (!definition.HasDetectors || definition.Logical is not null)
            {
                continue;
            }
            var combined = Combine(definition, samples);
            var before = states[definition.BlockId];
            var settled = Settle(definition, before, samples);
            // Debounce counts hysteresis PROGRESS only.
            var bound = SettlingTicksBoundFor(definition);
            // Settling is true while input is known but the block is not yet known, capped at
            // bound + 1 so the count cannot grow without limit.
            var settlingNow = combined.Known && !settled.Known;
            var hysteresisTicks = settlingNow
                ? Math.Min(before.SettlingTicks + 1, bound + 1) : 0;
            settled = settled with
            {
                Settling = settlingNow && hysteresisTicks <= bound,
                SettlingTicks = hysteresisTicks,
            };
            Commit(before, Held(definition, before, settled,
                combined.Known && combined.Active, now),
                now, changes, claimChanges);
        }
        // Unbound holds and switches advance after the block loop, in the same pass and lock.
        TickUnboundHolds(now, changes, claimChanges);
        TickSwitches(samples, now);

        lastTick = new BlockOccupancyTick(LayoutId, epoch, sequence,
            changes.AsReadOnly(), claimChanges.AsReadOnly())
        {
            ContactChanges = ChangedContacts(samples),
            Readings = samples,
        };
        return lastTick;
    }

    /// <summary>Third (injection) writer: device/scenario/rig override of an <b>unbound</b> block. Clearing also clears the claim. Returns null if the value did not change.</summary>
    internal BlockOccupancyChange SetUnboundOccupancy(Guid blockId, bool occupied, DateTimeOffset now,
                                                      out ConsistOccupancyChange? clearedClaim)
    {
        UsageJson.RequireUtc(now);
        lock (gate)
        {
            var before = RequireBlock(blockId);
            if (definitions[blockId].HasDetectors || definitions[blockId].Logical is not null)
            {
                throw new InvalidOperationException("Bound detector occupancy requires current input feedback.");
            }
            var changes = new List<BlockOccupancyChange>();
            var claims = new List<ConsistOccupancyChange>();
            // Explicit observation, not a hold: unconditional beats lease.
            holds.Remove(blockId);
            // An empty dark inject is the same uncertainty the tick presents.
            var candidate = !occupied && definitions[blockId].IsDarkTerritory
                ? before with { Occupied = true, Known = false, HeldUntilUtc = null }
                : before with { Occupied = occupied, Known = true, HeldUntilUtc = null };
            Commit(before, candidate, now, changes, claims);
            clearedClaim = claims.FirstOrDefault();
            return changes.SingleOrDefault();
        }
    }
}
