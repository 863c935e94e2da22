namespace RenvaTor.Runtime.Core;

internal sealed class DriverOutputSnapshot<T>
    where T : class
{
    private T? inFlight;

    /// <summary>
    /// Publishes the pre-output state until the returned Scope is disposed. Until then, contended
    /// readers get this object.
    /// </summary>
    internal Scope Begin(T before)
    {
        Volatile.Write(ref inFlight, before ?? throw new ArgumentNullException(nameof(before)));
        return new Scope(this);
    }

    // Status reads never block behind a driver's in-flight output: while the gate is held and a
    // snapshot is in flight, that snapshot is returned instead of waiting for the lock.
    internal T Read(object gate, Func<T> locked)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(locked);
        SpinWait wait = new();
        // If the gate is busy and nothing is in flight, keep spinning until the lock frees or a
        // snapshot appears.
        while (!Monitor.TryEnter(gate))
        {
            T? snapshot = Volatile.Read(ref inFlight);
            if (snapshot is not null)
            {
                return snapshot;
            }
            wait.SpinOnce();
        }
        try
        {
            return locked();
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }

    internal readonly struct Scope : IDisposable
    {
        private readonly DriverOutputSnapshot<T> owner;
        public Scope(DriverOutputSnapshot<T> owner) => this.owner = owner;

        public void Dispose() => Volatile.Write(ref owner.inFlight, null);
    }
}
