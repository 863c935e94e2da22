/*
 * Builds candidate States for opening, withdrawing, retiring, releasing and transferring from the
 * current state without assigning them. Direct operations commit the result at once, while
 * prepared operations hold it as pending. Each builder takes its revision from NextRevision, which
 * keeps enough revisions in reserve for every later terminal change, and finishes through
 * PrepareState, which derives the snapshot of active claims. Withdrawal, retirement and release
 * return the current State object unchanged when there is nothing to do, and callers detect that
 * by reference. AssignCommittedState is where the committed state changes, and it clears any
 * pending candidate.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;

namespace RenvaTor.Runtime.Core;

/// <summary>Candidate state construction shared by direct and prepared paths.</summary>
internal sealed partial class SignalHoldRuntime
{
    /// <summary>
    /// Owner capacity counts every owner ever opened, withdrawn ones included, because their leases
    /// stay in Owners.
    /// </summary>
    private (SignalHoldOwnerLease Owner, State State) BuildOwner(
        SignalHoldOwnerBinding binding)
    {
        if (state.Owners.Count >= limits.MaximumOwners)
        {
            throw new InvalidOperationException(
                "Signal hold owner receipt capacity is exhausted.");
        }
        // Credits include the new owner, which needs one revision reserved for its withdrawal.
        var revision = NextRevision(state.ActiveTokens.Count, state.ActiveOwners.Count + 1);
        var owner = new SignalHoldOwnerLease(this, Guid.NewGuid(), binding);
        var next = state with
        {
            Owners = state.Owners.Add(owner.OwnerId, owner),
            ActiveOwners = state.ActiveOwners.Add(owner.OwnerId),
            OwnerLifetimes = state.OwnerLifetimes.Add(
                owner.OwnerId,
                new SignalHoldOwnerLifecycle(owner.OwnerId, revision))
        };
        return (owner, PrepareState(next, revision));
    }

    private State BuildWithdrawal(SignalHoldOwnerLease owner)
    {
        // Withdrawing an inactive owner returns the same State object, which callers treat as no
        // change.
        if (!state.ActiveOwners.Contains(owner.OwnerId)) return state;
        // With one fewer active owner, one fewer revision stays reserved.
        var revision = NextRevision(state.ActiveTokens.Count, state.ActiveOwners.Count - 1);
        // The owner stays in Owners so its tokens can still be released or transferred; only its
        // activity and lifecycle record change.
        return PrepareState(state with
        {
            ActiveOwners = state.ActiveOwners.Remove(owner.OwnerId),
            OwnerLifetimes = state.OwnerLifetimes.SetItem(
                owner.OwnerId,
                state.OwnerLifetimes[owner.OwnerId] with
                {
                    WithdrawnRevision = revision
                })
        }, revision);
    }

    private State BuildRetirement()
    {
        // Already retired: no change.
        if (!state.Snapshot.Active) return state;
        // A retired runtime reserves revisions only for releasing the tokens still active; owner
        // and retirement credits drop to zero.
        var revision = NextRevision(state.ActiveTokens.Count, 0, false);
        // Tokens stay active through retirement. Only the active owner set is cleared, and the
        // snapshot is marked inactive.
        return PrepareState(state with
        {
            ActiveOwners = ImmutableHashSet<Guid>.Empty
        }, revision, false);
    }

    private State BuildRelease(
        ImmutableArray<SignalHoldToken> tokens,
        bool retired)
    {
        // Only requested tokens that are still active count. If none are, the same State object is
        // returned.
        var released = tokens.Count(token =>
            state.ActiveTokens.Contains(token.TokenId));
        if (released == 0) return state;
        // Retired cleanup consumes the credits already reserved for its
        // tokens; no owner credits remain after retirement.
        var revision = NextRevision(
            state.ActiveTokens.Count - released,
            state.ActiveOwners.Count,
            !retired);
        // The credits passed above describe the state after release. For an active runtime with 4
        // active tokens and 2 owners releasing 1, that is 3 + 2 + 1 = 6 reserved revisions.
        var activeTokens = state.ActiveTokens;
        var lifetimes = state.TokenLifetimes;
        foreach (var token in tokens)
        {
            // Tokens already released are skipped so their lifecycle records stay untouched, which
            // release validation checks by reference.
            if (!activeTokens.Contains(token.TokenId)) continue;
            activeTokens = activeTokens.Remove(token.TokenId);
            // The record keeps the token's history, marking it Released at this revision and
            // noting whether release came after retirement.
            lifetimes = lifetimes.SetItem(
                token.TokenId,
                lifetimes[token.TokenId] with
                {
                    Disposition = SignalHoldTokenDisposition.Released,
                    TerminalRevision = revision,
                    ReleasedAfterRetirement = retired
                });
        }
        return PrepareState(state with
        {
            ActiveTokens = activeTokens,
            TokenLifetimes = lifetimes
        }, revision, !retired);
    }

    private (ImmutableArray<SignalHoldToken> Tokens, State State) BuildTransfer(
        SignalHoldOwnerLease withdrawn,
        SignalHoldOwnerLease successor,
        Guid operationId)
    {
        // Selects every active token issued to this exact source lease, ordered by token identity
        // so replacements come out in a stable order.
        var held = state.ActiveTokens
            .Select(id => state.Tokens[id])
            .Where(token => ReferenceEquals(token.Owner, withdrawn))
            .OrderBy(token => token.TokenId)
            .ToImmutableArray();
        if (held.IsEmpty)
        {
            throw new InvalidOperationException(
                "Withdrawn signal hold owner has no protection to transfer.");
        }
        // All or nothing: one signal outside the successor's binding refuses the whole transfer.
        if (held.Any(token =>
            !successor.Binding.SignalNodeIds.Contains(token.SignalNodeId)))
        {
            throw new InvalidOperationException(
                "Successor does not have permission for every protected signal.");
        }
        // Each replacement is a new token receipt, and the transfer receipt adds one more.
        RequireReceipts(checked(held.Length + 1));

        // Each predecessor token becomes terminal Transferred in the same
        // revision that issues its replacement to the successor.
        var revision = NextRevision(state.ActiveTokens.Count, state.ActiveOwners.Count);
        // A one-for-one swap leaves the active token and owner counts unchanged, so the reserved
        // credits stay the same.
        var replacements = ImmutableArray.CreateBuilder<SignalHoldToken>(held.Length);
        var tokens = state.Tokens;
        var active = state.ActiveTokens;
        var lifetimes = state.TokenLifetimes;
        var successors = state.Successors;
        foreach (var predecessor in held)
        {
            // The replacement keeps the predecessor's signal and reason but belongs to the
            // successor, with the transfer revision as its acquired revision.
            var replacement = new SignalHoldToken(
                this,
                successor,
                Guid.NewGuid(),
                predecessor.SignalNodeId,
                predecessor.Reason,
                revision);
            replacements.Add(replacement);
            tokens = tokens.Add(replacement.TokenId, replacement);
            // Swapping predecessor for replacement keeps the active count the same.
            active = active.Remove(predecessor.TokenId).Add(replacement.TokenId);
            // The predecessor's record points at its replacement, and the replacement starts a
            // Held record.
            lifetimes = lifetimes
                .SetItem(predecessor.TokenId, lifetimes[predecessor.TokenId] with
                {
                    Disposition = SignalHoldTokenDisposition.Transferred,
                    TerminalRevision = revision,
                    SuccessorTokenId = replacement.TokenId
                })
                .Add(replacement.TokenId, HeldLifecycle(replacement));
            // Add throws on a repeated key; a predecessor cannot repeat because it leaves the
            // active set here.
            successors = successors.Add(predecessor.TokenId, replacement);
        }
        // MoveToImmutable requires the builder's count to equal its capacity, which is held.Length
        // here.
        var transferred = replacements.MoveToImmutable();
        // The receipt is stored under the operation identity alone and shares the replacement
        // array, which prepared-transfer validation compares by reference.
        var next = state with
        {
            Tokens = tokens,
            ActiveTokens = active,
            TokenLifetimes = lifetimes,
            Successors = successors,
            Transfers = state.Transfers.Add(
                operationId,
                new TransferReceipt(withdrawn, successor, transferred))
        };
        return (transferred, PrepareState(next, revision));
    }

    private TransferReceipt? ExistingTransfer(
        SignalHoldOwnerLease withdrawn,
        SignalHoldOwnerLease successor,
        Guid operationId)
    {
        // Keyed by operation identity only. Reuse with another source or successor throws, and
        // reuse with the same pair returns the stored receipt.
        if (!state.Transfers.TryGetValue(operationId, out var existing)) return null;
        if (!ReferenceEquals(existing.Source, withdrawn)
            || !ReferenceEquals(existing.Successor, successor))
        {
            throw new InvalidOperationException(
                "Signal hold transfer operation was already used with different owners.");
        }
        return existing;
    }

    private void RequireTransferOwners(
        SignalHoldOwnerLease withdrawn,
        SignalHoldOwnerLease successor)
    {
        // The source may be withdrawn and the successor must be active; the source must actually
        // be withdrawn, which also rules out one owner being both.
        RequireOwner(withdrawn, false);
        RequireOwner(successor, true);
        if (state.ActiveOwners.Contains(withdrawn.OwnerId))
        {
            throw new InvalidOperationException(
                "Signal hold transfer requires a withdrawn source owner.");
        }
    }

    private void ValidateBinding(SignalHoldOwnerBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Every named signal must be in the mounted topology; an empty set passes, since All holds
        // over no elements.
        if (!binding.SignalNodeIds.All(signalNodes.Contains))
        {
            throw new InvalidDataException(
                "Signal hold permission names a signal outside this mounted graph.");
        }
    }

    private void RequireToken(
        SignalHoldOwnerLease owner,
        SignalHoldToken token)
    {
        // The token must come from this runtime, be issued to this exact owner object and be the
        // stored instance for its identity; released tokens still pass.
        if (!ReferenceEquals(token.Source, this)
            || !ReferenceEquals(token.Owner, owner)
            || !state.Tokens.TryGetValue(token.TokenId, out var current)
            || !ReferenceEquals(token, current))
        {
            throw new InvalidOperationException(
                "Signal hold receipt was not issued to this exact owner.");
        }
    }

    private void RequireRetiredOwner(SignalHoldOwnerLease owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // This is the inverse of RequireOwner's activity rule. The runtime must already be
        // retired, and the lease need only be known, since retirement emptied the active owner
        // set.
        if (state.Snapshot.Active)
        {
            throw new InvalidOperationException(
                "signal_hold_retirement_required");
        }
        if (!ReferenceEquals(owner.Source, this)
            || !state.Owners.TryGetValue(owner.OwnerId, out var known)
            || !ReferenceEquals(owner, known))
        {
            throw new InvalidOperationException(
                "Signal hold owner is foreign, reconstructed or withdrawn.");
        }
    }

    private static SignalHoldTokenLifecycle HeldLifecycle(
        SignalHoldToken token) =>
        new(
            token.TokenId,
            token.OwnerId,
            SignalHoldTokenDisposition.Held,
            token.AcquiredRevision);

    /// <summary>
    /// Revisions still needed to finish everything: one per held token for its release and, while
    /// active, one per owner for withdrawal plus one for retirement. With 3 tokens and 2 owners
    /// that is 3 + 2 + 1 = 6 while active, or 3 once retired.
    /// </summary>
    private static long TerminalCredits(
        int held,
        int activeOwners,
        bool active)
        => checked(held + (active
            ? (long)activeOwners + 1
            : 0));

    private long NextRevision(int held, int activeOwners, bool active = true)
    {
        // Refuses a revision that would leave fewer than the required credits below the ceiling.
        // With a ceiling of 100 and 6 credits, current revision 93 yields 94; at 94 it throws,
        // since 94 ≥ 100 − 6.
        var required = TerminalCredits(held, activeOwners, active);
        if (required > limits.MaximumRevision
            || state.Snapshot.Revision >= limits.MaximumRevision - required)
            throw new InvalidOperationException(
                "signal_hold_revision_capacity");
        return state.Snapshot.Revision + 1;
    }

    private void RequireCredits(State candidate)
    {
        // Applies the same budget to a candidate's own revision, which may sit exactly at ceiling
        // minus credits, such as 94 with a ceiling of 100 and 6 credits.
        var required = TerminalCredits(
            candidate.ActiveTokens.Count,
            candidate.ActiveOwners.Count,
            candidate.Snapshot.Active);
        if (required > limits.MaximumRevision
            || candidate.Snapshot.Revision
                > limits.MaximumRevision - required)
            throw new InvalidOperationException(
                "signal_hold_revision_capacity");
    }

    private State PrepareState(
        State prepared,
        long revision,
        bool active = true)
    {
        // Checks the given revision against credits computed from the candidate's final counts and
        // the activity flag passed in.
        var required = TerminalCredits(
            prepared.ActiveTokens.Count,
            prepared.ActiveOwners.Count,
            active);
        if (required > limits.MaximumRevision
            || revision > limits.MaximumRevision - required)
            throw new InvalidOperationException(
                "signal_hold_revision_capacity");
        // Builds one claim per active token, carrying its owner's binding details. The final flag
        // is true only while the runtime is active and the token's owner is active. Claims are
        // sorted by signal, then owner, then token, so their order does not depend on set
        // iteration.
        var claims = prepared.ActiveTokens.Select(id => prepared.Tokens[id])
            .Select(token =>
            {
                var owner = token.Owner.Binding;
                return new SignalHoldClaim(
                    token.TokenId,
                    token.OwnerId,
                    owner.PrincipalId,
                    owner.AssignmentId,
                    owner.AssignmentGeneration,
                    owner.TerritoryId,
                    owner.DelegationGeneration,
                    token.SignalNodeId,
                    token.Reason,
                    token.AcquiredRevision,
                    active && prepared.ActiveOwners.Contains(token.OwnerId));
            })
            .OrderBy(claim => claim.SignalNodeId)
            .ThenBy(claim => claim.OwnerId)
            .ThenBy(claim => claim.TokenId)
            .ToImmutableArray();
        // The snapshot shares the candidate's lifetime dictionaries by reference, which lifecycle
        // validation checks. It also records the retained receipt count and the reserved credits.
        var snapshot = new SignalHoldSnapshot(
            this,
            runtimeEpoch,
            scope,
            revision,
            active,
            claims,
            claims.Select(claim => claim.SignalNodeId).ToFrozenSet())
        {
            OwnerLifetimes = prepared.OwnerLifetimes,
            TokenLifetimes = prepared.TokenLifetimes,
            RetainedReceipts =
                prepared.Tokens.Count
                + prepared.Transfers.Count
                + prepared.BatchAcquires.Count,
            ReservedTerminalRevisions = required
        };
        // with copies the record, so the candidate carries its own snapshot.
        return prepared with { Snapshot = snapshot };
    }

    private void AssignCommittedState(State complete)
    {
        // Clearing the pending slot on every commit makes any outstanding preparation stale.
        state = complete;
        pendingOperation = null;
    }
}
