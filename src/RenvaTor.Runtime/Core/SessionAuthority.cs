/*
 * Decides, under one lock, which client session may drive hardware and which admission receipt
 * proves it, across three kinds of lease: local (client-activated, 60-second deadline), projected
 * (generation and duration supplied by a coordinator) and native (bound to a hardware operation
 * lease). Every state change goes through the shared snapshot in current, and Clear moves the
 * generation counter forward so each session boundary gets a fresh, strictly larger generation.
 * Package admission persists one receipt through the store before memory changes, and reload
 * recovery rotates it through the rotator. Every result carries a hardware-write drain captured at
 * decision time, so callers can wait for writes admitted under an earlier lease.
 */
using System.Security.Cryptography;
using NorraTia.RenvaTor.Contracts;
using RenvaTor.Runtime.Core.Mesh;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>Owns client-session and mounted-package hardware admission.</summary>
internal sealed class SessionAuthority
{
    /// <summary>
    /// Lease length for local, reclaimed and native activations; Renew and Reclaim restart it, and
    /// projected leases use the caller's duration instead.
    /// </summary>
    private static readonly TimeSpan LocalDuration = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Guards all session state below except the relinquish fields and the mesh gate; Monitor is
    /// reentrant, so ExecuteExclusive callbacks and ActivatePackage can call other members that
    /// lock it again.
    /// </summary>
    private readonly object gate = new();
    private readonly AtomicAdmissionStore store;
    private readonly TimeProvider clock;
    /// <summary>
    /// Counts writes admitted under a lease; Capture hands out a drain that callers can use to wait
    /// for them after a revocation.
    /// </summary>
    private readonly HardwareWriteLifetime hardwareWrites = new();
    private readonly AdmissionReceiptRotator rotator;
    /// <summary>
    /// In-memory mirror of the store's single record; it is set to null only after store.Clear
    /// succeeds, so memory never claims less than disk.
    /// </summary>
    private DurableAdmissionRecord? durable;
    /// <summary>
    /// Starts inactive at generation 0, so the first Activate after start-up must pass an expected
    /// generation of 0.
    /// </summary>
    private SessionAuthoritySnapshot current = new(false, false, false, Guid.Empty, Guid.Empty, Guid.Empty, 0, null, null);
    /// <summary>
    /// The receipt presented to Reclaim before rotation; while it is set, ValidateContinuation and
    /// Reclaim accept it as well as the rotated receipt, so a client that missed the rotation can
    /// still match.
    /// </summary>
    private OperateSessionAdmissionReceipt? predecessor;
    /// <summary>
    /// Example: a loaded durable receipt at generation 7 makes the next granted lease 8, so it
    /// outranks the persisted one.
    /// </summary>
    private long nextGeneration = 1;   // the server's single monotonic counter
    /// <summary>
    /// Monotonic timestamp of the last renewal; Expire measures elapsed time from here against
    /// duration.
    /// </summary>
    private long renewedAt;
    /// <summary>
    /// Bumped when suspension actually changes and on each native activation, so a running
    /// operation can detect that the composition under it has moved on.
    /// </summary>
    private long commandEpoch;
    private SessionHardwareSetupLease? hardwareSetup;
    private TimeSpan duration;
    private IMeshActuationGate meshActuation = MeshActuationGates.Standalone;
    /// <summary>
    /// 0 until AttachMeshActuation succeeds, then 1; exchanged atomically so only one attach can
    /// win.
    /// </summary>
    private int meshActuationAttached;
    /// <summary>
    /// Separate from gate so mesh demotion can record a refusal without waiting on session
    /// admission.
    /// </summary>
    private readonly object relinquishGate = new();
    private Guid relinquishedSession;
    private string? relinquishedReason;
    /// <summary>
    /// When set, hardwareSetup holds this lease's Setup, and OwnsNativeOperation checks that the
    /// two stay paired.
    /// </summary>
    private NativeHardwareOperatingLease? nativeOperation;

    internal SessionAuthority(AtomicAdmissionStore store, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
        this.clock = clock ?? TimeProvider.System;
        rotator = new(store);
        // Only the durable record is restored; current stays inactive, so a reloaded receipt must
        // come back through Reclaim or ValidateContinuation.
        durable = store.Load();
        if (durable is not null) nextGeneration = durable.Receipt.LeaseGeneration + 1;
    }

    internal T ExecuteExclusive<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // The whole callback runs under gate, which is what TryTrackAdmittedHardwareWrite
        // requires.
        lock (gate) return work();
    }
    /// <summary>
    /// Expires first, so a lease whose deadline passed reads as inactive even if no other call has
    /// cleared it yet.
    /// </summary>
    internal SessionAuthoritySnapshot Snapshot { get { lock (gate) { Expire(); return current; } } }
    internal bool HasHeldNativeExclusion { get { lock (gate) return nativeOperation is not null; } }
    internal long CommandEpoch { get { lock (gate) return commandEpoch; } }
    internal bool HardwareSetupInProgress { get { lock (gate) return hardwareSetup is not null; } }
    /// <summary>
    /// Read without gate, so this is only a point-in-time hint outside an admission scope.
    /// </summary>
    internal bool HasPendingHardwareWrites => hardwareWrites.HasPending;
    internal HardwareWriteDrain CaptureHardwareWriteDrain() => hardwareWrites.Capture();
    /// <summary>Tracks writes accepted by this operation; call only inside one admission scope.</summary>
    internal HardwareWriteUse? TryTrackAdmittedHardwareWrite()
    {
        // Monitor.IsEntered is true only if the calling thread holds gate, which ties the write
        // count to the same locked decision that admitted it.
        if (!Monitor.IsEntered(gate))
            throw new InvalidOperationException("hardware_write_admission_scope_required");
        return hardwareWrites.TryEnter();
    }

    /// <summary>
    /// Returns null while a native operation, an active lease, another setup or pending writes
    /// exist; otherwise the returned lease is the single setup holder until EndHardwareSetup.
    /// </summary>
    internal SessionHardwareSetupLease? TryBeginHardwareSetup()
    {
        lock (gate)
        {
            if (nativeOperation is not null) return null;
            // Expiring first lets a lapsed lease stop blocking setup.
            Expire();
            if (current.Active || hardwareSetup is not null || hardwareWrites.HasPending)
                return null;
            return hardwareSetup = new SessionHardwareSetupLease(this);
        }
    }

    internal void EndHardwareSetup(SessionHardwareSetupLease lease)
    {
        lock (gate)
        {
            // A stale or foreign lease is ignored, and a native operation's setup is released only
            // by EndNativeHardwareOperation.
            if (ReferenceEquals(hardwareSetup, lease) && nativeOperation is null)
                hardwareSetup = null;
        }
    }

    // ---------------------------------------------------------------- local
    internal SessionAuthorityResult Activate(Guid session, Guid layout, Guid activeLayout,
        long expectedGeneration, Guid request, bool suspended = false)
    {
        lock (gate)
        {
            if (nativeOperation is not null) return Reject("hardware_setup_in_progress");
            Expire();
            if (hardwareSetup is not null) return Reject("hardware_setup_in_progress");
            string? failure = ScopeError(session, layout, activeLayout);
            if (failure is not null) return Reject(failure);
            // Zero is valid: it matches the initial inactive snapshot.
            if (expectedGeneration < 0)
                return Reject("invalid_expected_lease_generation");
            if (request == Guid.Empty) return Reject("invalid_activation_request_id");

            // A projected lease can only be ended by the coordinator's ClearProjection or expiry,
            // never replaced locally.
            if (current.Active && current.Projected)
                return Reject("projected_lease_active");

            // Hold-time contract (§6 step 4): a matching request replays; any other generation is
            // stale. A lost response therefore retries safely; a competing choice cannot coexist.
            if (current.LeaseGeneration != expectedGeneration)
            {
                // Example: inactive at generation 3 and nextGeneration 4, Activate with expected 3
                // grants generation 4; a retry still sending 3 now mismatches, but the same
                // session, layout and request id make it a replay and it is accepted unchanged.
                if (current.Active && current.SessionId == session && current.LayoutId == layout
                    && current.ActivationRequestId == request)
                    return Accept();
                return Reject("lease_generation_mismatch");
            }
            // Stops before the increment below would overflow.
            if (nextGeneration >= long.MaxValue)
                return Reject("lease_generation_exhausted");
            // Durable consume-and-remove happens before memory grants (attestation §5.5).
            try { store.Clear(); }
            catch (Exception error) when (PersistenceFailure(error))
            { return Reject("durable_admission_invalidation_failed"); }
            // The new lease carries no receipt; BindReceipt must attach one if package admission
            // is wanted.
            durable = null; predecessor = null;
            current = new SessionAuthoritySnapshot(true, suspended,
                false, session, layout, request, nextGeneration++, null, null);
            // A caller naming the live local generation supersedes that lease here with a new
            // generation and a fresh 60-second deadline.
            RenewDeadline(LocalDuration);
            return Accept();
        }
    }

    /// <summary>Ensures an already-accepted connection has one durable admission receipt.</summary>
    internal SessionAuthorityResult BindReceipt(Guid session, long generation, string nonce, string payloadHash)
    {
        lock (gate)
        {
            // Native-bound sessions and sessions during a native operation never get a persistable
            // receipt.
            if (nativeOperation is not null || current.NativeBinding is not null)
                return Reject("native_session_package_receipt_forbidden");
            // Connection context and mounted-package selector are separate domains.
            if (!current.Active || current.SessionId != session) return Reject("session_context_mismatch");
            if (current.Projected) return Reject("projected_lease_active");
            // Zero or negative never matches, because granted generations start at 1.
            if (generation <= 0 || generation != current.LeaseGeneration)
                return Reject("lease_generation_mismatch");
            if (!MountedIdentityValid(nonce, payloadHash)) return Reject("invalid_mounted_package_admission_identity");
            // Normalised once so later comparisons against stored receipts ignore the caller's
            // letter case.
            nonce = nonce.ToUpperInvariant(); payloadHash = payloadHash.ToLowerInvariant();
            // Binding is idempotent for the same mounted identity; a second, different identity on
            // one lease is refused.
            if (current.Receipt is { } existing)
                return existing.PackageNonce == nonce && existing.EncryptedPayloadSha256 == payloadHash
                    ? Accept() : Reject("session_admission_receipt_already_bound");
            OperateSessionAdmissionReceipt receipt;
            // The first field is 32 fresh random bytes as 64 lowercase hex characters, tied to
            // this lease's layout, session and generation.
            try { receipt = new(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
                nonce, payloadHash, current.LayoutId, current.SessionId, current.LeaseGeneration); }
            catch (CryptographicException) { return Reject("admission_receipt_generation_failed"); }
            if (!AdmissionReceiptPolicy.IsValid(receipt))
                return Reject("admission_receipt_generation_failed");
            DurableAdmissionRecord record = new(receipt, "", "", 0);
            // Persist first; if saving fails, neither durable nor current changes.
            try { store.Save(record); }
            catch (Exception error) when (PersistenceFailure(error))
            { return Reject("admission_receipt_persistence_failed"); }
            // A new receipt replaces any rotated-from receipt, so predecessor no longer matches.
            durable = record; predecessor = null; current = current with { Receipt = receipt };
            return Accept();
        }
    }

    internal SessionAuthorityResult ActivatePackage(Guid session, Guid layout, Guid activeLayout,
        long expectedGeneration, Guid request, string nonce, string payloadHash, bool suspended = false)
    {
        lock (gate)
        {
            // Both steps run under one lock hold, so no other caller can see the lease without its
            // receipt.
            SessionAuthorityResult activated = Activate(session, layout, activeLayout,
                expectedGeneration, request, suspended);
            if (!activated.Accepted) return activated;
            SessionAuthorityResult receipt = BindReceipt(session, activated.Snapshot.LeaseGeneration,
                nonce, payloadHash);
            if (!receipt.Accepted)
            {
                // Undoing the activation ends that generation and advances the counter; if
                // Activate returned a replay of an existing live lease, this ends that lease too.
                Deactivate(session, activated.Snapshot.LeaseGeneration);
                return Reject(receipt.Reason!);
            }
            return receipt;
        }
    }

    internal SessionAuthorityResult Renew(Guid session, long generation)
    {
        lock (gate)
        {
            // True only when this call found the deadline passed and cleared it; a lease cleared
            // earlier instead fails the checks below as a mismatch.
            if (Expire()) return Reject("session_context_expired");
            if (!current.Active || current.SessionId != session) return Reject("session_context_mismatch");
            if (current.Projected) return Reject("projected_lease_active");
            if (generation <= 0 || generation != current.LeaseGeneration)
                return Reject("lease_generation_mismatch");
            RenewDeadline(LocalDuration); return Accept();
        }
    }

    /// <summary>
    /// Unlike Renew, there is no projected check, so a matching generation also ends a projected
    /// lease.
    /// </summary>
    internal SessionAuthorityResult Deactivate(Guid session, long generation)
    {
        lock (gate)
        {
            if (Expire()) return Reject("session_context_expired");
            if (!current.Active || current.SessionId != session) return Reject("session_context_mismatch");
            if (generation <= 0 || generation != current.LeaseGeneration)
                return Reject("lease_generation_mismatch");
            Clear(); return Accept();
        }
    }

    internal SessionAuthorityResult SetSuspended(Guid session, bool suspended)
    {
        lock (gate)
        {
            if (session == Guid.Empty) return Reject("invalid_session_id");
            if (!current.Active || current.SessionId != session) return Reject("session_context_mismatch");
            if (current.Projected) return Reject("projected_lease_active");
            // Quiesce fence (`15-pin-index.md`): a transition between operations must not swap a
            // composition file under a running one, so suspend advances the operation epoch.
            if (current.OperationsSuspended != suspended) commandEpoch = checked(commandEpoch + 1);
            current = current with { OperationsSuspended = suspended }; return Accept();
        }
    }

    /// <summary>Withdraws local hardware authority and returns its single-use write drain.</summary>
    internal HardwareWriteDrain Revoke()
    {
        // Clears the live lease unconditionally and leaves the durable record, so a later Reclaim
        // can still recover it.
        lock (gate) { Clear(); return hardwareWrites.Capture(); }
    }

    /// <summary>Validates only a retained continuation; the initial choice is never this bearer.</summary>
    internal SessionAuthorityResult ValidateContinuation(OperateSessionAdmissionReceipt receipt,
        string nonce, string payloadHash)
    {
        lock (gate)
        {
            // A native operation forbids receipt continuations entirely.
            if (nativeOperation is not null)
                return Reject("held_session_continuation_requires_operating_transition");
            // The result is not used: expiry only turns a lapsed live lease into the
            // no-live-session branch below.
            Expire();
            // Malformed bearers do not appear in operational logs as authority history.
            if (!AdmissionReceiptPolicy.IsValid(receipt))
                return Reject("invalid_admission_receipt");
            if (!MountedIdentityValid(nonce, payloadHash))
                return Reject("invalid_mounted_package_admission_identity");
            // A live local session accepts its current receipt or the one it rotated from,
            // provided the mounted identity also matches. With no live session, only the durable
            // record can be accepted, and its mounted identity must also match.
            if ((current.Active && !current.Projected && current.Receipt is { } existing
                    && (Matches(existing, receipt) || predecessor is not null && Matches(predecessor, receipt)))
                && existing.PackageNonce == nonce.ToUpperInvariant()
                && existing.EncryptedPayloadSha256 == payloadHash.ToLowerInvariant()
                || !current.Active && AdmissionReceiptPolicy.MatchesDurableRecovery(durable, receipt)
                    && durable!.Receipt.PackageNonce == nonce.ToUpperInvariant()
                    && durable.Receipt.EncryptedPayloadSha256 == payloadHash.ToLowerInvariant())
                return Accept();
            return Reject("session_admission_receipt_mismatch");
        }
    }

    /// <summary>Revalidates and atomically replaces the one durable bearer after reload.</summary>
    internal SessionAuthorityResult Reclaim(OperateSessionAdmissionReceipt receipt,
        string nonce, string payloadHash, bool suspended)
    {
        lock (gate)
        {
            // Unlike Activate, there is no direct native check, but a native operation always
            // holds hardwareSetup, so it is refused here.
            if (hardwareSetup is not null)
                return Reject("hardware_setup_in_progress");
            // A lease that lapses on this call is refused; the next call sees it inactive and
            // takes the recovery path.
            if (Expire())
                return Reject("session_context_expired");
            if (!AdmissionReceiptPolicy.IsValid(receipt))
                return Reject("invalid_admission_receipt");
            if (!MountedIdentityValid(nonce, payloadHash))
                return Reject("invalid_mounted_package_admission_identity");

            // Against a live local lease, reclaim is only a renewal, and the receipt must also
            // name the live session and layout.
            if (current.Active)
            {
                if (current.Projected)
                    return Reject("projected_lease_active");
                if (current.Receipt is not { } existing
                    || !(Matches(existing, receipt)
                         || predecessor is not null && Matches(predecessor, receipt))
                    || current.SessionId != receipt.SessionId || current.LayoutId != receipt.LayoutId)
                    return Reject("session_admission_receipt_mismatch");
                if (existing.PackageNonce != nonce.ToUpperInvariant()
                    || existing.EncryptedPayloadSha256 != payloadHash.ToLowerInvariant())
                    return Reject("mounted_package_admission_identity_mismatch");
                RenewDeadline(LocalDuration);
                return Accept();
            }

            OperateSessionAdmissionReceipt reclaimed;
            try
            {
                // The rotator builds the replacement receipt at the next generation and writes it
                // to the store; the record is reloaded afterwards so memory mirrors what was
                // written.
                reclaimed = rotator.RotateForRecovery(receipt, nonce, payloadHash, nextGeneration);
                durable = store.Load();
            }
            catch (Exception error) when (PersistenceFailure(error))
            { return Reject("admission_receipt_persistence_failed"); }
            catch (InvalidOperationException error)
            { return Reject(error.Message); }
            // The presented receipt stays acceptable as a predecessor for clients that missed the
            // rotation.
            predecessor = receipt;
            nextGeneration = reclaimed.LeaseGeneration + 1;
            // No client request id exists for recovery, so a random one is minted; the snapshot
            // carries the rotated receipt.
            current = new SessionAuthoritySnapshot(true, suspended, false,
                reclaimed.SessionId, reclaimed.LayoutId, Guid.NewGuid(), reclaimed.LeaseGeneration, null, reclaimed);
            RenewDeadline(LocalDuration);
            return Accept();
        }
    }

    /// <summary>Clears a completed session's exact durable and live admission bearer.</summary>
    internal SessionAuthorityResult InvalidateCompletedSession(Guid session)
    {
        lock (gate)
        {
            if (session == Guid.Empty)
                return Reject("completed_session_identity_invalid");

            // True when no durable record belongs to the session, so only a failed store clear
            // turns the result into a rejection.
            bool durableCleared = true;
            if (durable?.Receipt.SessionId == session)
                durableCleared = ClearDurable();

            // A matching live successor is deliberately local; it is ended through the
            // same client deactivation path as ordinary selection changes.
            if (current.Active && current.SessionId == session)
                Clear();
            else if (current.Receipt?.SessionId == session)
                current = current with { Receipt = null };

            return durableCleared ? Accept()
                : Reject("durable_admission_invalidation_failed");
        }
    }

    /// <summary>Retires live and trusted-client authority for every other mounted package nonce.</summary>
    internal SessionAuthorityResult InvalidateDifferentPackage(string nonce)
    {
        lock (gate)
        {
            // The full mounted identity is domain-checked; a receipt hash cannot make a malformed nonce safe.
            if (!MountedIdentityValid(nonce, new string('0', 64)))
                return Reject("mounted_package_nonce_invalid");
            // Stored nonces are uppercase, so this makes the comparison below case-insensitive.
            nonce = nonce.ToUpperInvariant();
            bool durableCleared = true;
            // Any durable record for another nonce is removed; a record for this nonce is kept.
            if (durable is { } record && record.Receipt.PackageNonce != nonce)
                durableCleared = ClearDurable();
            if (current.Receipt is { } live && live.PackageNonce != nonce)
            {
                // An active lease holding another package's receipt is ended outright, not just
                // stripped of its receipt.
                if (current.Active) Clear();
                else current = current with { Receipt = null };
            }
            return durableCleared ? Accept()
                : Reject("durable_admission_invalidation_failed");
        }
    }

    private bool ClearDurable()
    {
        // Exceptions that PersistenceFailure does not list propagate to the caller with state
        // unchanged.
        try { store.Clear(); durable = null; predecessor = null; return true; }
        catch (Exception error) when (PersistenceFailure(error)) { return false; }
    }

    // ------------------------------------------------------------ projected
    internal SessionAuthorityResult ApplyProjection(Guid session, Guid layout, Guid activeLayout,
        long generation, Guid request, TimeSpan lease)
    {
        lock (gate)
        {
            // Native operations always hold hardwareSetup, so they are refused here too.
            if (hardwareSetup is not null) return Reject("hardware_setup_in_progress");
            Expire();
            string? failure = ScopeError(session, layout, activeLayout);
            if (failure is not null) return Reject(failure);
            if (request == Guid.Empty) return Reject("invalid_activation_request_id");
            // The upper bound keeps generation + 1 below from overflowing.
            if (generation <= 0 || generation >= long.MaxValue) return Reject("invalid_projected_generation");
            if (lease <= TimeSpan.Zero) return Reject("invalid_lease_duration");

            if (current.Active && !current.Projected) return Reject("local_activation_active");
            if (current.Active && current.SessionId != session) return Reject("session_switch_without_deactivate");
            // Replay of the same generation and request is accepted without renewing the deadline.
            if (current.Active && current.LeaseGeneration == generation
                && current.ActivationRequestId == request) return Accept();
            // Example: a projected lease at generation 10 accepts 12 and refuses 10 with a new
            // request or 9; the session may change layout only with a higher generation.
            if (current.Active && generation <= current.LeaseGeneration) return Reject("stale_projected_generation");
            current = new SessionAuthoritySnapshot(true, current.OperationsSuspended, true,
                session, layout, request, generation, null, null); nextGeneration = Math.Max(nextGeneration, generation + 1);
            RenewDeadline(lease); return Accept();
        }
    }

    internal SessionAuthorityResult RenewProjection(Guid session, long generation, TimeSpan lease)
    {
        lock (gate)
        {
            Expire();
            if (!current.Active || !current.Projected) return Reject("no_projected_lease");
            if (current.SessionId != session) return Reject("session_mismatch");
            // No replay tolerance: renewal must name the exact live generation.
            if (current.LeaseGeneration != generation) return Reject("lease_generation_mismatch");
            if (lease <= TimeSpan.Zero) return Reject("invalid_lease_duration");
            RenewDeadline(lease);
            return Accept();
        }
    }

    internal SessionAuthorityResult ClearProjection(Guid session, long generation)
    {
        lock (gate)
        {
            // No expiry check first, so a lapsed projection that has not been cleared yet is still
            // cleared here by a matching generation.
            if (!current.Active || !current.Projected) return Reject("no_projected_lease");
            if (current.SessionId != session || current.LeaseGeneration != generation)
                return Reject("lease_generation_mismatch");
            Clear(); return Accept();
        }
    }

    // ---------------------------------------------------------------- mesh
    /// <summary>
    /// The current actuation gate — the platform's own on a standalone host, the mesh coordinator's
    /// after it boots. Read per command: the bus mounts first and the gate attaches later, so the
    /// service's closure cannot hold it at construction.
    /// </summary>
    internal IMeshActuationGate MeshActuation => Volatile.Read(ref meshActuation);

    /// <summary>Attaches the mesh coordinator exactly once.</summary>
    internal void AttachMeshActuation(IMeshActuationGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        // The flag is set before the gate is published, so a concurrent reader may still see the
        // standalone gate briefly; a second attach always throws.
        if (Interlocked.Exchange(ref meshActuationAttached, 1) != 0)
            throw new InvalidOperationException("mesh_actuation_gate_already_attached");
        Volatile.Write(ref meshActuation, gate);
    }

    /// <summary>
    /// The mesh coordinator's finest refusal on a definitive relinquish — the coordinator already
    /// ended its own active scope on the same demotion (proposal `07` Transport match). Keyed to
    /// the session the gate was derived from: a different session may still activate.
    /// </summary>
    internal void Relinquish(Guid session, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        if (session == Guid.Empty) throw new ArgumentException("A relinquished session is named.", nameof(session));
        // Only one relinquished session is remembered; a later call replaces the earlier session
        // and reason.
        lock (relinquishGate)
        {
            relinquishedSession = session;
            relinquishedReason = reason;
        }
    }

    internal string? RelinquishedRefusal(Guid session)
    {
        lock (relinquishGate)
            return session != Guid.Empty && session == relinquishedSession ? relinquishedReason : null;
    }

    internal NativeHardwareOperatingLease BeginNativeHardwareOperation(
        NativeHardwareConnectionOwner owner, NativeSessionScope scope)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(scope);
        // Read once so every scope field is compared against the same capture.
        OrganizationHardwareConnectionsCapture capture = owner.Capture;
        // Validated before taking gate; any disagreement between scope, capture and owner refuses
        // the operation outright.
        if (!owner.UsesAuthority(this) || scope.MountId == Guid.Empty
            || scope.OrganizationId == Guid.Empty || scope.LayoutId == Guid.Empty
            || scope.RuntimeId == Guid.Empty || scope.CatalogRevision <= 0
            || scope.DefinitionRevision <= 0 || scope.MountId != capture.MountId
            || scope.OrganizationId != capture.OrganizationId
            || scope.LayoutId != capture.LayoutId || scope.CatalogRevision != capture.CatalogRevision
            || scope.DefinitionRevision != capture.DefinitionRevision
            || scope.RuntimeId != owner.RuntimeId)
            throw new InvalidOperationException("native_hardware_scope_changed");

        lock (gate)
        {
            if (nativeOperation is not null)
                throw new InvalidOperationException("hardware_operation_or_setup_active");
            Expire();
            if (current.Active || hardwareSetup is not null || hardwareWrites.HasPending)
                throw new InvalidOperationException("hardware_operation_or_setup_active");
            // The operation owns a dedicated setup lease, which blocks local activation,
            // projection and other setups while it is installed.
            SessionHardwareSetupLease setup = new(this);
            NativeHardwareOperatingLease operation = new(owner, this, scope, setup);
            hardwareSetup = setup;
            nativeOperation = operation;
            // Durable receipts are wiped before native use; if that fails, both slots are rolled
            // back and the lease is marked revoked so it can never be used.
            if (!ClearDurable())
            {
                nativeOperation = null;
                hardwareSetup = null;
                operation.Revoked = true;
                throw new InvalidOperationException("durable_admission_invalidation_failed");
            }
            // Confirms the installed pair is still this operation's and no session became active
            // before handing it out.
            if (!ReferenceEquals(nativeOperation, operation) || !ReferenceEquals(hardwareSetup, setup)
                || operation.Revoked || current.Active)
            {
                if (ReferenceEquals(nativeOperation, operation)) nativeOperation = null;
                if (ReferenceEquals(hardwareSetup, setup)) hardwareSetup = null;
                operation.Revoked = true;
                throw new InvalidOperationException("native_hardware_operation_changed");
            }
            return operation;
        }
    }

    internal SessionAuthorityResult ActivateNative(NativeHardwareOperatingLease lease,
        Guid sessionId, long expectedGeneration, Guid requestId)
    {
        lock (gate)
        {
            if (!OwnsNativeOperation(lease) || lease.Revoked)
                return Reject("native_hardware_operation_changed");
            if (Expire()) return Reject("session_context_expired");
            if (sessionId == Guid.Empty || requestId == Guid.Empty || expectedGeneration < 0)
                return Reject("native_session_request_invalid");
            // A live lease is accepted only as an exact replay of this lease's own activation; any
            // other live session refuses.
            if (current.Active)
                return ReferenceEquals(current.NativeBinding, lease) && current.SessionId == sessionId
                    && current.ActivationRequestId == requestId
                    && expectedGeneration == lease.ActivationExpectedGeneration
                    ? Accept() : Reject("native_session_already_active");
            // Each operation lease can activate a session only once; after that session ends, a
            // new operation is needed.
            if (lease.Activated) return Reject("native_hardware_operation_changed");
            if (current.LeaseGeneration != expectedGeneration) return Reject("lease_generation_mismatch");
            if (hardwareWrites.HasPending) return Reject("hardware_writes_in_progress");
            // Both counters are incremented at commit without checked arithmetic, so their limits
            // are tested here.
            if (nextGeneration >= long.MaxValue || commandEpoch >= long.MaxValue)
                return Reject("lease_generation_exhausted");

            // Captured so the commit can prove nothing moved while the clock was read.
            SessionAuthoritySnapshot priorSnapshot = current;
            long priorGeneration = nextGeneration;
            long priorEpoch = commandEpoch;
            long activationTimestamp;
            DateTimeOffset activationUtc;
            try
            {
                // Evaluate every external value on its single snapshot before commit.
                activationTimestamp = clock.GetTimestamp();
                activationUtc = clock.GetUtcNow();
            }
            catch (Exception)
            {
                return Reject("native_session_clock_unavailable");
            }
            // Any change to ownership, snapshot identity, counters or writes since the capture
            // refuses the activation rather than committing over it.
            if (!OwnsNativeOperation(lease) || lease.Revoked || lease.Activated
                || !ReferenceEquals(current, priorSnapshot) || nextGeneration != priorGeneration
                || commandEpoch != priorEpoch || hardwareWrites.HasPending)
                return Reject("native_hardware_operation_changed");
            // Saturates at DateTimeOffset.MaxValue instead of overflowing.
            DateTimeOffset deadline = LocalDuration > DateTimeOffset.MaxValue - activationUtc
                ? DateTimeOffset.MaxValue : activationUtc + LocalDuration;
            SessionAuthoritySnapshot activated = new(true, false, false,
                sessionId, lease.Scope.LayoutId, requestId, nextGeneration, deadline, null) { NativeBinding = lease };
            lease.Activated = true;
            lease.ActivationExpectedGeneration = expectedGeneration;
            // Set directly rather than through RenewDeadline so the single clock sample above is
            // used.
            renewedAt = activationTimestamp;
            duration = LocalDuration;
            nextGeneration++;
            commandEpoch++;
            current = activated;
            return Accept();
        }
    }

    internal HardwareWriteDrain RevokeNative(NativeHardwareOperatingLease lease)
    {
        lock (gate)
        {
            RequireNativeOperation(lease);
            // Revoked even when no session is bound, so a later ActivateNative on this lease
            // fails.
            lease.Revoked = true;
            if (ReferenceEquals(current.NativeBinding, lease)) Clear();
            // The operation and its setup stay installed until EndNativeHardwareOperation; the
            // drain lets the caller wait for writes before ending it.
            return hardwareWrites.Capture();
        }
    }

    internal void EndNativeHardwareOperation(NativeHardwareOperatingLease lease)
    {
        lock (gate)
        {
            RequireNativeOperation(lease);
            // A bound session or pending writes must first be ended by RevokeNative, Deactivate or
            // expiry, and the writes drained.
            if (current.Active || hardwareWrites.HasPending)
                throw new InvalidOperationException("native_hardware_operation_not_quiescent");
            lease.Revoked = true;
            hardwareSetup = null;
            nativeOperation = null;
        }
    }

    internal bool IsCurrentNativeBinding(
        NativeHardwareOperatingLease? lease, Guid runtimeId, Guid layoutId)
    {
        // True only for an activated, unrevoked lease that is the live, non-projected,
        // receipt-free binding for this runtime and layout.
        lock (gate)
            return lease is not null && OwnsNativeOperation(lease) && lease.Activated
                && !lease.Revoked && ReferenceEquals(current.NativeBinding, lease)
                && current.Receipt is null && current.Active && !current.Projected
                && current.LayoutId == layoutId && lease.Scope.LayoutId == layoutId
                && lease.Scope.RuntimeId == runtimeId;
    }

    /// <summary>
    /// All three references must agree, so a lease from another authority, or one whose setup slot
    /// was replaced, is not the owner.
    /// </summary>
    private bool OwnsNativeOperation(NativeHardwareOperatingLease lease)
        => lease is not null && ReferenceEquals(nativeOperation, lease)
            && ReferenceEquals(lease.Authority, this)
            && ReferenceEquals(hardwareSetup, lease.Setup);

    private void RequireNativeOperation(NativeHardwareOperatingLease lease)
    {
        if (!OwnsNativeOperation(lease))
            throw new InvalidOperationException("native_hardware_operation_changed");
    }

    // ---------------------------------------------------------------- core
    private bool Expire()
    {
        // Uses the monotonic clock, not ExpiresAtUtc, so wall-clock changes do not move expiry; an
        // inactive snapshot never expires again.
        if (!current.Active || clock.GetElapsedTime(renewedAt, clock.GetTimestamp()) < duration) return false;
        Clear(); return true;
    }
    private void Clear()
    {
        // Ending any session while a native operation is installed revokes that operation, even if
        // the ended session was not bound to it.
        if (nativeOperation is { } nativeBoundary) nativeBoundary.Revoked = true;
        // End the composition epoch (`15-pin-index.md` fences). The generation must remain
        // strictly increasing across every session boundary, including credential reset: without the
        // cached receipt a continuation has no signed target and therefore cannot reactivate.
        long generation = nextGeneration < long.MaxValue ? nextGeneration++ : long.MaxValue;
        current = new SessionAuthoritySnapshot(false, false, false, Guid.Empty, Guid.Empty, Guid.Empty, generation, null, null);
    }
    private void RenewDeadline(TimeSpan lease)
    {
        // Duration is stored beside the timestamp so Expire uses the lease length of the latest
        // renewal.
        renewedAt = clock.GetTimestamp(); duration = lease;
        DateTimeOffset now = clock.GetUtcNow();
        // The UTC deadline saturates at MaxValue for very long projected leases.
        current = current with { ExpiresAtUtc = lease > DateTimeOffset.MaxValue - now
            ? DateTimeOffset.MaxValue : now + lease };
    }
    /// <summary>
    /// Each result snapshots current and captures a fresh drain, accepted or not.
    /// </summary>
    private SessionAuthorityResult Accept() => new(true, null, current)
    { WriteDrain = hardwareWrites.Capture() };
    private SessionAuthorityResult Reject(string reason) => new(false, reason, current)
    { WriteDrain = hardwareWrites.Capture() };
    /// <summary>
    /// The checks run in order and the first failure names the reason; layouts must be non-empty
    /// and equal.
    /// </summary>
    private static string? ScopeError(Guid session, Guid layout, Guid activeLayout)
        => session == Guid.Empty ? "invalid_session_id"
            : layout == Guid.Empty ? "invalid_layout_id"
                : activeLayout == Guid.Empty ? "active_layout_unavailable"
                    : layout != activeLayout ? "session_layout_mismatch" : null;
    private static bool MountedIdentityValid(string nonce, string hash)
        => AdmissionReceiptPolicy.IsValidMountedIdentity(nonce, hash);
    /// <summary>Invalid durable state is untrusted and subject to the same fail-closed clear.</summary>
    private static bool PersistenceFailure(Exception error)
        => error is IOException || error is UnauthorizedAccessException
            || error is CryptographicException || error is InvalidDataException;
    /// <summary>All runtime bounds and types are enforced by the bearer constructor.</summary>
    private static bool Matches(OperateSessionAdmissionReceipt current,
        OperateSessionAdmissionReceipt presented)
        => AdmissionReceiptPolicy.MatchesDurableRecovery(
            new DurableAdmissionRecord(current, "", "", 0), presented);
}
