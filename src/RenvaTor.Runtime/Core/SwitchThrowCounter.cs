/*
 * Counts physical turnout throws from confirmed position readings and gathers them into
 * per-switch-cell deltas for a consumer to drain. The constructor keeps only turnouts that have a
 * non-empty cell id and limits how many distinct cells there can be. Each confirmed Normal or
 * Reverse reading is compared with a per-turnout baseline: the first reading only seeds the
 * baseline, and each later change adds one throw to its cell's pending delta. TakePending drains
 * the deltas, and Return merges a batch back by adding throws and keeping the later timestamp. One
 * lock guards the baseline, the pending deltas and the total; the frozen turnout map is read
 * without the lock.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed class SwitchThrowCounter
{
    /// <summary>
    /// The limit counts distinct cell ids, so turnouts that share a cell count once.
    /// </summary>
    internal const int MaximumSwitches = 4096;
    private readonly TimeProvider clock;
    private readonly object gate = new();
    private readonly FrozenDictionary<TurnoutIdentity, (Guid Cell, Guid Node)> switches;
    /// <summary>
    /// Holds the last confirmed Normal or Reverse position of each turnout; when an entry is
    /// absent, the next confirmed reading only seeds it.
    /// </summary>
    private readonly Dictionary<TurnoutIdentity, TurnoutPosition> baseline = new();
    /// <summary>
    /// Keyed by cell, so throws from turnouts that share a cell merge into one delta.
    /// </summary>
    private readonly Dictionary<Guid, SwitchThrowDelta> pending = new();
    /// <summary>
    /// A running total of counted throws; TakePending and Return do not change it.
    /// </summary>
    private long counted;

    internal SwitchThrowCounter(
        Guid layoutId,
        IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> turnouts,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(turnouts);
        if (layoutId == Guid.Empty)
        {
            throw new InvalidDataException("switch_throw_layout_invalid");
        }
        LayoutId = layoutId;
        this.clock = clock ?? TimeProvider.System;
        switches = turnouts.Values
            .Where(row => row.CellId is { } cell && cell != Guid.Empty)
            .ToFrozenDictionary(
                row => row.Id,
                row => (row.CellId!.Value, row.Id.NodeId));
        if (switches.Values.Select(row => row.Cell).Distinct().Count() > MaximumSwitches)
        {
            throw new InvalidDataException("switch_throw_capacity");
        }
    }

    internal Guid LayoutId { get; }

    internal long Counted
    {
        get
        {
            lock (gate)
            {
                return counted;
            }
        }
    }

    /// <summary>Physical switch-cell identity of a turnout, null when throw-uncounted.</summary>
    internal Guid? SwitchCellOf(TurnoutIdentity id)
    {
        return switches.TryGetValue(id, out (Guid Cell, Guid Node) entry)
            ? entry.Cell
            : null;
    }

    /// <summary>Re-base a turnout's last known position; other positions clear it.</summary>
    internal void Baseline(TurnoutIdentity id, TurnoutPosition position)
    {
        lock (gate)
        {
            // Any other position removes the baseline, so the next confirmed reading re-seeds it
            // without counting a throw.
            if (position is TurnoutPosition.Normal or TurnoutPosition.Reverse)
            {
                baseline[id] = position;
                return;
            }
            baseline.Remove(id);
        }
    }

    internal bool Observe(
        TurnoutIdentity id,
        TurnoutPosition position,
        bool confirmed)
    {
        lock (gate)
        {
            return ObserveLocked(id, position, confirmed);
        }
    }

    /// <summary>
    /// The lock is held across the whole sequence; the result is how many readings counted a throw.
    /// </summary>
    internal int ObserveAll(IEnumerable<(TurnoutIdentity Id, TurnoutPosition Position, bool Confirmed)> readings)
    {
        ArgumentNullException.ThrowIfNull(readings);
        var crossed = 0;
        lock (gate)
        {
            foreach ((TurnoutIdentity id, TurnoutPosition position, bool confirmed) in readings)
            {
                if (ObserveLocked(id, position, confirmed))
                {
                    crossed++;
                }
            }
        }
        return crossed;
    }

    private bool ObserveLocked(
        TurnoutIdentity id,
        TurnoutPosition position,
        bool confirmed)
    {
        // Unconfirmed readings, other positions and unmapped turnouts leave the baseline
        // unchanged.
        if (!confirmed
            || position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse)
            || !switches.TryGetValue(id, out (Guid Cell, Guid Node) entry))
        {
            return false;
        }
        if (!baseline.TryGetValue(id, out TurnoutPosition previous))
        {
            baseline[id] = position;
            return false;
        }
        if (previous == position)
        {
            return false;
        }
        baseline[id] = position;
        DateTimeOffset now = clock.GetUtcNow();
        // Truncates to whole milliseconds (10,000 ticks): ticks ending in 12_345_678 become
        // 12_340_000.
        DateTimeOffset rounded = new(now.UtcTicks - (now.UtcTicks % 10_000), TimeSpan.Zero);
        // An open delta gains one throw and keeps the later of the two timestamps, so a clock that
        // steps back never moves it earlier.
        pending[entry.Cell] = pending.TryGetValue(entry.Cell, out SwitchThrowDelta? open)
            ? open with
            {
                Throws = checked(open.Throws + 1),
                LastThrownAtUtc = rounded > open.LastThrownAtUtc ? rounded : open.LastThrownAtUtc,
            }
            : new SwitchThrowDelta(entry.Cell, entry.Node, 1, rounded);
        // checked makes an overflow throw instead of wrapping.
        counted = checked(counted + 1);
        return true;
    }

    internal ImmutableArray<SwitchThrowDelta> TakePending()
    {
        lock (gate)
        {
            if (pending.Count == 0)
            {
                return ImmutableArray<SwitchThrowDelta>.Empty;
            }
            // Sorting by cell id gives every drain a stable order.
            ImmutableArray<SwitchThrowDelta> batch = pending.Values
                .OrderBy(row => row.SwitchCellId)
                .ToImmutableArray();
            pending.Clear();
            return batch;
        }
    }

    internal void Return(ImmutableArray<SwitchThrowDelta> batch)
    {
        if (batch.IsDefaultOrEmpty)
        {
            return;
        }
        lock (gate)
        {
            foreach (SwitchThrowDelta row in batch)
            {
                // Example: a returned row with 3 throws at T1 merged into a pending delta with 2
                // throws at T2 gives 5 throws at the later of T1 and T2.
                pending[row.SwitchCellId] = pending.TryGetValue(
                    row.SwitchCellId,
                    out SwitchThrowDelta? open)
                    ? open with
                    {
                        Throws = checked(open.Throws + row.Throws),
                        LastThrownAtUtc = row.LastThrownAtUtc > open.LastThrownAtUtc
                            ? row.LastThrownAtUtc
                            : open.LastThrownAtUtc,
                    }
                    : row;
            }
        }
    }

    internal ImmutableDictionary<Guid, SwitchThrowDelta> PeekPending()
    {
        lock (gate)
        {
            // Returns a copy, so later observations do not change it and the pending deltas stay
            // in place.
            return System.Collections.Immutable.ImmutableDictionary.ToImmutableDictionary(pending);
        }
    }
}
