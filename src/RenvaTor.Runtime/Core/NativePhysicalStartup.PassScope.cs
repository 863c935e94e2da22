/*
 * Tracks, per async flow, which world's occupancy pass is open. Enter pushes a Pass linked to the
 * one before it. OpenTick yields that pass's tick only for the same world object while the pass
 * has not ended. Live clears the current pass until its returned handle is disposed. Disposing
 * either handle restores whatever was current when it was created, so handles should be disposed
 * in reverse order of creation.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal static class NativePhysicalPassScope
{
    internal sealed class Pass(object world, BlockOccupancyTick tick, Pass? previous) : IDisposable
    {
        private Pass? previous = previous;
        private int ended;
        internal object World { get; } = world;
        internal BlockOccupancyTick Tick { get; } = tick;
        internal bool Ended => Volatile.Read(ref ended) != 0;
        public void Dispose()
        {
            // The exchange makes Dispose take effect once even if called twice or concurrently;
            // Ended then reports true.
            if (Interlocked.Exchange(ref ended, 1) != 0) { return; }
            current.Value = previous;
        }
    }

    private static readonly AsyncLocal<Pass?> current = new();
    internal static Pass Enter(object world, BlockOccupancyTick tick)
    {
        ArgumentNullException.ThrowIfNull(world); ArgumentNullException.ThrowIfNull(tick);
        var pass = new Pass(world, tick, current.Value);
        current.Value = pass;
        return pass;
    }

    internal static BlockOccupancyTick? OpenTick(object world)
    {
        var pass = current.Value;
        // Reference equality is used, so a different world object yields null even if it compares
        // equal.
        return pass is null || pass.Ended || !ReferenceEquals(pass.World, world) ? null : pass.Tick;
    }

    internal static IDisposable Live(string why)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        var previous = current.Value;
        current.Value = null;
        return new Restore(previous);
    }

    private sealed class Restore(Pass? previous) : IDisposable
    {
        private Pass? previous = previous;
        private bool done;
        public void Dispose()
        {
            // A second Dispose does nothing, so the saved pass is restored at most once.
            if (done) { return; }
            done = true;
            current.Value = previous;
        }
    }
}
