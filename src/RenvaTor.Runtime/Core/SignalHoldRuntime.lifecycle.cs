/*
 * Prepares lifecycle changes in two steps for callers that already hold the gate. A Prepare method
 * builds a candidate with the shared builders, records it with an intent as the single pending
 * operation, and returns a handle. ValidatePreparedLifecycle rechecks the candidate, and
 * CommitPreparedLifecycle or AbandonPreparedLifecycle ends it. A repeated prepare with an equal
 * intent while state is unchanged returns the same handle. Opening and transferring refuse to
 * displace another pending candidate, while release, withdrawal and retirement replace it.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Planned, guard-verified lifecycle changes. A prepared intent is retained
/// until it is committed or abandoned, and retired cleanup is bookkeeping-only
/// beneath its explicit owner binding.
/// </summary>
internal sealed partial class SignalHoldRuntime
{
    internal SignalHoldPreparation<SignalHoldOwnerLease> PrepareOpenOwner(
        SignalHoldOwnerBinding binding)
    {
        // The guard is checked first, so every check below reads state that cannot change before
        // enrollment.
        RequireLifecycleGuard();
        ValidateBinding(binding);
        RequireActive();
        var intent = new LifecycleIntent(
            LifecycleKind.OpenOwner, Binding: binding);
        // A pending open with an equal binding is returned as is, so one prepared open yields one
        // lease; any other pending candidate throws busy.
        var existing = MatchingLifecycle<SignalHoldOwnerLease>(intent, false);
        if (existing is not null) return existing;
        var (owner, next) = BuildOwner(binding);
        return EnrollLifecycle(intent, owner, next);
    }

    internal SignalHoldPreparation<SignalHoldSnapshot> PrepareReleaseProtection(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldToken> exactTokens)
    {
        RequireLifecycleGuard();
        // Withdrawn owners may release. Tokens are checked and put in identity order, so intent
        // matching does not depend on the caller's order.
        RequireOwner(owner, false);
        var canonical = CanonicalReleaseTokens(owner, exactTokens);
        var intent = new LifecycleIntent(
            LifecycleKind.Release, owner, Tokens: canonical);
        var existing = MatchingLifecycle<SignalHoldSnapshot>(intent, true);
        if (existing is not null) return existing;
        // If every token is already released, the candidate is the current state and committing it
        // changes nothing.
        var next = BuildRelease(canonical, false);
        return EnrollLifecycle(intent, next.Snapshot, next);
    }

    internal SignalHoldPreparation<SignalHoldSnapshot> PrepareWithdrawOwner(
        SignalHoldOwnerLease owner)
    {
        RequireLifecycleGuard();
        RequireOwner(owner, false);
        var intent = new LifecycleIntent(
            LifecycleKind.WithdrawOwner, Owner: owner);
        var existing = MatchingLifecycle<SignalHoldSnapshot>(intent, true);
        if (existing is not null) return existing;
        // Withdrawing an already withdrawn owner enrolls the unchanged state.
        var next = BuildWithdrawal(owner);
        return EnrollLifecycle(intent, next.Snapshot, next);
    }

    internal SignalHoldPreparation<
        ImmutableArray<SignalHoldToken>> PrepareTransferProtection(
        SignalHoldOwnerLease withdrawn,
        SignalHoldOwnerLease successor,
        Guid operationId)
    {
        RequireLifecycleGuard();
        ValidateOperation(operationId);
        RequireTransferOwners(withdrawn, successor);
        // An identity already committed with other owners throws here, before the busy check.
        var existing = ExistingTransfer(withdrawn, successor, operationId);
        var intent = new LifecycleIntent(
            LifecycleKind.Transfer,
            withdrawn,
            successor,
            operationId);
        var matching = MatchingLifecycle<
            ImmutableArray<SignalHoldToken>>(intent, false);
        if (matching is not null) return matching;
        // Replay: the earlier replacements must still be active and Held by the successor, and the
        // enrolled candidate is the unchanged state.
        if (existing is not null)
        {
            RequireHeldTransferTokens(
                existing.Tokens, successor, state);
            return EnrollLifecycle(
                intent, existing.Tokens, state);
        }
        var (tokens, next) = BuildTransfer(withdrawn, successor, operationId);
        return EnrollLifecycle(intent, tokens, next);
    }

    internal SignalHoldPreparation<SignalHoldSnapshot> PrepareRetirement()
    {
        RequireLifecycleGuard();
        var intent = new LifecycleIntent(LifecycleKind.Retire);
        // Preparing retirement on a retired runtime enrolls the unchanged state.
        var existing = MatchingLifecycle<SignalHoldSnapshot>(intent, true);
        if (existing is not null) return existing;
        var retired = BuildRetirement();
        return EnrollLifecycle(intent, retired.Snapshot, retired);
    }

    /// <summary>
    /// Plans bookkeeping-only release beneath an explicitly supplied retired
    /// binding. It never authorizes a new use of that owner.
    /// </summary>
    internal SignalHoldPreparation<SignalHoldSnapshot>
        PrepareRetiredBookkeepingRelease(
            SignalHoldOwnerLease owner,
            ImmutableArray<SignalHoldToken> exactTokens)
    {
        RequireLifecycleGuard();
        // Requires a retired runtime; the owner lease is used only to match the tokens issued to
        // it.
        RequireRetiredOwner(owner);
        var canonical = CanonicalReleaseTokens(owner, exactTokens);
        var intent = new LifecycleIntent(
            LifecycleKind.RetiredRelease, owner, Tokens: canonical);
        var existing = MatchingLifecycle<SignalHoldSnapshot>(intent, true);
        if (existing is not null) return existing;
        // A retired release reserves no owner or retirement credits.
        var next = BuildRelease(canonical, true);
        return EnrollLifecycle(intent, next.Snapshot, next);
    }

    internal SignalHoldSnapshot ReleaseProtection(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldToken> exactTokens)
    {
        lock (gate)
        {
            // Applies the same checks as the prepared path but commits at once; a real change also
            // clears any pending candidate.
            RequireOwner(owner, false);
            var canonical = CanonicalReleaseTokens(owner, exactTokens);
            var next = BuildRelease(canonical, false);
            if (!ReferenceEquals(next, state)) AssignCommittedState(next);
            return next.Snapshot;
        }
    }

    internal SignalHoldSnapshot ReleaseRetiredBookkeeping(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldToken> exactTokens)
    {
        lock (gate)
        {
            RequireRetiredOwner(owner);
            var canonical = CanonicalReleaseTokens(owner, exactTokens);
            var next = BuildRelease(canonical, true);
            if (!ReferenceEquals(next, state)) AssignCommittedState(next);
            return next.Snapshot;
        }
    }

    internal void ValidatePreparedLifecycle<TReceipt>(
        SignalHoldPreparation<TReceipt> prepared)
    {
        RequireLifecycleGuard();
        var pending = pendingOperation;
        // The handle must be the pending lifecycle candidate, built from the current state, with
        // its snapshot unchanged.
        if (pending?.Intent is null
            || !ReferenceEquals(pending.Handle, prepared)
            || !ReferenceEquals(pending.Before, state)
            || !ReferenceEquals(prepared.Snapshot, pending.After.Snapshot))
        {
            throw new InvalidOperationException(
                "signal_hold_lifecycle_preparation_stale");
        }
        // The full candidate checks run again at validation.
        ValidateLifecycleCandidate(pending);
    }

    /// <summary>
    /// Assigns the pending candidate, which publishes its snapshot and clears the slot.
    /// </summary>
    internal void CommitPreparedLifecycle<TReceipt>(
        SignalHoldPreparation<TReceipt> prepared) =>
        AssignCommittedState(pendingOperation!.After);

    internal void AbandonPreparedLifecycle<TReceipt>(
        SignalHoldPreparation<TReceipt> prepared)
    {
        RequireLifecycleGuard();
        // Clears only its own candidate; a stale handle leaves another caller's pending operation
        // alone.
        if (pendingOperation is not null
            && ReferenceEquals(pendingOperation.Handle, prepared))
        {
            pendingOperation = null;
        }
    }

    private SignalHoldPreparation<TReceipt>? MatchingLifecycle<TReceipt>(
        LifecycleIntent intent, bool terminal)
    {
        var pending = pendingOperation;
        if (pending is null) return null;
        // A match needs no commit since preparation, the same receipt type and an equal intent; a
        // pending batch candidate never matches.
        if (ReferenceEquals(pending.Before, state)
            && pending.Handle is SignalHoldPreparation<TReceipt> prior
            && pending.Intent is { } priorIntent
            && SameLifecycleIntent(priorIntent, intent))
        {
            return prior;
        }
        // Open and transfer refuse while another candidate is pending; terminal kinds get null and
        // go on to replace it.
        if (!terminal)
        {
            throw new InvalidOperationException(
                "signal_hold_lifecycle_preparation_busy");
        }
        return null;
    }

    private SignalHoldPreparation<TReceipt> EnrollLifecycle<TReceipt>(
        LifecycleIntent intent, TReceipt receipt, State after)
    {
        var prepared = new SignalHoldPreparation<TReceipt>(
            receipt, after.Snapshot);
        // Before is captured as the current state, which later validation compares by reference.
        var pending = new PendingOperation(
            prepared, state, after, intent);
        // The candidate is validated before it is stored, so one that fails never becomes pending
        // and any earlier pending one stays.
        ValidateLifecycleCandidate(pending);
        pendingOperation = pending;
        return prepared;
    }

    private static bool SameLifecycleIntent(
        LifecycleIntent left,
        LifecycleIntent right)
    {
        // Owners and successors compare by reference, so only the same lease objects match.
        if (left.Kind != right.Kind
            || !ReferenceEquals(left.Owner, right.Owner)
            || !ReferenceEquals(left.Successor, right.Successor)
            || left.OperationId != right.OperationId) return false;
        // Opening compares bindings by value, with the signal sets compared as sets.
        if (left.Kind == LifecycleKind.OpenOwner)
        {
            var a = left.Binding!;
            var b = right.Binding!;
            return a.PrincipalId == b.PrincipalId
                && a.AssignmentId == b.AssignmentId
                && a.AssignmentGeneration == b.AssignmentGeneration
                && a.TerritoryId == b.TerritoryId
                && a.DelegationGeneration == b.DelegationGeneration
                && a.SignalNodeIds.SetEquals(b.SignalNodeIds);
        }
        // Withdrawal, transfer and retirement are fully identified by kind, owners and operation
        // identity.
        if (left.Kind is not LifecycleKind.Release
            and not LifecycleKind.RetiredRelease) return true;
        // Release kinds compare the canonical token lists position by position, by reference.
        if (left.Tokens.Length != right.Tokens.Length) return false;
        for (var index = 0; index < left.Tokens.Length; index++)
        {
            if (!ReferenceEquals(left.Tokens[index],
                right.Tokens[index])) return false;
        }
        return true;
    }

    private ImmutableArray<SignalHoldToken> CanonicalReleaseTokens(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldToken> tokens)
    {
        // Default or empty lists are refused, as are lists over the batch maximum.
        if (tokens.IsDefaultOrEmpty
            || tokens.Length > MaximumBatchTargets)
        {
            throw new InvalidDataException(
                "signal_hold_release_targets_invalid");
        }
        HashSet<Guid> seen = [];
        foreach (var token in tokens)
        {
            // Null entries and repeated token identities are refused.
            if (token is null || !seen.Add(token.TokenId))
            {
                throw new InvalidDataException(
                    "signal_hold_release_targets_invalid");
            }
            RequireToken(owner, token);
            // A transferred token cannot be released by its old owner, because its protection
            // continues in the successor's replacement.
            if (state.TokenLifetimes[token.TokenId].Disposition
                == SignalHoldTokenDisposition.Transferred)
            {
                throw new InvalidOperationException(
                    "signal_hold_token_transferred");
            }
        }
        // Identity order makes the same set of tokens produce the same intent whatever the input
        // order.
        return [.. tokens.OrderBy(token => token.TokenId)];
    }

    private void RequireLifecycleGuard()
    {
        if (!Monitor.IsEntered(gate))
        {
            throw new InvalidOperationException(
                "signal_hold_lifecycle_guard_required");
        }
    }

    private void ValidateLifecycleCandidate(PendingOperation pending)
    {
        var intent = pending.Intent!;
        var after = pending.After;
        // Common checks: the candidate must be built from the current state, and its snapshot must
        // be bound to this runtime, epoch and scope and share the candidate's lifetime
        // dictionaries. When anything changes, the revision must be exactly one past the current
        // one, so current 41 needs 42.
        if (intent is null
            || !ReferenceEquals(pending.Before, state)
            || !ReferenceEquals(after.Snapshot.Source, this)
            || after.Snapshot.RuntimeEpoch != runtimeEpoch
            || !ReferenceEquals(after.Snapshot.Scope, scope)
            || !ReferenceEquals(
                after.Snapshot.OwnerLifetimes, after.OwnerLifetimes)
            || !ReferenceEquals(
                after.Snapshot.TokenLifetimes, after.TokenLifetimes)
            || (!ReferenceEquals(after, state)
                && (state.Snapshot.Revision == long.MaxValue
                    || after.Snapshot.Revision
                        != state.Snapshot.Revision + 1)))
        {
            throw new InvalidOperationException(
                "signal_hold_lifecycle_preparation_stale");
        }
        // The candidate's revision credits are rechecked before the kind-specific rules.
        RequireCredits(after);
        switch (intent.Kind)
        {
            case LifecycleKind.OpenOwner:
                // The new lease must belong to this runtime and carry the intent's binding object.
                // It must be unknown in current state and active in the candidate, with an
                // enrolled revision equal to the candidate's revision.
                RequireActive();
                if (pending.Handle is not SignalHoldPreparation<
                    SignalHoldOwnerLease> openPreparation
                    || !ReferenceEquals(
                        openPreparation.Receipt.Source, this)
                    || !ReferenceEquals(
                        openPreparation.Receipt.Binding, intent.Binding)
                    || !after.Snapshot.Active
                    || state.Owners.ContainsKey(
                        openPreparation.Receipt.OwnerId)
                    || !after.Owners.TryGetValue(
                        openPreparation.Receipt.OwnerId,
                        out var preparedOwner)
                    || !ReferenceEquals(preparedOwner, openPreparation.Receipt)
                    || !after.ActiveOwners.Contains(
                        preparedOwner.OwnerId)
                    || after.OwnerLifetimes[preparedOwner.OwnerId]
                        .EnrolledRevision != after.Snapshot.Revision)
                {
                    throw new InvalidOperationException(
                        "signal_hold_lifecycle_preparation_stale");
                }
                break;
            case LifecycleKind.Release:
                // Release keeps the owner known but allows it to be withdrawn, and the receipt
                // must be the candidate's snapshot.
                RequireOwner(intent.Owner!, false);
                RequireSnapshotReceipt(pending);
                ValidateReleaseCandidate(intent, after, false);
                break;
            case LifecycleKind.RetiredRelease:
                RequireRetiredOwner(intent.Owner!);
                RequireSnapshotReceipt(pending);
                ValidateReleaseCandidate(intent, after, true);
                break;
            case LifecycleKind.WithdrawOwner:
                RequireOwner(intent.Owner!, false);
                RequireSnapshotReceipt(pending);
                // Passes only if the candidate is active and the owner is inactive with a
                // withdrawn revision recorded; anything else is stale.
                if (after.Snapshot.Active
                    && !after.ActiveOwners.Contains(intent.Owner!.OwnerId)
                    && after.OwnerLifetimes[intent.Owner!.OwnerId]
                        .WithdrawnRevision.HasValue)
                {
                }
                else throw new InvalidOperationException(
                    "signal_hold_lifecycle_preparation_stale");
                break;
            case LifecycleKind.Transfer:
                // After the owners are rechecked, the candidate must hold a transfer receipt for
                // this identity. The receipt must have the same two leases and the very array
                // handed out as the receipt.
                RequireTransferOwners(
                    intent.Owner!, intent.Successor!);
                if (pending.Handle is not SignalHoldPreparation<
                    ImmutableArray<SignalHoldToken>> transferPreparation
                    || !after.Snapshot.Active
                    || !after.Transfers.TryGetValue(
                        intent.OperationId, out var preparedTransfer)
                    || !ReferenceEquals(
                        preparedTransfer.Source, intent.Owner!)
                    || !ReferenceEquals(
                        preparedTransfer.Successor, intent.Successor!)
                    || !preparedTransfer.Tokens.Equals(
                        transferPreparation.Receipt))
                {
                    throw new InvalidOperationException(
                        "signal_hold_lifecycle_preparation_stale");
                }
                // Every replacement must be active and Held by the successor in the candidate.
                RequireHeldTransferTokens(
                    preparedTransfer.Tokens, intent.Successor!, after);
                break;
            case LifecycleKind.Retire:
                // Retirement may only clear owners and deactivate the snapshot; the token and
                // lifetime collections must be the same objects as in the current state.
                RequireSnapshotReceipt(pending);
                if (after.Snapshot.Active
                    || !after.ActiveOwners.IsEmpty
                    || !ReferenceEquals(after.ActiveTokens, state.ActiveTokens)
                    || !ReferenceEquals(after.TokenLifetimes, state.TokenLifetimes)
                    || !ReferenceEquals(after.OwnerLifetimes, state.OwnerLifetimes))
                {
                    throw new InvalidOperationException(
                        "signal_hold_lifecycle_preparation_stale");
                }
                break;
            // Any other kind is treated as stale.
            default:
                throw new InvalidOperationException(
                    "signal_hold_lifecycle_preparation_stale");
        }
    }

    private static void RequireSnapshotReceipt(
        PendingOperation pending)
    {
        // Kinds that return a snapshot must hand out exactly the candidate's snapshot object.
        if (pending.Handle is not SignalHoldPreparation<SignalHoldSnapshot>
                preparation
            || !ReferenceEquals(preparation.Receipt, pending.After.Snapshot))
        {
            throw new InvalidOperationException(
                "signal_hold_lifecycle_preparation_stale");
        }
    }

    private void ValidateReleaseCandidate(
        LifecycleIntent intent, State after, bool retired)
    {
        // An ordinary release needs an active candidate, and a retired release an inactive one.
        if (after.Snapshot.Active == retired)
        {
            throw new InvalidOperationException(
                "signal_hold_lifecycle_preparation_stale");
        }
        foreach (var token in intent.Tokens)
        {
            RequireToken(intent.Owner!, token);
            // The token's lifecycle before the change, taken from the current state.
            var before = state.TokenLifetimes[token.TokenId];
            if (before.Disposition == SignalHoldTokenDisposition.Transferred)
            {
                throw new InvalidOperationException(
                    "signal_hold_token_transferred");
            }
            var lifecycle = after.TokenLifetimes[token.TokenId];
            // Each token must end inactive and Released. It may already have been released, with
            // its record untouched, or have gone from Held to Released at this revision with the
            // matching retirement flag. A token held since revision 5 and released in candidate
            // revision 9 must show TerminalRevision 9.
            var inactive = !after.ActiveTokens.Contains(token.TokenId)
                && lifecycle.Disposition == SignalHoldTokenDisposition.Released;
            var alreadyReleased = before.Disposition
                    == SignalHoldTokenDisposition.Released
                && ReferenceEquals(before, lifecycle);
            var exactTerminal = before.Disposition
                    == SignalHoldTokenDisposition.Held
                && lifecycle.TerminalRevision == after.Snapshot.Revision
                && lifecycle.ReleasedAfterRetirement == retired;
            if (!inactive || (!alreadyReleased && !exactTerminal))
            {
                throw new InvalidOperationException(
                    "signal_hold_lifecycle_preparation_stale");
            }
        }
    }

    private void RequireHeldTransferTokens(
        ImmutableArray<SignalHoldToken> tokens,
        SignalHoldOwnerLease owner,
        State after)
    {
        foreach (var token in tokens)
        {
            // Each token must belong to this runtime, be issued to the given owner and be stored
            // as this instance, and must still be active and Held in the given state.
            if (!ReferenceEquals(token.Source, this)
                || !ReferenceEquals(token.Owner, owner)
                || !after.Tokens.TryGetValue(token.TokenId, out var current)
                || !ReferenceEquals(token, current)
                || !after.ActiveTokens.Contains(token.TokenId)
                || after.TokenLifetimes[token.TokenId].Disposition
                    != SignalHoldTokenDisposition.Held)
            {
                throw new InvalidOperationException(
                    "signal_hold_transfer_not_active");
            }
        }
    }
}
