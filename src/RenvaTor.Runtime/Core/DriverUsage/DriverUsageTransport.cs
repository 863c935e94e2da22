/*
 * Wraps a hardware transport so each connection's traffic feeds its driver-usage record. Calls
 * pass straight through to the inner transport, failures are reported through usage.Error, and
 * fully sent packets and received bytes go to a per-driver classifier. A classifier exception
 * turns counting off for that connection instead of breaking the transport. Wrap is the entry
 * point, and Dispose releases the inner transport and closes the usage record once.
 */
namespace RenvaTor.Runtime.Core.DriverUsage;

internal class DriverUsageTransport : IHardwareTransport, IDisposable, IHardwareTransportEnding
{
    private readonly IHardwareTransport inner;

    private readonly DriverUsageRecorder.DriverUsageConnection usage;

    /// <summary>
    /// Null means counting is off, either from the start or after a classifier failure.
    /// </summary>
    private DriverUsageMessageClassifier? classifier;

    private readonly DriverUsageMessage sent;

    private readonly DriverUsageMessage received;

    /// <summary>
    /// Held as ints so Interlocked and Volatile can update them across threads.
    /// </summary>
    private int disposed;

    private int releasing;

    private readonly object classify = new();

    protected DriverUsageTransport(IHardwareTransport inner, DriverUsageRecorder.DriverUsageConnection usage)
    {
        this.inner = inner;
        this.usage = usage;
        // A null from For leaves counting off from the start, since Classify then returns early.
        this.classifier = DriverUsageMessageClassifier.For(usage.DriverCode);
        this.sent = this.received = new DriverUsageMessage(usage.Message);
    }

    internal static IHardwareTransport Wrap(IHardwareTransport inner, DriverUsageRecorder.DriverUsageConnection usage)
    {
        if (inner is not IHardwareMessageTransport)
        {
            // The Message subclass is chosen only when the inner transport is an
            // IHardwareMessageTransport, so callers testing for that interface get the same answer
            // through the wrapper.
            return new DriverUsageTransport(inner, usage);
        }

        return new Message(inner, usage);
    }

    internal string? ClassifierFailure { get; private set; }

    /// <summary>
    /// Null when the inner transport does not implement IHardwareTransportEnding.
    /// </summary>
    public string? EndedReason => (this.inner as IHardwareTransportEnding)?.EndedReason;

    public int Send(ReadOnlySpan<byte> packet)
    {
        int written;
        try
        {
            written = this.inner.Send(packet);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            this.usage.Error();
            throw;
        }

        // Only a send that wrote the whole, non-empty packet is classified; partial writes are
        // returned unclassified.
        if (written == packet.Length && written > 0)
        {
            this.Classify(packet, true);
        }

        return written;
    }

    public async ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        int read;
        try
        {
            read = await this.inner.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException
            && error is not ObjectDisposedException
            && !cancellationToken.IsCancellationRequested
            && Volatile.Read(ref this.releasing) == 0)
        {
            this.usage.Error();
            throw;
        }

        if (read > 0)
        {
            this.Classify(buffer.Span[..read], false);
        }

        return read;
    }

    private void Classify(ReadOnlySpan<byte> bytes, bool transmitted)
    {
        // The lock keeps Send and ReceiveAsync callers from using the classifier at once, and
        // makes a switch-off visible to the next call.
        lock (this.classify)
        {
            var current = this.classifier;
            if (current is null)
            {
                return;
            }

            try
            {
                if (transmitted)
                {
                    current.Sent(bytes, this.sent);
                }
                else
                {
                    current.Received(bytes, this.received);
                }
            }
            catch (Exception failure)
            {
                // Counting stays off for the rest of the connection, and ClassifierFailure records
                // why.
                this.classifier = null;
                this.ClassifierFailure = "driver_usage_classifier_failed";
                RuntimeTrace.Write("driver usage counting stopped for this " + this.usage.DriverCode + " connection: " + failure.GetType().Name);
            }
        }
    }

    public void Dispose()
    {
        // Set before the inner transport is disposed so a receive that fails because of that
        // disposal is not counted as an error.
        Volatile.Write(ref this.releasing, 1);
        this.inner.Dispose();
        // The exchange lets only the first Dispose call close the usage record, even when calls
        // repeat or overlap.
        if (Interlocked.Exchange(ref this.disposed, 1) == 0)
        {
            this.usage.Close();
        }
    }

    private sealed class Message : DriverUsageTransport, IHardwareMessageTransport
    {
        public Message(IHardwareTransport inner, DriverUsageRecorder.DriverUsageConnection usage)
            : base(inner, usage)
        {
        }
    }
}
