namespace RenvaTor.Runtime.Core;

/// <summary>
/// Tracks the hardware writes an owner has admitted, so that retiring the owner can capture a drain
/// and wait for the writes still on the wire. Admission is bounded; a full owner refuses new writes.
/// </summary>
internal sealed class HardwareWriteLifetime
{
    internal const int MaximumPendingWrites = 1024;

    private readonly object gate = new();
    private readonly HashSet<HardwareWriteUse> pending = [];

    internal bool HasPending { get { lock (gate) return pending.Count > 0; } }

    internal HardwareWriteUse? TryEnter()
    {
        lock (gate)
        {
            if (pending.Count >= MaximumPendingWrites) return null;
            var use = new HardwareWriteUse(Exit);
            pending.Add(use);
            return use;
        }
    }

    internal HardwareWriteDrain Capture()
    {
        lock (gate) return Drain(pending);
    }

    internal HardwareWriteDrain Capture(IEnumerable<HardwareWriteUse> uses)
    {
        lock (gate) return Drain(uses.Where(pending.Contains));
    }

    private static HardwareWriteDrain Drain(IEnumerable<HardwareWriteUse> uses)
    {
        var open = uses.ToArray();
        return new HardwareWriteDrain(open.Length,
            open.Length == 0 ? Task.CompletedTask : Task.WhenAll(open.Select(use => use.Completion)));
    }

    private void Exit(HardwareWriteUse use)
    {
        lock (gate) pending.Remove(use);
    }
}
