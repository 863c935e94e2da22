/*
 * Maintains the two-way claim maps between blocks and consists and commits block state
 * transitions. SetOccupants is the single mutator that the public claim methods route through, and
 * it reports removals, arrivals or one-for-one replacements. Commit stores every candidate state
 * but records a change only when Occupied or Known flips. When a block goes from occupied to
 * clear, Commit also clears the block's claims unless it is a standing head.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

internal sealed partial class BlockOccupancyEngine
{
    /// <summary>The full identity set at one instantaneous detector boundary is immutable and replaces the settled anonymous set. Multi-claim writes are transactional.</summary>
    internal IReadOnlyList<ConsistOccupancyChange> SetBlockConsists(Guid blockId, ImmutableArray<string> consists)
    {
        // Validation happens before taking the gate, so a bad list never touches the maps.
        if (consists.IsDefaultOrEmpty || consists.Distinct(StringComparer.Ordinal).Count() != consists.Length)
        {
            throw new InvalidDataException("block_occupants_invalid");
        }
        foreach (var consistId in consists)
        {
            RequireConsist(consistId);
        }

        lock (gate)
        {
            RequireBlock(blockId);
            return SetOccupants(blockId, consists).AsReadOnly();
        }
    }

    /// <summary>
    /// Diffs the old and new occupant lists, updates both maps and returns the change records. An
    /// identical ordered list is a no-op. The same set in a different order stores the new order
    /// but yields no changes.
    /// </summary>
    private List<ConsistOccupancyChange> SetOccupants(Guid blockId, ImmutableArray<string> occupants)
    {
        var previous = OccupantsOf(blockId);
        var changes = new List<ConsistOccupancyChange>();
        if (previous.AsSpan().SequenceEqual(occupants.AsSpan()))
        {
            return changes;
        }
        var removed = previous.Where(consist => !occupants.Contains(consist)).ToArray();
        var arrived = occupants.Where(consist => !previous.Contains(consist)).ToArray();

        // A consist's reverse entry is deleted once its last block is removed.
        foreach (var consistId in removed)
        {
            var all = consistToBlocks[consistId];
            all.Remove(blockId);
            if (all.Count == 0)
            {
                consistToBlocks.Remove(consistId);
            }
        }
        // An empty list removes the key, so Project stops presenting the block as occupied by
        // placement.
        if (occupants.IsEmpty)
        {
            blockToConsists.Remove(blockId);
        }
        else
        {
            blockToConsists[blockId] = occupants;
        }

        foreach (var consistId in arrived)
        {
            if (!consistToBlocks.TryGetValue(consistId, out var all))
            {
                all = [];
                consistToBlocks.Add(consistId, all);
            }
            all.Add(blockId);
            // Each arrival may release holds on other blocks whose baseline occupant has now moved
            // on.
            SeenBeyond(consistId, blockId);
        }
        // Exactly one leaving and one arriving consist is reported as a single replacement; any
        // other mix gives separate removal and arrival records.
        if (removed.Length == 1 && arrived.Length == 1)
        {
            changes.Add(new ConsistOccupancyChange(blockId, removed[0], arrived[0]));
            return changes;
        }
        changes.AddRange(removed.Select(consist => new ConsistOccupancyChange(blockId, consist, null)));
        changes.AddRange(arrived.Select(consist => new ConsistOccupancyChange(blockId, null, consist)));
        return changes;
    }

    private ImmutableArray<string> OccupantsOf(Guid blockId)
    {
        return blockToConsists.TryGetValue(blockId, out var occupants)
            ? occupants
            : [];
    }

    /// <summary>
    /// Explicit clear. Naming the block is sufficient; the method
    /// consults no failure-path payload shape, no coordinates and no
    /// ordinal, so the seam survives place overwrite and layout replacement.
    /// </summary>
    internal ConsistOccupancyChange? ClearConsistBlock(Guid blockId)
    {
        lock (gate)
        {
            RequireBlock(blockId);
            return ClearClaim(blockId).FirstOrDefault();
        }
    }

    internal IReadOnlyList<ConsistOccupancyChange> UnregisterConsist(string consistId)
    {
        RequireConsist(consistId);
        lock (gate)
        {
            if (!consistToBlocks.TryGetValue(consistId, out var blocks))
            {
                return [];
            }
            // The block set is copied first because SetOccupants changes it during the walk;
            // blocks are processed in id order.
            return blocks.ToArray().Order().SelectMany(id =>
                SetOccupants(id, OccupantsOf(id).Remove(consistId))).ToArray().AsReadOnly();
        }
    }

    internal ImmutableArray<string> GetOccupyingConsists(Guid blockId)
    {
        lock (gate)
        {
            RequireBlock(blockId);
            return OccupantsOf(blockId);
        }
    }

    internal IReadOnlyList<Guid> GetOccupiedBlocks(string consistId)
    {
        RequireConsist(consistId);
        lock (gate)
        {
            // Sorted copy so that callers never see the live set.
            return consistToBlocks.TryGetValue(consistId, out var blocks)
                ? blocks.Order().ToArray().AsReadOnly()
                : [];
        }
    }

    /// <summary>
    /// Other fields, such as stable counts or hold clocks, change without a change record.
    /// </summary>
    private void Commit(BlockOccupancyState before, BlockOccupancyState candidate, DateTimeOffset now,
                        List<BlockOccupancyChange> changes, List<ConsistOccupancyChange> claims)
    {
        var transition = before.Occupied != candidate.Occupied || before.Known != candidate.Known;
        if (transition)
        {
            candidate = candidate with { LastStateChange = now };
        }
        states[before.BlockId] = candidate;
        if (!transition)
        {
            return;
        }
        changes.Add(new BlockOccupancyChange(before, candidate));
        // Standing heads are observation-owned (occupancy view, not the claim table): a premature release must not wipe a live consist while its head still holds the block.
        if (before.Occupied && !candidate.Occupied && !standingHeads.Contains(before.BlockId))
        {
            claims.AddRange(ClearClaim(before.BlockId));
        }
    }

    private List<ConsistOccupancyChange> ClearClaim(Guid blockId) =>
        SetOccupants(blockId, []);

    /// <summary>
    /// Shared id check that throws for any block outside this layout.
    /// </summary>
    private BlockOccupancyState RequireBlock(Guid blockId)
    {
        return states.TryGetValue(blockId, out var state)
            ? state
            : throw new InvalidDataException("Block is not part of this runtime layout.");
    }

    /// <summary>
    /// Null, empty or whitespace-only ids are rejected before any lookup.
    /// </summary>
    private static void RequireConsist(string consistId)
    {
        if (string.IsNullOrWhiteSpace(consistId))
        {
            throw new InvalidDataException("Consist identity is required.");
        }
    }
}
