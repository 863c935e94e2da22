namespace RenvaTor.Runtime.Core;

/// <summary>One train placement in the runtime world, bound to a consist and a registration.</summary>
/// <remarks>
/// Speed is deliberately absent from a placement: it belongs to the registration of a consist, not to
/// where a consist stands. Predicates and sort keys over trains resolve speed from the consist's
/// registration instead.
/// </remarks>
internal sealed record NativeWorldTrain(
    RestoredTrainPlacement Placement,
    Guid ConsistId,
    Guid RegistrationId,
    DateTimeOffset LastUpdatedUtc)
{
    /// <summary>The blocks the placement occupies.</summary>
    internal System.Collections.Immutable.ImmutableArray<Guid> OccupiedBlockIds => Placement.OccupiedBlockIds;

    /// <summary>A placement holds no speed of its own; the value lives on its registration.</summary>
    internal int RequestedSpeedStep => 0;

    /// <summary>A placement holds no speed of its own; the value lives on its registration.</summary>
    internal int EffectiveSpeedStep => 0;

    /// <summary>A placement holds no speed confirmation of its own; it lives with the registration.</summary>
    internal bool PhysicalStateConfirmed => false;
}
