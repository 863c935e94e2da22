using System.Collections.Immutable;

using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A physical split: the body's extent is cut into the spans given up
/// (<see cref="Detached"/>) and the spans kept (<see cref="Retained"/>).
/// </summary>
/// <param name="Detached">The spans given up, in caller order.</param>
/// <param name="Retained">The spans kept, in caller order.</param>
/// <param name="DetachedLengthMm">The exact extent of <paramref name="Detached"/>.</param>
/// <param name="RetainedLengthMm">The exact extent of <paramref name="Retained"/>.</param>
internal sealed record NativePhysicalFreightSplit(
    ImmutableArray<NativeSimulationTrackSpan> Detached,
    ImmutableArray<NativeSimulationTrackSpan> Retained,
    double DetachedLengthMm,
    double RetainedLengthMm);
