using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    private ImmutableHashSet<Guid> publishedTrackWorkEditBlockIds = [];

    /// <summary>
    /// The blocks of track work that is requested but not yet protected, read without the gate:
    /// a move may not be admitted through blocks whose protection is still being arranged.
    /// </summary>
    internal ImmutableHashSet<Guid> PublishedTrackWorkEditBlockIds
        => Volatile.Read(ref publishedTrackWorkEditBlockIds);

    /// <summary>Publishes the blocks of requested track work; callers hold the gate.</summary>
    private void PublishTrackWorkEditBlocks()
    {
        ImmutableHashSet<Guid> blocks = [.. (trackWork.Work.IsDefault ? [] : trackWork.Work)
            .Where(work => work.Status == SimulationTrackWorkProtocol.RequestedStatus && !work.BlockIds.IsDefault)
            .SelectMany(work => work.BlockIds)];
        Volatile.Write(ref publishedTrackWorkEditBlockIds, blocks);
    }

    /// <summary>
    /// Publishes the block-exit verdicts of the latest completed automation evaluation. The
    /// inputs are read under the gate and the verdicts calculated outside it; a publication whose
    /// sequence is already equal or newer is not repeated.
    /// </summary>
    internal void RefreshBlockExits(NativeBlockExitVerdicts.Derived derived)
    {
        (long Tick, NativeBlockExitVerdicts.Inputs Verdict)? current;
        lock (gate) current = blockExitInputs;
        if (current is not { } job || Volatile.Read(ref blockExits).Sequence >= job.Tick) return;
        NativeBlockExitVerdicts.Publication.Publish(ref blockExits,
            new(job.Tick, NativeBlockExitVerdicts.Calculate(input.Definition, job.Verdict, derived)));
    }

    /// <summary>
    /// A train's body has reached a block its coupling partner holds: the train now holds it too,
    /// and the pair records the partner as the block's holder, since it was there first.
    /// </summary>
    internal void ObservePartnerEntry(Guid trainId, Guid blockId, DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive();
            UsageJson.RequireUtc(now);
            NativeCompositionState composition;
            NativeCompositionTrain[] starting;
            try { (composition, starting, _) = CurrentComposition(); }
            catch (InvalidDataException) { return; }
            if (composition.PairOf(trainId) is not { } pair
                || !trains.TryGetValue(trainId, out NativeWorldTrain? own)
                || !trains.TryGetValue(pair.Other(trainId), out NativeWorldTrain? partner)
                || !partner.Placement.OccupiedBlockIds.Contains(blockId)
                || own.Placement.OccupiedBlockIds.Contains(blockId))
                return;
            ImmutableArray<NativeSharedBlock> shared = pair.Shared.IsDefault ? [] : pair.Shared;
            if (pair.HolderOf(blockId) is null)
                shared = shared.Add(new NativeSharedBlock(blockId, partner.Placement.TrainId));
            WritePairs(starting, composition,
                composition.Pairs.Select(row => row == pair ? row with { Shared = shared } : row));
            RetireTrainWorldProof(trainId);
            SetTrains(trains.SetItem(trainId, own with
            {
                Placement = own.Placement with { OccupiedBlockIds = own.Placement.OccupiedBlockIds.Add(blockId) },
                LastUpdatedUtc = now
            }));
        }
    }

    /// <summary>
    /// A train's body no longer touches blocks it shares with its coupling partner: it gives them
    /// up (never its current block), and the pair forgets their holders.
    /// </summary>
    internal void ObservePartnerDeparture(Guid trainId, IEnumerable<Guid> touchedBlockIds, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(touchedBlockIds);
        lock (gate)
        {
            RequireLive();
            UsageJson.RequireUtc(now);
            NativeCompositionState composition;
            NativeCompositionTrain[] starting;
            try { (composition, starting, _) = CurrentComposition(); }
            catch (InvalidDataException) { return; }
            if (composition.PairOf(trainId) is not { } pair
                || !trains.TryGetValue(trainId, out NativeWorldTrain? own)
                || !trains.TryGetValue(pair.Other(trainId), out NativeWorldTrain? partner))
                return;
            HashSet<Guid> touched = [.. touchedBlockIds];
            HashSet<Guid> left = [.. own.Placement.OccupiedBlockIds.Where(block =>
                block != own.Placement.CurrentBlockId
                && partner.Placement.OccupiedBlockIds.Contains(block)
                && !touched.Contains(block))];
            if (left.Count == 0) return;
            ImmutableArray<NativeSharedBlock> shared = pair.Shared.IsDefault ? [] : pair.Shared;
            WritePairs(starting, composition, composition.Pairs.Select(row => row == pair
                ? row with { Shared = [.. shared.Where(entry => !left.Contains(entry.BlockId))] }
                : row));
            RetireTrainWorldProof(trainId);
            SetTrains(trains.SetItem(trainId, own with
            {
                Placement = own.Placement with
                {
                    OccupiedBlockIds = [.. own.Placement.OccupiedBlockIds.Where(block => !left.Contains(block))]
                },
                LastUpdatedUtc = now
            }));
        }
    }
}
