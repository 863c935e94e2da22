namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The channel byte that heads each frame on a mesh TLS link: link-control frames (hello,
/// ping, rotation) or the mesh's own data frames, which the link hands to the transport's inbound.
/// </summary>
internal static class MeshFrameType
{
    internal const byte Link = 1;

    internal const byte Data = 2;
}
