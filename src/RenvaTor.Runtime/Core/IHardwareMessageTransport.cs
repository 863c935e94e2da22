namespace RenvaTor.Runtime.Core;

/// <summary>
/// A transport whose every receive returns exactly one whole message, never a fragment of one or
/// two run together; message-framed protocols (JMRI's JSON) require it.
/// </summary>
internal interface IHardwareMessageTransport : IHardwareTransport
{
    ValueTask<int> ReceiveMessageAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
        this.ReceiveAsync(buffer, cancellationToken);
}
