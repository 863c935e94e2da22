/*
 * Read-only holder for a stored device session's origin, node and session ids, operator identity,
 * refresh token and session proof, all set once by the constructor.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>Bound credential material of a stored device session.</summary>
internal sealed class CloudStoredDeviceBinding
{
    public CloudStoredDeviceBinding(
        Uri origin,
        Guid nodeId,
        Guid sessionId,
        CloudOperatorIdentity identity,
        string refreshToken,
        string sessionProof)
    {
        Origin = origin;
        NodeId = nodeId;
        SessionId = sessionId;
        Identity = identity;
        RefreshToken = refreshToken;
        SessionProof = sessionProof;
    }

    internal Uri Origin { get; }

    internal Guid NodeId { get; }

    internal Guid SessionId { get; }

    internal CloudOperatorIdentity Identity { get; }

    internal string RefreshToken { get; }

    internal string SessionProof { get; }

    /// <summary>
    /// ToString returns fixed text, so logging or interpolating a binding never prints the refresh
    /// token or session proof.
    /// </summary>
    public override string ToString() => "CloudStoredDeviceBinding [redacted]";
}
