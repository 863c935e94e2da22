using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The outcome of one manual control call: whether it was accepted, the first refusal, whether
/// the layout may have changed anyway, the per-unit results and any emergency stops issued.
/// </summary>
internal sealed record NativeManualControlResult(
    bool Accepted,
    string? Reason,
    bool EffectUncertain,
    ImmutableArray<NativeManualUnitResult> Units,
    ImmutableArray<NativeManualUnitResult> Stops)
{
    internal static NativeManualControlResult Refuse(string? reason) =>
        new(false, reason, false,
            ImmutableArray<NativeManualUnitResult>.Empty,
            ImmutableArray<NativeManualUnitResult>.Empty);
}
