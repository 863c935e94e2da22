/*
 * Disposable transport that sends a packet synchronously and receives into a buffer
 * asynchronously, each returning an int.
 */
namespace RenvaTor.Runtime.Core;

internal interface IHardwareTransport : IDisposable
{
    int Send(ReadOnlySpan<byte> packet);

    ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
}
