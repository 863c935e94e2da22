/*
 * Turns a saved operational state into a restore plan for one layout. Every block and turnout
 * first gets a layout default, then saved train, block and turnout rows are laid over those
 * defaults, and finally train addresses and block holding are checked across all trains. Any
 * failed check throws an InvalidDataException that carries a reason code, so the caller never gets
 * a partial plan. With no saved state, the plan holds only the defaults and no trains.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The result of Build: restored trains keyed by train id, blocks keyed by block id, and turnouts
/// keyed by turnout identity, all for the single layout named by LayoutId.
/// </summary>
internal sealed record SavedPlacementRestorePlan(
    Guid LayoutId,
    ImmutableDictionary<Guid, RestoredTrainPlacement> Trains,
    ImmutableDictionary<Guid, RestoredBlockPlacement> Blocks,
    ImmutableDictionary<TurnoutIdentity, RestoredTurnoutPlacement> Turnouts);

/// <summary>
/// Validates saved placements before any restored train claim exists.
/// </summary>
internal static class SavedPlacementRestoreValidator
{
    internal static SavedPlacementRestorePlan Build(
        SavedOperationalState? state,
        int? schemaVersion,
        LayoutRuntimeDefinition layout,
        ImmutableDictionary<Guid, KnownRestoreTrain> knownTrains,
        IReadOnlySet<Guid>? engineless = null)
    {
        // The state and the schema version must be given together or left out together; for
        // example, a state with a null version makes the middle test false != true, which throws.
        if (layout == null || layout.LayoutId == Guid.Empty ||
            (state == null) != !schemaVersion.HasValue ||
            (state != null && state.LayoutId != layout.LayoutId))
        {
            throw Invalid("saved_state_restore_boundary_invalid");
        }
        // With no version, revision is 0, and readability is checked only when a version was
        // actually supplied.
        int revision = schemaVersion ?? 0;
        if (schemaVersion.HasValue)
        {
            SavedLayoutStateRecord.RequireReadable(revision);
        }
        if (state != null) SavedOperationalStateCodec.Validate(state);
        // Each known-train key must match its value's TrainId, and both collections are capped at
        // 65536 entries before any per-item work starts.
        if (knownTrains == null || knownTrains.Count > 65536 ||
            knownTrains.Any(pair => pair.Key == Guid.Empty ||
                pair.Value == null || pair.Key != pair.Value.TrainId ||
                pair.Value.Name == null))
        {
            throw Invalid("saved_state_restore_input_invalid");
        }
        if (layout.Blocks == null || layout.Blocks.Count > 65536)
        {
            throw Invalid("saved_state_restore_input_invalid");
        }

        Dictionary<Guid, BlockOccupancyDefinition> definitions = new();
        ImmutableDictionary<
            Guid, RestoredBlockPlacement>.Builder blocksBuilder =
            ImmutableDictionary.CreateBuilder<Guid, RestoredBlockPlacement>();
        foreach (BlockOccupancyDefinition block in layout.Blocks)
        {
            if (block == null || block.BlockId == Guid.Empty ||
                !Enum.IsDefined(block.Kind) ||
                !definitions.TryAdd(block.BlockId, block))
            {
                throw Invalid("saved_state_restore_input_invalid");
            }
            foreach (SensorAddress detector in block.Detectors) detector.Validate();
            // A block that starts unknown gets its first flag set and its second clear, the same
            // pattern a block needing fresh evidence gets from a saved row below.
            bool fresh = !block.StartsUnknown;
            blocksBuilder.Add(block.BlockId, new RestoredBlockPlacement(
                block.BlockId,
                !fresh,
                fresh,
                ImmutableArray<Guid>.Empty));
        }

        var definitionById = RuntimeTurnoutDefinitions.Build(layout);
        ImmutableDictionary<
            TurnoutIdentity,
            RestoredTurnoutPlacement>.Builder turnoutsBuilder =
            ImmutableDictionary.CreateBuilder<
                TurnoutIdentity,
                RestoredTurnoutPlacement>();
        // Every layout turnout starts at Unknown, so turnouts without a saved row stay Unknown.
        foreach (TurnoutIdentity identity in definitionById.Keys)
        {
            turnoutsBuilder.Add(identity, new RestoredTurnoutPlacement(
                identity,
                TurnoutPosition.Unknown));
        }

        ImmutableDictionary<
            Guid, RestoredTrainPlacement>.Builder trainsBuilder =
            ImmutableDictionary.CreateBuilder<Guid, RestoredTrainPlacement>();
        if (state == null)
        {
            return new(
                layout.LayoutId,
                trainsBuilder.ToImmutable(),
                blocksBuilder.ToImmutable(),
                turnoutsBuilder.ToImmutable());
        }

        // Trains are restored before blocks because the block rows check their owner ids against
        // trainsBuilder.
        foreach (SavedTrainState saved in state.Trains)
        {
            if (!Guid.TryParse(saved.TrainId, out Guid trainId) ||
                trainId == Guid.Empty || trainsBuilder.ContainsKey(trainId))
            {
                throw Invalid("saved_state_train_identity_invalid");
            }
            if (!knownTrains.TryGetValue(trainId, out KnownRestoreTrain? known))
            {
                throw Invalid("saved_state_train_not_in_package");
            }
            Guid current = BlockId(saved.CurrentBlockId);
            ImmutableArray<Guid>.Builder occupied =
                ImmutableArray.CreateBuilder<Guid>();
            var seen = new HashSet<Guid>();
            // Repeated occupied ids are kept once, in first-seen order, and the current block must
            // be one of them.
            foreach (string value in saved.OccupiedBlockIds)
            {
                Guid block = BlockId(value);
                if (seen.Add(block)) occupied.Add(block);
            }
            if (!seen.Contains(current))
            {
                throw Invalid("saved_state_train_block_mismatch");
            }
            // The package name wins unless it is empty, and the package DCC address wins unless it
            // is negative. A missing facing convention is read as GraphOrientation.
            trainsBuilder.Add(trainId, new RestoredTrainPlacement(
                trainId,
                known.Name.Length == 0 ? saved.DisplayName : known.Name,
                known.DccAddress >= 0 ? known.DccAddress : saved.DccAddress,
                current,
                occupied.ToImmutable(),
                BlockEndFacing.Restore(
                    layout,
                    current,
                    saved.Facing,
                    saved.FacingConvention ?? SavedFacingConvention.GraphOrientation),
                saved.ForwardCommanded,
                saved.ConnectionId));
        }

        var seenBlocks = new HashSet<Guid>();
        foreach (SavedBlockState saved in state.Blocks)
        {
            // A row may not be both unknown and unoccupied, so an unknown occupancy must always be
            // recorded as occupied.
            if (!Guid.TryParse(saved.BlockId, out Guid blockId) ||
                !definitions.TryGetValue(blockId, out BlockOccupancyDefinition? definition) ||
                !seenBlocks.Add(blockId) ||
                (!saved.OccupancyKnown && !saved.Occupied))
            {
                throw Invalid("saved_state_block_invalid_for_layout");
            }
            ImmutableArray<Guid>.Builder owners =
                ImmutableArray.CreateBuilder<Guid>(saved.OccupyingTrainIds.Length);
            // Each owner must be a train restored above and may appear only once per block.
            foreach (string value in saved.OccupyingTrainIds)
            {
                if (!Guid.TryParse(value, out Guid train) ||
                    !trainsBuilder.ContainsKey(train) || owners.Contains(train))
                {
                    throw Invalid("saved_state_block_owner_invalid");
                }
                owners.Add(train);
            }
            // A block that needs fresh evidence ignores the saved flags: it is always marked
            // occupied and never known, while its saved owners are still kept.
            bool stale = definition.NeedsFreshEvidence;
            blocksBuilder[blockId] = new RestoredBlockPlacement(
                blockId,
                stale || saved.Occupied,
                !stale && saved.OccupancyKnown,
                owners.ToImmutable());
        }
        // From schema 1 on, every non-bridge block needs a saved row; at schema 0, missing blocks
        // keep their layout defaults.
        if ((schemaVersion ?? 0) >= 1 &&
            definitions.Values.Any(block => !block.IsBridge &&
                !seenBlocks.Contains(block.BlockId)))
        {
            throw Invalid("saved_state_block_set_incomplete");
        }

        var seenTurnouts = new HashSet<TurnoutIdentity>();
        foreach (SavedTurnoutState saved in state.Turnouts)
        {
            if (!TurnoutIdentity.TryParse(saved.TurnoutId, out TurnoutIdentity identity) ||
                !definitionById.ContainsKey(identity) ||
                !seenTurnouts.Add(identity))
            {
                throw Invalid("saved_state_turnout_not_in_layout");
            }
            // A turnout saved while Moving has no settled position, so it restores as Unknown.
            var position = saved.Position == TurnoutPosition.Moving
                ? TurnoutPosition.Unknown : saved.Position;
            turnoutsBuilder[identity] =
                new RestoredTurnoutPlacement(identity, position);
        }
        // From schema 1 on, the saved rows must cover every layout turnout; duplicates were
        // already rejected, so an equal count means full coverage.
        if ((schemaVersion ?? 0) >= 1 && seenTurnouts.Count != definitionById.Count)
        {
            throw Invalid("saved_state_turnout_set_incomplete");
        }

        // Maps each shared block to its holder and partner train id strings. Rows whose block id
        // does not parse are dropped, and a block id that repeats makes ToDictionary throw.
        var shared = (state?.SharedBlocks ??
                ImmutableArray<SavedSharedBlockState>.Empty)
            .Where(row => Guid.TryParse(row.BlockId, out _))
            .ToDictionary(
                row => Guid.Parse(row.BlockId),
                row => (string[])[row.HolderTrainId, row.PartnerTrainId]);
        // Allowed addresses are -1 or 1 to 9999, and positive ones must be unique; two trains both
        // on address 3 fail at the second Add.
        var draggedTrainIds = new HashSet<int>();
        var heldBlocks = new Dictionary<Guid, Guid>();
        foreach (RestoredTrainPlacement train in trainsBuilder.Values)
        {
            if (train.DccAddress is < -1 or > 9999 or 0 ||
                (train.DccAddress > 0 && !draggedTrainIds.Add(train.DccAddress)))
            {
                throw Invalid("saved_state_tracker_restore_refused");
            }
            // The first train to list a block holds it. A later train listing the same block
            // passes only if a shared row names both trains in "D" form, or if either train is in
            // the engineless set. For example, trains A and B both listing block X pass when the
            // shared row for X holds A and B.
            if (!train.OccupiedBlockIds.Contains(train.CurrentBlockId) ||
                train.OccupiedBlockIds.Any(block =>
                    !heldBlocks.TryAdd(block, train.TrainId) &&
                    (!shared.TryGetValue(block, out string[]? identity) ||
                     !identity.Contains(train.TrainId.ToString("D")) ||
                     !identity.Contains(heldBlocks[block].ToString("D"))) &&
                    engineless?.Contains(train.TrainId) != true &&
                    engineless?.Contains(heldBlocks[block]) != true))
            {
                throw Invalid("saved_state_tracker_restore_refused");
            }
        }

        return new(
            layout.LayoutId,
            trainsBuilder.ToImmutable(),
            blocksBuilder.ToImmutable(),
            turnoutsBuilder.ToImmutable());

        // Parses a saved block id and throws unless the id names a block of this layout.
        Guid BlockId(string value)
        {
            if (!Guid.TryParse(value, out Guid id) ||
                !definitions.ContainsKey(id))
            {
                throw Invalid("saved_state_block_not_in_layout");
            }
            return id;
        }
    }

    private static InvalidDataException Invalid(string reason)
    {
        return new(reason);
    }
}

internal sealed record SavedRuleLatchState(
    string RuleId,
    bool TriggerTrue,
    bool Evaluated,
    int FireCount,
    DateTimeOffset LastFiredAtUtc);
