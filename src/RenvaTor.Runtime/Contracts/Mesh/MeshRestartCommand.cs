namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// The command: restore a self-terminated daemon. No path or credential: the daemon already
/// serves the store.
/// </summary>
public sealed record MeshRestartCommand(string OperatorName);

/// <summary>The daemon's answer to <see cref="MeshRestartCommand"/>.</summary>
public sealed record MeshRestartAnswer(bool Accepted, string Reason);
