/*
 * Immutable records: a coupling partner train with its track spans, blocks and optional settings,
 * and a track point given by edge and millimetre offset.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalCouplingPartner(Guid TrainId, bool Armed,
    ImmutableArray<NativeSimulationTrackSpan> Body, ImmutableArray<Guid> Blocks)
{
    /// <summary>
    /// Init-only, so these stay false or null unless set in an initializer.
    /// </summary>
    internal bool Closing { get; init; }

    internal bool Manual { get; init; }

    internal NativePhysicalTrackPoint? AllowanceEnd { get; init; }

    internal double? ProofCloseInMm { get; init; }

    internal NativeCompositionEnd? OwnEnd { get; init; }
}

internal sealed record NativePhysicalTrackPoint(Guid EdgeId, double OffsetMm);
