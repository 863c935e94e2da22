namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The way one peer's membership changed on a hello; Self marks a frame that carries this node's
/// own identity.
/// </summary>
internal enum MeshMemberChange
{
    Joined,
    Refreshed,
    /// <summary>A member that had left or been lost is heard again.</summary>
    Reappeared,
    Rejoined,
    Restarted,
    Stale,
    Self,
    Left,
    Unknown,
}
