namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>A message that travels in a <see cref="MeshEnvelope"/> under its own kind.</summary>
public interface IMeshMessage
{
    static abstract string Kind { get; }

    bool IsWellFormed { get; }
}
