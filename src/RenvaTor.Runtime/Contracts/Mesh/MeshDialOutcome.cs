namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// One resolved address paired with the latest dial outcome observed for
/// that address.
/// </summary>
public sealed record MeshDialOutcome(string Address, string Outcome);
