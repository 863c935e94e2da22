using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.Domain.RenvaTor.Coupling;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// The way between two reported bodies: walked along the manual graph from each end of the
    /// primary body until the first stock on the line. It only counts when that stock is an end of
    /// the secondary; standing stock of a third train between them ends the search. When no way is
    /// found, <paramref name="parallel"/> tells whether the two trains share a block all the same,
    /// that is, stand side by side on parallel track.
    /// </summary>
    private (NativeCompositionEnd PrimaryEnd, NativeCompositionEnd SecondaryEnd, ImmutableArray<Guid> Way)? FindCouplingWay(
        Guid primaryId, Guid secondaryId,
        ImmutableArray<NativeSimulationTrackSpan> primaryBody,
        ImmutableArray<NativeSimulationTrackSpan> secondaryBody,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        out bool parallel)
    {
        ImmutableArray<Guid> primaryBlocks = trains.TryGetValue(primaryId, out NativeWorldTrain? primaryTrain)
            ? primaryTrain.Placement.OccupiedBlockIds : [];
        ImmutableArray<Guid> secondaryBlocks = trains.TryGetValue(secondaryId, out NativeWorldTrain? secondaryTrain)
            ? secondaryTrain.Placement.OccupiedBlockIds : [];
        parallel = !primaryBlocks.IsDefault && !secondaryBlocks.IsDefault && primaryBlocks.Any(secondaryBlocks.Contains);
        NativePhysicalManualGraph graph = new(input.Definition);
        // A span is kept when it has length, or when its edge is unmeasured, since a zero length
        // there carries no meaning.
        bool Kept(NativeSimulationTrackSpan span) =>
            Math.Abs(span.ToMm - span.FromMm) > NativePhysicalManualGraph.Epsilon
            || (graph.Edges.TryGetValue(span.EdgeId, out RuntimeGraphEdge? edge) && !edge.IsMeasured);
        NativeSimulationTrackSpan[] primary = [.. primaryBody.IsDefault ? [] : primaryBody.Where(Kept)];
        NativeSimulationTrackSpan[] secondary = [.. secondaryBody.IsDefault ? [] : secondaryBody.Where(Kept)];
        if (primary.Length == 0 || secondary.Length == 0) return null;
        // A body runs from its rear to its lead: the lead face is the end of its last span, the
        // rear face the start of its first.
        (Guid Edge, double At, NativeCompositionEnd End)[] secondaryEnds =
        [
            (secondary[^1].EdgeId, secondary[^1].ToMm, NativeCompositionEnd.Lead),
            (secondary[0].EdgeId, secondary[0].FromMm, NativeCompositionEnd.Rear)
        ];
        NativeEnginelessTrain[] standing = [.. EnginelessUnlocked().Where(row =>
            row.TrainId != primaryId && row.TrainId != secondaryId && !row.Footprint.IsDefaultOrEmpty)];
        foreach (NativeCompositionEnd primaryEnd in new[] { NativeCompositionEnd.Lead, NativeCompositionEnd.Rear })
        {
            // Walking out of the lead uses the last span as is; out of the rear the first span is
            // reversed so the walk always moves away from the train.
            NativeSimulationTrackSpan near = primaryEnd == NativeCompositionEnd.Lead
                ? primary[^1]
                : new NativeSimulationTrackSpan(primary[0].EdgeId, primary[0].ToMm, primary[0].FromMm);
            NativePhysicalManualPath? path = graph.Walk(near.EdgeId, near.ToMm, near.ToMm >= near.FromMm,
                NativePhysicalManualGraph.MaximumDistanceMm, points);
            if (path is null) continue;
            List<NativeSimulationTrackSpan> walked = [];
            foreach (NativePhysicalManualPathSegment segment in path.Segments)
            {
                double low = Math.Min(segment.FromMm, segment.ToMm), high = Math.Max(segment.FromMm, segment.ToMm);
                // A point counts only on the segment's edge and inside [low, high], both ends
                // inclusive; its distance is measured from where the segment starts.
                double? Along(Guid edge, double at) =>
                    edge != segment.EdgeId || !(at >= low) || !(at <= high) ? null : Math.Abs(at - segment.FromMm);
                var meet = secondaryEnds
                    .Select(end => (end.End, Distance: Along(end.Edge, end.At)))
                    .Where(row => row.Distance is not null)
                    .OrderBy(row => row.Distance)
                    .FirstOrDefault();
                // Standing stock counts when it overlaps the segment by more than 1e-6 mm, so stock
                // that only touches does not.
                double? obstruction = standing
                    .SelectMany(row => row.Footprint)
                    .Where(span => span.EdgeId == segment.EdgeId
                        && Math.Max(Math.Min(span.FromMm, span.ToMm), low)
                            < Math.Min(Math.Max(span.FromMm, span.ToMm), high) - NativePhysicalManualGraph.Epsilon)
                    .Select(span => Math.Min(
                        Math.Abs(Math.Clamp(span.FromMm, low, high) - segment.FromMm),
                        Math.Abs(Math.Clamp(span.ToMm, low, high) - segment.FromMm)))
                    .Cast<double?>()
                    .Min();
                if (obstruction is { } stock && (meet.Distance is not { } reach || stock < reach))
                {
                    // Stock of a third train lies between the pair: the other end is not tried.
                    parallel = false;
                    return null;
                }
                if (meet.Distance is { } distance)
                {
                    double to = segment.FromMm + (segment.ToMm >= segment.FromMm ? distance : -distance);
                    walked.Add(new NativeSimulationTrackSpan(segment.EdgeId, segment.FromMm, to));
                    // The way holds only blocks crossed between the trains, not those either train
                    // already occupies.
                    ImmutableArray<Guid> touched;
                    try
                    {
                        touched = Geometry().Occupancy([.. walked.Where(Kept)]).TouchedBlockIds;
                    }
                    catch (InvalidDataException)
                    {
                        touched = [];
                    }
                    ImmutableArray<Guid> way = [.. touched
                        .Except(primaryBlocks.IsDefault ? [] : primaryBlocks)
                        .Except(secondaryBlocks.IsDefault ? [] : secondaryBlocks)
                        .Order()];
                    parallel = false;
                    return (primaryEnd, meet.End, way);
                }
                walked.Add(new NativeSimulationTrackSpan(segment.EdgeId, segment.FromMm, segment.ToMm));
            }
        }
        return null;
    }

    /// <summary>
    /// The shared coupling verdict on the physical railroad. A third train in any meet block, or
    /// a route block of the meet bound to a third train, blocks the join; each face is the
    /// coupling of the vehicle at the meeting end, Unknown when the inventory lacks it.
    /// </summary>
    private CoupleEligibilityResult PhysicalVerdict(
        Guid primaryId, Guid secondaryId,
        NativeCompositionMakeup primaryMakeup, NativeCompositionMakeup secondaryMakeup,
        NativeCompositionEnd primaryEnd, NativeCompositionEnd secondaryEnd,
        ImmutableArray<Guid> way,
        ImmutableArray<NativePhysicalManualRouteBlock> routeBlocks,
        out RuntimeRollingStockCoupling[] faces)
    {
        HashSet<Guid> meetBlocks = [.. way.IsDefault ? [] : way];
        foreach (Guid id in new[] { primaryId, secondaryId })
            if (trains.TryGetValue(id, out NativeWorldTrain? train))
                meetBlocks.UnionWith(train.Placement.OccupiedBlockIds);
        bool blocking = trains.Any(other => other.Key != primaryId && other.Key != secondaryId
            && other.Value.Placement.OccupiedBlockIds.Any(meetBlocks.Contains));
        bool conflicting = !routeBlocks.IsDefault && routeBlocks.Any(row => meetBlocks.Contains(row.BlockId)
            && row.Subject.IsBound && row.Subject.TrainId != primaryId && row.Subject.TrainId != secondaryId);
        Dictionary<Guid, RuntimeRollingStock> inventory = input.Definition.Roster.Inventory
            .GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        RuntimeRollingStockCoupling Face(NativeCompositionMakeup makeup, NativeCompositionEnd end) =>
            makeup.Count == 0 || !inventory.TryGetValue(makeup.At(end), out RuntimeRollingStock? stock)
                ? RuntimeRollingStockCoupling.Unknown
                : stock.Coupling;
        faces = [Face(primaryMakeup, primaryEnd), Face(secondaryMakeup, secondaryEnd)];
        return CoupleEligibilityRules.Evaluate(new CouplingFacts(
            PrimaryFound: true,
            SecondaryFound: true,
            PrimaryAtMeet: true,
            SecondaryAtMeet: true,
            MeetHeldByThirdTrain: blocking,
            MeetAuthorityHeldByThirdTrain: conflicting,
            SameFacing: false,
            SecondaryIsSeparatedSet: false,
            PrimaryFace: CouplingFace.ForCar(faces[0].FaceCar(consistEnd: true)),
            SecondaryFace: CouplingFace.ForCar(faces[1].FaceCar(consistEnd: true)),
            false));
    }
}
