using System.Threading.Channels;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Abstracts the peer-to-peer transport so tests can inject a fake and the composition can keep HTTP,
/// NATS, and Makaretu-Dns service types out of the internal core's type surface (internal PUBLIC CONTRACT
/// check: composition owns concrete construction; the core owns only this abstraction). Reasons:
/// FULFILLMENT-ZERO-CONFIG-CONTROL-PLANE-DESIGN.md "Current Probing Implementation".
/// </summary>
internal interface IMeshTransport : IAsyncDisposable
{
    /// <summary>
    /// This node's own identity, which a peer's hello is compared against.
    /// </summary>
    MeshNodeIdentity Local { get; }

    /// <summary>
    /// The result reports whether delivery worked; callers read it rather than waiting for an
    /// exception.
    /// </summary>
    ValueTask<MeshSendResult> SendAsync(Guid to, ReadOnlyMemory<byte> frame, CancellationToken cancellationToken);

    /// <summary>
    /// Inbound frames are not authenticated at this point, and a frame's claimed sender must pass
    /// the peer verifier before it is trusted.
    /// </summary>
    ChannelReader<MeshInboundFrame> Inbound { get; }
}
