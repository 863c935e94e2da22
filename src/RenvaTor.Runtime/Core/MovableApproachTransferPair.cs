namespace RenvaTor.Runtime.Core;

/// <summary>A withdrawn owner's group and the group that replaces it under the successor.</summary>
internal sealed record MovableApproachTransferPair(
    MovableApproachReservation Previous,
    MovableApproachReservation Replacement);
