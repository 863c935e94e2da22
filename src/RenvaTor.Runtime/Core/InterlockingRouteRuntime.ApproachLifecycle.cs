/*
 * Handles opening owners and acquiring, releasing, withdrawing and transferring their approach
 * reservations, each under the gate lock. Each entry point checks its input and returns the
 * earlier result when a request is replayed. Otherwise a Prepare method builds a pending next
 * state, and FinishApproachPreparation validates and commits it, abandoning it if any step throws.
 * OpenApproachOwner is the exception and assigns the built state directly. UseApproachGuard lets
 * callers run their own prepare, validate and commit sequence inside the same lock.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    /// <summary>
    /// Returns the lease already enrolled when an owner exists for the binding's attempt id and
    /// generation, so a repeated open with an identical binding is idempotent.
    /// </summary>
    internal MovableApproachOwnerLease OpenApproachOwner(MovableApproachOwnerBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var work = new MovableApproachWork(approachLimits.MaximumPreparationWork);
        lock (gate)
        {
            var existing = ValidateApproachEnrollmentBinding(binding, work);
            if (existing is not null)
                return existing;
            var enrollment = BuildApproachEnrollment(binding, work);
            var state = enrollment.State;
            var lease = enrollment.Lease;
            // The built state is assigned without a pending record or validation, unlike
            // PrepareOpenApproachOwner.
            AssignApproaches(state);
            return lease;
        }
    }

    internal MovableApproachPreparation<MovableApproachOwnerLease> PrepareOpenApproachOwner(
        MovableApproachOwnerBinding binding)
    {
        RequireApproachGuard();
        ArgumentNullException.ThrowIfNull(binding);
        var work = new MovableApproachWork(approachLimits.MaximumPreparationWork);
        var existing = ValidateApproachEnrollmentBinding(binding, work);
        // Only one preparation can be current. An identical open returns the same handle, while
        // any other request fails as busy until that preparation is committed or abandoned.
        if (CurrentApproachPending() is { } pending)
        {
            if (pending.Kind == ApproachOperation.Open &&
                pending.Owner.Binding.AttemptId == binding.AttemptId &&
                pending.Owner.Binding.AttemptGeneration == binding.AttemptGeneration &&
                pending.Owner.Binding.DeviceNodeId == binding.DeviceNodeId &&
                MovableApproachInput.Same(
                    pending.Owner.Binding.PermittedBlockIds,
                    binding.PermittedBlockIds,
                    work))
                return (MovableApproachPreparation<MovableApproachOwnerLease>)pending.Handle;
            throw new InvalidOperationException("movable_approach_preparation_busy");
        }
        // For a replayed binding the current state is enrolled unchanged, so committing it leaves
        // the owner set as it is.
        var enrollment = existing is null
            ? BuildApproachEnrollment(binding, work)
            : (State: approachState, Lease: existing);
        return EnrollApproaches(
            ApproachOperation.Open,
            enrollment.Lease,
            null,
            null,
            null,
            null,
            enrollment.Lease,
            enrollment.State,
            work);
    }

    /// <summary>
    /// Returns null when no owner has this attempt id and generation, and the existing lease when
    /// device node and permitted blocks match. Any other difference throws a binding mismatch.
    /// </summary>
    private MovableApproachOwnerLease? ValidateApproachEnrollmentBinding(
        MovableApproachOwnerBinding binding,
        MovableApproachWork work)
    {
        RequireApproachAdmission();
        // Charges one unit for the key lookup plus one per permitted block.
        work.Scan(1L + binding.PermittedBlockIds.Length);
        foreach (var block in binding.PermittedBlockIds)
        {
            if (!approachBlockRoutes.ContainsKey(block))
                throw new InvalidDataException("movable_approach_input_invalid");
        }
        var key = (binding.AttemptId, binding.AttemptGeneration);
        if (!approachState.OwnerKeys.TryGetValue(key, out var ownerId))
            return null;
        var owner = approachState.Owners[ownerId].Lease;
        if (owner.Binding.DeviceNodeId != binding.DeviceNodeId ||
            !MovableApproachInput.Same(
                owner.Binding.PermittedBlockIds,
                binding.PermittedBlockIds,
                work))
            throw new InvalidOperationException("movable_approach_owner_binding_mismatch");
        return owner;
    }

    private (InterlockingRouteRuntime.ApproachState State, MovableApproachOwnerLease Lease)
        BuildApproachEnrollment(
            MovableApproachOwnerBinding binding,
            MovableApproachWork work)
    {
        // Withdrawal in this code only marks an owner account and never removes it, so withdrawn
        // owners still count toward MaximumOwners.
        if (approachState.Owners.Count >= approachLimits.MaximumOwners)
            throw new InvalidOperationException("movable_approach_owner_capacity");
        // One retained unit for the owner plus one per permitted block, so three blocks give 4.
        // The checked arithmetic throws on overflow instead of wrapping.
        var retainedUnits = ApproachReceiptUsage(checked(1 + binding.PermittedBlockIds.Length));
        var revision = ApproachRevision(approachState.HeldGroups, approachState.ActiveOwners + 1, true);
        work.Scan(3L + approachState.OwnerOrder.Length);
        var lease = new MovableApproachOwnerLease(this, Guid.NewGuid(), approachScope, binding);
        var state = approachState with
        {
            Owners = approachState.Owners.Add(lease.OwnerId,
                new ApproachOwnerAccount(lease, null)),
            OwnerKeys = approachState.OwnerKeys.Add(
                (binding.AttemptId, binding.AttemptGeneration), lease.OwnerId),
            OwnerOrder = approachState.OwnerOrder.Add(lease.OwnerId),
            ActiveOwners = approachState.ActiveOwners + 1,
            RetainedUnits = retainedUnits
        };
        return (ProjectApproaches(state, revision, true, work), lease);
    }

    /// <summary>
    /// Operation id, reason and block canonicalisation are checked before taking the lock, since
    /// these checks read no shared state.
    /// </summary>
    internal MovableApproachReservation AcquireApproaches(
        MovableApproachOwnerLease owner,
        ImmutableArray<Guid> blocks,
        string reason,
        Guid operationId)
    {
        var work = new MovableApproachWork(approachLimits.MaximumPreparationWork);
        MovableApproachInput.Operation(operationId);
        MovableApproachInput.Reason(reason);
        var canonical = MovableApproachInput.CanonicalBlocks(blocks, work);
        lock (gate)
        {
            RequireApproachOwner(owner, true, false);
            RequireApproachTargets(owner, canonical, work);
            // A second call with the same owner and operation id returns the first reservation. A
            // different reason or block set under that id throws a mismatch instead.
            if (ExistingApproachAcquisition(owner, canonical, reason, operationId, work) is { } existing)
                return existing;
            return FinishApproachPreparation(
                PrepareApproachAcquisition(owner, canonical, reason, operationId, work));
        }
    }

    internal MovableApproachReleaseReceipt ReleaseApproaches(
        MovableApproachOwnerLease owner,
        MovableApproachReservation group)
    {
        lock (gate)
        {
            RequireApproachOwner(owner, true, false);
            var account = RequireApproachGroup(owner, group);
            // Once a group has a release receipt, later calls return that receipt instead of
            // releasing again.
            if (account.Release is not null)
                return account.Release;
            return FinishApproachPreparation(PrepareApproachRelease(owner, group, false));
        }
    }

    /// <summary>
    /// Differs from ReleaseApproaches only in passing the retired flag. That flag reverses the
    /// RequireApproachOwner flags and selects the RetiredRelease operation in
    /// PrepareApproachRelease.
    /// </summary>
    internal MovableApproachReleaseReceipt ReleaseRetiredApproachBookkeeping(
        MovableApproachOwnerLease owner,
        MovableApproachReservation group)
    {
        lock (gate)
        {
            RequireApproachOwner(owner, false, true);
            var account = RequireApproachGroup(owner, group);
            if (account.Release is not null)
                return account.Release;
            return FinishApproachPreparation(PrepareApproachRelease(owner, group, true));
        }
    }

    internal MovableApproachSnapshot WithdrawApproachOwner(MovableApproachOwnerLease owner)
    {
        lock (gate)
        {
            // Withdrawing an already withdrawn owner returns the current snapshot without creating
            // a new revision.
            if (RequireApproachOwner(owner, false, false).WithdrawnRevision.HasValue)
                return approachState.Snapshot;
            return FinishApproachPreparation(PrepareWithdrawApproachOwner(owner));
        }
    }

    internal MovableApproachTransferReceipt TransferApproaches(
        MovableApproachOwnerLease withdrawn,
        MovableApproachOwnerLease successor,
        Guid operationId)
    {
        MovableApproachInput.Operation(operationId);
        lock (gate)
        {
            RequireApproachTransferOwners(withdrawn, successor);
            // Replaying a transfer with the same operation id returns the first receipt, provided
            // both owners are the same lease objects.
            if (ExistingApproachTransfer(withdrawn, successor, operationId) is { } existing)
                return existing;
            return FinishApproachPreparation(
                PrepareTransferApproaches(withdrawn, successor, operationId));
        }
    }

    /// <summary>
    /// Holds gate for the whole callback, so a caller's prepare, validate and commit or abandon
    /// calls see no change from the other locked entry points in between.
    /// </summary>
    internal T UseApproachGuard<T>(Func<T> prepareValidateAndCommit)
    {
        ArgumentNullException.ThrowIfNull(prepareValidateAndCommit);
        lock (gate)
        {
            return prepareValidateAndCommit();
        }
    }
}
