/*
 * Holds one versioned, immutable view of interlocking route state: route claims, locked blocks,
 * and manual turnout, approach and optional powered turnout snapshots. Further claim, hold and
 * restriction maps are set through init-only properties, which default to empty frozen collections
 * when no initializer supplies them. The only mutable part is a one-way visibility flag.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NCrontab;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record InterlockingRouteSnapshot(
    InterlockingRouteRuntime Source,
    long Version,
    Guid RuntimeEpoch,
    Guid LayoutId,
    bool Active,
    string MovementHoldReason,
    IReadOnlyDictionary<Guid, RouteClaimState> Claims,
    IReadOnlySet<Guid> LockedBlocks,
    ManualTurnoutSnapshot ManualTurnouts,
    MovableApproachSnapshot Approaches,
    PoweredTurnoutSnapshot? PoweredTurnouts = null)
{
    /// <summary>
    /// Defaults are empty frozen collections, so readers can enumerate without null checks unless
    /// an initializer passes null.
    /// </summary>
    internal IReadOnlyDictionary<Guid, DispatcherRouteClaim> DispatcherClaims { get; init; } =
        FrozenDictionary<Guid, DispatcherRouteClaim>.Empty;
    internal IReadOnlyDictionary<Guid, InterlockingDarkHold> DarkHolds { get; init; } =
        FrozenDictionary<Guid, InterlockingDarkHold>.Empty;
    internal IReadOnlyDictionary<Guid, NativeAutomationRouteClaim> AutomationClaims { get; init; } =
        FrozenDictionary<Guid, NativeAutomationRouteClaim>.Empty;
    internal IReadOnlySet<Guid> WithdrawnDispatcherRoutes { get; init; } = FrozenSet<Guid>.Empty;
    internal IReadOnlySet<Guid> OperatingRuleRestrictedRoutes { get; init; } = FrozenSet<Guid>.Empty;
    internal IReadOnlyDictionary<Guid, string> OperatingRuleRestrictionReasons { get; init; } =
        FrozenDictionary<Guid, string>.Empty;
    internal IReadOnlyDictionary<Guid, ImmutableArray<NativeOperatingRuleEvidence>> OperatingRuleRestrictionEvidence { get; init; } =
        FrozenDictionary<Guid, ImmutableArray<NativeOperatingRuleEvidence>>.Empty;
    internal IReadOnlyDictionary<Guid, InterlockingPathHold> PathHolds { get; init; } =
        FrozenDictionary<Guid, InterlockingPathHold>.Empty;
    /// <summary>
    /// Stays null until an object initializer sets it; the null-forgiving default only silences the
    /// nullable warning.
    /// </summary>
    internal DispatcherAssignmentIssuer DispatcherIssuer { get; init; } = default!;
    internal long DispatcherRevision { get; init; }

    /// <summary>Set once the snapshot has been published inside the dispatcher issuer's observation.</summary>
    internal bool EventVisible { get; private set; }

    /// <summary>
    /// No member resets the flag, and a with-expression copy carries it over.
    /// </summary>
    internal void MarkEventVisible() => EventVisible = true;

    /// <summary>
    /// Deferred: each enumeration re-reads Claims, giving one observation per claim with its phase.
    /// </summary>
    internal IEnumerable<SignalRouteObservation> SignalRoutes =>
        Claims.Select(p => new SignalRouteObservation(p.Key, p.Value.Phase));
}
