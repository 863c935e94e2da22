/*
 * Serializes all access to one immutable State through a single lock and publishes a new snapshot
 * revision for each change. Direct operations validate their arguments, build a candidate State
 * and assign it in one step under the lock. Batch acquisition can instead be split into prepare,
 * validate and commit (or abandon) steps. Those steps are tracked by one pending operation that
 * stays valid only while the state it was built from is current, so another ledger can run all
 * three inside UseBatchGuard. A repeated operation identity with the same arguments returns the
 * stored receipt instead of issuing new tokens.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Holds signal authority owners, hold tokens and operation receipts for one
/// runtime epoch and layout scope. Each committed change publishes a new
/// snapshot revision; a repeated operation identity returns its original
/// receipt.
/// </summary>
internal sealed partial class SignalHoldRuntime
{
    /// <summary>
    /// Upper bound on targets in one batch and on tokens in one release request; it is also passed
    /// into the default limits.
    /// </summary>
    private const int MaximumBatchTargets = 65_536;
    private readonly Guid runtimeEpoch;
    private readonly SimulationExecutionScope scope;
    /// <summary>
    /// Signal node identities from the layout's derived topology; owner bindings may only name
    /// signals in this set.
    /// </summary>
    private readonly IReadOnlySet<Guid> signalNodes;
    private readonly SignalHoldLimits limits;
    /// <summary>
    /// Current committed state; after construction only AssignCommittedState replaces it.
    /// </summary>
    private State state;
    /// <summary>
    /// At most one prepared but uncommitted candidate; any commit clears it, and so does abandoning
    /// with its own handle.
    /// </summary>
    private PendingOperation? pendingOperation;
    /// <summary>
    /// Lock that serializes reads and changes of state. Monitor locks are reentrant, so a delegate
    /// run under the gate may call back into locking members on the same thread.
    /// </summary>
    private readonly object gate = new();

    internal SignalHoldRuntime(
        LayoutRuntimeDefinition layout,
        Guid runtimeEpoch,
        SimulationExecutionScope scope,
        SignalHoldLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(scope);
        // The epoch must be non-empty, and the scope must be valid and name the same layout as the
        // definition.
        if (runtimeEpoch == Guid.Empty
            || !scope.IsValid
            || layout.LayoutId != scope.LayoutId)
        {
            throw new InvalidDataException(
                "Signal hold runtime scope is invalid.");
        }

        this.runtimeEpoch = runtimeEpoch;
        this.scope = scope;
        this.limits = limits ?? new SignalHoldLimits(
            1024, 4096, MaximumBatchTargets, long.MaxValue);
        var topology = layout.DeriveSignalTopology();
        signalNodes = topology.Signals
            .Select(signal => signal.SignalNodeId)
            .ToFrozenSet();
        // Starts empty, active and at revision 0. One terminal revision is reserved for the
        // eventual retirement, matching TerminalCredits(0, 0, true).
        state = new State(
            ImmutableDictionary<Guid, SignalHoldOwnerLease>.Empty,
            ImmutableHashSet<Guid>.Empty,
            ImmutableDictionary<Guid, SignalHoldToken>.Empty,
            ImmutableHashSet<Guid>.Empty,
            ImmutableDictionary<(Guid, Guid), SignalHoldToken>.Empty,
            ImmutableDictionary<(Guid, Guid), SignalHoldBatchReceipt>.Empty,
            ImmutableDictionary<Guid, TransferReceipt>.Empty,
            new SignalHoldSnapshot(
                this,
                runtimeEpoch,
                scope,
                0,
                true,
                ImmutableArray<SignalHoldClaim>.Empty,
                FrozenSet<Guid>.Empty)
            {
                ReservedTerminalRevisions = 1
            });
    }

    /// <summary>
    /// Commits every target under one retained owner, one operation identity
    /// and one snapshot revision, or leaves all prior state unchanged.
    /// </summary>
    internal SignalHoldBatchReceipt AcquireBatch(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldBatchTarget> targets,
        Guid operationId)
    {
        // Identity and target checks read no runtime state, so they run before the lock. Targets
        // are sorted by signal, so a replay listing them in another order still matches.
        ValidateOperation(operationId);
        var canonical = CanonicalBatchTargets(targets);
        lock (gate)
        {
            RequireBatchOwner(owner, canonical);
            // A repeated owner and operation identity with the same targets returns the stored
            // receipt without using a revision; different targets throw.
            var existing = ExistingBatch(owner, canonical, operationId);
            if (existing is not null) return existing;
            // A pending preparation for other arguments throws busy here, outside the try block,
            // so the other caller's pending candidate is left in place.
            var prepared = PrepareAcquireBatchCore(owner, canonical, operationId);
            try
            {
                ValidatePreparedBatch(prepared);
                CommitPreparedBatch(prepared);
                return prepared.Receipt;
            }
            catch
            {
                // Any failure after preparation drops this pending candidate before rethrowing, so
                // the committed state is unchanged.
                AbandonPreparedBatch(prepared);
                throw;
            }
        }
    }

    /// <summary>Atomically consumes a mandatory batch guard from another ledger.</summary>
    internal T UseBatchGuard<T>(Func<T> prepareValidateAndCommit)
    {
        ArgumentNullException.ThrowIfNull(prepareValidateAndCommit);
        // Running the delegate under the gate lets it call PrepareAcquireBatch,
        // ValidatePreparedBatch and CommitPreparedBatch, whose guard checks need this thread to
        // hold the lock, with no other commit able to run between them.
        lock (gate) return prepareValidateAndCommit();
    }

    /// <summary>Builds or reuses the pending batch candidate; the caller must hold the batch guard.</summary>
    internal SignalHoldBatchPreparation PrepareAcquireBatch(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldBatchTarget> targets,
        Guid operationId)
    {
        // Unlike AcquireBatch, this entry point does not lock; the calling thread must already
        // hold the gate, as it does inside UseBatchGuard.
        RequireBatchGuard();
        ValidateOperation(operationId);
        return PrepareAcquireBatchCore(owner, CanonicalBatchTargets(targets), operationId);
    }

    private SignalHoldBatchPreparation PrepareAcquireBatchCore(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldBatchTarget> targets,
        Guid operationId)
    {
        RequireBatchOwner(owner, targets);
        // A stored receipt for this key is reused rather than rebuilt; stored arguments that
        // differ throw here.
        var existing = ExistingBatch(owner, targets, operationId);
        var pending = this.pendingOperation;
        // Only one candidate may be pending. Repeating the same prepare for the same owner object,
        // identity and targets, with nothing committed since, returns the same preparation object,
        // so later validate and commit calls still match it. Any other pending candidate,
        // including a lifecycle one, throws busy.
        if (pending is not null)
        {
            if (ReferenceEquals(pending.Before, state)
                && pending.Intent is null
                && pending.Handle is SignalHoldBatchPreparation prior
                && ReferenceEquals(prior.Receipt.Owner, owner)
                && prior.Receipt.OperationId == operationId
                && SameBatchTargets(prior.Receipt, targets))
            {
                return prior;
            }
            throw new InvalidOperationException("signal_hold_batch_preparation_busy");
        }

        var before = state;
        SignalHoldBatchReceipt receipt;
        State after;
        // Replay path: the candidate is the current state itself, so committing it changes nothing
        // and uses no revision.
        if (existing is not null)
        {
            receipt = existing;
            after = before;
        }
        else
        {
            // Subtracting on the limit side avoids overflow. With a limit of 1024 and 1000 active
            // holds, at most 24 targets fit.
            if (targets.Length >
                limits.MaximumActiveHolds - state.ActiveTokens.Count)
            {
                throw new InvalidOperationException(
                    "Active signal hold capacity is exhausted.");
            }
            // One receipt per new token plus one for the batch receipt itself.
            RequireReceipts(targets.Length + 1);
            // Credits are counted for the state after commit, so every new token keeps a revision
            // reserved for its later release.
            var revision = NextRevision(
                state.ActiveTokens.Count + targets.Length,
                state.ActiveOwners.Count);
            // Every token in the batch gets a fresh random identity and the batch's single
            // revision, and tokens are created in canonical signal order.
            var tokens = targets.Select(target => new SignalHoldToken(
                this,
                owner,
                Guid.NewGuid(),
                target.SignalNodeId,
                target.Reason,
                revision)).ToImmutableArray();
            receipt = new SignalHoldBatchReceipt(
                this,
                owner,
                operationId,
                revision,
                tokens);
            // The candidate is derived from the captured state with immutable adds, so the live
            // state is untouched until commit.
            var prepared = before with
            {
                Tokens = before.Tokens.AddRange(tokens.Select(
                    token => KeyValuePair.Create(token.TokenId, token))),
                ActiveTokens = before.ActiveTokens.Union(tokens.Select(
                    token => token.TokenId)),
                BatchAcquires = before.BatchAcquires.Add(
                    (owner.OwnerId, operationId), receipt),
                TokenLifetimes = before.TokenLifetimes.AddRange(tokens.Select(
                    token => KeyValuePair.Create(
                        token.TokenId,
                        HeldLifecycle(token))))
            };
            // PrepareState rechecks revision credits against the candidate's final counts and
            // builds its snapshot of claims.
            after = PrepareState(prepared, revision);
        }

        var preparation = new SignalHoldBatchPreparation(
            receipt,
            after.Snapshot);
        // Having no intent marks this as a batch candidate. Batch validation requires that, and
        // lifecycle validation rejects it.
        var pendingOperation = new PendingOperation(
            preparation,
            before,
            after);
        this.pendingOperation = pendingOperation;
        return preparation;
    }

    internal void ValidatePreparedBatch(
        SignalHoldBatchPreparation prepared)
    {
        RequireBatchGuard();
        // The preparation must still be the pending one and must have been built from the current
        // state; a commit or abandon in between makes it stale.
        var pending = pendingOperation;
        if (pending is null
            || pending.Intent is not null
            || !ReferenceEquals(pending.Handle, prepared)
            || !ReferenceEquals(pending.Before, state))
        {
            throw new InvalidOperationException(
                "signal_hold_batch_preparation_stale");
        }
        var receipt = prepared.Receipt;
        // Revision credits and the owner's activity are rechecked at validation time, not only at
        // preparation.
        RequireCredits(pending.After);
        RequireOwner(receipt.Owner, true);
        // The candidate must be active, and the receipt must be the one stored in it. Every token
        // must come from this runtime, belong to this owner, and be visible, active and Held in
        // the candidate. On the replay path the candidate is the current state, so a replayed
        // batch whose tokens were since released or transferred fails here.
        if (!pending.After.Snapshot.Active
            || !ReferenceEquals(receipt.Source, this)
            || !pending.After.BatchAcquires.TryGetValue(
                (receipt.Owner.OwnerId, receipt.OperationId),
                out var current)
            || !ReferenceEquals(current, receipt)
            || receipt.Tokens.Any(token =>
                !ReferenceEquals(token.Source, this)
                || !ReferenceEquals(token.Owner, receipt.Owner)
                || !pending.After.Tokens.TryGetValue(
                    token.TokenId, out var visible)
                || !ReferenceEquals(token, visible)
                || !pending.After.ActiveTokens.Contains(token.TokenId)
                || pending.After.TokenLifetimes[token.TokenId].Disposition
                    != SignalHoldTokenDisposition.Held))
        {
            throw new InvalidOperationException(
                "signal_hold_batch_not_active");
        }
    }

    /// <summary>
    /// Assigns the pending candidate's state, which publishes its snapshot and clears the pending
    /// slot.
    /// </summary>
    internal void CommitPreparedBatch(
        SignalHoldBatchPreparation prepared) =>
        AssignCommittedState(pendingOperation!.After);

    internal void AbandonPreparedBatch(
        SignalHoldBatchPreparation prepared)
    {
        RequireBatchGuard();
        // The slot is cleared only when it still holds this preparation, so abandoning a stale
        // handle cannot discard another caller's candidate.
        if (pendingOperation is not null
            && ReferenceEquals(pendingOperation.Handle, prepared))
        {
            pendingOperation = null;
        }
    }

    private void RequireBatchGuard()
    {
        // Monitor.IsEntered is true only when the calling thread holds the gate.
        if (!Monitor.IsEntered(gate))
        {
            throw new InvalidOperationException(
                "signal_hold_batch_guard_required");
        }
    }

    private void RequireBatchOwner(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldBatchTarget> targets)
    {
        // The owner must be this runtime's own lease object and still active, and each target's
        // signal must be in its binding.
        RequireOwner(owner, true);
        if (targets.Any(target =>
            !owner.Binding.SignalNodeIds.Contains(target.SignalNodeId)))
        {
            throw new InvalidDataException(
                "Signal hold target is outside the owner's permitted signals.");
        }
    }

    private SignalHoldBatchReceipt? ExistingBatch(
        SignalHoldOwnerLease owner,
        ImmutableArray<SignalHoldBatchTarget> targets,
        Guid operationId)
    {
        var key = (owner.OwnerId, operationId);
        // Single and batch acquisitions share one key space per owner and operation identity;
        // reusing an identity across the two kinds throws.
        if (state.Acquires.ContainsKey(key))
        {
            throw new InvalidOperationException(
                "Signal hold operation was already used for single acquisition.");
        }
        if (!state.BatchAcquires.TryGetValue(key, out var receipt)) return null;
        if (!SameBatchTargets(receipt, targets))
        {
            throw new InvalidOperationException(
                "Signal hold operation was already used with different arguments.");
        }
        return receipt;
    }

    private static bool SameBatchTargets(
        SignalHoldBatchReceipt receipt,
        ImmutableArray<SignalHoldBatchTarget> targets)
    {
        // The comparison is position by position, so both sides must be in canonical signal order;
        // a receipt's tokens were created in that order.
        if (receipt.Tokens.Length != targets.Length) return false;
        for (var index = 0; index < targets.Length; index++)
        {
            if (receipt.Tokens[index].SignalNodeId
                != targets[index].SignalNodeId
                || !StringComparer.Ordinal.Equals(
                    receipt.Tokens[index].Reason, targets[index].Reason))
            {
                return false;
            }
        }
        return true;
    }

    private static ImmutableArray<SignalHoldBatchTarget> CanonicalBatchTargets(
        ImmutableArray<SignalHoldBatchTarget> targets)
    {
        // A default (uninitialized) or empty array is rejected, as is anything over the batch
        // maximum.
        if (targets.IsDefaultOrEmpty || targets.Length > MaximumBatchTargets)
        {
            throw new InvalidDataException(
                "Signal hold batch targets are empty or exceed capacity.");
        }
        HashSet<Guid> signals = [];
        foreach (var target in targets)
        {
            // Rejects null entries, empty signal identities and a second target on the same
            // signal.
            if (target is null
                || target.SignalNodeId == Guid.Empty
                || !signals.Add(target.SignalNodeId))
            {
                throw new InvalidDataException(
                    "Signal hold batch targets are invalid or duplicated.");
            }
            ValidateReason(target.Reason);
        }
        // Sorting by signal identity gives one canonical order; targets for signals B then A
        // become A then B.
        return [.. targets.OrderBy(target => target.SignalNodeId)];
    }

    internal SignalHoldOwnerLease OpenOwner(SignalHoldOwnerBinding binding)
    {
        // The binding is checked against the topology before locking. Owners cannot be opened once
        // the runtime is retired.
        ValidateBinding(binding);
        lock (gate)
        {
            RequireActive();
            // Each call mints a new lease with a fresh identity. This direct path has no replay,
            // unlike PrepareOpenOwner, which matches a pending open.
            var (owner, next) = BuildOwner(binding);
            AssignCommittedState(next);
            return owner;
        }
    }

    internal SignalHoldToken Acquire(
        SignalHoldOwnerLease owner,
        Guid signalNodeId,
        string reason,
        Guid operationId)
    {
        ValidateOperation(operationId);
        ValidateReason(reason);
        lock (gate)
        {
            RequireOwner(owner, true);
            // The signal must be non-empty and inside the owner's binding.
            if (signalNodeId == Guid.Empty
                || !owner.Binding.SignalNodeIds.Contains(signalNodeId))
            {
                throw new InvalidDataException(
                    "Signal hold target is outside the owner's permitted signals.");
            }
            var key = (owner.OwnerId, operationId);
            if (state.BatchAcquires.ContainsKey(key))
            {
                throw new InvalidOperationException(
                    "Signal hold operation was already used for batch acquisition.");
            }
            // A replay returns the originally issued token object even if it has since been
            // released or transferred. The reason is compared with ordinal string equality.
            if (state.Acquires.TryGetValue(key, out var existing))
            {
                if (existing.SignalNodeId != signalNodeId
                    || existing.Reason != reason)
                {
                    throw new InvalidOperationException(
                        "Signal hold operation was already used with different arguments.");
                }
                return existing;
            }
            // Capacity counts active tokens across all owners.
            if (state.ActiveTokens.Count >= limits.MaximumActiveHolds)
            {
                throw new InvalidOperationException(
                    "Active signal hold capacity is exhausted.");
            }
            // Only the new token adds a counted receipt.
            RequireReceipts(1);

            // Credits include the new token, so its release revision stays reserved.
            var revision = NextRevision(state.ActiveTokens.Count + 1, state.ActiveOwners.Count);
            var token = new SignalHoldToken(
                this, owner, Guid.NewGuid(), signalNodeId, reason, revision);
            var next = state with
            {
                Tokens = state.Tokens.Add(token.TokenId, token),
                ActiveTokens = state.ActiveTokens.Add(token.TokenId),
                Acquires = state.Acquires.Add(key, token),
                TokenLifetimes = state.TokenLifetimes.Add(token.TokenId, HeldLifecycle(token))
            };
            AssignCommittedState(PrepareState(next, revision));
            return token;
        }
    }

    internal SignalHoldSnapshot Release(SignalHoldOwnerLease owner, SignalHoldToken token)
    {
        ArgumentNullException.ThrowIfNull(token);
        lock (gate)
        {
            // A withdrawn owner may still release its own tokens; only known leases of an active
            // runtime pass.
            RequireOwner(owner, false);
            RequireToken(owner, token);
            // Releasing an already inactive token is a no-op that returns the current snapshot
            // without a new revision.
            if (!state.ActiveTokens.Contains(token.TokenId)) return state.Snapshot;
            var next = BuildRelease([token], false);
            AssignCommittedState(next);
            return next.Snapshot;
        }
    }

    /// <summary>
    /// Withdraws one owner's authority. Its held tokens stay active until they
    /// are released or transferred to a successor.
    /// </summary>
    internal SignalHoldSnapshot WithdrawOwner(SignalHoldOwnerLease owner)
    {
        lock (gate)
        {
            RequireOwner(owner, false);
            // An already withdrawn owner yields the same State object, so nothing is committed and
            // no revision is used.
            var next = BuildWithdrawal(owner);
            if (!ReferenceEquals(next, state)) AssignCommittedState(next);
            return next.Snapshot;
        }
    }

    /// <summary>Transfers precisely the retired owner's active protection to a live successor.</summary>
    internal IReadOnlyList<SignalHoldToken> Transfer(
        SignalHoldOwnerLease retiredOwner,
        SignalHoldOwnerLease successor,
        Guid operationId)
    {
        ValidateOperation(operationId);
        lock (gate)
        {
            // The source must be known but withdrawn, and the successor must be active.
            RequireTransferOwners(retiredOwner, successor);
            // Replay is keyed by operation identity alone; the stored replacement tokens are
            // returned even if their state has since changed.
            var existing = ExistingTransfer(retiredOwner, successor, operationId);
            if (existing is not null) return existing.Tokens;
            var (transferred, next) = BuildTransfer(
                retiredOwner, successor, operationId);
            AssignCommittedState(next);
            return transferred;
        }
    }

    internal SignalHoldSnapshot Snapshot()
    {
        lock (gate) return state.Snapshot;
    }

    internal void RequireSnapshotCurrent(SignalHoldSnapshot snapshot)
    {
        lock (gate) RequireCurrent(snapshot);
    }

    /// <summary>
    /// Evaluates a dependent view while the exact snapshot remains current. This
    /// is an epoch guard: the caller must not await while holding the delegate.
    /// </summary>
    internal T PublishWhileCurrent<T>(SignalHoldSnapshot snapshot, Func<T> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        lock (gate)
        {
            // The gate stays held while publish runs, so no commit can replace the snapshot until
            // it returns. After retirement no snapshot counts as current.
            RequireCurrent(snapshot);
            return publish();
        }
    }

    /// <summary>
    /// Ends authority for every owner of this runtime. Owner identity remains
    /// for bookkeeping release of already issued tokens; new owners and new
    /// protection require a replacement runtime.
    /// </summary>
    internal SignalHoldSnapshot Retire()
    {
        lock (gate)
        {
            // Retiring an already retired runtime returns its snapshot without a new revision.
            var retired = BuildRetirement();
            if (!ReferenceEquals(retired, state)) AssignCommittedState(retired);
            return retired.Snapshot;
        }
    }

    private void RequireActive()
    {
        // Owner, snapshot and acquisition checks all pass through here. Once the runtime is
        // retired, state changes come only from the retired bookkeeping release paths.
        if (!state.Snapshot.Active)
        {
            throw new InvalidOperationException("Signal hold runtime is retired.");
        }
    }

    private void RequireOwner(SignalHoldOwnerLease owner, bool active)
    {
        ArgumentNullException.ThrowIfNull(owner);
        RequireActive();
        // Reference equality rejects leases from another runtime and leases rebuilt with a known
        // identity. Passing active also rejects a withdrawn owner.
        if (!ReferenceEquals(owner.Source, this)
            || !state.Owners.TryGetValue(owner.OwnerId, out var known)
            || !ReferenceEquals(owner, known)
            || (active && !state.ActiveOwners.Contains(owner.OwnerId)))
        {
            throw new InvalidOperationException(
                "Signal hold owner is foreign, reconstructed or withdrawn.");
        }
    }

    private void RequireCurrent(SignalHoldSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        RequireActive();
        // Only the committed state's exact snapshot object counts; another object with the same
        // revision fails.
        if (!ReferenceEquals(snapshot.Source, this)
            || !ReferenceEquals(snapshot, state.Snapshot))
        {
            throw new InvalidOperationException(
                "Signal hold observation is not current in this runtime.");
        }
    }

    /// <summary>Enforces an upper bound on token, transfer and batch receipt state.</summary>
    private void RequireReceipts(int additional)
    {
        // checked makes an int overflow throw instead of wrapping. With 100 tokens, 2 transfers
        // and 3 batch receipts, a 5-target batch needs 100 + 2 + 3 + 6 = 111 within the receipt
        // limit.
        var retained = checked(state.Tokens.Count
            + state.Transfers.Count
            + state.BatchAcquires.Count
            + additional);
        if (retained > limits.MaximumReceipts)
        {
            throw new InvalidOperationException(
                "Signal hold operation receipt capacity is exhausted.");
        }
    }
    private static void ValidateOperation(Guid operationId)
    {
        // Operation identities key the replay lookups, so the empty value is refused.
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException(
                "Signal hold operation identity is empty.", nameof(operationId));
        }
    }

    private static void ValidateReason(string reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // uses two of the 128. All-whitespace text is refused.
        if (reason.Length is < 1 or > 128 || string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException(
                "Signal hold reason must contain 1 to 128 printable characters.",
                nameof(reason));
        }
        var text = reason.AsSpan();
        while (!text.IsEmpty)
        {
            // Scalars are decoded one at a time. An unpaired surrogate fails decoding and is
            // refused, as are line and paragraph separators, control and format characters and
            // unassigned code points.
            if (Rune.DecodeFromUtf16(text, out var rune, out var consumed) != OperationStatus.Done
                || Rune.GetUnicodeCategory(rune) is UnicodeCategory.LineSeparator
                    or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.Control
                    or UnicodeCategory.Format
                    or UnicodeCategory.OtherNotAssigned)
            {
                throw new ArgumentException(
                    "Signal hold reason contains a nonprinting character.",
                    nameof(reason));
            }
            // Advances by the code units consumed, one or two per scalar.
            text = text[consumed..];
        }
    }

}
