/*
 * Decides whether hardware output may be written for one layout and runtime epoch. It combines its
 * own state (active, a hold reason and a version counter) with the session authority's snapshot.
 * Callers capture a fence while output is eligible and later pass it to Write, which rechecks
 * every captured value under the gate and the session's exclusive section, registers the write,
 * then runs it outside both. Any hold change, retirement or native-manual transition bumps
 * version, which stales earlier fences. Two single-use grants let a device-reset turnout write and
 * a steady-danger signal write through their own checks. A separate immutable snapshot tracks
 * decoder addresses contested by foreign connections.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed class HardwareOutputAuthority
{
    /// <summary>
    /// Guards version, active, hold, both owner fields and every replacement of contention. Each
    /// method that also enters session.ExecuteExclusive takes this lock first, so the two locks are
    /// always taken in one order.
    /// </summary>
    private readonly object gate = new();
    private readonly SessionAuthority session;
    /// <summary>
    /// Registers writes admitted through this authority. SetHold, Retire and CloseNativeManual
    /// return drains captured from it, and while HasPending is true, held-binding work is refused.
    /// </summary>
    private readonly HardwareWriteLifetime writes = new();
    internal Guid LayoutId { get; }
    internal Guid RuntimeEpoch { get; }
    /// <summary>
    /// Incremented with checked arithmetic on every change that must stale fences, so an overflow
    /// throws instead of wrapping back to a value an old fence carries.
    /// </summary>
    private long version;
    /// <summary>
    /// Set false only by Retire and never set true again in this class, so retirement is permanent.
    /// </summary>
    private bool active = true;
    /// <summary>
    /// A non-null value means output is held for that reason. Starting held means no ordinary fence
    /// can be captured until the hold is cleared through OpenNativeManual or SetHold(null).
    /// </summary>
    private string? hold = "hardware_runtime_not_started";
    /// <summary>
    /// Registered once by InitializeNativeManualHold and never cleared in this class, so every
    /// later native-manual call must pass the same object.
    /// </summary>
    private object? nativeManualOwner;
    /// <summary>
    /// Owner of the current manual hold or open state. SetHold clears it, which hands control back
    /// to plain hold reasons.
    /// </summary>
    private object? manualHoldOwner;
    internal HardwareOutputAuthority(
        Guid layoutId,
        Guid runtimeEpoch,
        SessionAuthority session)
    {
        // Empty ids are rejected up front, because both values are later compared against every
        // snapshot and native binding.
        if (layoutId == Guid.Empty || runtimeEpoch == Guid.Empty)
            throw new InvalidDataException(
                "Hardware authority identity is invalid.");
        LayoutId = layoutId;
        RuntimeEpoch = runtimeEpoch;
        this.session = session;
    }
    /// <summary>
    /// Stamps the fence with the version, session snapshot, command epoch and mesh dispatch token,
    /// all read inside the exclusive section so they belong together. Returns null when Eligible
    /// fails.
    /// </summary>
    internal HardwareCommandFence? Capture()
    {
        lock (gate)
            return session.ExecuteExclusive(() =>
            {
                var now = session.Snapshot;
                return Eligible(now)
                    ? new HardwareCommandFence(
                        this,
                        version,
                        now,
                        session.CommandEpoch)
                    {
                        MeshDispatchToken = session.MeshActuation
                            .Capture(LayoutId)
                    }
                    : null;
            });
    }
    /// <summary>
    /// A null reason clears the hold. A whitespace-only reason is rejected, so a held state always
    /// carries readable text.
    /// </summary>
    internal HardwareWriteDrain SetHold(string? reason)
    {
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
            throw new InvalidDataException("Hardware hold reason is empty.");
        lock (gate)
        {
            // Bumps version when the reason changes or a native-manual owner held the state.
            // Calling SetHold("x") twice with no manual owner bumps it only once.
            if (!string.Equals(hold, reason, StringComparison.Ordinal)
                || manualHoldOwner is not null)
            {
                version = checked(version + 1);
                hold = reason;
            }
            // Native-manual ownership is dropped, so NativeManualOpen turns false and
            // CloseNativeManual no longer replaces a non-null reason set here.
            manualHoldOwner = null;
            // The drain is captured under the same lock as the change, so no new write can be
            // admitted between the change and the capture.
            return writes.Capture();
        }
    }
    /// <summary>
    /// Eligible, EligibleDeviceReset and EligibleSignalDanger all require active. The version bump
    /// also stales fences captured before this call.
    /// </summary>
    internal HardwareWriteDrain Retire()
    {
        lock (gate)
        {
            active = false;
            version = checked(version + 1);
            return writes.Capture();
        }
    }
    /// <summary>
    /// Takes no lock, unlike the drains that are captured together with a state change.
    /// </summary>
    internal HardwareWriteDrain CaptureWriteDrain() => writes.Capture();
    /// <summary>
    /// Shared empty set, reused whenever a route set would otherwise be empty.
    /// </summary>
    private static readonly ImmutableHashSet<(Guid, int)> NoRoutes =
        ImmutableHashSet<(Guid, int)>.Empty;
    /// <summary>
    /// An immutable snapshot of decoder contention. Each mutator builds a replacement with a
    /// with-expression under the gate, and readers use whichever snapshot the volatile field
    /// currently holds.
    /// </summary>
    private sealed record DecoderContention(
        ImmutableHashSet<(Guid Connection, int Address)> Routes,
        ImmutableHashSet<(Guid Connection, int Address)> PendingForeign,
        ImmutableHashSet<(Guid Connection, int Address)> CollectorPublished,
        ImmutableDictionary<
            Guid,
            (Guid Connection, LocoNetDecoderCustody Custody)> ForeignCustodies)
    {
        internal static readonly DecoderContention Empty = new(
            NoRoutes,
            NoRoutes,
            NoRoutes,
            ImmutableDictionary<
                Guid,
                (Guid, LocoNetDecoderCustody)>.Empty);
        /// <summary>
        /// Only unreleased custodies count; released rows still in the dictionary are ignored.
        /// </summary>
        private bool HasLiveCustody(Guid connectionId, int address) =>
            ForeignCustodies.Values.Any(row =>
                row.Connection == connectionId
                && row.Custody.Address == address
                && !row.Custody.IsReleased);
        /// <summary>
        /// A route is contested only if it is in Routes and is also pending foreign,
        /// collector-published or under live foreign custody. For example, (c, 3) in both Routes
        /// and PendingForeign yields the reason, while (c, 3) only in PendingForeign yields null.
        /// </summary>
        internal string? Address(Guid connectionId, int address)
        {
            var route = (connectionId, address);
            return Routes.Contains(route)
                && (PendingForeign.Contains(route)
                    || CollectorPublished.Contains(route)
                    || HasLiveCustody(connectionId, address))
                    ? "physical_cab_real_address_contested"
                    : null;
        }
        /// <summary>
        /// Applies the same test as Address to every published route of the connection and returns
        /// at the first contested one.
        /// </summary>
        internal string? Connection(Guid connectionId)
        {
            foreach (var route in Routes)
                if (route.Connection == connectionId
                    && (PendingForeign.Contains(route)
                        || CollectorPublished.Contains(route)
                        || HasLiveCustody(route.Connection,
                            route.Address)))
                    return "physical_cab_real_address_contested";
            return null;
        }
    }
    /// <summary>
    /// Volatile so the two contention readers can see the latest snapshot without the gate. Writers
    /// still serialize on the gate, so no replacement is lost.
    /// </summary>
    private volatile DecoderContention contention = DecoderContention.Empty;
    /// <summary>
    /// Replaces the routed set wholesale with its canonical form and keeps pending marks and
    /// custodies.
    /// </summary>
    internal void PublishPhysicalDecoderRoutes(
        ImmutableArray<(Guid ConnectionId, int Address)> routes)
    {
        lock (gate)
            contention = contention with
            {
                Routes = CanonicalRoutes(routes)
            };
    }
    internal void MarkReceivedForeignDecoder(
        Guid connectionId,
        int address,
        LocoNetDecoderCustody? custody = null)
    {
        // Empty connections and addresses that LocoNetSlotReceiver.IsLocoAddress rejects are
        // silently ignored.
        if (connectionId == Guid.Empty
            || !LocoNetSlotReceiver.IsLocoAddress(address)) return;
        lock (gate)
        {
            if (custody is not null)
            {
                // A custody for a different address, or one already released, is dropped without
                // adding a row or pruning.
                if (custody.Address != address || custody.IsReleased) return;
                // Released custodies are pruned on each insert, leaving only live rows plus the
                // new one.
                var live = contention.ForeignCustodies
                    .Where(row => !row.Value.Custody.IsReleased)
                    .ToImmutableDictionary();
                // SetItem keyed by custody Id replaces an earlier row for the same custody instead
                // of adding a second one.
                contention = contention with
                {
                    ForeignCustodies = live.SetItem(
                        custody.Id,
                        (connectionId, custody))
                };
                return;
            }
            // Without a custody, the pair is recorded as pending; adding a pair that already
            // exists leaves the set unchanged.
            contention = contention with
            {
                PendingForeign = contention.PendingForeign
                    .Add((connectionId, address))
            };
        }
    }
    /// <summary>
    /// Clears routes and collector entries but keeps pending marks and custodies, so they count
    /// again once routes are republished.
    /// </summary>
    internal void RetirePhysicalRouteCatalog()
    {
        lock (gate)
            contention = contention with
            {
                Routes = NoRoutes,
                CollectorPublished = NoRoutes
            };
    }
    internal void ForgetReceivedForeign(Guid connectionId)
    {
        if (connectionId == Guid.Empty) return;
        lock (gate)
        {
            // Drops every pending mark and every custody for the connection, whether released or
            // not.
            var pending = contention.PendingForeign
                .Where(row => row.Connection != connectionId)
                .ToImmutableHashSet();
            contention = contention with
            {
                PendingForeign = pending.IsEmpty ? NoRoutes : pending,
                ForeignCustodies = contention.ForeignCustodies
                    .Where(row => row.Value.Connection != connectionId)
                    .ToImmutableDictionary()
            };
        }
    }
    /// <summary>
    /// Removes one pending mark only. Custodies stay until ForgetReceivedForeign removes them or
    /// they are released and pruned.
    /// </summary>
    internal void RetireReceivedForeign(Guid connectionId, int address)
    {
        if (connectionId == Guid.Empty) return;
        lock (gate)
        {
            var pending = contention.PendingForeign
                .Remove((connectionId, address));
            contention = contention with
            {
                PendingForeign = pending.IsEmpty ? NoRoutes : pending
            };
        }
    }
    /// <summary>
    /// Replaces the collector set wholesale; its entries count as contested only while they are
    /// also in Routes.
    /// </summary>
    internal void PublishContestedRoutes(
        ImmutableArray<(Guid ConnectionId, int Address)> routes)
    {
        lock (gate)
            contention = contention with
            {
                CollectorPublished = CanonicalRoutes(routes)
            };
    }
    /// <summary>
    /// Reads the volatile snapshot without taking the gate.
    /// </summary>
    internal string? ContendedAddress(Guid connectionId, int address) =>
        contention.Address(connectionId, address);
    internal string? ContendedConnection(Guid connectionId) =>
        contention.Connection(connectionId);
    /// <summary>
    /// Keeps only entries with a non-empty connection and a locomotive address, and duplicates
    /// collapse. A default array, or one filtered down to nothing, yields NoRoutes.
    /// </summary>
    private static ImmutableHashSet<(Guid ConnectionId, int Address)>
        CanonicalRoutes(
            ImmutableArray<(Guid ConnectionId, int Address)> routes)
    {
        if (routes.IsDefaultOrEmpty) return NoRoutes;
        var builder = ImmutableHashSet.CreateBuilder<(Guid, int)>();
        foreach (var route in routes)
            if (route.ConnectionId != Guid.Empty
                && LocoNetSlotReceiver.IsLocoAddress(route.Address))
                builder.Add(route);
        return builder.Count == 0 ? NoRoutes : builder.ToImmutable();
    }
    /// <summary>
    /// Admission checks and registrations run under the gate inside UseCurrent. The write itself
    /// runs after both locks are released, while its registrations stay open until the finally.
    /// </summary>
    internal HardwareWriteResult Write(
        HardwareCommandFence fence,
        Func<HardwareWriteResult> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        HardwareWriteUse? sessionWrite = null, outputWrite = null, sourceWrite = null;
        try
        {
            var refusal = UseCurrent(fence,
                () =>
                {
                    // A fence carrying either a runtime source or its proof must carry both, and
                    // the source must accept the proof; otherwise the write is refused.
                    if (fence.RuntimeSource is not null
                        || fence.RuntimeSourceProof is not null)
                    {
                        if (fence.RuntimeSource is not { } source
                            || fence.RuntimeSourceProof is not { } proof
                            || (sourceWrite = source.TryEnter(proof)) is null)
                            return "native_physical_source_changed";
                    }
                    // Registrations are entered in source, session, output order. If a refusal
                    // comes partway through, the finally disposes whichever ones were entered, in
                    // reverse order.
                    sessionWrite = session.TryTrackAdmittedHardwareWrite();
                    if (sessionWrite is null)
                        return "hardware_write_capacity";
                    outputWrite = writes.TryEnter();
                    return outputWrite is null
                        ? "hardware_write_capacity"
                        : null;
                },
                () => MeshRefusal(fence) ?? "hardware_authority_stale");
            return refusal is null ? write() : HardwareWriteResult.Refuse(refusal);
        }
        finally
        {
            outputWrite?.Dispose();
            sessionWrite?.Dispose();
            sourceWrite?.Dispose();
        }
    }
    /// <summary>
    /// Runs the same checks as Write but enters no registration.
    /// </summary>
    internal bool IsCurrent(HardwareCommandFence fence) =>
        UseCurrent(fence, () => true, () => false);
    /// <summary>
    /// Runs action when every value the fence captured still matches, and stale otherwise. Both run
    /// inside the gate and the session's exclusive section.
    /// </summary>
    internal T UseCurrent<T>(
        HardwareCommandFence fence,
        Func<T> action,
        Func<T> stale)
    {
        lock (gate)
            return session.ExecuteExclusive(() =>
            {
                var now = session.Snapshot;
                // A fence tied to a native-manual lease goes stale once the snapshot's native
                // binding is a different object.
                var operation = fence.NativeManualLease;
                if (operation is not null
                    && !ReferenceEquals(now.NativeBinding, operation))
                    return stale();
                // Device-reset fences are always stale here, so they can only be spent through
                // WriteTurnout. The reference checks catch a fence from another authority or a
                // replaced native binding.
                if (fence.DeviceResetTurnout is not null
                    || !ReferenceEquals(fence.Source, this)
                    || fence.Version != version
                    || !Eligible(now)
                    || fence.SessionCommandEpoch != session.CommandEpoch
                    || now.SessionId != fence.Session.SessionId
                    || now.LeaseGeneration
                        != fence.Session.LeaseGeneration
                    || now.ActivationRequestId
                        != fence.Session.ActivationRequestId
                    || now.Receipt != fence.Session.Receipt
                    || !ReferenceEquals(
                        now.NativeBinding,
                        fence.Session.NativeBinding)
                    || MeshRefusal(fence) is not null)
                    return stale();
                return action();
            });
    }
    /// <summary>
    /// Stop-only fences skip the mesh checks. Otherwise a relinquished-session refusal takes
    /// precedence over the dispatch-token check.
    /// </summary>
    private string? MeshRefusal(HardwareCommandFence fence) =>
        fence.StopOnly
            ? null
            : session.RelinquishedRefusal(fence.Session.SessionId)
                ?? session.MeshActuation.Check(
                    fence.MeshDispatchToken,
                    LayoutId);
    /// <summary>
    /// Gives the mesh verdict alone, without the rest of the currency checks.
    /// </summary>
    internal string? CertificateRefusal(HardwareCommandFence fence) =>
        MeshRefusal(fence);
    /// <summary>
    /// Requires an active authority with no hold and a live, unprojected, unsuspended session for
    /// this layout. A natively bound session must have no receipt and a current binding, while an
    /// unbound one needs a receipt that AdmissionReceiptPolicy accepts.
    /// </summary>
    private bool Eligible(SessionAuthoritySnapshot now) =>
        active
        && hold is null
        && now.Active
        && !now.OperationsSuspended
        && !now.Projected
        && now.LayoutId == LayoutId
        && now.SessionId != Guid.Empty
        && now.LeaseGeneration > 0
        && (now.NativeBinding is { } lease
            ? now.Receipt is null
                && session.IsCurrentNativeBinding(
                    lease,
                    RuntimeEpoch,
                    LayoutId)
            : AdmissionReceiptPolicy.IsValid(now.Receipt));
    /// <summary>
    /// Holds the arguments of one permitted device-reset turnout write; WriteTurnout sets Consumed
    /// so the grant admits at most one attempt.
    /// </summary>
    internal sealed class DeviceResetTurnoutGrant(
        NativeHardwareOperatingLease lease,
        Guid connectionId,
        Guid inputEpoch,
        int address,
        TurnoutPosition position)
    {
        internal NativeHardwareOperatingLease Lease { get; } = lease;
        internal Guid ConnectionId { get; } = connectionId;
        internal Guid InputEpoch { get; } = inputEpoch;
        internal int Address { get; } = address;
        internal TurnoutPosition Position { get; } = position;
        internal bool Consumed { get; set; }
    }
    internal HardwareCommandFence? CaptureDeviceResetTurnout(
        NativeHardwareOperatingLease lease,
        Guid connectionId,
        Guid inputEpoch,
        int address,
        TurnoutPosition position)
    {
        // Arguments are checked before locking. An address outside 1 to 2048, or a position other
        // than Thrown or Closed, returns null instead of throwing.
        if (connectionId == Guid.Empty || inputEpoch == Guid.Empty
            || address is < 1 or > 2048
            || position is not (TurnoutPosition.Thrown
                or TurnoutPosition.Closed))
            return null;
        lock (gate)
            return session.ExecuteExclusive(() =>
            {
                var now = session.Snapshot;
                // The fence also carries the normal version and session stamps, which WriteTurnout
                // rechecks.
                return EligibleDeviceReset(lease, now)
                    ? new HardwareCommandFence(
                        this,
                        version,
                        now,
                        session.CommandEpoch)
                    { DeviceResetTurnout =
                        new(lease, connectionId, inputEpoch, address,
                            position),
                      MeshDispatchToken = session.MeshActuation
                          .Capture(LayoutId) }
                    : null;
            });
    }
    /// <summary>
    /// Applies the same eligibility test as CaptureDeviceResetTurnout without building a fence.
    /// </summary>
    internal bool CanCaptureDeviceReset(
        NativeHardwareOperatingLease lease)
    {
        lock (gate)
            return session.ExecuteExclusive(() =>
                EligibleDeviceReset(lease, session.Snapshot));
    }
    internal HardwareWriteResult WriteTurnout(
        HardwareCommandFence fence,
        Guid connectionId,
        Guid inputEpoch,
        int address,
        TurnoutPosition position,
        Func<HardwareWriteResult> write)
    {
        // Fences without a device-reset grant go through Write. A grant fence must name the same
        // connection, input epoch, address and position it was captured for.
        if (fence.DeviceResetTurnout is not { } reset)
            return Write(fence, write);
        HardwareWriteUse? sessionWrite = null, outputWrite = null;
        try
        {
            string? error;
            lock (gate)
                error = session.ExecuteExclusive(() =>
                {
                    var now = session.Snapshot;
                    if (!ReferenceEquals(fence.Source, this)
                        || fence.Version != version
                        || reset.Consumed
                        || reset.ConnectionId != connectionId
                        || reset.InputEpoch != inputEpoch
                        || reset.Address != address
                        || reset.Position != position
                        || !EligibleDeviceReset(reset.Lease, now)
                        || fence.SessionCommandEpoch
                            != session.CommandEpoch
                        || now.SessionId != fence.Session.SessionId
                        || now.LeaseGeneration
                            != fence.Session.LeaseGeneration
                        || now.ActivationRequestId
                            != fence.Session.ActivationRequestId
                        || !ReferenceEquals(now.NativeBinding,
                            fence.Session.NativeBinding))
                        return "device_reset_authority_lost";
                    var refusal = MeshRefusal(fence);
                    if (refusal is not null) return refusal;
                    // The grant is consumed before capacity is checked, so a capacity refusal
                    // still spends it and a retry needs a fresh capture.
                    reset.Consumed = true;
                    sessionWrite = session.TryTrackAdmittedHardwareWrite();
                    if (sessionWrite is null)
                        return "hardware_write_capacity";
                    outputWrite = writes.TryEnter();
                    return outputWrite is null
                        ? "hardware_write_capacity"
                        : null;
                });
            return error is null ? write() : HardwareWriteResult.Refuse(error);
        }
        finally
        {
            outputWrite?.Dispose();
            sessionWrite?.Dispose();
        }
    }
    /// <summary>
    /// Allowed only while the hold is exactly the observation-only reason set by
    /// InitializeNativeManualHold. The lease must belong to this session and be its current native
    /// binding, and the session must carry no receipt.
    /// </summary>
    private bool EligibleDeviceReset(
        NativeHardwareOperatingLease lease,
        SessionAuthoritySnapshot now) =>
        active
        && hold == "native_hardware_observation_only"
        && lease is not null
        && ReferenceEquals(lease.Authority, session)
        && now.Active
        && !now.Projected
        && !now.OperationsSuspended
        && now.Receipt is null
        && now.LayoutId == LayoutId
        && now.SessionId != Guid.Empty
        && now.LeaseGeneration > 0
        && ReferenceEquals(now.NativeBinding, lease)
        && session.IsCurrentNativeBinding(lease, RuntimeEpoch, LayoutId);
    /// <summary>
    /// Records the owner, version and hold seen by CaptureHeldStamp. ExecuteHeldBinding accepts the
    /// stamp only while all three are unchanged.
    /// </summary>
    internal sealed record HeldOutputStamp(
        HardwareOutputAuthority Owner,
        long Version,
        string Hold);
    /// <summary>
    /// Handed to held-binding work so it can check, partway through, that the held state has not
    /// changed.
    /// </summary>
    internal sealed class HeldOutputScope
    {
        private HardwareOutputAuthority? owner;
        private long expectedVersion;
        private string? expectedHold;
        private readonly int thread;
        private bool active;
        public HeldOutputScope(
            HardwareOutputAuthority owner,
            long expectedVersion,
            string expectedHold)
        {
            this.owner = owner;
            this.expectedVersion = expectedVersion;
            this.expectedHold = expectedHold;
            // Records the creating thread; RequireCurrent fails on any other thread.
            thread = Environment.CurrentManagedThreadId;
            active = true;
        }
        internal void Close() => active = false;
        /// <summary>
        /// Throws after Close, off the creating thread, or when the calling thread no longer holds
        /// the gate. It also throws once version, hold, active or pending writes differ. Because
        /// the gate is reentrant, work that calls SetHold or Retire on the same thread is caught
        /// here.
        /// </summary>
        internal void RequireCurrent()
        {
            if (!active
                || thread != Environment.CurrentManagedThreadId
                || !Monitor.IsEntered(owner!.gate)
                || !owner.active
                || owner.version != expectedVersion
                || !string.Equals(owner.hold, expectedHold, StringComparison.Ordinal)
                || owner.writes.HasPending)
                throw new InvalidOperationException(
                    "held_session_output_changed");
        }
    }
    internal HeldOutputStamp CaptureHeldStamp()
    {
        // Requires an active authority with a hold reason and no admitted write pending; a retired
        // or open authority throws.
        lock (gate)
            return !active || hold is null || writes.HasPending
                ? throw new InvalidOperationException(
                    "held_session_output_not_held")
                : new HeldOutputStamp(this, version, hold);
    }
    /// <summary>
    /// Runs work only if the stamp still matches and nothing is pending. The scope is closed in the
    /// finally even when work throws.
    /// </summary>
    internal T ExecuteHeldBinding<T>(
        SessionAuthority expectedAuthority,
        HeldOutputStamp expected,
        Func<HeldOutputScope, T> work)
    {
        lock (gate)
        {
            if (!ReferenceEquals(session, expectedAuthority)
                || !ReferenceEquals(expected.Owner, this)
                || expected.Version != version
                || !string.Equals(expected.Hold, hold, StringComparison.Ordinal)
                || !active || hold is null || writes.HasPending)
                throw new InvalidOperationException(
                    "held_session_output_not_held");
            var scope = new HeldOutputScope(this, version, hold);
            try
            {
                return session.ExecuteExclusive(() => work(scope));
            }
            finally { scope.Close(); }
        }
    }
    internal bool OutputHeld
    {
        // True once retired, or while any hold reason is set.
        get { lock (gate) return !active || hold is not null; }
    }
    /// <summary>
    /// Allowed once, from the initial not-started hold on an active authority. It moves to the
    /// observation-only hold that EligibleDeviceReset needs and makes the caller both native and
    /// manual owner.
    /// </summary>
    internal void InitializeNativeManualHold(object owner)
    {
        lock (gate)
        {
            if (nativeManualOwner is not null || !active
                || hold != "hardware_runtime_not_started")
                throw new InvalidOperationException(
                    "native_manual_hold_owner_changed");
            nativeManualOwner = owner;
            manualHoldOwner = owner;
            hold = "native_hardware_observation_only";
            version = checked(version + 1);
        }
    }
    /// <summary>
    /// Clears the hold for the registered owner when its lease is the session's current native
    /// binding and the session is active, unprojected and unsuspended. Returns false instead of
    /// throwing when any check fails.
    /// </summary>
    internal bool OpenNativeManual(
        object owner,
        NativeHardwareOperatingLease lease)
    {
        lock (gate)
            return session.ExecuteExclusive(() =>
            {
                var now = session.Snapshot;
                // Because && binds tighter than ||, pending writes block only while a hold is in
                // place.
                if (nativeManualOwner != owner
                    || manualHoldOwner != owner
                    || !active
                    || hold is not null && writes.HasPending
                    || !ReferenceEquals(now.NativeBinding, lease)
                    || !session.IsCurrentNativeBinding(
                        lease,
                        RuntimeEpoch,
                        LayoutId)
                    || !now.Active
                    || now.Projected
                    || now.OperationsSuspended)
                    return false;
                // Version moves only when a hold is actually lifted, so reopening an open state
                // keeps existing fences valid.
                if (hold is not null)
                {
                    hold = null;
                    version = checked(version + 1);
                }
                return true;
            });
    }
    internal HardwareWriteDrain CloseNativeManual(
        object owner,
        string reason)
    {
        // Unlike SetHold, a null reason is rejected too, so closing always leaves a named hold.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidDataException(
                "hardware_hold_reason_invalid");
        lock (gate)
        {
            // Throws for any owner other than the one registered at initialization.
            if (nativeManualOwner != owner)
                throw new InvalidOperationException(
                    "native_manual_hold_owner_changed");
            // Acts only when output is open or this owner holds the hold. A plain hold set by
            // SetHold is left untouched, though a drain is still returned.
            if (hold is null || manualHoldOwner == owner)
            {
                // For example, closing an open state with "x" bumps version and sets the hold, and
                // a second close with "x" changes nothing.
                if (hold != reason || manualHoldOwner != owner)
                    version = checked(version + 1);
                hold = reason;
                manualHoldOwner = owner;
            }
            return writes.Capture();
        }
    }
    /// <summary>
    /// Returns false after any SetHold, even one with a null reason, because SetHold clears the
    /// manual owner.
    /// </summary>
    internal bool NativeManualOpen(object owner)
    {
        lock (gate)
            return active && hold is null && manualHoldOwner == owner;
    }
    /// <summary>
    /// One steady-danger signal write captured against a session snapshot; Consumed makes it single
    /// use.
    /// </summary>
    internal sealed class SignalDangerGrant(
        HardwareOutputAuthority source,
        NativeHardwareOperatingLease lease,
        SessionAuthoritySnapshot session,
        Guid inputEpoch,
        NativeSignalOutputCommand command)
    {
        internal HardwareOutputAuthority Source { get; } = source;
        internal NativeHardwareOperatingLease Lease { get; } = lease;
        internal SessionAuthoritySnapshot Session { get; } = session;
        internal Guid InputEpoch { get; } = inputEpoch;
        internal NativeSignalOutputCommand Command { get; } = command;
        internal bool Consumed { get; set; }
    }
    internal HardwareOutputAuthority.SignalDangerGrant? CaptureSignalDanger(
        NativeHardwareOperatingLease lease,
        Guid inputEpoch,
        NativeSignalOutputCommand command)
    {
        // Only steady-danger commands with a real connection, an address from 1 to 2048 and a
        // non-empty input epoch can be granted.
        if (!command.IsSteadyDanger || command.ConnectionId == Guid.Empty
            || command.Address is < 1 or > 2048
            || inputEpoch == Guid.Empty) return null;
        lock (gate)
            return session.ExecuteExclusive(() =>
            {
                if (!EligibleSignalDanger(lease, session.Snapshot))
                    return null;
                return new SignalDangerGrant(
                    this, lease, session.Snapshot, inputEpoch, command);
            });
    }
    /// <summary>
    /// Checks the grant against the snapshot's session, lease generation and activation request,
    /// not against this authority's version, so a hold change alone does not revoke it.
    /// </summary>
    internal HardwareWriteResult WriteSignalDanger(
        HardwareOutputAuthority.SignalDangerGrant grant,
        Guid inputEpoch,
        NativeSignalOutputCommand command,
        Func<HardwareWriteResult> write)
    {
        HardwareWriteUse? sessionWrite = null, outputWrite = null;
        try
        {
            string? error;
            lock (gate)
                error = session.ExecuteExclusive(() =>
                {
                    var now = session.Snapshot;
                    if (!ReferenceEquals(grant.Source, this)
                        || grant.Consumed || grant.InputEpoch != inputEpoch
                        || grant.Command != command || !command.IsSteadyDanger
                        || !EligibleSignalDanger(grant.Lease, now)
                        || now.SessionId != grant.Session.SessionId
                        || now.LeaseGeneration != grant.Session.LeaseGeneration
                        || now.ActivationRequestId != grant.Session.ActivationRequestId)
                        return "signal_danger_authority_lost";
                    // The grant is consumed before capacity is registered, so a capacity refusal
                    // spends it.
                    grant.Consumed = true;
                    sessionWrite = session.TryTrackAdmittedHardwareWrite();
                    return sessionWrite is null
                        ? "hardware_write_capacity"
                        : (outputWrite = writes.TryEnter()) is null
                            ? "hardware_write_capacity"
                            : null;
                });
            return error is null ? write() : HardwareWriteResult.Refuse(error);
        }
        finally
        {
            outputWrite?.Dispose();
            sessionWrite?.Dispose();
        }
    }
    /// <summary>
    /// Unlike EligibleDeviceReset, this consults neither hold nor OperationsSuspended. It needs an
    /// active authority, a receipt-free live session for this layout, and the lease as that
    /// session's current native binding.
    /// </summary>
    private bool EligibleSignalDanger(
        NativeHardwareOperatingLease lease,
        SessionAuthoritySnapshot now) =>
        active
        && lease is not null
        && ReferenceEquals(lease.Authority, session)
        && now.Active
        && !now.Projected
        && now.Receipt is null
        && now.LayoutId == LayoutId
        && now.SessionId != Guid.Empty
        && now.LeaseGeneration > 0
        && ReferenceEquals(now.NativeBinding, lease)
        && session.IsCurrentNativeBinding(lease, RuntimeEpoch, LayoutId);
}
