/*
 * Builds each change to the approach state as an immutable next state held in a single pending
 * record, then validates and commits it. Each Prepare method checks the owner and inputs, and
 * returns the pending handle when the identical request is already pending. Otherwise it computes
 * the next state for an acquire, release, withdrawal or transfer, or reuses the current state when
 * the request replays one already applied. EnrollApproaches stores that state together with the
 * exact state object and route version it came from, and CurrentApproachPending treats the record
 * as stale once either changes. ValidatePreparedApproaches then rechecks the result with the
 * leftover work budget before CommitPreparedApproaches assigns it.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    internal MovableApproachPreparation<MovableApproachReservation> PrepareAcquireApproaches(
        MovableApproachOwnerLease owner,
        ImmutableArray<Guid> blocks,
        string reason,
        Guid operationId)
    {
        RequireApproachGuard();
        MovableApproachInput.Operation(operationId);
        MovableApproachInput.Reason(reason);
        var work = new MovableApproachWork(approachLimits.MaximumPreparationWork);
        return PrepareApproachAcquisition(
            owner,
            MovableApproachInput.CanonicalBlocks(blocks, work),
            reason,
            operationId,
            work);
    }

    /// <summary>
    /// When this owner already used the operation id, the earlier reservation is enrolled with the
    /// current state unchanged.
    /// </summary>
    private MovableApproachPreparation<MovableApproachReservation> PrepareApproachAcquisition(
        MovableApproachOwnerLease owner,
        ImmutableArray<Guid> canonical,
        string reason,
        Guid operationId,
        MovableApproachWork work)
    {
        RequireApproachOwner(owner, true, false);
        RequireApproachTargets(owner, canonical, work);
        var existing = ExistingApproachAcquisition(owner, canonical, reason, operationId, work);
        // An identical pending acquire returns its handle; identical means the same owner object,
        // operation id, reason and canonical blocks. Any other current preparation makes this call
        // fail as busy.
        if (CurrentApproachPending() is { } pending)
        {
            if (pending.Kind == ApproachOperation.Acquire &&
                ReferenceEquals(pending.Owner, owner) &&
                pending.OperationId == operationId &&
                pending.Group is { } pendingGroup &&
                pendingGroup.Reason == reason &&
                MovableApproachInput.Same(pendingGroup.BlockIds, canonical, work))
                return (MovableApproachPreparation<MovableApproachReservation>)pending.Handle;
            throw new InvalidOperationException("movable_approach_preparation_busy");
        }
        var state = approachState;
        var group = existing;
        if (group is null)
        {
            // With a limit of 10 and 7 blocks reserved, 3 more blocks fit and 4 throw.
            if (canonical.Length > approachLimits.MaximumActiveBlocks - state.Reserved.Count)
                throw new InvalidOperationException("movable_approach_active_capacity");
            // Two retained units for the group plus one per block, computed with checked
            // arithmetic.
            var retainedUnits = ApproachReceiptUsage(checked(2 + canonical.Length));
            var revision = ApproachRevision(state.HeldGroups + 1, state.ActiveOwners, true);
            // Passes no group id because the new group is not yet in the live state. Validation
            // later passes its id.
            CheckApproachConflicts(canonical, work, null);
            work.Scan(4L + canonical.Length + state.GroupOrder.Length);
            group = new MovableApproachReservation(this, owner, Guid.NewGuid(),
                operationId, revision, canonical, reason);
            var reserved = state.Reserved.ToBuilder();
            // The builder's Add throws for a key that already maps to another group, so a block is
            // reserved by at most one group.
            foreach (var block in canonical) reserved.Add(block, group.GroupId);
            // Recording the owner id and operation id in Acquires lets ExistingApproachAcquisition
            // find this group on a repeated request.
            state = state with
            {
                Groups = state.Groups.Add(group.GroupId,
                    new ApproachGroupAccount(group, MovableApproachGroupPhase.Held, null, null, null)),
                Acquires = state.Acquires.Add((owner.OwnerId, operationId), group.GroupId),
                GroupOrder = state.GroupOrder.Add(group.GroupId),
                Reserved = reserved.ToImmutable(),
                HeldGroups = state.HeldGroups + 1,
                RetainedUnits = retainedUnits
            };
            state = ProjectApproaches(state, revision, true, work);
        }
        // In the replay case, group is the earlier receipt and state is the unchanged current
        // state.
        return EnrollApproaches(
            ApproachOperation.Acquire,
            owner,
            null,
            operationId,
            group,
            null,
            group,
            state,
            work);
    }

    internal MovableApproachPreparation<MovableApproachReleaseReceipt> PrepareReleaseApproaches(
        MovableApproachOwnerLease owner,
        MovableApproachReservation group)
    {
        RequireApproachGuard();
        return PrepareApproachRelease(owner, group, false);
    }

    internal MovableApproachPreparation<MovableApproachReleaseReceipt> PrepareRetiredApproachBookkeepingRelease(
        MovableApproachOwnerLease owner,
        MovableApproachReservation group)
    {
        RequireApproachGuard();
        return PrepareApproachRelease(owner, group, true);
    }

    /// <summary>
    /// Either marks a held group released and frees its blocks, or enrolls the existing release
    /// receipt with the state unchanged. When retired is set, the RetiredRelease kind is used, the
    /// RequireApproachOwner flags are swapped, and false is passed to ApproachRevision and
    /// ProjectApproaches.
    /// </summary>
    private MovableApproachPreparation<MovableApproachReleaseReceipt> PrepareApproachRelease(
        MovableApproachOwnerLease owner,
        MovableApproachReservation group,
        bool retired)
    {
        RequireApproachOwner(owner, !retired, retired);
        var account = RequireApproachGroup(owner, group);
        var operation = retired ? ApproachOperation.RetiredRelease : ApproachOperation.Release;
        // A pending release of the same kind, owner object and group object returns its handle.
        // Otherwise EnrollApproaches below replaces whatever record is pending.
        if (CurrentApproachPending() is { } pending &&
            pending.Kind == operation &&
            ReferenceEquals(pending.Owner, owner) &&
            ReferenceEquals(pending.Group, group))
            return (MovableApproachPreparation<MovableApproachReleaseReceipt>)pending.Handle;
        // Release and withdrawal use the TerminalWork budget instead of MaximumPreparationWork.
        var work = new MovableApproachWork(approachLimits.TerminalWork);
        var state = approachState;
        var release = account.Release;
        if (release is null)
        {
            RequireApproachesHeld(state, group, work);
            var revision = ApproachRevision(state.HeldGroups - 1, state.ActiveOwners, !retired);
            work.Scan(1L + group.BlockIds.Length);
            release = new MovableApproachReleaseReceipt(group, revision, retired);
            var reserved = state.Reserved.ToBuilder();
            // The builder's Remove does not throw for a missing key.
            foreach (var block in group.BlockIds) reserved.Remove(block);
            // The group account stays in Groups with phase Released and its receipt, so later
            // release calls and acquire replays still find it. RetainedUnits is left as it was.
            state = state with
            {
                Groups = state.Groups.SetItem(group.GroupId,
                    account with { Phase = MovableApproachGroupPhase.Released, Release = release }),
                Reserved = reserved.ToImmutable(),
                HeldGroups = state.HeldGroups - 1
            };
            state = ProjectApproaches(state, revision, !retired, work);
        }
        return EnrollApproaches(operation, owner, null, null, group, null, release, state, work);
    }

    /// <summary>
    /// Marks the owner withdrawn and lowers ActiveOwners. Its held groups stay reserved until a
    /// transfer moves them to a successor.
    /// </summary>
    internal MovableApproachPreparation<MovableApproachSnapshot> PrepareWithdrawApproachOwner(
        MovableApproachOwnerLease owner)
    {
        RequireApproachGuard();
        var account = RequireApproachOwner(owner, false, false);
        if (CurrentApproachPending() is { } pending &&
            pending.Kind == ApproachOperation.Withdraw &&
            ReferenceEquals(pending.Owner, owner))
            return (MovableApproachPreparation<MovableApproachSnapshot>)pending.Handle;
        var work = new MovableApproachWork(approachLimits.TerminalWork);
        var state = approachState;
        // An owner that already has a withdrawn revision is enrolled with the state unchanged, and
        // its receipt is the current snapshot.
        if (!account.WithdrawnRevision.HasValue)
        {
            var revision = ApproachRevision(state.HeldGroups, state.ActiveOwners - 1, true);
            work.Scan(1L);
            state = state with
            {
                Owners = state.Owners.SetItem(owner.OwnerId, account with { WithdrawnRevision = revision }),
                ActiveOwners = state.ActiveOwners - 1
            };
            state = ProjectApproaches(state, revision, true, work);
        }
        return EnrollApproaches(
            ApproachOperation.Withdraw,
            owner,
            null,
            null,
            null,
            null,
            state.Snapshot,
            state,
            work);
    }

    /// <summary>
    /// Moves every held group of a withdrawn owner to an active successor, creating one replacement
    /// reservation per group and marking each old one Transferred. When the operation id was
    /// already used, the recorded receipt is enrolled instead.
    /// </summary>
    internal MovableApproachPreparation<MovableApproachTransferReceipt> PrepareTransferApproaches(
        MovableApproachOwnerLease withdrawn,
        MovableApproachOwnerLease successor,
        Guid operationId)
    {
        RequireApproachGuard();
        MovableApproachInput.Operation(operationId);
        RequireApproachTransferOwners(withdrawn, successor);
        var existing = ExistingApproachTransfer(withdrawn, successor, operationId);
        // An identical pending transfer, with the same owner objects and operation id, returns its
        // handle. Any other current preparation throws busy.
        if (CurrentApproachPending() is { } pending)
        {
            if (pending.Kind == ApproachOperation.Transfer &&
                ReferenceEquals(pending.Owner, withdrawn) &&
                ReferenceEquals(pending.Successor, successor) &&
                pending.OperationId == operationId)
                return (MovableApproachPreparation<MovableApproachTransferReceipt>)pending.Handle;
            throw new InvalidOperationException("movable_approach_preparation_busy");
        }
        var work = new MovableApproachWork(approachLimits.MaximumPreparationWork);
        var state = approachState;
        MovableApproachTransferReceipt receipt;
        if (existing is not null)
        {
            receipt = existing;
        }
        else
        {
            work.Scan(state.GroupOrder.Length);
            var accounts = new List<ApproachGroupAccount>();
            var scannedBlocks = 0;
            // Groups are collected in GroupOrder order, so the receipt's pairs follow the order in
            // which the groups were added.
            foreach (var groupId in state.GroupOrder)
            {
                var account = state.Groups[groupId];
                // Only groups still Held whose receipt owner is the withdrawn lease object are
                // moved. Released or already transferred groups are skipped.
                if (account.Phase == MovableApproachGroupPhase.Held &&
                    ReferenceEquals(account.Receipt.Owner, withdrawn))
                {
                    accounts.Add(account);
                    scannedBlocks = checked(scannedBlocks + account.Receipt.BlockIds.Length);
                }
            }
            // A transfer with no held groups throws instead of recording an empty receipt.
            if (accounts.Count == 0)
                throw new InvalidOperationException("movable_approach_transfer_empty");
            // Four units per moved group, plus one per block, plus one: two groups with 3 and 2
            // blocks give 4*2 + 5 + 1 = 14.
            var retainedUnits = ApproachReceiptUsage(checked(4 * accounts.Count + scannedBlocks + 1));
            // Held group and active owner counts stay the same, since each held group is replaced
            // by exactly one held group.
            var revision = ApproachRevision(state.HeldGroups, state.ActiveOwners, true);
            // Native routes are captured once and reused for every group's conflict check.
            var native = CaptureApproachNativeRoutes(work);
            foreach (var account in accounts)
            {
                RequireApproachTargets(successor, account.Receipt.BlockIds, work);
                RequireApproachesHeld(state, account.Receipt, work);
                // Each group is checked with its own id, because in the live state its blocks are
                // still reserved by it.
                CheckApproachConflicts(account.Receipt.BlockIds, work, account.Receipt.GroupId, native);
            }
            work.Scan(1L + 4L * accounts.Count + scannedBlocks + state.GroupOrder.Length);
            // The capacity equals the group count and exactly one pair is added per group, which
            // MoveToImmutable below requires.
            var pairs = ImmutableArray.CreateBuilder<MovableApproachTransferPair>(accounts.Count);
            var groups = state.Groups.ToBuilder();
            var reserved = state.Reserved.ToBuilder();
            var order = state.GroupOrder.ToBuilder();
            foreach (var account in accounts)
            {
                var previous = account.Receipt;
                // The replacement gets a new group id, the successor as owner, no operation id,
                // the same blocks and reason, and a link to the previous reservation.
                var replacement = new MovableApproachReservation(this, successor,
                    Guid.NewGuid(), null, revision, previous.BlockIds, previous.Reason, previous);
                pairs.Add(new MovableApproachTransferPair(previous, replacement));
                // The previous account stays in Groups as Transferred and names its successor.
                groups[previous.GroupId] = account with
                {
                    Phase = MovableApproachGroupPhase.Transferred,
                    TransferredRevision = revision,
                    Successor = replacement
                };
                groups.Add(replacement.GroupId,
                    new ApproachGroupAccount(replacement, MovableApproachGroupPhase.Held, null, null, null));
                order.Add(replacement.GroupId);
                // Each block is repointed to the replacement group, so Reserved no longer refers
                // to the old group id.
                foreach (var block in previous.BlockIds)
                    reserved[block] = replacement.GroupId;
            }
            receipt = new MovableApproachTransferReceipt(this, withdrawn, successor,
                operationId, revision, pairs.MoveToImmutable());
            // Keying Transfers by operation id lets ExistingApproachTransfer return this receipt
            // on a replay.
            state = state with
            {
                Groups = groups.ToImmutable(),
                GroupOrder = order.ToImmutable(),
                Reserved = reserved.ToImmutable(),
                Transfers = state.Transfers.Add(operationId, receipt),
                RetainedUnits = retainedUnits
            };
            state = ProjectApproaches(state, revision, true, work);
        }
        return EnrollApproaches(
            ApproachOperation.Transfer,
            withdrawn,
            successor,
            operationId,
            null,
            receipt,
            receipt,
            state,
            work);
    }

    /// <summary>
    /// The withdrawn lease must pass the owner check with both flags false and must already carry a
    /// withdrawn revision. The successor is checked with the first flag true.
    /// </summary>
    private void RequireApproachTransferOwners(
        MovableApproachOwnerLease withdrawn,
        MovableApproachOwnerLease successor)
    {
        var retired = RequireApproachOwner(withdrawn, false, false);
        RequireApproachOwner(successor, true, false);
        if (!retired.WithdrawnRevision.HasValue)
            throw new InvalidOperationException("movable_approach_owner_not_withdrawn");
    }

    /// <summary>
    /// Returns null for an unused operation id. A reused id must name the same two lease objects,
    /// otherwise it throws a mismatch.
    /// </summary>
    private MovableApproachTransferReceipt? ExistingApproachTransfer(
        MovableApproachOwnerLease withdrawn,
        MovableApproachOwnerLease successor,
        Guid operationId)
    {
        if (!approachState.Transfers.TryGetValue(operationId, out var previous)) return null;
        if (!ReferenceEquals(previous.Withdrawn, withdrawn) ||
            !ReferenceEquals(previous.Successor, successor))
            throw new InvalidOperationException("movable_approach_operation_mismatch");
        return previous;
    }

    /// <summary>
    /// Looks up by owner id and operation id; a match must have the same reason under ordinal
    /// comparison and the same blocks, or it throws a mismatch. The receipt is returned even if its
    /// group was later released or transferred.
    /// </summary>
    private MovableApproachReservation? ExistingApproachAcquisition(
        MovableApproachOwnerLease owner,
        ImmutableArray<Guid> blocks,
        string reason,
        Guid operationId,
        MovableApproachWork work)
    {
        if (!approachState.Acquires.TryGetValue((owner.OwnerId, operationId), out var groupId))
            return null;
        var receipt = approachState.Groups[groupId].Receipt;
        if (!StringComparer.Ordinal.Equals(receipt.Reason, reason) ||
            !MovableApproachInput.Same(receipt.BlockIds, blocks, work))
            throw new InvalidOperationException("movable_approach_operation_mismatch");
        return receipt;
    }

    /// <summary>
    /// A pending record counts only while approachState is still the exact object it was built from
    /// and the route version is unchanged. Any other assignment of the state or any route change
    /// makes it stale.
    /// </summary>
    private PendingApproaches? CurrentApproachPending()
    {
        var pending = pendingApproaches;
        return pending is not null &&
               ReferenceEquals(pending.Before, approachState) &&
               pending.BeforeRouteVersion == version
            ? pending
            : null;
    }

    /// <summary>
    /// Records the single pending preparation: its kind, the state it was built from, the route
    /// version, the next state, the owners involved, the operation id, the group or transfer
    /// receipt, and the work left over for validation.
    /// </summary>
    private MovableApproachPreparation<TReceipt> EnrollApproaches<TReceipt>(
        ApproachOperation kind,
        MovableApproachOwnerLease? owner,
        MovableApproachOwnerLease? successor,
        Guid? operationId,
        MovableApproachReservation? group,
        MovableApproachTransferReceipt? transfer,
        TReceipt receipt,
        ApproachState next,
        MovableApproachWork work)
    {
        var prepared = new MovableApproachPreparation<TReceipt>(receipt, next.Snapshot);
        var pending = new PendingApproaches(
            prepared,
            kind,
            approachState,
            version,
            next,
            owner,
            successor,
            operationId,
            group,
            transfer,
            work.Remaining);
        // Assigning through the pendingApproaches property also clears pendingHeldRetirement.
        pendingApproaches = pending;
        return prepared;
    }

    /// <summary>
    /// Validates and then commits. On any exception, including a failed validation, the preparation
    /// is abandoned and the exception rethrown, so no record is left pending.
    /// </summary>
    private TReceipt FinishApproachPreparation<TReceipt>(
        MovableApproachPreparation<TReceipt> prepared)
    {
        try
        {
            ValidatePreparedApproaches(prepared);
            CommitPreparedApproaches(prepared);
            return prepared.Receipt;
        }
        catch
        {
            AbandonPreparedApproaches(prepared);
            throw;
        }
    }

    internal void ValidatePreparedApproaches<TReceipt>(
        MovableApproachPreparation<TReceipt> prepared)
    {
        RequireApproachGuard();
        // The handle must be the current pending record's own object, otherwise it counts as
        // stale.
        if (CurrentApproachPending() is not { } pending ||
            !ReferenceEquals(pending.Handle, prepared))
            throw new InvalidOperationException("movable_approach_preparation_stale");
        // Validation may spend only what preparation left of its budget.
        var work = new MovableApproachWork(pending.ValidationWork);
        switch (pending.Kind)
        {
            case ApproachOperation.Open:
                RequireApproachAdmission();
                work.Scan(3L);
                // The lease must come from this runtime and scope, and the next state must record
                // it under both its owner id and its attempt key.
                if (!ReferenceEquals(pending.Owner.Source, this) ||
                    pending.Owner.Scope != approachScope ||
                    !pending.After.Owners.TryGetValue(pending.Owner.OwnerId, out var account) ||
                    !ReferenceEquals(account.Lease, pending.Owner) ||
                    !pending.After.OwnerKeys.TryGetValue(
                        (pending.Owner.Binding.AttemptId, pending.Owner.Binding.AttemptGeneration),
                        out var key) ||
                    key != pending.Owner.OwnerId)
                    throw new InvalidOperationException("movable_approach_owner_invalid");
                // Catches a replayed open whose existing owner has since been withdrawn.
                if (account.WithdrawnRevision.HasValue)
                    throw new InvalidOperationException("movable_approach_owner_withdrawn");
                break;
            case ApproachOperation.Acquire:
                RequireApproachOwner(pending.Owner, true, false);
                RequireApproachesHeld(pending.After, pending.Group!, work);
                CheckApproachConflicts(pending.Group!.BlockIds, work, pending.Group.GroupId);
                break;
            case ApproachOperation.Transfer:
                RequireApproachTransferOwners(pending.Owner, pending.Successor!);
                var native = CaptureApproachNativeRoutes(work);
                work.Scan(pending.Transfer!.Pairs.Length);
                foreach (var pair in pending.Transfer.Pairs)
                {
                    RequireApproachesHeld(pending.After, pair.Replacement, work);
                    // On a replay the live state already maps the blocks to the replacement;
                    // otherwise they still belong to the previous group. The id passed is
                    // whichever group currently reserves them.
                    CheckApproachConflicts(pair.Replacement.BlockIds, work,
                        ReferenceEquals(pending.Before, pending.After)
                            ? pair.Replacement.GroupId
                            : pair.Previous.GroupId,
                        native);
                }
                break;
            case ApproachOperation.Release:
            case ApproachOperation.RetiredRelease:
                var retired = pending.Kind == ApproachOperation.RetiredRelease;
                RequireApproachOwner(pending.Owner, !retired, retired);
                RequireApproachGroup(pending.Owner, pending.Group!);
                if (pending.After.Groups[pending.Group!.GroupId].Phase !=
                    MovableApproachGroupPhase.Released)
                    throw new InvalidOperationException("movable_approach_group_not_held");
                break;
            case ApproachOperation.Withdraw:
                RequireApproachOwner(pending.Owner, false, false);
                if (!pending.After.Owners[pending.Owner.OwnerId].WithdrawnRevision.HasValue)
                    throw new InvalidOperationException("movable_approach_owner_not_withdrawn");
                break;
            default:
                throw new InvalidOperationException("movable_approach_preparation_stale");
        }
    }

    /// <summary>
    /// Assigns the pending next state and ignores its argument, so it must follow a successful
    /// ValidatePreparedApproaches for the same handle.
    /// </summary>
    internal void CommitPreparedApproaches<TReceipt>(
        MovableApproachPreparation<TReceipt> prepared) => AssignApproaches(pendingApproaches!.After);

    internal void AbandonPreparedApproaches<TReceipt>(
        MovableApproachPreparation<TReceipt> prepared)
    {
        RequireApproachGuard();
        // Clears the pending record only when it belongs to this preparation, so abandoning an old
        // handle leaves a newer preparation in place.
        if (pendingApproaches?.Handle == prepared) pendingApproaches = null;
    }
}
