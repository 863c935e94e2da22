/*
 * Forwards observations and connection-end notices to at most one attached sink. They are dropped
 * when no sink is attached, and any sink exception is swallowed so callers never fail.
 */
namespace RenvaTor.Runtime.Core.HardwareLearn;

internal sealed class HardwareLearnObservationRelay
{
    /// <summary>
    /// Volatile, so producer threads read the latest attached sink without locking.
    /// </summary>
    private volatile IHardwareLearnObservationSink? sink;

    internal bool Attached => this.sink is not null;

    internal void Attach(IHardwareLearnObservationSink value) => this.sink = value;

    internal void Detach(IHardwareLearnObservationSink value)
    {
        // Clears the field only if the given sink is still the attached one, so detaching a
        // replaced sink leaves the newer one in place.
        System.Threading.Interlocked.CompareExchange(ref this.sink, null, value);
    }

    internal void Observe(
        Guid connectionId,
        HardwareLearnCandidateKind kind,
        string protocolAddress,
        double confidence,
        string evidenceSource)
    {
        // Read once into a local, so a concurrent Detach cannot null it between the check and the
        // call.
        IHardwareLearnObservationSink? target = this.sink;
        if (target is null)
        {
            return;
        }

        try
        {
            target.Observe(new HardwareLearnObservation(
                connectionId,
                kind,
                protocolAddress,
                confidence,
                evidenceSource));
        }
        catch
        {
            // Learning is non-authoritative telemetry; producer failure has no hardware
            // control effect and must never become a transport failure path.
        }
    }

    internal void ConnectionEnded(Guid connectionId, string reason)
    {
        IHardwareLearnObservationSink? target = this.sink;
        if (target is null)
        {
            return;
        }

        try
        {
            target.ObserveConnectionEnded(connectionId, reason);
        }
        catch
        {
            // See Observe.
        }
    }
}
