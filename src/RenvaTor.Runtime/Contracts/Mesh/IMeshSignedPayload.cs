namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>A payload that travels signed inside a <see cref="MeshSignedClaim"/> under its own claim kind.</summary>
public interface IMeshSignedPayload
{
    static abstract string ClaimKind { get; }

    bool IsWellFormed { get; }
}
