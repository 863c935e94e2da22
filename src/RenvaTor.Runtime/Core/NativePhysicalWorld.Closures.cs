/*
 * Holds the captured state and predicate methods that NativePhysicalWorld's lambdas use when
 * checking train meets, coupling ways and separations, along with small records for civil events,
 * shunting readings, split parts and a saved world checkpoint. Each scope class keeps the ids and
 * collections a query needs, and its methods are handed to LINQ as delegates.
 * CouplingWaySegmentScope reaches the two coupling train ids through its CouplingWayScope. Both
 * partner-side scopes reach the world and the separating train through a shared SeparationScope.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    private sealed partial class MeetScope {
        // The meet closure's captured state (its other half stood in NativePhysicalWorld.UnusedClosures.cs, which is out by rule).
        public System.Guid primaryId;
        public System.Guid secondaryId;
        public System.Collections.Generic.HashSet<System.Guid> meetBlocks;
        public System.Collections.Generic.Dictionary<System.Guid, RuntimeRollingStock> inventory;

/// <summary>
/// A train is a third party only if it is neither meeting train and at least one of its occupied
/// blocks is in meetBlocks. For example, a third train on blocks {A, B} with meetBlocks {B, C}
/// matches through B.
/// </summary>
internal bool IsThirdTrainInMeet(System.Collections.Generic.KeyValuePair<System.Guid, NativeWorldTrain> other) { return other.Key != primaryId && other.Key != secondaryId && System.Linq.ImmutableArrayExtensions.Any(other.Value.Placement.OccupiedBlockIds, new System.Func<System.Guid, bool>(meetBlocks.Contains)); }

/// <summary>
/// A row whose subject is unbound never matches, whatever its block. A bound row matches only when
/// its block is in the meet and its train is neither meeting train.
/// </summary>
internal bool IsForeignRouteInMeet(NativePhysicalManualRouteBlock row) { return meetBlocks.Contains(row.BlockId) && row.Subject.IsBound && row.Subject.TrainId != primaryId && row.Subject.TrainId != secondaryId; }

internal RenvaTor.Runtime.Core.RuntimeRollingStockCoupling CouplingAt(RenvaTor.Runtime.Core.Organizations.NativeCompositionMakeup makeup, RenvaTor.Runtime.Core.Organizations.NativeCompositionEnd end)
            {
                RuntimeRollingStock stock;
                // A vehicle id at that end that is missing from inventory gives Unknown instead of
                // throwing.
                return inventory.TryGetValue(makeup.At(end), out stock) ? stock.Coupling : RuntimeRollingStockCoupling.Unknown;
            } }

    private sealed class CouplingWayScope {
        public System.Guid primaryId;
        public System.Guid secondaryId;
        public NativePhysicalManualGraph graph;

internal bool IsThirdTrain(System.Collections.Generic.KeyValuePair<System.Guid, NativeWorldTrain> pair)
            {
                // Unlike IsThirdTrainInMeet, this only excludes the two trains by id and makes no
                // block test.
                return pair.Key != primaryId && pair.Key != secondaryId;
            }

internal bool IsKept(RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan span)
            {
                // A span is kept if its length is over 1e-6 mm, or if its edge is unmeasured. A
                // span from 120 to 120 on a measured edge is dropped, but on an unmeasured edge it
                // is kept.
                return Math.Abs(span.ToMm - span.FromMm) > .000001d ||
                    graph.Edges[span.EdgeId].IsMeasured == false;
            }

        public System.Func<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan, bool> keptFilter;

public CouplingWayScope()
            {
            }
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields. The struct is passed by ref to Along, so it
    /// is not copied there.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct SegmentBounds {
        public double low;
        public double high;
    }

    private sealed class CouplingWaySegmentScope {
        public NativePhysicalManualPathSegment segment;
        public NativePhysicalWorld.CouplingWayScope way;
        public System.Func<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan, bool> overlapFilter;

internal System.Nullable<double> Along(System.ValueTuple<System.Guid, double> point, ref NativePhysicalWorld.SegmentBounds bounds)
                    {
                        // Gives null when the point is on another edge or outside the inclusive
                        // range from low to high. A NaN position also fails both comparisons, so
                        // it gives null. Otherwise it gives the distance from segment.FromMm. For
                        // example, with low 100, high 300 and FromMm 300, a point at 250 gives 50.
                        return point.Item1 != segment.EdgeId ||
                            !(point.Item2 >= bounds.low) || !(point.Item2 <= bounds.high)
                            ? default(double?) : Math.Abs(point.Item2 - segment.FromMm);
                    }

/// <summary>
/// Rows for either train of the coupling way are skipped. Any other train matches if a span of its
/// footprint overlaps this segment.
/// </summary>
internal bool IsStandingOnSegment(RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain row)
            {
                // The overlap predicate is created on first use and cached in overlapFilter for later rows.
                return row.TrainId != way.primaryId &&
                    row.TrainId != way.secondaryId && row.Footprint.Any(overlapFilter ??= OverlapsSegment);
            }

internal bool OverlapsSegment(RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan span)
                {
                    // Both intervals are put into min-to-max order, so direction does not matter.
                    // The overlap must exceed 1e-6 mm, so spans that only touch do not count. For
                    // example, span 0–100 against segment 100–200 gives 100 < 99.999999, which is
                    // false.
                    return span.EdgeId == segment.EdgeId &&
                        Math.Max(Math.Min(span.FromMm, span.ToMm),
                            Math.Min(segment.FromMm, segment.ToMm)) <
                        Math.Min(Math.Max(span.FromMm, span.ToMm),
                            Math.Max(segment.FromMm, segment.ToMm)) - .000001d;
                }
    }

    private sealed class SeparationScope {
        public NativePhysicalWorld world;
        public System.Guid trainId;
        public NativeWorldTrain own;
        public System.Func<RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain, bool> leftStandingFilter;

internal bool IsLeftStanding(RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain row)
            {
            // A standing train matches when trainId left it and it shares at least one block with
            // own's current occupied blocks.
            return row.LeftBy == trainId &&
                row.BlockIds.Any(own.Placement.OccupiedBlockIds.Contains);
            }
    }

    private sealed class PartnerSeparationScope {
        public RenvaTor.Runtime.Core.Organizations.NativeCouplingPair pair;
        public NativeWorldTrain train;
        public NativeWorldTrain partner;
        public System.Guid partnerId;
        public NativePhysicalWorld.SeparationScope separation;

internal System.Collections.Generic.IReadOnlySet<System.Guid> PartnerSide()
            {
                return separation.world.PartnerSideOf(pair, train, partner, partnerId);
            }
    }

    private sealed class StandingSeparationScope {
        public RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain standing;
        public RenvaTor.Runtime.Core.Organizations.NativeCouplingPair pair;
        public NativeWorldTrain partner;
        public NativePhysicalWorld.SeparationScope separation;

internal System.Collections.Generic.IReadOnlySet<System.Guid> StandingPartnerSide()
            {
                // The partner-side lookup uses the separating train from the shared
                // SeparationScope and the standing train's own id as the partner id.
                return separation.world.PartnerSideOf(pair, separation.own, partner, standing.TrainId);
            }
    }
}

internal sealed record NativePhysicalCivilEventState(
    NativeCivilOccupancyFacts Facts,
    string SourceDigest)
{
    /// <summary>
    /// This defaults to Empty rather than a default ImmutableArray, which would fail on
    /// enumeration. A record built from only Facts and SourceDigest therefore has no extra events.
    /// </summary>
    public ImmutableArray<NativeCivilOccupancyFacts> AdditionalEvents { get; init; } =
        ImmutableArray<NativeCivilOccupancyFacts>.Empty;
}

internal sealed record NativeShuntingStretchReading(
    string Outcome,
    ImmutableArray<Guid> EvidenceBlocks)
{
    /// <summary>
    /// These are named values for Outcome, but the record does not restrict Outcome to them.
    /// </summary>
    internal const string Proven = "proven";
    internal const string Disproven = "disproven";
    internal const string Ambiguous = "ambiguous";
    internal const string NoEvidence = "no-evidence";
}

internal sealed record NativeShuntingSplitParts(
    bool HeadKeeps,
    bool LeavingPowered,
    double? HeadLengthMm,
    double? TailLengthMm);

internal sealed class NativePhysicalWorldCheckpoint
{
    public NativePhysicalWorldCheckpoint(NativePhysicalWorld owner, long worldRevision,
        long manualVersion, ImmutableDictionary<Guid, BlockOccupancyState> blocks,
        long expectedSavedRevision, OrganizationStateCheckpoint checkpoint,
        Guid? attestingOperatorId)
    {
        Owner = owner; WorldRevision = worldRevision; ManualVersion = manualVersion;
        Blocks = blocks; ExpectedSavedRevision = expectedSavedRevision;
        Checkpoint = checkpoint; AttestingOperatorId = attestingOperatorId;
    }
    internal EpisodeContextSnapshot? Episode { get; init; }
    /// <summary>
    /// There is no real default here, so the value stays null unless an object initializer sets it.
    /// </summary>
    internal NativeAccumulatorSaveCapture Accumulators { get; init; } = null!;
    internal NativePhysicalWorld Owner { get; }
    internal long WorldRevision { get; }
    internal long ManualVersion { get; }
    internal ImmutableDictionary<Guid, BlockOccupancyState> Blocks { get; }
    internal long ExpectedSavedRevision { get; }
    internal OrganizationStateCheckpoint Checkpoint { get; }
    internal Guid? AttestingOperatorId { get; }
    /// <summary>
    /// This stays at -1 unless an initializer supplies a revision.
    /// </summary>
    internal long BlockEndLockRevision { get; init; } = -1;

    /// <summary>
    /// The text is fixed, so logging a checkpoint never prints its block states or other payload.
    /// </summary>
    public override string ToString() { return "NativePhysicalWorldCheckpoint(payload retained)"; }
}
