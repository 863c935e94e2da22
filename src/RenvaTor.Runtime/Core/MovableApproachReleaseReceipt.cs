namespace RenvaTor.Runtime.Core;

/// <summary>The release of one approach group, at the revision that freed its blocks.</summary>
internal sealed record MovableApproachReleaseReceipt(
    MovableApproachReservation Group,
    long ReleasedRevision,
    bool Retired);
