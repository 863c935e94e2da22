/*
 * Collects timestamped begin, acquire, refuse and end events for runtime boundaries into a fixed
 * ring of recent records plus a 128-entry table of in-flight operations, both readable while
 * writers run. Begin installs a new trace as the ambient scope for the current async flow, Current
 * hands it to code that records, and Measure opens a span that records Begin, later stages and
 * End. Every entry is guarded by a version counter that is odd while a write is in progress, and
 * writers that lose a race count a drop instead of waiting. Capture copies both tables and the
 * counters, and disposing the scope stops further recording.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace RenvaTor.Runtime.Core;

internal sealed class RuntimeBoundaryTrace
{
    /// <summary>
    /// Version is even when the slot is stable and odd while one writer owns it. Each completed
    /// write raises it by two, so readers can detect a change.
    /// </summary>
    private sealed class Slot
    {
        internal long Version;
        internal RuntimeBoundaryRecord Value;
    }

    /// <summary>
    /// Identity is the operation number currently holding the entry, with zero meaning the entry is
    /// free.
    /// </summary>
    private sealed class ActiveSlot
    {
        internal long Identity;
        internal long Version;
        internal RuntimeBoundaryRecord Value;
    }

    private readonly Slot[] slots;
    /// <summary>
    /// When all 128 entries are held, further spans get no active entry and are counted in
    /// droppedActive.
    /// </summary>
    private readonly ActiveSlot[] active = [.. Enumerable.Range(0, 128).Select(_ => new ActiveSlot())];
    /// <summary>
    /// sequence numbers every record and operation numbers every span, both starting at 1. dropped
    /// counts ring events lost to contention, stale reservations or wraparound.
    /// </summary>
    private long sequence;
    private long operation;
    private long owner;
    private long dropped;
    private long droppedActive;
    /// <summary>
    /// Starts at 1 and is set to 0 only by Scope.Dispose. While it is 0, Current returns null and
    /// Record returns default.
    /// </summary>
    private int enabled = 1;
    private RuntimeBoundaryTrace(int capacity)
    {
        // The trace remains process-owned after its witness stops. A fixed ring
        // prevents events emitted after the witness from turning observation
        // into an unbounded memory sink.
        if (capacity is < 64 or > 8192) throw new ArgumentOutOfRangeException(nameof(capacity));
        slots = [.. Enumerable.Range(0, capacity).Select(_ => new Slot())];
    }
    internal static RuntimeBoundaryTrace? Current
    {
        get
        {
            var scope = ambient.Value;
            // Returns null both when no scope flows here and when the innermost scope in this flow
            // has been disposed.
            if (scope is null || Volatile.Read(in scope.Trace.enabled) == 0) return null;
            return scope.Trace;
        }
    }
    /// <summary>
    /// The new scope remembers the scope it replaces so that Dispose can restore it. The
    /// constructor limits capacity to 64 through 8192.
    /// </summary>
    internal static RuntimeBoundaryTrace.Scope Begin(int capacity = 4096)
    {
        var parent = ambient.Value;
        var scope = new Scope(new RuntimeBoundaryTrace(capacity), parent);
        ambient.Value = scope;
        return scope;
    }
    /// <summary>
    /// Owner numbers start at 1 and are unique within one trace, not across traces.
    /// </summary>
    internal long NewOwner() => Interlocked.Increment(ref owner);

    /// <summary>
    /// Returns a default span when no trace is active, and its stage and Dispose calls then do
    /// nothing, so callers can wrap work in using unconditionally.
    /// </summary>
    internal static RuntimeBoundarySpan Measure(
        RuntimeBoundaryTrace? trace, long owner,
        RuntimeBoundaryKind boundary, int detail = 0, long tick = -1)
        => trace is null ? default : new(trace, owner, boundary, detail, tick);

    internal RuntimeBoundaryRecord Record(
        long owner, long operation, RuntimeBoundaryKind boundary,
        RuntimeBoundaryStage stage, int detail, long tick)
    {
        if (Volatile.Read(in enabled) == 0) return default;
        var ordinal = Interlocked.Increment(ref sequence);
        // A signed monotonically increasing sequence detects wraparound as an
        // explicit loss instead of publishing a zero sentinel.
        if (ordinal <= 0)
        {
            Interlocked.Increment(ref dropped);
            return default;
        }
        var record = new RuntimeBoundaryRecord(
            ordinal,
            Stopwatch.GetTimestamp(),
            Environment.CurrentManagedThreadId,
            owner,
            operation,
            boundary,
            stage,
            detail,
            tick);
        // Ordinals start at 1. With capacity 64, ordinal 1 lands in slot 0 and ordinal 65 reuses
        // slot 0, replacing the oldest event.
        var slot = slots[(int)((ordinal - 1) % slots.LongLength)];
        var version = Volatile.Read(in slot.Version);
        // Claiming moves Version from even to odd. If another writer holds the slot or wins the
        // exchange, this event is counted as dropped rather than waited for.
        if ((version & 1) == 0
            && Interlocked.CompareExchange(ref slot.Version, version + 1, version) == version)
        {
            try
            {
                // The ring is nevertheless bounded. A delayed writer whose
                // reservation is more than one ring old must not overwrite a
                // newer retained event.
                if (slot.Value.Sequence < ordinal) slot.Value = record;
                else Interlocked.Increment(ref dropped);
            }
            finally { Volatile.Write(ref slot.Version, version + 2); }
        }
        else Interlocked.Increment(ref dropped);
        // The record is returned even when it was not stored in the ring, so the span can still
        // publish it to its active entry. A disabled trace returns default instead, with Sequence
        // 0.
        return record;
    }

    private int Retain(RuntimeBoundaryRecord value)
    {
        // Sequence 0 means Record produced no event, because the trace was disabled or the
        // sequence wrapped. Operations start at 1, so these cases get no entry and -1 is returned.
        if (value.Sequence == 0 || value.Operation <= 0) return -1;
        for (var probe = 0; probe < active.Length; probe++)
        {
            // Linear probing from Operation modulo 128: operation 130 tries index 2, then 3, 4 and
            // so on, and claims the first entry whose Identity is 0.
            var index = (int)((value.Operation + probe) % active.Length);
            if (Interlocked.CompareExchange(
                ref active[index].Identity, value.Operation, 0) == 0)
            {
                UpdateActive(index, value.Operation, value);
                return index;
            }
        }
        Interlocked.Increment(ref droppedActive);
        return -1;
    }

    private void ReleaseActive(int index, long operation)
    {
        // Frees the entry only if it still belongs to this operation. An index of -1 from a failed
        // Retain is ignored.
        if (index >= 0)
            Interlocked.CompareExchange(ref active[index].Identity, 0, operation);
    }

    private void UpdateActive(
        int index, long operation, RuntimeBoundaryRecord value)
    {
        if (index < 0) return;
        var slot = active[index];
        if (Volatile.Read(in slot.Identity) != operation) return;
        var version = Volatile.Read(in slot.Version);
        if ((version & 1) == 0
            && Interlocked.CompareExchange(ref slot.Version, version + 1, version) == version)
        {
            // Identity is checked again inside the version lock, so an entry released and then
            // claimed by a different operation is not overwritten with this operation's record.
            try { if (Volatile.Read(in slot.Identity) == operation) slot.Value = value; }
            finally { Volatile.Write(ref slot.Version, version + 2); }
        }
        else Interlocked.Increment(ref droppedActive);
    }

    internal RuntimeBoundarySnapshot Capture()
    {
        // Rows are read while writers continue, and the skipped counts report entries that were
        // mid-write or changed during the read.
        var recentRecords = Snapshot(slots, out var skippedEvents);
        var activeRecords = ActiveSnapshot(out var skippedActiveEvents);
        return new(
            slots.Length,
            Interlocked.Read(in sequence),
            Interlocked.Read(in dropped),
            recentRecords,
            active.Length,
            Interlocked.Read(in droppedActive),
            activeRecords,
            skippedEvents,
            skippedActiveEvents);
    }

    private RuntimeBoundaryRecord[] ActiveSnapshot(out int skipped)
    {
        skipped = 0;
        var rows = new List<RuntimeBoundaryRecord>(active.Length);
        foreach (var slot in active)
        {
            var identity = Volatile.Read(in slot.Identity);
            if (identity == 0) continue;
            var before = Volatile.Read(in slot.Version);
            if ((before & 1) != 0) { skipped++; continue; }
            var value = slot.Value;
            // Read the value first, then its owning slot under the same version.
            Thread.MemoryBarrier();
            // A freshly claimed entry can still hold its previous occupant's record until
            // UpdateActive runs. The value is reported only if its operation number matches
            // Identity.
            if (before != Volatile.Read(in slot.Version)
                || identity != Volatile.Read(in slot.Identity)
                || value.Operation != identity
                || value.Sequence <= 0) { skipped++; continue; }
            rows.Add(value);
        }
        // Sorted by Sequence so rows follow emission order rather than table position.
        return [.. rows.OrderBy(row => row.Sequence)];
    }

    private static RuntimeBoundaryRecord[] Snapshot(
        Slot[] source, out int skipped)
    {
        skipped = 0;
        var rows = new List<RuntimeBoundaryRecord>(source.Length);
        foreach (var slot in source)
        {
            var before = Volatile.Read(in slot.Version);
            if ((before & 1) != 0) { skipped++; continue; }
            var value = slot.Value;
            // An empty slot is version zero. A slot being written is skipped.
            Thread.MemoryBarrier();
            // A changed version means a writer finished in between and the copied value may be
            // torn. Default values with Sequence 0 are empty slots and are left out.
            if (before != Volatile.Read(in slot.Version)) { skipped++; continue; }
            if (value.Sequence > 0) rows.Add(value);
        }
        return [.. rows.OrderBy(row => row.Sequence)];
    }

    /// <summary>
    /// AsyncLocal makes the current scope follow async continuations. A change made inside an
    /// awaited call does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<Scope?> ambient = new();

    internal sealed class Scope : IDisposable
    {
        private Scope? previous;
        private int disposed;
        public Scope(RuntimeBoundaryTrace trace, Scope? previous)
        {
            this.previous = previous;
            Trace = trace;
        }
        internal RuntimeBoundaryTrace Trace { get; }
        public void Dispose()
        {
            // The exchange makes repeated Dispose calls no-ops.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Disabling is permanent for this trace and affects every flow that still holds it,
            // not only the disposing one.
            Volatile.Write(ref Trace.enabled, 0);
            // The previous scope is restored only while this scope is still the ambient one in the
            // disposing flow, so out-of-order disposal leaves a newer scope in place.
            if (ReferenceEquals(ambient.Value, this))
                ambient.Value = previous;
        }
    }

    internal readonly struct RuntimeBoundarySpan : IDisposable
    {
        private readonly RuntimeBoundaryTrace? trace;
        private readonly long owner;
        private readonly long operation;
        private readonly long tick;
        private readonly RuntimeBoundaryKind boundary;
        private readonly int detail;
        private readonly int activeIndex;

        internal RuntimeBoundarySpan(
            RuntimeBoundaryTrace trace,
            long owner,
            RuntimeBoundaryKind boundary,
            int detail,
            long tick)
        {
            this.trace = trace;
            this.owner = owner;
            this.boundary = boundary;
            this.detail = detail;
            this.tick = tick;
            // The operation number comes from the trace, starts at 1 and ties this span's Begin,
            // stage and End records together.
            operation = Interlocked.Increment(ref trace.operation);
            activeIndex = trace.Retain(trace.Record(
                owner,
                operation,
                boundary,
                RuntimeBoundaryStage.Begin,
                detail,
                tick));
        }

        private void Stage(RuntimeBoundaryStage stage)
        {
            if (trace is null) return;
            var value = trace.Record(owner, operation, boundary, stage, detail, tick);
            // The active entry keeps only the latest stage, replacing the Begin record.
            trace.UpdateActive(activeIndex, operation, value);
        }

        internal void Acquired() => Stage(RuntimeBoundaryStage.Acquired);
        internal void Refused() => Stage(RuntimeBoundaryStage.Refused);

        public void Dispose()
        {
            if (trace is null) return;
            trace.Record(
                owner,
                operation,
                boundary,
                RuntimeBoundaryStage.End,
                detail,
                tick);
            // End goes only to the ring. The active entry is freed rather than updated, so
            // finished operations drop out of active snapshots.
            trace.ReleaseActive(activeIndex, operation);
        }
    }
}

/// <summary>
/// Sequence 0 marks an empty or unrecorded event. Timestamp is a Stopwatch tick count, and Tick is
/// -1 when the caller supplied none.
/// </summary>
internal readonly record struct RuntimeBoundaryRecord(
    long Sequence, long Timestamp, int Thread, long Owner, long Operation,
    RuntimeBoundaryKind Boundary, RuntimeBoundaryStage Stage,
    int Detail, long Tick);
