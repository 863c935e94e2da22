using System.Text;
using RenvaTor.Runtime.Contracts.Mesh;
using Xunit;

namespace RenvaTor.Tests;

// The node mesh's wire frame: what a node sends is what its peer reads, and bad frames are typed refusals.
public sealed class MeshWireTests
{
    private static readonly MeshNodeIdentity Local =
        new(Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow, "layout-room");

    [Fact]
    public void AFrameSentIsTheMessageItsPeerReads()
    {
        var frame = MeshWire.Encode(MeshWire.Wrap(Local, Guid.NewGuid(), 1, DateTimeOffset.UtcNow, new MeshPing(7, 123)));

        var decoded = MeshWire.Decode(frame);
        Assert.True(decoded.Accepted);
        Assert.True(MeshWire.TryRead<MeshPing>(decoded.Envelope!, out var ping, out _));
        Assert.Equal(new MeshPing(7, 123), ping);
        // The same envelope read as another kind is refused, not misread.
        Assert.False(MeshWire.TryRead<MeshPong>(decoded.Envelope!, out _, out var reason));
        Assert.NotNull(reason);
    }

    [Fact]
    public void RefusesFramesThatBreakTheWireRules()
    {
        Assert.Equal("mesh_envelope_too_large", MeshWire.Decode(new byte[MeshEnvelope.MaximumFrameBytes + 1]).Reason);
        Assert.Equal("mesh_message_malformed", MeshWire.Decode(Encoding.UTF8.GetBytes("{\"kind\":")).Reason);
        // A sequence below 1 marks a malformed envelope even when everything else is in order.
        var frame = MeshWire.Encode(MeshWire.Wrap(Local, null, 0, DateTimeOffset.UtcNow, new MeshPing(1, 1)));
        Assert.Equal("mesh_message_malformed", MeshWire.Decode(frame).Reason);
    }
}
