/*
 * Drives native signal heads on layout hardware from signal evaluation ticks, and forces them to
 * Danger when output is held. The constructor builds a fixed, sorted list of head bindings, and
 * each publication walks that list in order, producing one output row per head. Publications and
 * holds run one at a time under a semaphore, so the accepted-output cache is only touched by one
 * caller. Holds and resumes change a shared generation counter under a lock. Each hardware write
 * re-checks that counter inside the same lock, so a write started under old state is refused
 * instead of sent.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
namespace RenvaTor.Runtime.Core;
internal sealed class NativeSignalOutputPublisher
{
    /// <summary>
    /// Null for the connect-danger instance, which can only hold and never publish calculated
    /// aspects.
    /// </summary>
    private readonly SignalEvaluationEngine? signals;
    /// <summary>
    /// Serialises PublishAsync and HoldCoreAsync, and through them every access to the accepted
    /// cache and every snapshot replacement.
    /// </summary>
    private readonly SemaphoreSlim publication = new(1, 1);
    /// <summary>
    /// Guards held, holdReason and generation, and also wraps the final hardware write so a hold or
    /// resume cannot slip between its check and the write.
    /// </summary>
    private readonly object finalWrite = new();
    private readonly ImmutableArray<NativeSignalHeadBinding> heads;
    private readonly FrozenSet<Guid> virtualMasts;
    /// <summary>
    /// Last command each head had accepted, with its connection epoch and generation. A matching
    /// entry lets a repeat publication revalidate without dispatching again.
    /// </summary>
    private readonly Dictionary<(Guid Mast, int Ordinal), AcceptedOutput> accepted = [];
    internal const string VirtualReason = "signal_output_virtual";
    private readonly Func<NativeSignalOutputCommand, Func<Func<HardwareWriteResult>, HardwareWriteResult>, CancellationToken, Task<HardwareWriteResult>> dispatch;
    /// <summary>
    /// Returns null when the connection or its authority is unavailable. The epoch is part of the
    /// cache key, so a reconnect forces a fresh dispatch.
    /// </summary>
    private readonly Func<Guid, Guid?> currentEpoch;
    private NativeSignalOutputSnapshot snapshot;
    /// <summary>
    /// Bumped by every Hold and Resume. Any write captured under an older value is refused in
    /// WriteCurrent.
    /// </summary>
    private long generation;
    /// <summary>
    /// Output starts held, so nothing but Danger is written until Resume is called.
    /// </summary>
    private bool held = true;
    private string? holdReason = "signal_output_startup_held";
    internal NativeSignalOutputPublisher(
        LayoutRuntimeDefinition definition,
        SignalEvaluationEngine? signals,
        NativeHardwareConnectionOwner hardware,
        NativeHardwareOperatingLease lease,
        Func<string?> currentAuthorization) : this(
            definition,
            signals,
            (command, write, cancellation) => hardware.DispatchSignalOutputAsync(lease, command, write, currentAuthorization, cancellation),
            connection => hardware.CurrentSignalOutputEpoch(lease, connection))
    {
        // This runs after the delegated constructor, so a mismatched lease is rejected only once
        // the instance is already built. The lease must belong to this hardware owner and cover
        // this layout.
        if (!ReferenceEquals(lease.Owner, hardware) || lease.Scope.LayoutId != definition.LayoutId)
            throw new InvalidDataException("signal_output_owner_changed");
    }

    /// <summary>
    /// Builds a hold-only publisher that has no engine and passes no authorization. PublishAsync
    /// throws on it, and only HoldAsync can drive heads.
    /// </summary>
    internal static NativeSignalOutputPublisher ForConnectDanger(
        LayoutRuntimeDefinition definition,
        NativeHardwareConnectionOwner hardware,
        NativeHardwareOperatingLease lease)
    {
        if (!ReferenceEquals(lease.Owner, hardware) || lease.Scope.LayoutId != definition.LayoutId)
            throw new InvalidDataException("signal_output_owner_changed");
        return new NativeSignalOutputPublisher(
            definition,
            null,
            (command, write, cancellation) => hardware.DispatchSignalOutputAsync(lease, command, write, static () => null, cancellation),
            connection => hardware.CurrentSignalOutputEpoch(lease, connection));
    }

    internal NativeSignalOutputPublisher(
        LayoutRuntimeDefinition definition,
        SignalEvaluationEngine? signals,
        Func<NativeSignalOutputCommand, Func<Func<HardwareWriteResult>, HardwareWriteResult>, CancellationToken, Task<HardwareWriteResult>> dispatch,
        Func<Guid, Guid?> currentEpoch)
    {
        // The engine must be computing against this same layout definition; otherwise its
        // indications would not match these heads.
        if (signals is not null && !signals.UsesNativeOutputDefinition(definition))
            throw new InvalidDataException("signal_output_source_changed");
        this.signals = signals;
        this.dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        this.currentEpoch = currentEpoch ?? throw new ArgumentNullException(nameof(currentEpoch));
        var authored = SharedSignalHeads.For(definition).Heads;
        var identities = SignalIdentities.For(definition);
        virtualMasts = definition.SignalMasts.Where(static mast => mast.IsVirtual).Select(static mast => mast.MastId).ToFrozenSet();
        // Adds a placeholder binding, with reason signal_output_unbound, for every ordinal from 1
        // to HeadCount that has no authored head. For example, a mast with HeadCount 3 and
        // authored ordinals 1 and 3 gets a placeholder for ordinal 2. Virtual masts then have
        // their reason overwritten. The sort fixes publication and row order.
        heads = authored
            .Concat(definition.SignalMasts.SelectMany(mast => Enumerable.Range(1, mast.HeadCount)
                .Where(ordinal => !authored.Any(head => head.MastId == mast.MastId && head.Ordinal == ordinal))
                .Select(ordinal => new NativeSignalHeadBinding(
                    Guid.Empty, mast.MastId, mast.NodeId, ordinal,
                    null, "None", null, "signal_output_unbound", default))))
            .Select(head => identities.KeyOfMast(head.MastId) is { } key ? head with { SignalNodeId = key } : head)
            .Select(head => virtualMasts.Contains(head.MastId) ? head with { Reason = VirtualReason } : head)
            .OrderBy(static head => head.SignalNodeId)
            .ThenBy(static head => head.MastId)
            .ThenBy(static head => head.Ordinal)
            .ToImmutableArray();
        // The first snapshot is tick 0, held, with every head shown as Unknown and not accepted.
        snapshot = new NativeSignalOutputSnapshot(
            0, true, holdReason,
            heads.Select(head => Row(head, null, "Unknown", null, false, head.Reason ?? "signal_output_not_published", null)).ToImmutableArray());
    }

    /// <summary>
    /// Snapshots are immutable and replaced whole, so a volatile read returns a consistent set of
    /// rows.
    /// </summary>
    internal NativeSignalOutputSnapshot Capture() => Volatile.Read(ref snapshot);

    /// <summary>
    /// Does not write anything itself. Bumping the generation invalidates cached hold commands, so
    /// the next PublishAsync dispatches real aspects.
    /// </summary>
    internal void Resume()
    {
        lock (finalWrite)
        {
            held = false;
            holdReason = null;
            ++generation;
        }
    }

    internal async Task<NativeSignalOutputSnapshot> PublishAsync(SignalEvaluationTick tick, CancellationToken cancellation = default)
    {
        if (signals is null) throw new InvalidOperationException("signal_output_hold_only");
        ArgumentNullException.ThrowIfNull(tick);
        await publication.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            bool capturedHold;
            long capturedGeneration;
            string? reason;
            lock (finalWrite)
            {
                // Captured once per publication, so every head in one snapshot is written under
                // the same hold state. If a hold lands midway, the remaining writes fail the
                // generation check.
                capturedHold = held;
                capturedGeneration = generation;
                reason = holdReason;
            }
            var rows = ImmutableArray.CreateBuilder<NativeSignalHeadOutput>(heads.Length);
            foreach (var head in heads)
            {
                // A missing entry leaves state null. This gives a null appearance and an Unknown
                // row, unless output is held, in which case Danger is still written.
                tick.Signals.TryGetValue(head.SignalNodeId, out var state);
                var appearance = capturedHold
                    ? NativeSignalAppearance.Danger
                    : state is null ? null : NativeSignalEncoder.Appearance(state.Indication, tick.TickSequence);
                // Heads are written one after another in sorted order, not concurrently.
                rows.Add(await PublishHeadAsync(head, state, appearance, tick, capturedGeneration, capturedHold, reason, cancellation).ConfigureAwait(false));
            }
            var result = new NativeSignalOutputSnapshot(tick.TickSequence, capturedHold, reason, rows.MoveToImmutable());
            Volatile.Write(ref snapshot, result);
            return result;
        }
        finally { publication.Release(); }
    }

    internal Task<NativeSignalOutputSnapshot> HoldAsync(string reason, CancellationToken cancellation = default, IReadOnlySet<Guid>? connections = null)
    {
        // State flips under the lock before waiting for the semaphore. An in-flight publication
        // therefore has its remaining writes refused at once, even though this hold snapshot waits
        // its turn.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        long expectedGeneration;
        lock (finalWrite)
        {
            held = true;
            holdReason = reason;
            expectedGeneration = ++generation;
        }
        return HoldCoreAsync(reason, expectedGeneration, connections);
    }

    private async Task<NativeSignalOutputSnapshot> HoldCoreAsync(
        string reason,
        long capturedGeneration,
        IReadOnlySet<Guid>? connections)
    {
        await publication.WaitAsync().ConfigureAwait(false);
        try
        {
            var previous = Capture();
            var rows = ImmutableArray.CreateBuilder<NativeSignalHeadOutput>(heads.Length);
            foreach (var head in heads)
            {
                // Each snapshot is built from the full heads list, so every head has a matching
                // previous row.
                var before = previous.Heads.First(row => row.MastId == head.MastId && row.Ordinal == head.Ordinal);
                // With a connection filter, heads that are unbound or on other connections keep
                // their previous row untouched.
                if (connections is not null && (head.ConnectionId is not { } connection || !connections.Contains(connection)))
                {
                    rows.Add(before);
                    continue;
                }
                // The wait and the writes here use no cancellation token, so a started hold runs
                // across all selected heads.
                var hold = await PublishHeadAsync(
                    head, null, NativeSignalAppearance.Danger, null, capturedGeneration, true, reason,
                    CancellationToken.None).ConfigureAwait(false);
                // Safety hold changes what we emit, never what the engine calculated.
                rows.Add(hold with { CalculatedAspectCode = before.CalculatedAspectCode });
            }
            var result = new NativeSignalOutputSnapshot(previous.TickSequence, true, reason, rows.MoveToImmutable());
            Volatile.Write(ref snapshot, result);
            return result;
        }
        finally { publication.Release(); }
    }

    private async Task<NativeSignalHeadOutput> PublishHeadAsync(
        NativeSignalHeadBinding head,
        SignalEvaluationState? state,
        NativeSignalAppearance? appearance,
        SignalEvaluationTick? tick,
        long capturedGeneration,
        bool explicitHold,
        string? reason,
        CancellationToken cancellation)
    {
        var key = (head.MastId, head.Ordinal);
        var code = state?.Indication.Result.AspectCode;
        // Virtual masts are never written. The cache entry is dropped so a later non-virtual path
        // cannot reuse it.
        if (virtualMasts.Contains(head.MastId))
        {
            accepted.Remove(key);
            return Row(
                head, code, "Unknown", null, false,
                VirtualReason, null);
        }
        var wire = appearance is null ? null : NativeSignalEncoder.Encode(head, appearance);
        // Example: a command whose address equals the head base address shows Red when thrown and
        // Green otherwise. Any other address shows Yellow when thrown and Dark otherwise.
        var output = wire is null
            ? "Unknown"
            : wire.Address == head.HeadBaseAddress
                ? wire.Thrown ? "Red" : "Green"
                : wire.Thrown ? "Yellow" : "Dark";
        if (wire is null)
        {
            accepted.Remove(key);
            return Row(head, code, output, null, false, head.Reason ?? "signal_output_calculation_missing", null);
        }
        var epoch = currentEpoch(wire.ConnectionId);
        if (epoch is null)
        {
            accepted.Remove(key);
            return Row(head, code, output, false, false, "hardware_signal_connection_or_authority_unavailable", null);
        }
        // TryGetValue always runs, so prior is set for the refusal path below even when the other
        // checks fail. On a full match, Refresh runs every currency check but substitutes a write
        // that succeeds without sending anything.
        if (accepted.TryGetValue(key, out var prior) && prior.Epoch == epoch
            && prior.Command == wire && prior.Generation == capturedGeneration)
        {
            var refreshed = Refresh(() => new HardwareWriteResult(true, null, false));
            if (refreshed.Accepted)
                return Row(
                    head, code, output, true, false, reason, prior.Tick);
            // Dropping the entry makes the next publication dispatch again rather than trust the
            // stale acceptance.
            accepted.Remove(key);
            return Row(
                head, code, output, false,
                refreshed.EffectUncertain, refreshed.Reason, prior.Tick);
        }
        // Refresh is handed to dispatch as the gate around the write closure it receives.
        var result = await dispatch(wire, Refresh, cancellation).ConfigureAwait(false);
        var priorTick = prior?.Tick;
        // Holds have no tick, so they are stamped with the last snapshot's sequence.
        var tickSequence = tick?.TickSequence ?? Capture().TickSequence;
        if (result.Accepted)
        {
            accepted[key] = new AcceptedOutput(
                wire, epoch.Value, capturedGeneration, tickSequence);
            return Row(
                head, code, output, true, result.EffectUncertain,
                reason, tickSequence);
        }
        // priorTick was read before removal, so a refused row still reports when this head was
        // last written.
        accepted.Remove(key);
        return Row(
            head, code, output, false, result.EffectUncertain,
            result.Reason, priorTick);

        HardwareWriteResult Refresh(Func<HardwareWriteResult> write)
        {
            // Holds bypass the engine because Danger does not depend on a current calculation.
            if (explicitHold)
                return WriteCurrent(write);
            if (tick is null || state is null || signals is null)
                return HardwareWriteResult.Refuse("signal_output_calculation_missing");
            // The engine guards the write against the indication changing since the tick.
            return signals.WriteNativeSignalWhileCurrent(
                tick, head.SignalNodeId, state,
                wire.IsSteadyDanger, () => WriteCurrent(write));
        }

        HardwareWriteResult WriteCurrent(Func<HardwareWriteResult> write)
        {
            lock (finalWrite)
            {
                // Refuses if a Hold or Resume happened after this publication captured its state.
                if (generation != capturedGeneration || held != explicitHold)
                    return HardwareWriteResult.Refuse("signal_output_publisher_changed");
                // Re-encoding compares the command by value. A non-null wire implies appearance
                // was non-null. While held, only a steady-Danger command may go out.
                if (NativeSignalEncoder.Encode(head, appearance!) != wire
                    || explicitHold && !wire.IsSteadyDanger)
                    return HardwareWriteResult.Refuse("signal_output_target_changed");
                return write();
            }
        }
    }

    private static NativeSignalHeadOutput Row(
        NativeSignalHeadBinding head,
        string? code,
        string output,
        bool? accepted,
        bool uncertain,
        string? reason,
        long? tick) => new(head.SignalNodeId, head.MastId, head.Ordinal, head.ConnectionId,
            head.HeadBaseAddress, code, output, accepted, uncertain, reason, tick);
    /// <summary>
    /// Cache entry holding the accepted command, the epoch and generation it was written under, and
    /// the tick it was stamped with.
    /// </summary>
    private sealed record AcceptedOutput(
        NativeSignalOutputCommand Command, Guid Epoch, long Generation, long Tick);
}
/// <summary>
/// One immutable result of a publication or hold, with one row per head in sorted head order.
/// </summary>
internal sealed record NativeSignalOutputSnapshot(
    long TickSequence, bool Held, string? HoldReason,
    ImmutableArray<NativeSignalHeadOutput> Heads);
