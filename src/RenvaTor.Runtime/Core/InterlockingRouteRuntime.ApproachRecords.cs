/*
 * Declares claim-check helpers and the immutable records that hold approach reservation state for
 * the route runtime. ApproachState bundles owner and group accounts, their lookup indexes,
 * ordering arrays, counters and a snapshot. PendingApproaches pairs a Before and an After
 * ApproachState with the route version and the operation's owner, group and transfer details.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core
{
  internal sealed partial class InterlockingRouteRuntime
  {
    /// <summary>
    /// A restriction counts as claimed only when its route has a claim, that claim is not Idle, and
    /// the claim's tenure equals the row's, so a row from an older tenure fails.
    /// </summary>
    bool IsRestrictionClaimed(RouteOperatingRuleRestrictionRecord row) { return claims.TryGetValue(row.RouteId, out var claim) && claim.Phase != SignalRoutePhase.Idle && claim.TenureId == row.TenureId; }
    /// <summary>
    /// Maps a claim entry to the blocks of the definition stored under the same route id.
    /// </summary>
    IEnumerable<Guid> ClaimedRouteBlocks(KeyValuePair<Guid, RouteClaimState> p) { return definitions[p.Key].Blocks; }

    sealed record ApproachOwnerAccount(MovableApproachOwnerLease Lease, long? WithdrawnRevision);
    /// <summary>
    /// Release, TransferredRevision and Successor default to null, so a group account can be built
    /// from a receipt and phase alone.
    /// </summary>
    sealed record ApproachGroupAccount(MovableApproachReservation Receipt, MovableApproachGroupPhase Phase, MovableApproachReleaseReceipt Release = null, long? TransferredRevision = null, MovableApproachReservation Successor = null);

    /// <summary>
    /// Because every member is an immutable collection or value, a change yields a new
    /// ApproachState, and an earlier instance such as a pending Before stays unchanged.
    /// </summary>
    sealed record ApproachState(
      ImmutableDictionary<Guid, ApproachOwnerAccount> Owners,
      ImmutableDictionary<(Guid OwnerId, long OwnerVersion), Guid> OwnerKeys,
      ImmutableArray<Guid> OwnerOrder,
      ImmutableDictionary<Guid, ApproachGroupAccount> Groups,
      ImmutableDictionary<(Guid SelectionId, Guid RouteId), Guid> Acquires,
      ImmutableArray<Guid> GroupOrder,
      ImmutableDictionary<Guid, MovableApproachTransferReceipt> Transfers,
      ImmutableDictionary<Guid, Guid> Reserved,
      int RetainedUnits,
      int ActiveOwners,
      int HeldGroups,
      MovableApproachSnapshot Snapshot);

    sealed partial record PendingApproaches(
      object Handle,
      ApproachOperation Kind,
      ApproachState Before,
      long BeforeRouteVersion,
      ApproachState After,
      MovableApproachOwnerLease Owner,
      MovableApproachOwnerLease Successor,
      Guid? OperationId,
      MovableApproachReservation Group,
      MovableApproachTransferReceipt Transfer,
      long ValidationWork);
  }
}
