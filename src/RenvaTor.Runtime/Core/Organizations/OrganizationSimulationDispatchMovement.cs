/*
 * Describes one dispatch movement for the simulation: signal restrictions keyed by throw and
 * block, the claimed block sets keyed by id, and an optional hold reason. Dispatcher issuer,
 * revision, protection rows and withdrawn blocks are carried as init-only extras.
 * RestrictWithdrawnDispatchers derives a copy that drops claims for withdrawn assignments, and
 * Held builds an empty movement that only carries a reason.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core.Organizations;

sealed record OrganizationSimulationDispatchMovement(
    IReadOnlyDictionary<(Guid ThrowId, Guid BlockId), OrganizationSimulationDispatchRestriction> Signals,
    IReadOnlyDictionary<Guid, IReadOnlySet<Guid>> ClaimedBlocks,
    string? HoldReason = null)
{
    internal DispatcherAssignmentIssuer? DispatcherIssuer { get; init; }
    internal long DispatcherRevision { get; init; }
    internal IReadOnlyList<OrganizationDispatcherMovementProtection> DispatcherProtection { get; init; } = [];
    internal IReadOnlySet<Guid> WithdrawnDispatcherBlocks { get; init; } = FrozenSet<Guid>.Empty;

    /// <summary>
    /// Blocks from protection rows whose assignment is no longer current get an empty claim set,
    /// which overwrites or adds that key. The revision is copied from the issuer, or is 0 when
    /// there is none.
    /// </summary>
    internal OrganizationSimulationDispatchMovement RestrictWithdrawnDispatchers()
    {
        var withdrawn = DispatcherProtection
            .Where(row => !row.Assignment.IsCurrent)
            .SelectMany(row => row.Blocks)
            .ToFrozenSet();
        var claims = ClaimedBlocks.ToDictionary(row => row.Key, row => row.Value);
        foreach (var block in withdrawn) claims[block] = FrozenSet<Guid>.Empty;
        return this with
        {
            ClaimedBlocks = claims.ToFrozenDictionary(),
            WithdrawnDispatcherBlocks = withdrawn,
            DispatcherRevision = DispatcherIssuer?.Revision ?? 0
        };
    }

    /// <summary>
    /// An empty movement with no signals or claims; its only content is the reason.
    /// </summary>
    internal static OrganizationSimulationDispatchMovement Held(string reason) => new(
        FrozenDictionary<(Guid, Guid), OrganizationSimulationDispatchRestriction>.Empty,
        FrozenDictionary<Guid, IReadOnlySet<Guid>>.Empty,
        reason);
}
