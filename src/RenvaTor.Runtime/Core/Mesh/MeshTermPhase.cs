/*
 * Lists the phases a mesh term can be in; Idle is the default zero value.
 */
namespace RenvaTor.Runtime.Core.Mesh;

internal enum MeshTermPhase
{
    Idle,
    Probing,
    Claiming,
    Claimed,
    AtCeiling,
}
