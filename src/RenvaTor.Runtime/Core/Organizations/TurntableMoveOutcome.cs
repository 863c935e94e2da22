/*
 * Immutable turntable move outcome record with two shortcut factories.
 */
using System;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record TurntableMoveOutcome(
    string? Refusal,
    Guid? MoveId,
    int Track,
    long DurationMs)
{
    /// <summary>
    /// Keeps the reason, with no move id, track -1 and zero duration.
    /// </summary>
    internal static TurntableMoveOutcome Refused(string reason) => new(reason, null, -1, 0);
    /// <summary>
    /// Null refusal and move id, with the given track and zero duration.
    /// </summary>
    internal static TurntableMoveOutcome Stands(int track) => new(null, null, track, 0);
}
