using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Which buses a train's consist powers, read in one place. A consist names the connection each power unit raises its
/// feed on, or none — in which case the train's own output connection is its bus, which is how an operator at the throttle
/// still energizes an unadorned one-unit layout. Three owners had each typed the fallback out: the energization model, the
/// native consist mover, and the drive-busy notice. The unassigned precedent is what put one copy's fallback to
/// someone else's bus; a second copy then failed to follow a moved bus at all, so the notice read the bus the operator left
/// while the driver answered the bus the consist moved to.
/// </summary>
internal static class NativeTrainBuses
{
    /// <summary>Each distinct bus the train faces, in power-unit order; <see cref="Guid.Empty"/> marks an unset bus.</summary>
    internal static IEnumerable<Guid> Of(SoftwareConsistDefinition train) =>
        train.PowerUnits.IsDefaultOrEmpty
            ? []
            : train.PowerUnits
                .Where(unit => !unit.WithoutConnection)
                .Select(unit => BusOf(train, unit))
                .Where(connection => connection != Guid.Empty)
                .Distinct();

    /// <summary>The bus one unit faces: its own connection, or the train's output connection when it has none.</summary>
    internal static Guid BusOf(SoftwareConsistDefinition train, ConsistPowerUnit unit) =>
        unit.ConnectionId == Guid.Empty
            ? train.OutputConnectionId
            : unit.ConnectionId;
}
