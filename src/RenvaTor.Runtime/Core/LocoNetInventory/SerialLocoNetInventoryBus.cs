using RenvaTor.Runtime.Core.HardwareDetection;

namespace RenvaTor.Runtime.Core.LocoNetInventory;

/// <summary>
/// Moves one inventory's bytes through a LocoNet port that is already open. It holds no port, so
/// it cannot outlive the connection that owns it.
/// </summary>
internal sealed class SerialLocoNetInventoryBus(
    IHardwareDetectionSerialPort port,
    LocoNetInventoryTiming timing) : ILocoNetInventoryBus
{
    /// <summary>
    /// Drops bytes already waiting so answers from before this inventory are not read as replies to
    /// its questions.
    /// </summary>
    public void Flush() => port.FlushRead();

    public Task<bool> SetModeAsync(CancellationToken cancellation) =>
        Write(LocoNetInventoryQueries.ModeSet, cancellation);

    public Task<bool> ReadSlotAsync(byte[] query, CancellationToken cancellation) =>
        Write(query, cancellation);

    /// <summary>
    /// Nothing to release here, because a slot read on this bus is a plain write with no state kept
    /// between the send and the wait.
    /// </summary>
    public void EndSlotRead(byte[] query) { }

    public Task<bool> AskAsync(byte[] query, CancellationToken cancellation) =>
        Write(query, cancellation);

    public async Task<bool> InterrogateAsync(Func<TimeSpan, Task> listen, CancellationToken cancellation)
    {
        foreach (var query in LocoNetInventoryQueries.Interrogate)
        {
            if (!await Write(query, cancellation).ConfigureAwait(false))
                return false;
            // Listens between the interrogate frames, so answers arriving during the sweep are
            // read rather than left in the port.
            await listen(timing.InterrogateSpacing).ConfigureAwait(false);
        }
        return true;
    }

    public Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellation) =>
        port.ReadAsync(buffer, cancellation);

    // Every frame this component sends has to be in the audited list
    private Task<bool> Write(byte[] frame, CancellationToken cancellation)
    {
        // Runs before the write, so a frame that is not listed never reaches the port.
        LocoNetInventoryQueries.RequireListed(frame);
        return port.WriteAsync(frame, cancellation);
    }
}
