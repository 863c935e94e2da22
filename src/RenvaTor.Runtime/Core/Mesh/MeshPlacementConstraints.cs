/*
 * Bit flags for placement constraints; None is zero, so SessionAuthority | Display combines to 5.
 */
namespace RenvaTor.Runtime.Core.Mesh;

[Flags]
internal enum MeshPlacementConstraints
{
    None = 0,
    SessionAuthority = 1,
    CloudReachability = 1 << 1,
    Display = 1 << 2,
}
