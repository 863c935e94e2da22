using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The consists a saved state restores: the trains known by id, the saved consist definitions, the
/// real decoder addresses already in use, the positions that were renumbered, and, after a saved
/// composition is adopted, the composed definitions and the consists it retired.
/// </summary>
internal sealed record SavedConsistRestorePlan(
    ImmutableDictionary<Guid, KnownRestoreTrain> KnownTrains,
    ImmutableArray<SoftwareConsistDefinition> Consists,
    ImmutableHashSet<int> KnownRealDecoderAddresses)
{
    internal ImmutableArray<SavedConsistPositionRecovery> Recovered { get; init; } =
        ImmutableArray<SavedConsistPositionRecovery>.Empty;

    internal ImmutableArray<SoftwareConsistDefinition> Composed { get; init; } =
        ImmutableArray<SoftwareConsistDefinition>.Empty;

    internal ImmutableHashSet<Guid> Retired { get; init; } = ImmutableHashSet<Guid>.Empty;

    internal IReadOnlySet<Guid> Engineless { get; init; } = ImmutableHashSet<Guid>.Empty;

    /// <summary>
    /// Every definition that ends up registered: the saved consists not retired, then the composed
    /// ones.
    /// </summary>
    internal IEnumerable<SoftwareConsistDefinition> Registered =>
        Consists.Where(row => !Retired.Contains(row.ConsistId)).Concat(Composed);
}
