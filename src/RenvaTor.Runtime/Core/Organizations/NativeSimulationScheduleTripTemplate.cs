/*
 * Immutable trip template: the leg paths, plus where a trip enters them by leg, span, millimetre
 * offset and block.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleTripTemplate(
    ImmutableArray<NativeSimulationScheduleLegPath> Legs,
    ImmutableArray<NativeSimulationTrackSpan> EntryFootprint,
    int EntryLegIndex,
    int EntrySpanIndex,
    double EntryOffsetMm,
    Guid EntryBlockId);
