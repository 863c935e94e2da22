namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// The single place a profile's own values become a canonical native mesh observation name
/// (reasons: CONFIG-CC-MN-DECODER-TRUTH, CONFIG-CC-MN-PROFILE-BOUNDARY, CONFIG-CC-MN-NORMALIZE). Every
/// other kind rides the fleet-truth profile envelope as-is.
/// </summary>
internal enum MicroNodeTranslatedKind : byte
{
    /// <summary>
    /// None means the kind is carried as-is in the profile envelope rather than translated.
    /// </summary>
    None = 0,
    BlockOccupancy = 1,
    TurnoutPosition = 2,
    SignalAspect = 3,
    PowerDistrictState = 4,
}
