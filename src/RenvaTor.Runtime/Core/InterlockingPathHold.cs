/*
 * Records a train's path hold: its blocks, the turnout positions it requires, and whether it was
 * dispatched.
 */
using System.Collections.Frozen;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed record InterlockingPathHold(
    Guid HoldId,
    string TrainId,
    FrozenSet<Guid> Blocks,
    FrozenDictionary<TurnoutIdentity, TurnoutPosition> Points)
{
    internal bool Dispatched { get; init; }
    /// <summary>
    /// Blocks already stood in; empty until set.
    /// </summary>
    internal FrozenSet<Guid> StoodIn { get; init; } = FrozenSet<Guid>.Empty;
}
