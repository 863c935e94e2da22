/*
 * Fixes the mesh contract's shared values: supported versions, heartbeat and failure timing, size
 * limits, the status path and the token rule.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts.Mesh;
public static class MeshProtocol
{
    public const int ContractVersion = 1, MinimumSupportedContractVersion = 1;
    public static TimeSpan HeartbeatInterval { get; } = TimeSpan.FromMilliseconds(100);
    public static TimeSpan NodeTimeout { get; } = TimeSpan.FromMilliseconds(500);
    public static TimeSpan PruneInterval { get; } = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// A 500 ms timeout plus one 100 ms prune pass gives a 600 ms bound.
    /// </summary>
    public static TimeSpan LeaderLossDetectionBound => NodeTimeout + PruneInterval;
    public const int MaximumEnvelopeBytes = 262_144, MaximumNodeNameLength = 128;
    public const string StatusPath = "/api/v1/mesh/status";
    /// <summary>
    /// Null fails; a token is 1 to 64 characters of a–z, 0–9 or underscore.
    /// </summary>
    public static bool IsToken(string? value)
        => value is { Length: >= 1 and <= 64 } && value.All(static character => character is >= 'a' and <= 'z' || character is >= '0' and <= '9' or '_');
}
