namespace RenvaTor.Runtime.Core;

/// <summary>
/// One position of a movable device: its index, the accessory address that selects it (if any),
/// whether it is virtual, and whether the decoder numbers it.
/// </summary>
internal sealed record MovablePositionDefinition(
    int Index,
    int? DccAddress,
    bool IsVirtual,
    bool IsDecoderNumbered);
