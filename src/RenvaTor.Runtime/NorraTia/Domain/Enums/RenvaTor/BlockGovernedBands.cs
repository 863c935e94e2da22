namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// The bands whose elements are block-governing authoring (03c §3 / PelvaVan switchboard §0.3): a track cell authored
/// here joins its panel's blocks.
/// </summary>
/// <remarks>
/// Why this is a DOMAIN type and not an app helper: beta-lint's block-integrity tripwire re-derives these sets to
/// detect a runtime that decorates a block without authoring it (03c §6.2), and its reference implementation HARD-CODES
/// `[Zone, Detection, TrackStructure]`. When a fourth band is added (Signals, Law 3) the reference lint would go
/// blind to it — exactly the failure mode the lint exists to prevent. One definition, referenced by both.
/// </remarks>
public static class BlockGovernedBands
{
    /// <summary>True for a band whose track cells derive block membership.</summary>
    public static bool Contains(SwitchboardBand band)
        => band is SwitchboardBand.Zone or SwitchboardBand.TrackStructure;
}
