namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// Lanes whose extent can be governed by block policy. Used by editor/runtime
/// block boundary calculations (block-runtime-arc.md §2h).
/// </summary>
public static class BlockGovernedBands
{
    /// <summary>True for track geometry and track structures — bands whose elements serve as block boundaries.</summary>
    public static bool Contains(SwitchboardBand band) =>
        band == SwitchboardBand.TrackGeometry
        || band == SwitchboardBand.TrackStructure;
}
